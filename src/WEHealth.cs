using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DordaLin;

/// <summary>
/// Wounds and first aid. The host (or an offline game) keeps, for every man who has been hit,
/// his blood, the bleeding of each of seven parts (0 head, 1 chest, 2 pelvis, 3 and 4 the left
/// and right arm, 5 and 6 the left and right leg), how badly each part is hurt, and whether he
/// is down. Bleeding drains the blood; too little blood or too much trauma puts a man down, and
/// a man down too long, bled out or shot to pieces dies. Men are bandaged, tourniqueted and
/// injected by themselves or by others, and a man down can be dragged to safety.
/// Clients get the same state through messages 171 (their own soldier), 173 (the man they
/// treat), 175 (everyone hurt) and 176 (a limb torn off), and ask for treatments with request 60.
/// </summary>
public static class WEHealth
{
    // ------------------------------------------------------------------ tuning

    public const int Parts = 7;
    /// <summary>Below this blood level, or this health, a man goes down.</summary>
    public const float DownBlood = 45f, DownHealth = 25f;
    /// <summary>A man with this little blood left dies.</summary>
    public const float DeadBlood = 15f;
    /// <summary>Seconds a man lies down untreated before he dies.</summary>
    public const float DownLimit = 120f;
    /// <summary>Reach for treating and grabbing a man, m.</summary>
    public const float Reach = 2.2f;
    /// <summary>
    /// Treatment items: a bandage stops a wound, a tourniquet a limb, an injector raises a man's
    /// strength, a chest seal slows a chest wound, a needle lets a crushed chest breathe, a splint
    /// holds a broken limb, a fluid bag gives back blood.
    /// </summary>
    public const int Bandage = 0, Tourniquet = 1, Injector = 2, Seal = 3, Needle = 4, Splint = 5, Fluids = 6;
    static readonly string[] ItemNames = { "Bandage", "Tourniquet", "Injector", "Chest seal", "Needle", "Splint", "Fluid bag" };
    /// <summary>Seconds each item takes; a medic works faster, a man on himself slower.</summary>
    static readonly float[] ItemTime = { 4f, 2.5f, 1.5f, 3f, 2f, 5f, 3f };
    /// <summary>Blood a fluid bag gives back, percent, and how fast.</summary>
    public const float BagBlood = 30f, BagRate = 1.5f;

    /// <summary>
    /// One man's wounds. On a client only what the host sends is filled in.
    /// </summary>
    public sealed class State
    {
        public bool Down;
        /// <summary>A treatment is running on him.</summary>
        public bool Treating;
        /// <summary>He has a wound still bleeding.</summary>
        public bool Wounded;
        /// <summary>Blood left, percent of a full body.</summary>
        public float Blood = 100f;
        /// <summary>The lowest his blood has been.</summary>
        public float MinBlood = 100f;
        public int Hits;
        /// <summary>Where the last hit came from.</summary>
        public Vector3 HitFrom;
        public float HitAt = -100f;
        /// <summary>Blood lost per second through each part, percent.</summary>
        public readonly float[] Bleed = new float[Parts];
        /// <summary>How badly each part is hurt, 0..1.</summary>
        public readonly float[] Hurt = new float[Parts];
        public float DownSince = -1f;
        /// <summary>When a treatment on him was last finished.</summary>
        public float TreatedAt = -100f;
        public bool SealedChest, Decompressed;
        public readonly bool[] Splinted = new bool[Parts];
        /// <summary>Progress and item of the treatment he gives (client copy of his own).</summary>
        public float CareProgress;
        public int CareItem = -1;
        public bool Busy;
        internal WEBrain Carer;
        internal WEBrain DraggedBy;

        public float BleedTotal { get { float s = 0f; foreach (float b in Bleed) s += b; return s; } }
        public int Mask { get { int m = 0; for (int i = 0; i < Parts; i++) if (Bleed[i] > 0f) m |= 1 << i; return m; } }
        public int WorstBleed
        {
            get
            {
                int w = -1;
                for (int i = 0; i < Parts; i++) if (Bleed[i] > 0f && (w < 0 || Bleed[i] > Bleed[w])) w = i;
                return w;
            }
        }
    }

    /// <summary>A treatment in progress.</summary>
    sealed class Care
    {
        public WEBrain Carer, Patient;
        public int Item, Part;
        public float Start, Time;
        public float Progress => Mathf.Clamp01((UnityEngine.Time.time - Start) / Time);
    }

    static readonly Dictionary<WEBrain, State> states = new Dictionary<WEBrain, State>();
    static readonly Dictionary<WEBrain, Care> cares = new Dictionary<WEBrain, Care>();
    static readonly Dictionary<WEBrain, WEBrain> drags = new Dictionary<WEBrain, WEBrain>();
    /// <summary>Last action stamps served per man: bandage, inject, medic.</summary>
    static readonly Dictionary<WEBrain, Vector3> served = new Dictionary<WEBrain, Vector3>();
    static readonly HashSet<WEBrain> deadSeen = new HashSet<WEBrain>();
    static readonly int[] deaths = new int[2];
    static readonly List<WEBrain> scratch = new List<WEBrain>();
    static Runner runner;

    // ------------------------------------------------------------------ queries

    public static State Peek(WEBrain b)
    {
        return b && states.TryGetValue(b, out State s) ? s : null;
    }

    static State Of(WEBrain b)
    {
        Ensure();
        if (!states.TryGetValue(b, out State s)) { s = new State(); states[b] = s; }
        return s;
    }

    public static bool IsDown(WEBrain b) { State s = Peek(b); return s != null && s.Down; }
    public static int BleedMaskOf(WEBrain b) { State s = Peek(b); return s != null ? s.Mask : 0; }
    public static float Hurt(WEBrain b, int part)
    {
        State s = Peek(b);
        return s != null && part >= 0 && part < Parts ? s.Hurt[part] : 0f;
    }
    public static bool Dragging(WEBrain b) => b && drags.ContainsKey(b);
    /// <summary>He is treating another man.</summary>
    public static bool Caring(WEBrain b) => b && cares.TryGetValue(b, out Care c) && c.Patient != b;
    /// <summary>He has a treatment in hand, on himself or on another.</summary>
    public static bool IsTreating(WEBrain b) => b && cares.ContainsKey(b);

    /// <summary>Part number of a bone: 0 head, 1 chest, 2 pelvis, 3/4 arms, 5/6 legs.</summary>
    public static int PartOf(WEBone bone)
    {
        if (!bone) return 1;
        WESkeleton sk = bone.Owner;
        int side = sk && (bone == sk.UpperArms[1] || bone == sk.Forearms[1] || bone == sk.Hands[1]
            || bone == sk.Thighs[1] || bone == sk.Shins[1] || bone == sk.Feet[1]) ? 1 : 0;
        switch (bone.Region)
        {
            case WEBodyPart.Head: return 0;
            case WEBodyPart.Chest: return 1;
            case WEBodyPart.Pelvis: return 2;
            case WEBodyPart.UpperArm:
            case WEBodyPart.Forearm:
            case WEBodyPart.Hand: return 3 + side;
            default: return 5 + side;
        }
    }

    public static WEBone BoneOf(WESkeleton body, int part)
    {
        if (!body) return null;
        switch (part)
        {
            case 0: return body.Head;
            case 1: return body.Chest;
            case 2: return body.Pelvis;
            case 3: case 4: return body.UpperArms[part - 3];
            case 5: case 6: return body.Thighs[part - 5];
            default: return null;
        }
    }

    static bool Host => !WENet.IsClient;
    static WEBrain Local => WEBattle.Instance ? WEBattle.Instance.Possessed : null;

    /// <summary>The local player's wound record, null while he has not been hit.</summary>
    public static State Mine { get { State s = Peek(Local); return s != null && s.Hits > 0 ? s : null; } }

    /// <summary>The local player has a treatment in hand.</summary>
    public static bool Busy
    {
        get
        {
            WEBrain me = Local;
            if (!me) return false;
            if (Host) return IsTreating(me);
            State s = Peek(me);
            return s != null && s.Busy;
        }
    }

    /// <summary>The local player must kneel: a wound is not treated standing up.</summary>
    public static bool Kneel => Busy && !IsDown(Local);

    /// <summary>The first-aid menu is open.</summary>
    public static bool MenuOpen { get; private set; }

    /// <summary>The first-aid button's signal: 0 off, 1 (red) he bleeds, 2 (green) a man near him needs care.</summary>
    public static int MedicFlash
    {
        get
        {
            WEBrain me = Local;
            if (!me || !me.Alive) return 0;
            State s = Peek(me);
            if (s != null && s.Mask != 0) return 1;
            return NeedsCareNear(me) ? 2 : 0;
        }
    }

    // ------------------------------------------------------------------ tickets

    /// <summary>Lives each side starts a ticket battle with: 100 tickets per side.</summary>
    public static int StartTickets => 100;

    /// <summary>Lives a side has left: the ticket battle's count, else the start count less its dead.</summary>
    public static int TicketsOf(int team)
    {
        int t = Mathf.Clamp(team, 0, 1);
        Ensure();
        if (WEFrontGame.Active) return WEFrontGame.Instance.Tickets[t];
        return Mathf.Max(0, StartTickets - deaths[t]);
    }

    // ------------------------------------------------------------------ wounds (host)

    /// <summary>
    /// A blow lands on a man: a bullet's energy scale (about 1 for a pistol, 2 for a rifle), or
    /// for a splinter its energy in joules.
    /// </summary>
    public static void Hit(WESoldierBody shooter, WEBone zone, Vector3 point, Vector3 normal, Vector3 dir, float energy, bool exits, bool splinter)
    {
        if (!Host || !zone || !zone.Owner || zone.Lost) return;
        WESoldierBody victim = zone.Owner.GetComponent<WESoldierBody>();
        if (!victim || !victim.Body || victim.Body.Dead) return;
        WEBrain b = victim.Brain;
        float e = splinter ? Mathf.Pow(Mathf.Max(0f, energy) / 486f, 0.6f) : Mathf.Max(0f, energy);
        int part = PartOf(zone);

        WESkin skin = WESkin.Of(victim.Body);
        if (skin) skin.AddWound(zone.transform, point, normal);
        victim.Flinch(zone, dir, Mathf.Clamp(e, 0.2f, 3f));
        if (!b) { victim.Health -= 30f * e; if (victim.Health <= 0f) victim.Kill(); return; }

        State s = Of(b);
        s.Hits++;
        s.HitAt = Time.time;
        s.HitFrom = shooter && shooter.Body && shooter.Body.Chest ? shooter.Body.Chest.Body.position : point - dir.normalized * 10f;
        // A head hit with any real energy is fatal; a graze only stuns.
        if (part == 0 && e > 0.45f && !splinter)
        {
            victim.Kill();
            return;
        }
        float[] trauma = { 60f, 28f, 22f, 10f, 10f, 12f, 12f };
        float[] bleed = { 0.3f, 0.6f, 0.55f, 0.25f, 0.25f, 0.35f, 0.35f };
        float rate = bleed[part] * e * (exits ? 1.3f : 1f) * (splinter ? 0.8f : 1f);
        // Hands and feet bleed little; a thigh carries the big artery.
        if (zone.Region == WEBodyPart.Hand || zone.Region == WEBodyPart.Foot) rate *= 0.4f;
        else if (zone.Region == WEBodyPart.Thigh) rate *= 1.4f;
        s.Bleed[part] += rate;
        s.Hurt[part] = Mathf.Clamp01(s.Hurt[part] + (part >= 3 ? 0.5f : 0.3f) * e);
        s.Wounded = true;
        victim.Health -= trauma[part] * e;
        // A bandage already on that part is soaked through: its care stops.
        if (s.Carer && cares.TryGetValue(s.Carer, out Care c) && c.Part == part) cares.Remove(s.Carer);
        WEHitSound.Grunt(b, zone.transform.position, false);
        if (victim.Health <= 0f) { victim.Kill(); return; }
        Check(b, s);
    }

    public static void KillNow(WESoldierBody victim, WESoldierBody by)
    {
        Ensure();
        if (!Host || !victim || !victim.Body || victim.Body.Dead) return;
        if (by && by != victim) { victim.LastAttacker = by; victim.LastAttackTime = Time.time; }
        victim.Kill();
    }

    /// <summary>A limb torn off by a blast: the stump bleeds hard and the part is lost.</summary>
    public static void LimbLost(WESoldierBody target, WEBone torn, WESoldierBody by)
    {
        if (!Host || !target || !torn || !target.Brain || !target.Body || target.Body.Dead) return;
        if (by && by != target) { target.LastAttacker = by; target.LastAttackTime = Time.time; }
        WEBrain b = target.Brain;
        State s = Of(b);
        int part = PartOf(torn);
        s.Hits++;
        s.HitAt = Time.time;
        s.HitFrom = by && by.Body && by.Body.Chest ? by.Body.Chest.Body.position : torn.transform.position;
        s.Bleed[part] += torn.Region == WEBodyPart.Head ? 50f : 2.5f;
        s.Hurt[part] = 1f;
        s.Wounded = true;
        target.Health -= 25f;
        if (torn.Region == WEBodyPart.Head || target.Health <= 0f) { target.Kill(); return; }
        Check(b, s);
    }

    /// <summary>Host: tells every client a limb was torn off.</summary>
    public static void SeverNet(WESoldierBody target, WEBone torn, Vector3 centre, float power)
    {
        if (!WENet.Active || !WENet.IsHost || !target || !torn || !target.Brain) return;
        ushort id = WENet.HostIdOf(target.Brain);
        if (id == 0) return;
        WENet.BroadcastAll(176, w =>
        {
            w.Write(id); w.Write((byte)Mathf.Clamp(torn.Index, 0, 255));
            WriteVec(w, centre); w.Write(power);
        });
    }

    /// <summary>Down, or dead, once the wounds are past bearing.</summary>
    static void Check(WEBrain b, State s)
    {
        WESoldierBody body = b.Body;
        if (!body || !body.Body || body.Body.Dead) return;
        if (s.Blood <= DeadBlood) { body.Kill(); return; }
        // A man got back on his feet holds on until his blood runs lower.
        float limit = b.Revived ? DownBlood - 15f : DownBlood;
        if (!s.Down && (s.Blood < limit || body.Health < DownHealth)) GoDown(b, s);
    }

    static void GoDown(WEBrain b, State s)
    {
        s.Down = true;
        s.DownSince = Time.time;
        b.Body.Downed = true;
        b.Revived = false;
        BotRelease(b);
        if (cares.TryGetValue(b, out Care c) && c.Patient != b) cares.Remove(b);
        Debug.Log("[WE] blessé : " + b.name + " à terre (sang " + s.Blood.ToString("0") + ", santé " + b.Body.Health.ToString("0") + ")");
    }

    static void GetUp(WEBrain b, State s)
    {
        s.Down = false;
        s.DownSince = -1f;
        b.Body.Downed = false;
        b.Revived = true;
        Debug.Log("[WE] blessé : " + b.name + " se relève");
    }

    // ------------------------------------------------------------------ first aid (host)

    /// <summary>The item a carer would use on a patient, -1 when he has nothing that helps.</summary>
    static int ItemFor(WEBrain carer, State s, out int part)
    {
        part = s.WorstBleed;
        if (part == 1 && !s.SealedChest && carer.Seals > 0) return Seal;
        if (part >= 3 && s.Bleed[part] > 0.3f && carer.Tourniquets > 0) return Tourniquet;
        if (part >= 0 && carer.Bandages > 0) return Bandage;
        if (part >= 3 && carer.Tourniquets > 0) return Tourniquet;
        part = -1;
        if (s.Down && s.Blood < DownBlood && carer.FluidBags > 0) return Fluids;
        if (s.Down && carer.Injectors > 0) return Injector;
        return -1;
    }

    static bool Begin(WEBrain carer, WEBrain patient, int item, int part)
    {
        if (!carer || !carer.Alive || !patient || !patient.Alive || item < 0 || cares.ContainsKey(carer)) return false;
        State s = Of(patient);
        if (s.Carer && s.Carer != carer && cares.ContainsKey(s.Carer)) return false;
        if (carer != patient && (IsDown(carer) || (carer.Here - patient.Here).magnitude > Reach + 0.6f)) return false;
        if (item == Bandage && (carer.Bandages <= 0 || part < 0 || s.Bleed[part] <= 0f)) return false;
        if (item == Tourniquet && (carer.Tourniquets <= 0 || part < 3 || s.Bleed[part] <= 0f)) return false;
        if (item == Injector && carer.Injectors <= 0) return false;
        if (item == Seal && (carer.Seals <= 0 || s.SealedChest || s.Hurt[1] <= 0f)) return false;
        if (item == Needle && (carer.Needles <= 0 || s.Decompressed || s.Hurt[1] <= 0f)) return false;
        if (item == Splint && (carer.Splints <= 0 || part < 3 || s.Splinted[part] || s.Hurt[part] <= 0f)) return false;
        if (item == Fluids && (carer.FluidBags <= 0 || s.Blood >= 100f)) return false;
        float time = ItemTime[item] * (carer.Duty == WEBrain.Role.Medic ? 0.7f : 1f) * (carer == patient ? 1.35f : 1f);
        cares[carer] = new Care { Carer = carer, Patient = patient, Item = item, Part = part, Start = Time.time, Time = time };
        s.Carer = carer;
        s.Treating = true;
        if (carer != patient) BotRelease(carer);
        return true;
    }

    static void Finish(Care c)
    {
        State s = Of(c.Patient);
        WEBrain carer = c.Carer;
        switch (c.Item)
        {
            case Bandage:
                carer.Bandages = Mathf.Max(0, carer.Bandages - 1);
                s.Bleed[c.Part] = 0f;
                break;
            case Tourniquet:
                carer.Tourniquets = Mathf.Max(0, carer.Tourniquets - 1);
                s.Bleed[c.Part] = 0f;
                // The limb is bound off and numb.
                s.Hurt[c.Part] = Mathf.Max(s.Hurt[c.Part], 0.6f);
                break;
            case Seal:
                carer.Seals = Mathf.Max(0, carer.Seals - 1);
                s.SealedChest = true;
                s.Bleed[1] *= 0.2f;
                break;
            case Needle:
                carer.Needles = Mathf.Max(0, carer.Needles - 1);
                s.Decompressed = true;
                s.Hurt[1] *= 0.5f;
                if (c.Patient.Body) c.Patient.Body.Health = Mathf.Min(100f, c.Patient.Body.Health + 10f);
                break;
            case Splint:
                carer.Splints = Mathf.Max(0, carer.Splints - 1);
                s.Splinted[c.Part] = true;
                s.Hurt[c.Part] *= 0.5f;
                break;
            case Fluids:
                carer.FluidBags = Mathf.Max(0, carer.FluidBags - 1);
                // The bag runs in over the next seconds (WEBrain.TransfuseStep).
                c.Patient.TransfusionLeft += BagBlood;
                break;
            default:
                carer.Injectors = Mathf.Max(0, carer.Injectors - 1);
                WESoldierBody body = c.Patient.Body;
                if (body) body.Health = Mathf.Max(body.Health, Mathf.Min(70f, body.Health + 25f));
                for (int i = 0; i < Parts; i++) s.Hurt[i] *= 0.7f;
                break;
        }
        s.Wounded = s.Mask != 0;
        s.TreatedAt = Time.time;
        // A man down who is looked after lives on.
        if (s.Down) s.DownSince = Time.time;
        if (s.Down && s.Mask == 0 && s.Blood >= DownBlood - 10f && c.Patient.Body && c.Patient.Body.Health >= DownHealth)
            GetUp(c.Patient, s);
        Debug.Log("[WE] soins : " + carer.name + " → " + c.Patient.name + " : " + ItemNames[c.Item]);
    }

    /// <summary>
    /// Host: a carer starts a given item on a patient (part -1: the part that needs it most);
    /// false when it does not apply or he lacks it.
    /// </summary>
    public static bool Give(WEBrain carer, WEBrain patient, int item, int part)
    {
        if (!Host || !patient || item < 0 || item > Fluids) return false;
        State s = Of(patient);
        if (part < 0) part = item == Tourniquet || item == Splint ? WorstLimb(s, item == Splint) : item == Seal || item == Needle ? 1 : s.WorstBleed;
        return Begin(carer, patient, item, part);
    }

    /// <summary>Blood given back to a man, percent; the amount taken.</summary>
    public static float AddBlood(WEBrain b, float amount)
    {
        State s = Peek(b);
        if (s == null || amount <= 0f) return 0f;
        float took = Mathf.Min(amount, 100f - s.Blood);
        s.Blood += took;
        return took;
    }

    /// <summary>A bot treats a patient with what he judges best; false when he cannot.</summary>
    public static bool BotTreat(WEBrain medic, WEBrain patient)
    {
        if (!Host || !medic || !patient || !patient.Alive) return false;
        State s = Of(patient);
        int item = ItemFor(medic, s, out int part);
        return Begin(medic, patient, item, part);
    }

    /// <summary>A rescuer takes hold of a man down to drag him; false when he cannot.</summary>
    public static bool BotDrag(WEBrain rescuer, WEBrain patient)
    {
        if (!Host || !rescuer || !rescuer.Alive || !patient || !patient.Alive || rescuer == patient) return false;
        State s = Peek(patient);
        if (s == null || !s.Down || IsDown(rescuer) || (s.DraggedBy && s.DraggedBy != rescuer && drags.ContainsKey(s.DraggedBy))) return false;
        if ((rescuer.Here - patient.Here).magnitude > Reach) return false;
        if (cares.TryGetValue(rescuer, out Care c) && c.Patient != rescuer) cares.Remove(rescuer);
        drags[rescuer] = patient;
        s.DraggedBy = rescuer;
        return true;
    }

    public static void BotRelease(WEBrain b)
    {
        if (!b || !drags.TryGetValue(b, out WEBrain patient)) return;
        drags.Remove(b);
        State s = Peek(patient);
        if (s != null && s.DraggedBy == b) s.DraggedBy = null;
    }

    /// <summary>A man bandages his own worst wound.</summary>
    public static void StartBandage(WEBrain b)
    {
        if (!Host || !b || !b.Alive) return;
        State s = Peek(b);
        if (s == null || IsTreating(b)) return;
        if (s.Down) { Tell(b, "You are down: call a medic"); return; }
        int part = s.WorstBleed;
        if (part < 0) return;
        int item = b.Bandages > 0 ? Bandage : b.Tourniquets > 0 && WorstLimb(s) >= 0 ? Tourniquet : -1;
        if (item == Tourniquet) part = WorstLimb(s);
        if (!Begin(b, b, item, part)) Tell(b, item < 0 ? "No bandage left" : "Cannot bandage now");
    }

    /// <summary>A player asks for a treatment: request 60 carries the patient's id, the item and the part.</summary>
    public static void ServerRequest(WEBrain b, BinaryReader r)
    {
        ushort id = r.ReadUInt16();
        int item = r.ReadByte();
        int part = (sbyte)r.ReadByte();
        WEBrain patient = id == 0 ? b : WENet.HostBrain(id);
        Treat(b, patient, item, part);
    }

    /// <summary>Host: a player treats a man with the item of his choice (255 = drag or let go).</summary>
    static void Treat(WEBrain carer, WEBrain patient, int item, int part)
    {
        if (!carer || !carer.Alive || !patient) return;
        if (item == 255)
        {
            if (Dragging(carer)) BotRelease(carer);
            else if (!BotDrag(carer, patient)) Tell(carer, "Too far to grab");
            return;
        }
        if (item > Fluids) return;
        if (!Give(carer, patient, item, part)) Tell(carer, "Cannot use the " + ItemNames[item].ToLowerInvariant() + " now");
    }

    /// <summary>The limb bleeding most, or with broken set, the worst hurt limb not yet splinted.</summary>
    static int WorstLimb(State s, bool broken = false)
    {
        int w = -1;
        for (int i = 3; i < Parts; i++)
        {
            float v = broken ? (s.Splinted[i] ? 0f : s.Hurt[i]) : s.Bleed[i];
            float wv = w < 0 ? 0f : broken ? s.Hurt[w] : s.Bleed[w];
            if (v > 0f && v > wv) w = i;
        }
        return w;
    }

    static void Tell(WEBrain b, string text)
    {
        if (b && b.PlayerControlled && WEBattle.Instance && b == WEBattle.Instance.Possessed) WEBattle.Instance.Notice?.Invoke(text);
        else if (b && WENet.Active && WENet.IsHost) WENet.TellPlayerOf(b, text);
    }

    // ------------------------------------------------------------------ input

    static float localBandage = -10f, localInject = -10f, localMedic = -10f;
    static bool localDrag;

    /// <summary>The bandage key: treats what needs it, or opens the first-aid menu when there is a choice.</summary>
    public static void BandagePressed()
    {
        WEBrain me = Local;
        if (!me || !me.Alive) return;
        if (MenuOpen) { CloseMenu(); return; }
        BuildMenu(me);
        if (menu.Count == 0) { WEBattle.Instance.Notice?.Invoke("Nothing to treat"); return; }
        // A single choice is taken at once.
        if (menu.Count == 1) { Choose(0); return; }
        MenuOpen = true;
        WECursor.lockState = CursorLockMode.None;
        WECursor.visible = true;
    }

    /// <summary>
    /// For the local player, puts his first-aid presses into his command; on the host, serves
    /// the presses the command carries; and keeps a man down, treating or dragging from doing
    /// what he cannot.
    /// </summary>
    public static void FilterInput(WEBrain b, ref WEInput input)
    {
        if (!b) return;
        Ensure();
        if (b == Local)
        {
            input.BandageAt = Mathf.Max(input.BandageAt, localBandage);
            input.InjectAt = Mathf.Max(input.InjectAt, localInject);
            input.MedicAt = Mathf.Max(input.MedicAt, localMedic);
            input.Drag |= localDrag;
            localDrag = false;
        }
        if (Host)
        {
            served.TryGetValue(b, out Vector3 last);
            if (input.BandageAt > last.x) { last.x = input.BandageAt; StartBandage(b); }
            if (input.InjectAt > last.y) { last.y = input.InjectAt; Treat(b, b, Injector, -1); }
            if (input.MedicAt > last.z) { last.z = input.MedicAt; b.CallMedic(); }
            served[b] = last;
            if (input.Drag)
            {
                WEBrain near = DownNear(b);
                if (Dragging(b)) BotRelease(b);
                else if (near) BotDrag(b, near);
            }
        }
        State s = Peek(b);
        bool busy = Host ? IsTreating(b) : s != null && s.Busy;
        bool dragging = Host ? Dragging(b) : b == Local && localDragging;
        if (s != null && s.Down)
        {
            input.Move = Vector3.zero;
            input.Run = input.Aim = input.Fire = input.Jump = input.Throw = input.Reload = input.Crouch = false;
            input.Weapon = 0;
        }
        else if (busy)
        {
            input.Move = Vector3.zero;
            input.Run = input.Aim = input.Fire = input.Jump = input.Throw = false;
            input.Crouch = true;
            input.Weapon = 0;
        }
        else if (dragging)
        {
            input.Run = input.Aim = input.Fire = input.Jump = input.Throw = false;
        }
    }

    static WEBrain DownNear(WEBrain b)
    {
        WEBrain best = null;
        float bestD = Reach;
        foreach (KeyValuePair<WEBrain, State> kv in states)
        {
            WEBrain o = kv.Key;
            if (!o || o == b || !o.Alive || !kv.Value.Down || o.Team != b.Team) continue;
            float d = (o.Here - b.Here).magnitude;
            if (d < bestD) { bestD = d; best = o; }
        }
        return best;
    }

    static bool NeedsCareNear(WEBrain me)
    {
        foreach (KeyValuePair<WEBrain, State> kv in states)
        {
            WEBrain o = kv.Key;
            if (o && o != me && o.Alive && o.Team == me.Team && (kv.Value.Down || kv.Value.Mask != 0)
                && (o.Here - me.Here).magnitude < Reach) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ the first-aid menu

    struct Choice { public string Text; public WEBrain Patient; public int Item, Part; }
    static readonly List<Choice> menu = new List<Choice>();

    static void BuildMenu(WEBrain me)
    {
        menu.Clear();
        State mine = Peek(me);
        if (mine != null && mine.Mask != 0)
        {
            if (me.Bandages > 0) menu.Add(new Choice { Text = "Bandage yourself", Patient = me, Item = Bandage, Part = -2 });
            if (me.Tourniquets > 0 && WorstLimb(mine) >= 0) menu.Add(new Choice { Text = "Tourniquet on your limb", Patient = me, Item = Tourniquet, Part = -1 });
        }
        if (mine != null && mine.Hits > 0 && me.Injectors > 0) menu.Add(new Choice { Text = "Injector", Patient = me, Item = Injector, Part = -3 });
        foreach (KeyValuePair<WEBrain, State> kv in states)
        {
            WEBrain o = kv.Key;
            State s = kv.Value;
            if (!o || o == me || !o.Alive || o.Team != me.Team || (o.Here - me.Here).magnitude > Reach) continue;
            if (s.Mask != 0 && me.Bandages > 0) menu.Add(new Choice { Text = "Bandage " + o.name, Patient = o, Item = Bandage, Part = -1 });
            if (WorstLimb(s) >= 0 && me.Tourniquets > 0) menu.Add(new Choice { Text = "Tourniquet on " + o.name, Patient = o, Item = Tourniquet, Part = -1 });
            if (s.Down && me.Injectors > 0) menu.Add(new Choice { Text = "Inject " + o.name, Patient = o, Item = Injector, Part = -1 });
            if (s.Down) menu.Add(new Choice { Text = (Dragging(me) ? "Let go of " : "Drag ") + o.name, Patient = o, Item = 255, Part = -1 });
        }
        if (mine != null && mine.Hits > 0) menu.Add(new Choice { Text = "Call a medic", Patient = me, Item = -1, Part = -1 });
        // Five keys (5 to 9) choose.
        if (menu.Count > 5) menu.RemoveRange(5, menu.Count - 5);
    }

    static void Choose(int i)
    {
        Choice c = menu[i];
        WEBrain me = Local;
        CloseMenu();
        if (!me) return;
        // Presses the command carries: own bandage, own injector, medic call.
        if (c.Patient == me && c.Item == Bandage && c.Part == -2) { localBandage = Time.time; return; }
        if (c.Patient == me && c.Item == Injector) { localInject = Time.time; return; }
        if (c.Item == -1) { localMedic = Time.time; return; }
        if (c.Item == 255 && Host) { localDrag = true; return; }
        // The rest names its patient: the host serves it at once, a client asks.
        if (Host) { Treat(me, c.Patient, c.Item, c.Part); return; }
        ushort id = c.Patient == me ? (ushort)0 : WENet.PuppetIdOf(c.Patient);
        byte item = (byte)c.Item;
        sbyte part = (sbyte)c.Part;
        WENet.Request(60, w => { w.Write(id); w.Write(item); w.Write(part); });
    }

    static void CloseMenu()
    {
        MenuOpen = false;
        WEBattle battle = WEBattle.Instance;
        if (battle && battle.Mode == WEBattle.ViewMode.Possessed && !WEPc.Free)
        {
            WECursor.lockState = CursorLockMode.Locked;
            WECursor.visible = false;
        }
    }

    // ------------------------------------------------------------------ the step (host)

    static void Ensure()
    {
        if (!runner) runner = new GameObject("WE health").AddComponent<Runner>();
    }

    static float nextOwner, nextOthers;

    static void Step(float dt)
    {
        // Deaths count against their side's tickets, once each.
        foreach (WEBrain b in WEBrain.All)
        {
            if (!b || !b.Body || !b.Body.Body) continue;
            if (!b.Alive)
            {
                if (deadSeen.Add(b)) deaths[Mathf.Clamp(b.Team, 0, 1)]++;
                continue;
            }
            // A man lying alive holds his head better than a dead one.
            b.Body.Body.GroundNeck(b.Body.Phase == WEBodyPhase.OnGround || b.Body.Phase == WEBodyPhase.Falling);
        }
        scratch.Clear();
        scratch.AddRange(states.Keys);
        foreach (WEBrain b in scratch)
        {
            State s = states[b];
            if (!b || !b.Body || !b.Alive)
            {
                states.Remove(b);
                cares.Remove(b);
                BotRelease(b);
                served.Remove(b);
                continue;
            }
            float loss = s.BleedTotal * dt;
            if (loss > 0f)
            {
                s.Blood = Mathf.Max(0f, s.Blood - loss);
                s.MinBlood = Mathf.Min(s.MinBlood, s.Blood);
                // Small wounds clot over a couple of minutes; an artery does not.
                for (int i = 0; i < Parts; i++)
                {
                    if (s.Bleed[i] <= 0f || s.Bleed[i] > 1.5f) continue;
                    s.Bleed[i] *= Mathf.Exp(-dt / 120f);
                    if (s.Bleed[i] < 0.02f) s.Bleed[i] = 0f;
                }
                s.Wounded = s.Mask != 0;
            }
            if (b.TransfusionLeft > 0f) WEBrain.TransfuseStep(b, dt);
            Limbs(b, s);
            if (s.Down && Time.time - s.DownSince > DownLimit)
            {
                Debug.Log("[WE] blessé : " + b.name + " meurt à terre");
                b.Body.Kill();
                continue;
            }
            Check(b, s);
            if (!b.Alive) continue;
            s.Treating = s.Carer && cares.TryGetValue(s.Carer, out Care on) && on.Patient == b;
            if (!s.Treating) s.Carer = null;
            if (!b.PlayerControlled && !WENet.IsPlayerSoldier(b)) SelfCare(b, s);
        }
        Cares();
        Drags(dt);
        if (WENet.Active && WENet.IsHost) Send();
    }

    /// <summary>Hurt limbs lose their grip and their hold on the ground.</summary>
    static void Limbs(WEBrain b, State s)
    {
        WESkeleton sk = b.Body.Body;
        if (b.Body.Downed) return;
        for (int side = 0; side < 2; side++)
        {
            float arm = Mathf.Lerp(1f, 0.3f, s.Hurt[3 + side]);
            float leg = Mathf.Lerp(1f, 0.35f, s.Hurt[5 + side]);
            if (sk.UpperArms[side]) sk.UpperArms[side].Strength = arm;
            if (sk.Forearms[side]) sk.Forearms[side].Strength = arm;
            if (sk.Thighs[side]) sk.Thighs[side].Strength = leg;
            if (sk.Shins[side]) sk.Shins[side].Strength = leg;
            if (sk.Feet[side]) sk.Feet[side].Strength = leg;
        }
    }

    /// <summary>A bot out of the fight sees to his own wounds.</summary>
    static void SelfCare(WEBrain b, State s)
    {
        if (s.Down || IsTreating(b) || s.Treating || Dragging(b) || b.EnemyVisible || Time.time - s.HitAt < 3f) return;
        if (b.Body.Phase != WEBodyPhase.Walking) return;
        if (s.Mask != 0 && (b.Bandages > 0 || (b.Tourniquets > 0 && WorstLimb(s) >= 0))) StartBandage(b);
        else if (b.Body.Health < 40f && b.Injectors > 0) Begin(b, b, Injector, -1);
    }

    static void Cares()
    {
        scratch.Clear();
        scratch.AddRange(cares.Keys);
        foreach (WEBrain carer in scratch)
        {
            Care c = cares[carer];
            bool broken = !carer || !carer.Alive || !c.Patient || !c.Patient.Alive
                || (carer != c.Patient && (IsDown(carer) || (carer.Here - c.Patient.Here).magnitude > Reach + 0.8f))
                || (carer == c.Patient && IsDown(carer) && c.Item != Injector);
            if (broken)
            {
                cares.Remove(carer);
                continue;
            }
            if (Time.time - c.Start < c.Time) continue;
            cares.Remove(carer);
            Finish(c);
        }
    }

    static void Drags(float dt)
    {
        scratch.Clear();
        scratch.AddRange(drags.Keys);
        foreach (WEBrain rescuer in scratch)
        {
            WEBrain patient = drags[rescuer];
            if (!rescuer || !rescuer.Alive || IsDown(rescuer) || !patient || !patient.Alive || !IsDown(patient)
                || (rescuer.Here - patient.Here).magnitude > 3.5f)
            {
                BotRelease(rescuer);
                continue;
            }
            // The patient is pulled by the shoulders to just in front of his rescuer.
            WESkeleton sk = patient.Body.Body;
            Vector3 grip = rescuer.Here;
            Vector3 toward = patient.Here - grip;
            toward.y = 0f;
            Vector3 goal = grip + (toward.sqrMagnitude > 0.01f ? toward.normalized : -rescuer.transform.forward) * 0.75f;
            foreach (WEBone part in new[] { sk.Chest, sk.Pelvis })
            {
                if (!part || !part.Body || part.Body.isKinematic) continue;
                Vector3 off = goal - part.Body.position;
                off.y = 0f;
                Vector3 want = Vector3.ClampMagnitude(off * 4f, 2f);
                Vector3 v = part.Body.velocity;
                part.Body.velocity = new Vector3(Mathf.Lerp(v.x, want.x, 0.3f), v.y, Mathf.Lerp(v.z, want.z, 0.3f));
            }
        }
    }

    // ------------------------------------------------------------------ network

    static void WriteVec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    static Vector3 ReadVec(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    static void WriteHurt(BinaryWriter w, State s) { for (int i = 0; i < Parts; i++) w.Write((byte)Mathf.RoundToInt(s.Hurt[i] * 255f)); }
    static void SetMask(State s, int mask) { for (int i = 0; i < Parts; i++) s.Bleed[i] = (mask & (1 << i)) != 0 ? Mathf.Max(s.Bleed[i], 0.1f) : 0f; }

    static int Flags(WEBrain b, State s) =>
        (s.Down ? 1 : 0) | (s.Treating ? 2 : 0) | (s.Wounded ? 4 : 0) | (IsTreating(b) ? 8 : 0) | (Dragging(b) ? 16 : 0);

    static void ReadFlags(State s, int f)
    {
        s.Down = (f & 1) != 0; s.Treating = (f & 2) != 0; s.Wounded = (f & 4) != 0; s.Busy = (f & 8) != 0;
    }

    /// <summary>Host: every player his own state and his patient's, everyone the hurt men.</summary>
    static void Send()
    {
        if (Time.time >= nextOwner)
        {
            nextOwner = Time.time + 0.25f;
            foreach (KeyValuePair<WEBrain, State> kv in states)
            {
                WEBrain b = kv.Key;
                State s = kv.Value;
                if (!b || !WENet.IsPlayerSoldier(b)) continue;
                cares.TryGetValue(b, out Care c);
                WENet.ToOwner(b, 171, w =>
                {
                    w.Write((byte)Flags(b, s));
                    w.Write(s.Blood); w.Write(s.MinBlood);
                    w.Write((byte)Mathf.Clamp(s.Hits, 0, 255));
                    w.Write((byte)s.Mask);
                    WriteHurt(w, s);
                    WriteVec(w, s.HitFrom);
                    w.Write(Time.time - s.HitAt);
                    w.Write(c != null ? c.Progress : 0f);
                    w.Write((sbyte)(c != null ? c.Item : -1));
                });
                ushort pid = c != null && c.Patient != b ? WENet.HostIdOf(c.Patient) : (ushort)0;
                State ps = pid != 0 ? Peek(c.Patient) : null;
                WENet.ToOwner(b, 173, w =>
                {
                    w.Write(pid);
                    if (pid == 0) return;
                    w.Write((byte)c.Item); w.Write(c.Progress);
                    w.Write(ps != null ? ps.Blood : 100f);
                    w.Write((byte)(ps != null ? ps.Mask : 0));
                });
            }
        }
        if (Time.time >= nextOthers)
        {
            nextOthers = Time.time + 0.5f;
            var list = new List<KeyValuePair<ushort, State>>();
            foreach (KeyValuePair<WEBrain, State> kv in states)
            {
                ushort id = kv.Key ? WENet.HostIdOf(kv.Key) : (ushort)0;
                if (id != 0) list.Add(new KeyValuePair<ushort, State>(id, kv.Value));
            }
            WENet.BroadcastAll(175, w =>
            {
                w.Write((ushort)list.Count);
                foreach (KeyValuePair<ushort, State> e in list)
                {
                    State s = e.Value;
                    w.Write(e.Key);
                    w.Write((byte)((s.Down ? 1 : 0) | (s.Treating ? 2 : 0) | (s.Wounded ? 4 : 0)));
                    w.Write((byte)s.Mask);
                    w.Write((byte)Mathf.Clamp(s.Hits, 0, 255));
                    w.Write(s.MinBlood);
                    WriteHurt(w, s);
                }
            });
        }
    }

    /// <summary>Client, message 171: his own soldier's state.</summary>
    public static void Read(BinaryReader r)
    {
        Ensure();
        int flags = r.ReadByte();
        float blood = r.ReadSingle(), minBlood = r.ReadSingle();
        int hits = r.ReadByte(), mask = r.ReadByte();
        var hurt = new byte[Parts];
        for (int i = 0; i < Parts; i++) hurt[i] = r.ReadByte();
        Vector3 from = ReadVec(r);
        float age = r.ReadSingle();
        float progress = r.ReadSingle();
        int item = r.ReadSByte();
        WEBrain me = Local;
        if (!me) return;
        State s = Of(me);
        ReadFlags(s, flags);
        s.Blood = blood; s.MinBlood = minBlood; s.Hits = hits;
        SetMask(s, mask);
        for (int i = 0; i < Parts; i++) s.Hurt[i] = hurt[i] / 255f;
        s.HitFrom = from;
        s.HitAt = Time.time - age;
        s.CareProgress = progress;
        s.CareItem = item;
        localDragging = (flags & 16) != 0;
    }

    static bool localDragging;
    static WEBrain target;
    static int targetItem;
    static float targetProgress, targetBlood;

    /// <summary>Client, message 173: the man his player is treating.</summary>
    public static void ReadTarget(BinaryReader r)
    {
        ushort id = r.ReadUInt16();
        if (id == 0) { target = null; return; }
        targetItem = r.ReadByte();
        targetProgress = r.ReadSingle();
        targetBlood = r.ReadSingle();
        int mask = r.ReadByte();
        target = WENet.ClientBrain(id);
        if (target) SetMask(Of(target), mask);
    }

    /// <summary>Client, message 175: every hurt man; anyone not listed is whole.</summary>
    public static void ReadOthers(BinaryReader r)
    {
        Ensure();
        int n = r.ReadUInt16();
        var seen = new HashSet<WEBrain>();
        for (int k = 0; k < n; k++)
        {
            ushort id = r.ReadUInt16();
            int flags = r.ReadByte(), mask = r.ReadByte(), hits = r.ReadByte();
            float minBlood = r.ReadSingle();
            var hurt = new byte[Parts];
            for (int i = 0; i < Parts; i++) hurt[i] = r.ReadByte();
            WEBrain b = WENet.ClientBrain(id);
            // His own soldier comes with message 171.
            if (!b || b == Local) continue;
            State s = Of(b);
            s.Down = (flags & 1) != 0; s.Treating = (flags & 2) != 0; s.Wounded = (flags & 4) != 0;
            SetMask(s, mask);
            s.Hits = hits;
            s.MinBlood = minBlood;
            for (int i = 0; i < Parts; i++) s.Hurt[i] = hurt[i] / 255f;
            seen.Add(b);
        }
        scratch.Clear();
        foreach (WEBrain b in states.Keys) if (!b || (b != Local && !seen.Contains(b))) scratch.Add(b);
        foreach (WEBrain b in scratch) states.Remove(b);
    }

    /// <summary>Client, message 176: a limb torn off on the host.</summary>
    public static void ReadSever(BinaryReader r)
    {
        ushort id = r.ReadUInt16();
        int bone = r.ReadByte();
        Vector3 centre = ReadVec(r);
        float power = r.ReadSingle();
        WEBrain b = WENet.ClientBrain(id);
        WESkeleton sk = b && b.Body ? b.Body.Body : null;
        if (!sk || bone >= sk.Parts.Count) return;
        WECombat.TearOff(b.Body, sk.Parts[bone], centre, power, null);
    }

    // ------------------------------------------------------------------ runner

    /// <summary>Runs the wounds each physics step and draws the first-aid menu and progress.</summary>
    sealed class Runner : MonoBehaviour
    {
        GUIStyle box, item;

        void FixedUpdate()
        {
            if (Host) Step(Time.fixedDeltaTime);
        }

        void Update()
        {
            if (!MenuOpen) return;
            WEBrain me = Local;
            if (!me || !me.Alive || Input.GetKeyDown(KeyCode.Escape)) { CloseMenu(); return; }
            for (int i = 0; i < menu.Count; i++)
                if (WETouch.GetKeyDown(KeyCode.Alpha5 + i)) { Choose(i); return; }
        }

        void OnDestroy()
        {
            if (runner != this) return;
            runner = null;
            states.Clear(); cares.Clear(); drags.Clear(); served.Clear(); deadSeen.Clear();
            deaths[0] = deaths[1] = 0;
            MenuOpen = false;
            target = null;
        }

        void OnGUI()
        {
            WEBrain me = Local;
            if (!me || !me.Alive) return;
            if (box == null)
            {
                box = new GUIStyle(GUI.skin.box) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                item = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            }
            float w = 320f, h = 34f;
            float x = (Screen.width - w) * 0.5f;
            if (MenuOpen)
            {
                float y = Screen.height * 0.5f - (menu.Count + 1) * h * 0.5f;
                GUI.Box(new Rect(x, y, w, h), WELang.T("First aid"), box);
                for (int i = 0; i < menu.Count; i++)
                    if (GUI.Button(new Rect(x, y + (i + 1) * h, w, h - 2f), (5 + i) + "  " + WELang.T(menu[i].Text), item))
                    {
                        Choose(i);
                        return;
                    }
            }
            // The treatment in hand, as a bar.
            string what = null;
            float progress = 0f;
            if (Host && cares.TryGetValue(me, out Care c))
            {
                what = ItemNames[c.Item] + (c.Patient != me ? " - " + c.Patient.name : "");
                progress = c.Progress;
            }
            else if (!Host)
            {
                State s = Peek(me);
                if (target) { what = ItemNames[Mathf.Clamp(targetItem, 0, Fluids)] + " - " + target.name + " (" + targetBlood.ToString("0") + "%)"; progress = targetProgress; }
                else if (s != null && s.Busy && s.CareItem >= 0) { what = ItemNames[Mathf.Clamp(s.CareItem, 0, Fluids)]; progress = s.CareProgress; }
            }
            else if (Dragging(me)) what = "Dragging " + drags[me].name;
            if (!Host && localDragging && what == null) what = "Dragging";
            if (what == null) return;
            Rect bar = new Rect(x, Screen.height * 0.72f, w, 24f);
            GUI.Box(bar, "", box);
            if (progress > 0f) GUI.Box(new Rect(bar.x, bar.y, bar.width * progress, bar.height), "", box);
            GUI.Label(bar, WELang.T(what), box);
        }
    }
}
