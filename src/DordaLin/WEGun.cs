using System.Collections.Generic;
using UnityEngine;
namespace DordaLin {

public sealed class WEGun : MonoBehaviour
{
    // Open sights of the built rifle, in its own space.
    public static readonly Vector3 FrontSightTip = new Vector3(0f, 0.1039f, 0.56f);
    public static readonly Vector3 RearSightTop = new Vector3(0f, 0.1086f, 0.19f);
    public static readonly Vector3 BoltRest = new Vector3(0.0195f, 0.052f, 0.125f);
    public const float SupportReach = 0.36f;
    public const float DrivenSupport = 0.28f;
    public WESoldierBody Owner;
    public bool Held { get; private set; } = true;
    public bool Stowed { get; private set; }
    public float Mass = 3.4f, SlingLength = 0.34f;
    public Vector3 LooseColliderCenter = new Vector3(0f, 0.03f, 0.18f),
                   LooseColliderSize = new Vector3(0.06f, 0.14f, 0.9f);
    public bool UseSling;
    [Range(0.04f, 0.25f)] public float EyeRelief = 0.09f;
    public int Rounds = -1;
    public int ShotsFired;
    public bool ReloadFromEmpty;
    public int ReloadCount;
    WEWeaponDef def;
    WEWeaponKit kit;
    Transform magazine, bolt;
    Vector3 boltHome = BoltRest;
    Transform loadedGrenade;           // launcher: round seen in the tube
    float reloadStart = -10f, reloadDuration;
    float lastShot = -10f, lastReloadT;
    bool chambered = true, magazineOut;
    bool sizzled, clattered;
    float nextWisp, nextClatter;
    Vector3 aimPoint;
    float aimedAt = -10f, steadiness, weld;
    Quaternion weldAim = Quaternion.identity;
    bool weldLive;
    Vector3 restSupport;
    float restAt = -10f, restBlend, reloadBlend;
    // Driven pose: the owner's eye plants the rifle and its rotation follows
    // the look, with the barrel trailing on its own inertia.
    Vector3 eyeGrip;
    Quaternion eyeRotation;
    float eyeAt = -10f;
    Quaternion swing = Quaternion.identity;
    Quaternion lastEye;
    Vector3 swingSpeed;
    float drive;            // 0..1, eased between welded carry and eye-driven
    bool swingLive, eyeLive;
    public Quaternion Lag { get; private set; } = Quaternion.identity;
    float blend = 1f;
    Vector3 kick, kickSpeed;
    float swaySeed;
    Vector3 fromPos;
    Quaternion fromRot;
    Rigidbody body;
    BoxCollider shape, magShape;
    ConfigurableJoint sling;
    float droppedAt = -10f;
    static readonly Dictionary<Mesh, (Vector3[] points, Vector3[] normals)> surface =
        new Dictionary<Mesh, (Vector3[], Vector3[])>();
    BoxCollider bloodSurface;
    /// <summary>
    /// Raycast mask for every layer except 2 and 8; layer 2 is Unity's built-in Ignore Raycast
    /// layer.
    /// </summary>
    const int Solid = ~(1 << 2 | 1 << 8);
    Object rearFor;
    float rearZ = -0.3f;
    // The rearmost point of the weapon's meshes, bolt excluded, in this
    // weapon's own space. Cached per weapon.
    public float RearZ
    {
        get
        {
            // The cache is keyed on the kit, or on this gun when it has none, so a model swap
            // through SetWeapon recomputes it.
            var key = kit ? (Object)kit : this;
            if (rearFor == key) return rearZ;
            rearFor = key;
            float rear = 0f; bool any = false;
            // Eight corners per mesh bounds, clamped to a rifle's length.
            foreach (var f in GetComponentsInChildren<MeshFilter>(true))
            {
                if (!f.sharedMesh || f.name == "Bolt" || f.name.StartsWith("(old)")) continue;
                var b = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    float z = transform.InverseTransformPoint(f.transform.TransformPoint(corner)).z;
                    if (!any || z < rear) { rear = z; any = true; }
                }
            }
            // Kept between 0.7 m behind the origin and the origin itself; with no usable mesh it
            // falls back to −0.3.
            rearZ = any ? Mathf.Clamp(rear, -0.7f, 0f) : -0.3f;
            return rearZ;
        }
    }

    public bool Slung => !Held && sling;
    public bool Settled => !Held && body && !sling
        && body.velocity.sqrMagnitude < 0.04f && Time.time - droppedAt > 0.6f;

    public WEWeaponDef Def => def ?? (def = WEWeaponList.Get("ak74"));
    public bool Pistol => Def.Pistol;
    public bool Launcher => Def.Class == WEWeaponClass.Launcher;
    /// <summary>
    /// Rounds below zero means the count is not tracked: the weapon always reads as a full
    /// magazine, and Fired never lowers it.
    /// </summary>
    public int Loaded => Rounds < 0 ? Def.Magazine : Rounds;
    public WEWeaponKit Kit => kit;
    public float Heat { get; private set; }
    public float LastShotAt => lastShot;
    public bool LockedBack => Pistol && Rounds == 0;
    public bool Driven => drive > 0.5f;       // the body is holding it
    public float RestBlend => restBlend;
    public bool Rested => !Pistol && Time.time - restAt < 0.15f;
    /// <summary>
    /// Zero outside a reload. Callers treat t == 0 as "not reloading", so the window closes on its
    /// own once the duration passes.
    /// </summary>
    public float ReloadProgress => Time.time < reloadStart + reloadDuration
        ? (Time.time - reloadStart) / reloadDuration : 0f;

    /// <summary>
    /// Aim has to be repeated every frame; 0.12 s after the last call the weld starts to fade.
    /// </summary>
    bool Aiming => Time.time - aimedAt < 0.12f;

    // Only a measured model supplies its own geometry.
    WEWeaponKit Geometry => kit != null && kit.Measured ? kit : null;

    // Model rifles are aligned from bore centreline, own rear-sight/optic line,
    // and support/grip center. Built-in carrier rifles keep their micro rig.
    public Vector3 MuzzleLocal => Geometry ? Geometry.Muzzle : new Vector3(0f, 0.055f, 0.65f);
    public Vector3 SupportLocal => Geometry ? Geometry.Support : new Vector3(0f, 0f, DrivenSupport);
    public float Reach => Pistol ? 0.05f
        : (Geometry ? Geometry.Support.z : SupportReach);
    public float BoreHeight => MuzzleLocal.y;

    // Where a round leaves the chamber.
    Vector3 PortLocal => Geometry
        ? Geometry.EjectionPort
        : new Vector3(0.018f, 0.06f, 0.15f);

    bool Optic => Geometry != null && Geometry.HasOptic
        && Def.Sight != WESight.Iron;
    float BoltTravel => Geometry ? Geometry.BoltTravel : 0.09f;
    // The aperture's own face, straight from the mesh's rear-sight mark — not
    // inferred from the barrel axis, which a canted optic would tip.
    Vector3 RearLocal => WEMods.EyeLine(this, out var aperture, out _) ? aperture
        : Optic ? Geometry.LensRear
        : Geometry ? Geometry.RearSight : RearSightTop;
    Vector3 FrontLocal => WEMods.EyeLine(this, out _, out var reticle) ? reticle
        : Optic ? Geometry.LensRear + Vector3.forward * 0.3f
        : Geometry ? Geometry.FrontSight : FrontSightTip;
    // For an OPTIC the front reference sits ahead of the lens, so the line
    // keeps the optic's pitch.
    Vector3 SightLocal => (FrontLocal - RearLocal).normalized;
    // Behind the aperture by the eye relief.
    Vector3 EyeLocal
    {
        get
        {
            bool irons = Geometry && !Optic && !Def.Pistol && Def.Sight == WESight.Iron;
            // Measured models take the definition's relief, built rigs the serialized field.
            // Iron-sighted models then add 0.07 for "m4a1" and subtract 0.03 for all others.
            // Example: a relief of 0.09 on other irons leaves the eye 0.06 behind the aperture.
            var eye = RearLocal - SightLocal * ((Geometry ? Def.EyeRelief : EyeRelief)
                + (irons ? (Def.Id == "m4a1" ? 0.07f : -0.03f) : 0f));
            // Iron-sighted models keep the eye clear of the weapon's rear end.
            if (irons && Def.Id != "m4a1" && SightLocal.z > 0.5f)
            {
                float limit = RearZ + 0.11f;
                // Dividing the z shortfall by the line's z component slides the eye along the
                // sight line rather than straight back. Example: RearZ −0.3 gives a limit of
                // −0.19; an eye at z −0.25 on a line with z 0.96 moves 0.0625 along it.
                if (eye.z < limit) eye += SightLocal * ((limit - eye.z) / SightLocal.z);
            }
            return eye;
        }
    }
    public Vector3 Bore => transform.forward;
    public Vector3 Muzzle => transform.TransformPoint(MuzzleLocal);
    public Vector3 EjectionPort => transform.TransformPoint(PortLocal);
    public Vector3 GrenadeSeat => transform.TransformPoint(kit ? kit.RoundPosition : MuzzleLocal);
    public Vector3 SightEye => transform.TransformPoint(EyeLocal);
    public Vector3 SightLine => transform.rotation * SightLocal;
    // The rotation that puts the sight line along a given look.
    public Quaternion HoldFor(Quaternion look)
        => look * Quaternion.Inverse(Quaternion.LookRotation(SightLocal, Vector3.up));
    public Quaternion SightRotation => transform.rotation * Quaternion.LookRotation(SightLocal, Vector3.up);
    // The rear aperture's own height above the bore.
    public float SightHeight => RearLocal.y - MuzzleLocal.y;

    public void SetWeapon(WEWeaponDef weapon)
    {
        if (weapon == null) return;
        def = weapon;
        Rounds = weapon.Magazine;
        ShotsFired = 0;
        Mass = weapon.Mass;
        var model = weapon.Kit;
        // A definition without a receiver model keeps the rig already present and reverts to
        // built-in geometry.
        if (!model || !model.Receiver)
        {
            kit = null;
            return;
        }
        // The same model is already built, so nothing is rebuilt; the magazine count and mass
        // above are still reset.
        if (kit == model && transform.Find("Receiver")) return;
        kit = model;
        // Retire the built rig; renamed so lookups by name skip it until it is gone.
        var retired = new List<Transform>();
        foreach (Transform child in transform)
            if (child.GetComponent<MeshRenderer>() || child.name == "Optic") retired.Add(child);
        foreach (var child in retired)
        {
            child.name = "(old) " + child.name;
            // Hidden at once, because in play mode Destroy only takes effect after this frame.
            child.gameObject.SetActive(false);
            if (Application.isPlaying) Object.Destroy(child.gameObject);
            else Object.DestroyImmediate(child.gameObject);
        }
        if (kit.Measured) WEWeaponModel.Build(transform, kit);
        else WEWeaponModel.Build(transform, null, null);
        FindParts();
        if (weapon.Sight == WESight.Scope && kit.HasOptic) WEBuiltinScope.Fit(this);
        // The round in the tube is the model's own child of the tip.
        loadedGrenade = null;
        if (Launcher && kit.Round)
        {
            var round = new GameObject("Grenade");
            round.transform.SetParent(transform, false);
            round.transform.localPosition = kit.RoundPosition;
            round.AddComponent<MeshFilter>().sharedMesh = kit.Round;
            round.AddComponent<MeshRenderer>().sharedMaterials = kit.RoundMaterials;
            loadedGrenade = round.transform;
        }
    }

    // A human's rifle: the same AK parts WEVehicle builds, carried rather than mounted.
    public static WEGun Equip(WESoldierBody owner, Material metal, Material wood)
    {
        var go = new GameObject("Carried rifle");
        go.transform.SetParent(owner.transform, false);
        var gun = go.AddComponent<WEGun>();
        gun.Owner = owner;
        WEWeaponModel.Build(go.transform, metal, wood);
        gun.FindParts();
        owner.Rifle = gun;
        // Placed at once, so the gun starts in the hands rather than at the owner's origin.
        gun.Place();
        return gun;
    }

    void Awake()
    {
        if (Application.isPlaying && !kit) WEWeaponModel.Upgrade(transform, false);
        FindParts();
        swaySeed = Random.Range(0f, 100f);
    }

    // Reads this gun's own parts by name; a receiver without a bolt gets a
    // small one so the action still cycles.
    void FindParts()
    {
        magazine = transform.Find("Magazine");
        bolt = transform.Find("Bolt");
        boltHome = bolt ? bolt.localPosition : BoltRest;
        var receiver = transform.Find("Receiver");
        if (bolt || !receiver || Launcher) return;
        var made = GameObject.CreatePrimitive(PrimitiveType.Cube);
        made.name = "Bolt";
        // The primitive comes with a collider that the bolt must not keep.
        Object.Destroy(made.GetComponent<Collider>());
        made.transform.SetParent(transform, false);
        made.transform.localPosition = new Vector3(0.028f, 0.062f, 0.14f);
        made.transform.localScale = new Vector3(0.008f, 0.016f, 0.07f);
        var look = receiver.GetComponent<Renderer>();
        if (look) made.GetComponent<Renderer>().sharedMaterial = look.sharedMaterial;
        bolt = made.transform;
        boltHome = bolt.localPosition;
    }

    public void Aim(Vector3 point, float steady)
    {
        aimPoint = point;
        steadiness = Mathf.Clamp01(steady);
        aimedAt = Time.time;
    }
    // The weld clears this frame.
    public void Relax()
    {
        aimedAt = -10f;
        steadiness = 0f;
    }

    // Next LateUpdate: the support hand's planted point.
    public void Rest(Vector3 support) { restSupport = support; restAt = Time.time; }

    // Next LateUpdate: the rifle pose the owner's eye asks for.
    public void Drive(Vector3 grip, Quaternion rotation) { eyeGrip = grip; eyeRotation = rotation; eyeAt = Time.time; }
    public void DriveToEye(Vector3 eye, Quaternion look)
    {
        var pose = EyePose(eye, look);
        Drive(pose.grip, pose.rotation);
    }
    // This frame's jitter (localPos, localRot in view space) applied to the
    // driven pose about a point ahead of the grip.
    public void Feel(Quaternion view, Vector3 localPos, Quaternion localRot)
    {
        // Applies only if Drive or DriveToEye already ran this same frame; otherwise the jitter is
        // dropped.
        if (eyeAt != Time.time) return;
        var pivot = eyeGrip + eyeRotation * Vector3.forward * 0.12f;
        var turn = view * localRot * Quaternion.Inverse(view);
        eyeGrip = pivot + turn * (eyeGrip - pivot) + view * localPos;
        eyeRotation = turn * eyeRotation;
    }
    // The eye and its look -> the rifle pose that puts the eye at the
    // aperture with the sight line along the look.
    public (Vector3 grip, Quaternion rotation) EyePose(Vector3 eye, Quaternion look)
    {
        var rotation = HoldFor(look);
        // Chosen so that TransformPoint(EyeLocal) on the returned pose lands exactly on eye.
        return (eye - rotation * EyeLocal, rotation);
    }

    public void BeginReload(float duration)
    {
        reloadStart = Time.time; reloadDuration = duration; magazineOut = false;
        // Taken before Refill, so it records whether this reload began on an empty magazine.
        ReloadFromEmpty = Loaded == 0;
        ReloadCount++;
    }
    public float ReloadDuration => reloadDuration;
    public float ReloadStartTime => reloadStart;
    public void Refill() => Rounds = Def.Magazine;

    public void Stow() { if (Held) { Held = false; Stowed = true; } }

    public void Unstow()
    {
        if (!Stowed) return;
        Stowed = false;
        // The blend starts from the gun's place on the back before Held flips, so the first Place
        // eases it into the hands over 0.35 s.
        StartBlend();
        Held = true;
        if (WEAudio.Instance) WEAudio.Instance.Foley(transform.position, WEGunSounds.DrawOf(Def), 0.9f, 20f);
    }

    void StartBlend()
    {
        fromPos = transform.position;
        fromRot = transform.rotation;
        blend = 0f;
    }

    public void Fired(float strength = 1f)
    {
        // Unsteady aim multiplies recoil by 1.45 and a steady one by 0.85; a rest halves it.
        // Example: Recoil 1, steadiness 1 and rested give k 0.425.
        float k = strength * Def.Recoil * Mathf.Lerp(1.45f, 0.85f, steadiness) * (Rested ? 0.5f : 1f);
        // x lifts the muzzle, y yaws it with a bias to one side (−13 to 19), and z pushes the grip
        // back. Pistols climb more and push less.
        kickSpeed += new Vector3(Random.Range(30f, 42f) * k * (Pistol ? 1.5f : 1f),
            Random.Range(-13f, 19f) * k,
            (Pistol ? 0.25f : 0.6f) * k);
        lastShot = Time.time;
        // Heat per shot is 0.012 for a pistol, 0.02 for a machine gun and 0.028 for other long
        // guns, capped at 1; launchers never heat.
        if (!Launcher) Heat = Mathf.Min(1f, Heat + (Pistol ? 0.012f : Def.Class == WEWeaponClass.MachineGun ? 0.02f : 0.028f));
        if (Rounds > 0) Rounds--;
        ShotsFired++;
    }

    // A flat surface ahead of the shoulder, below it and well above the
    // ground, that the support hand can rest on.
    public static bool FindRest(Vector3 shoulder, Vector3 flatDirection, float ground, out Vector3 support)
    {
        support = default;
        flatDirection = Vector3.ProjectOnPlane(flatDirection, Vector3.up);
        if (flatDirection.sqrMagnitude < 1e-4f) return false;
        flatDirection.Normalize();
        // The ray starts 0.15 m above shoulder height + 0.03 and stops 0.75 m above the ground, so
        // only surfaces in that band count.
        float groundTop = ground + 0.75f;
        float floor = shoulder.y + 0.03f;
        if (floor <= groundTop) return false;
        // Probes run outward from 0.3 m to 0.8 m in 10 cm steps, and the nearest valid surface
        // wins.
        for (float d = 0.3f; d <= 0.8f; d += 0.1f)
        {
            var probe = shoulder + flatDirection * d;
            probe.y = floor + 0.15f;
            if (!Physics.Raycast(probe, Vector3.down, out var hit,
                floor + 0.15f - groundTop, Solid, QueryTriggerInteraction.Ignore)) continue;
            // A normal y of 0.8 or more allows a slope of about 37 degrees at most.
            if (hit.normal.y < 0.8f) continue;
            // The hand can take the surface only if it clears body and rifle.
            if (Physics.Raycast(hit.point + Vector3.up * 0.07f - flatDirection * (d - 0.1f),
                flatDirection, d + 0.5f, Solid, QueryTriggerInteraction.Ignore)) continue;
            support = hit.point;
            return true;
        }
        return false;
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // Recoil and bolt run before Place so this frame's shot shows in the pose; HandsOnWeapon
        // comes last because it reads the placed transform.
        Recoil(dt);
        float t = ReloadProgress;
        var sound = WEGunSounds.For(Def);
        ReloadCues(t, sound);
        Overheat(sound);
        Bolt(t, sound);

        // Cooling speeds up with heat: 0.012 per second when cold, 0.042 per second at full heat.
        Heat = Mathf.Max(0f, Heat - dt * (0.012f + Heat * 0.03f));

        Magazine(t, sound);
        if (loadedGrenade)
            loadedGrenade.gameObject.SetActive(Loaded > 0 && (t == 0f || t > 0.5f));
        if (Held) Place();
        else if (Stowed) PlaceOnBack();
        // The arms bend only while the gun is held, and their weight follows the draw blend so the
        // hands arrive with the gun.
        HandsOnWeapon(Held && WEDetail.Near(transform.position, 40f)
            ? Mathf.SmoothStep(0f, 1f, blend) : 0f);
    }

    void Recoil(float dt)
    {
        // Fixed sub-steps of at most 10 ms keep the spring frame-rate independent.
        for (float step = dt; step > 0f; step -= 0.01f)
        {
            float h = Mathf.Min(0.01f, step);
            // Spring of stiffness 121 and damping 18.7: a natural frequency of 11 rad/s and a
            // damping ratio of 0.85, so a kick settles with a small overshoot in a little under
            // half a second.
            kickSpeed += (-kick * 121f - kickSpeed * 18.7f) * h;
            kick += kickSpeed * h;
        }
    }

    void ReloadCues(float t, WEGunSounds.Set s)
    {
        // Only a straight crossing of a keyframe plays, so long frames and the
        // loop's wrap to zero never repeat one.
        if (t > 0f && s != null && WEAudio.Instance && !WEKinView.Owns(this))
            foreach (var cue in s.Reload)
                if (cue.Clip && lastReloadT < cue.At && t >= cue.At)
                    WEAudio.Instance.Foley(transform.position, cue.Clip, cue.Level, 30f);
        // Stored every frame, including zero, so the next reload counts its cues from the start.
        lastReloadT = t;
    }

    void Overheat(WEGunSounds.Set s)
    {
        if (s == null || !s.Overheat || !WEAudio.Instance) return;
        // Hysteresis: one sizzle once heat passes 0.55 after half a second without firing, rearmed
        // only when heat falls below 0.3.
        if (!sizzled && Heat > 0.55f && Time.time - lastShot > 0.5f)
        { sizzled = true; WEAudio.Instance.Foley(transform.position, s.Overheat, 0.9f, 15f); }
        else if (Heat < 0.3f) sizzled = false;
    }

    void Bolt(float reload, WEGunSounds.Set s)
    {
        float since = Time.time - lastShot;
        float travel = 0f;
        // The bolt runs back with the shot and springs home.
        if (since < 0.03f) travel = Mathf.SmoothStep(0f, 1f, since / 0.03f);
        else if (since < 0.045f) travel = 1f;
        else if (since < 0.095f)
        {
            float u = (since - 0.045f) / 0.05f;
            travel = 1f - u * u;  // springs home
        }
        if (reload > 0.84f && reload < 0.93f)
        {
            // Charging handle pulled.
            travel = Mathf.Max(travel, Mathf.SmoothStep(0f, 1f, (reload - 0.84f) / 0.06f));
            chambered = false;
        }
        else if (!chambered)
        {
            // Chambers as soon as the reload ends or passes 0.93, so the click plays once per
            // charging.
            if (reload == 0f || reload >= 0.93f)
            {
                chambered = true;
                if (WEAudio.Instance)
                {
                    // Weapons with reload cues play their own bolt sound.
                    if (s == null || s.Reload.Length == 0) WEAudio.Instance.Click(transform.position);
                }
            }
        }
        // An empty pistol's slide stays back except while a reload is running.
        if (LockedBack && reload == 0f) travel = 1f;
        if (bolt) bolt.localPosition = boltHome + Vector3.back * travel * BoltTravel;
    }

    void Magazine(float reload, WEGunSounds.Set s)
    {
        if (!magazine) return;
        // The magazine is gone from reload 0.18 to 0.62. magazineOut, reset in BeginReload, limits
        // the drop to one per reload.
        bool out_ = reload > 0.18f && reload < 0.62f;
        // The spent magazine falls away as a loose copy.
        if (out_ && !magazineOut)
        {
            magazineOut = true;
            if (WECasings.Instance)
                WECasings.Instance.DropMagazine(magazine,
                    Owner ? Owner.Body.Hands[0].Body.velocity : Vector3.zero,
                    Owner ? Owner.Body : null,
                    s != null ? s.MagazineDown : null);
        }
        magazine.gameObject.SetActive(!out_);
    }

    void Place()
    {
        if (!Owner || !Owner.Body) return;
        float dt = Time.deltaTime;
        var chest = Owner.Body.Chest.transform;

        float t = ReloadProgress;
        var shoulder = Owner.Body.Hands[1].transform;
        var trigger = Owner.Body.Hands[0].transform;
        var gripPos = shoulder.position - shoulder.up * 0.03f;
        var pointing = trigger.position - trigger.up * 0.02f - gripPos;
        if (pointing.sqrMagnitude < 1e-4f) pointing = chest.forward;
        Quaternion aimed = Pistol
            ? Quaternion.LookRotation(Vector3.Slerp(chest.forward, Vector3.down, 0.4f), chest.up)
            : Quaternion.LookRotation(pointing.normalized, chest.up) * Quaternion.Inverse(Quaternion.LookRotation(SupportLocal.normalized, Vector3.up));

        // The weld moves at 3.5 per second toward the aim's steadiness, and toward zero during a
        // reload.
        weld = Mathf.MoveTowards(weld, Aiming && t == 0f ? steadiness : 0f, dt * 3.5f);
        if (weld > 0f)
        {
            // Only a point more than half a metre away redirects the barrel.
            var toDirect = aimPoint - (gripPos + aimed * new Vector3(0f, BoreHeight, 0f));
            // 0.25 is half a metre, squared.
            if (toDirect.sqrMagnitude > 0.25f)
            {
                var direct = Quaternion.LookRotation(toDirect.normalized, Vector3.Slerp(chest.up, Vector3.up, 0.7f));
                weldAim = weldLive
                    ? Quaternion.Slerp(weldAim, direct, 1f - Mathf.Exp(-dt * 16f))
                    : direct;
                weldLive = true;
                aimed = Quaternion.Slerp(aimed, weldAim, weld);
            }
        }
        else weldLive = false;

        // Eased in and out so the switch to the eye-driven pose never jumps.
        drive = Mathf.MoveTowards(drive,
            Time.time - eyeAt < 0.10f && t == 0f ? 1f : 0f, dt * 6f);
        if (drive == 0f) { swingLive = eyeLive = false; Lag = Quaternion.identity; }
        else EyeDriven(ref gripPos, ref aimed, chest, dt);

        restBlend = Mathf.MoveTowards(restBlend,
            Rested && t == 0f ? 1f : 0f, dt * 4f);
        if (restBlend != 0f)
        {
            // Where a rest would touch: at least 0.2 m along the barrel and 3 cm below the support
            // point.
            var port = gripPos + aimed * new Vector3(0f, SupportLocal.y - 0.03f, Mathf.Max(0.2f, SupportLocal.z));
            // The brace stands ON it; a wall is found by the ray going down.
            float top = restSupport.y;
            if (Physics.Raycast(port + Vector3.up * 0.3f, Vector3.down, out var wall, 0.65f, Solid,
                QueryTriggerInteraction.Ignore) && wall.normal.y > 0.7f)
            {
                top = wall.point.y;
            }
            // The grip moves at most 0.3 m down or 0.15 m up to sit on the surface.
            gripPos += Vector3.up * Mathf.Clamp(top - port.y, -0.3f, 0.15f) * Mathf.SmoothStep(0f, 1f, restBlend);
        }

        // Ends at 0.95, so the gun is already returning toward aim before the reload finishes.
        reloadBlend = Mathf.MoveTowards(reloadBlend, t > 0f && t < 0.95f ? 1f : 0f, dt * 4.5f);
        if (reloadBlend != 0f)
        {
            // Rifles tip down and cant for the magazine; launchers point muzzle-up.
            Quaternion reload = Launcher
                ? Quaternion.LookRotation(((chest.forward + Vector3.up * 1.1f).normalized), Vector3.Cross((chest.forward + Vector3.up * 1.1f).normalized, chest.right))
                : Quaternion.LookRotation(Vector3.Slerp(chest.forward, Vector3.down, 0.08f), chest.up) * Quaternion.Euler(0f, 0f, 24f);
            aimed = Quaternion.Slerp(aimed, reload, Mathf.SmoothStep(0f, 1f, reloadBlend));
        }

        float moving = Mathf.Clamp01(Vector3.ProjectOnPlane(Owner.Body.PelvisVelocity, Vector3.up).magnitude / 2.5f);
        // In degrees: 0.12 when standing steady, up to 1.72 when moving at 2.5 m/s with no
        // steadiness; a full rest cuts it by 80 percent.
        float swayAmp = (0.12f + moving * 1.1f + (1f - steadiness) * 0.5f) * (1f - restBlend * 0.8f);
        // The possessed soldier's sway follows the breath.
        if (Owner.Brain && WEBattle.Instance && Owner.Brain == WEBattle.Instance.Possessed)
            swayAmp *= WEBreath.SwayK;
        float seconds = Time.time;
        float yaw = (Mathf.PerlinNoise(swaySeed, seconds * 0.45f) - 0.5f) * 2f * swayAmp;
        float pitch = (Mathf.PerlinNoise(swaySeed + 7f, seconds * 0.38f) - 0.5f) * 2f * swayAmp
            + Mathf.Sin(seconds * 1.6f) * 0.12f * swayAmp;

        // While driven, the grip takes only a fifth of the backward kick.
        gripPos -= aimed * Vector3.forward * kick.z * Mathf.Lerp(1f, 0.2f, drive);
        aimed *= Quaternion.Euler(-(kick.x + pitch), kick.y + yaw, 0f);

        if (blend < 1f)
        {
            // The draw blend runs for 0.35 s from the pose saved by StartBlend or Restore.
            blend = Mathf.Min(1f, blend + dt / 0.35f);
            float s = Mathf.SmoothStep(0f, 1f, blend);
            gripPos = Vector3.Lerp(fromPos, gripPos, s);
            aimed = Quaternion.Slerp(fromRot, aimed, s);
        }

        transform.SetPositionAndRotation(gripPos, aimed);
    }

    // The eye-driven pose: the rifle follows the look, limited to what the
    // shoulder can turn, and trails it on a damped spring.
    void EyeDriven(ref Vector3 grip, ref Quaternion rot, Transform chest, float dt)
    {
        var look = eyeRotation;
        var eye = eyeGrip;

        // Past 40 degrees from the chest the look is a turn in progress; the
        // excess is taken off, keeping the eye planted on the sight.
        var along = Vector3.ProjectOnPlane(chest.forward, Vector3.up);
        var across = Vector3.ProjectOnPlane(look * Vector3.forward, Vector3.up);
        if (along.sqrMagnitude > 0.01f && across.sqrMagnitude > 0.01f)
        {
            float angle = Vector3.SignedAngle(along, across, Vector3.up);
            float past = Mathf.Abs(angle) - 40f;
            // Example: a look 55 degrees right of the chest is turned back 15 degrees to the
            // 40-degree limit, about the sight point, so the eye stays on it.
            if (past > 0f)
            {
                var foot = eye + look * EyeLocal;              // the optic, before the gun turns
                look = Quaternion.AngleAxis(-Mathf.Sign(angle) * past, Vector3.up) * look;
                eye = foot - look * EyeLocal;                  // re-planted on the sight
            }
        }

        // The look's angular velocity, for the rifle's inertia below.
        var turn = Vector3.zero;
        if (eyeLive && dt > 1e-5f) turn = AngularVelocity(lastEye, look, dt);
        lastEye = look;
        eyeLive = true;

        // The rifle is heavier than the eye, so its orientation lags: a
        // damped spring toward the look, stiffer for lighter weapons.
        if (swingLive)
        {
            // Lighter weapons follow more stiffly: 1 kg or less hits the ceiling of 28, and 12.25
            // kg or more the floor of 8.
            float rate = Mathf.Clamp(28f / Mathf.Sqrt(Mathf.Max(0.5f, Def.Mass)), 8f, 28f);
            // Sub-steps of 5 ms keep the stiff spring stable at low frame rates.
            for (float h = dt; h > 1e-5f; h -= 0.005f)
            {
                float step = Mathf.Min(0.005f, h);
                var offVector = RotationVector(swing, look);
                // Spring toward the look plus a damper toward the look's own angular velocity, so
                // a steady turn is tracked with no standing offset. Stiffness is rate squared and
                // damping 1.24 times rate, a damping ratio of 0.62. Example: mass 3.4 kg gives a
                // rate of about 15.2.
                swingSpeed += (offVector * rate * rate + (turn - swingSpeed) * (1.24f * rate)) * step;
                float length = swingSpeed.magnitude * step;
                if (length > 1e-7f)
                    swing = Quaternion.AngleAxis(length * Mathf.Rad2Deg, swingSpeed / swingSpeed.magnitude) * swing;
            }
            // The lag never exceeds 15 degrees.
            if (Quaternion.Angle(swing, look) > 15f)
                swing = Quaternion.RotateTowards(look, swing, 15f);
            // The sight point stays fixed while the rotation lags, so the muzzle swings and the
            // eye stays put.
            var foot = eye + look * EyeLocal;
            Lag = swing * Quaternion.Inverse(look);     // the carry shifts around that point
            look = swing;
            eye = foot - look * EyeLocal;
        }
        else { swing = look; swingSpeed = Vector3.zero; Lag = Quaternion.identity; }
        swingLive = true;

        float associated = Mathf.SmoothStep(0f, 1f, drive);
        grip = Vector3.Lerp(grip, eye, associated);
        rot = Quaternion.Slerp(rot, look, associated);
    }
    // The rotation from a to b as axis times angle in radians, shortest arc.
    static Vector3 RotationVector(Quaternion a, Quaternion b)
    {
        (b * Quaternion.Inverse(a)).ToAngleAxis(out float angle, out var axis);
        // ToAngleAxis reports 0 to 360 degrees; folding anything above 180 keeps the shortest arc.
        if (angle > 180f) angle -= 360f;
        // An identity delta gives a non-finite axis; that, or a negligible angle, means no
        // rotation.
        if (!float.IsFinite(axis.x) || Mathf.Abs(angle) <= 1e-4f) return Vector3.zero;
        return axis * (angle * Mathf.Deg2Rad);
    }
    static Vector3 AngularVelocity(Quaternion from, Quaternion to, float dt)
        => RotationVector(from, to) / dt;

    void PlaceOnBack()
    {
        if (!Owner || !Owner.Body) return;
        var chest = Owner.Body.Chest.transform;
        var pelvis = Owner.Body.Pelvis.transform;
        Vector3 pos;
        Quaternion rot;
        if (Pistol)
        {
            // Holstered at the hip.
            pos = pelvis.TransformPoint(0.19f, -0.02f, 0.01f);
            rot = Quaternion.LookRotation((-pelvis.up + pelvis.forward * 0.15f).normalized, -pelvis.forward);
        }
        else if (Launcher)
        {
            // The tube is carried muzzle up across the back.
            Vector3 axis = (chest.up + chest.right * 0.55f).normalized;
            rot = Quaternion.LookRotation(axis, (-chest.right + chest.up * 0.55f).normalized);
            pos = chest.TransformPoint(0f, -0.04f, -0.33f) - axis * (MuzzleLocal.z + PortLocal.z) * 0.5f - axis * 0.12f;
        }
        else
        {
            Vector3 axis = (chest.up - chest.right * 0.75f).normalized;
            rot = Quaternion.LookRotation(axis, (chest.right + chest.up * 0.75f).normalized);
            // Clear of the chest; some roles carry more kit on the back and
            // hang the rifle further out.
            var role = Owner.Brain ? (WEBrain.Role)Owner.Brain.Duty : WEBrain.Role.Rifleman;
            float bank = role == WEBrain.Role.Operator ? 0.33f
                : role == WEBrain.Role.Medic || role == WEBrain.Role.Commander || role == WEBrain.Role.Grenadier ? 0.30f : 0.235f;
            pos = chest.TransformPoint(0f, -0.06f, -bank) - axis * (MuzzleLocal.z * 0.5f - 0.13f);
        }
        if (blend < 1f)
        {
            blend = Mathf.Min(1f, blend + Time.deltaTime / 0.4f);
            float s = Mathf.SmoothStep(0f, 1f, blend);
            pos = Vector3.Lerp(fromPos, pos, s);
            rot = Quaternion.Slerp(fromRot, rot, s);
        }
        transform.SetPositionAndRotation(pos, rot);
    }

    readonly List<(Transform transform, Vector3 position, Quaternion rotation)> moved = new List<(Transform, Vector3, Quaternion)>();

    // Bends each arm onto its grip for this frame, undoing the previous
    // frame's bend first.
    void HandsOnWeapon(float weight)
    {
        // Restoring last frame's local poses first keeps the bends from piling up frame after
        // frame.
        foreach (var moving in moved)
            if (moving.transform)
                moving.transform.SetLocalPositionAndRotation(moving.position, moving.rotation);
        moved.Clear();
        if (weight <= 0f || !Owner || !Owner.Body) return;
        WESkeleton body = Owner.Body;
        for (int side = 0; side < 2; side++)
        {
            var arm = body.UpperArms[side];
            var fore = body.Forearms[side];
            var hand = body.Hands[side];
            if (!arm || !fore || !hand || !arm.Joint || !fore.Joint || !hand.Joint) continue;
            // During a reload Hands[0] is left to its own motion.
            if (side == 0 && ReloadProgress > 0f) continue;
            Vector3 support = SupportLocal;
            // Long guns slide the support hand from where it already sits, clamped between 0.15 m
            // and Reach + 0.02 along the bore, to the model's support point as drive rises.
            float supportDepth = Pistol ? support.z : Mathf.Lerp(
                Mathf.Clamp(Vector3.Dot(hand.transform.position - hand.transform.up * 0.02f - transform.position, transform.forward), 0.15f, Reach + 0.02f),
                support.z, Mathf.SmoothStep(0f, 1f, drive));
            Vector3 grip = (side == 1
                ? transform.position + hand.transform.up * 0.03f
                : transform.TransformPoint(support.x, support.y, supportDepth) + hand.transform.up * 0.02f)
                - hand.transform.position;
            // A grip more than 0.45 m from the hand starts to let go, fully by 0.65 m.
            float holding = weight * (1f - Mathf.SmoothStep(0f, 1f, (grip.magnitude - 0.45f) / 0.2f));
            if (holding <= 0f) continue;

            Vector3 shoulder = arm.transform.TransformPoint(arm.Joint.anchor);
            Vector3 elbow = fore.transform.TransformPoint(fore.Joint.anchor);
            Vector3 wrist = hand.transform.TransformPoint(hand.Joint.anchor);
            float upper = Vector3.Distance(shoulder, elbow);
            float lower = Vector3.Distance(elbow, wrist);
            Vector3 sideward = wrist + grip * holding - shoulder;
            Vector3 forwardward = Vector3.ProjectOnPlane(elbow - shoulder, sideward);
            if (sideward.sqrMagnitude < 0.0001f || forwardward.sqrMagnitude < 1e-6f) continue;
            Vector3 shift = sideward.normalized
                * Mathf.Clamp(sideward.magnitude - (upper + lower - 0.002f), 0f, 0.09f);
            Vector3 oldShoulder = shoulder;
            shoulder += shift;
            sideward -= shift;
            // Kept between nearly folded and 2 mm short of straight, so the elbow angle stays
            // defined.
            float along = Mathf.Clamp(sideward.magnitude, Mathf.Abs(upper - lower) + 0.01f, upper + lower - 0.002f);
            // Law of cosines for the shoulder angle. Example: upper 0.3, lower 0.28 and a reach of
            // 0.5 give cos 0.872, about 29 degrees.
            float cos = Mathf.Clamp((upper * upper + along * along - lower * lower) / (2f * upper * along), -1f, 1f);
            Vector3 newWrist = shoulder + sideward.normalized * along;
            Vector3 newElbow = shoulder
                + sideward.normalized * (cos * upper)
                + forwardward.normalized * (Mathf.Sqrt(1f - cos * cos) * upper);
            MoveChildren(arm.transform, oldShoulder, shoulder,
                Quaternion.FromToRotation(elbow - oldShoulder, newElbow - shoulder));
            MoveChildren(fore.transform, elbow, newElbow,
                Quaternion.FromToRotation(wrist - elbow, newWrist - newElbow));
            MoveChildren(hand.transform, wrist, newWrist, Quaternion.identity);
        }
    }

    void MoveChildren(Transform part, Vector3 from, Vector3 to, Quaternion turn)
    {
        for (int i = 0; i < part.childCount; i++)
        {
            var child = part.GetChild(i);
            // Each child's local pose is recorded for the undo at the next call.
            moved.Add((child, child.localPosition, child.localRotation));
            child.SetPositionAndRotation(to + turn * (child.position - from), turn * child.rotation);
        }
    }

    /// <summary>
    /// Undoes the last bend, so a disabled gun never leaves the arms bent.
    /// </summary>
    void OnDisable() => HandsOnWeapon(0f);

    // With a sling the loose gun hangs on a joint to the chest; without one
    // it falls on its own colliders.
    public void Drop(Vector3 toss = default, bool? hang = null)
    {
        // Only a held or stowed gun drops; a second call does nothing.
        if (!Held && !Stowed) return;
        Held = Stowed = false;
        droppedAt = Time.time;
        clattered = false;
        if (magazine) magazine.gameObject.SetActive(true);
        reloadDuration = 0f;                // an interrupted reload does not survive the drop
        var tossHands = Owner ? Owner.Body.Hands[1].Body.velocity : Vector3.zero;

        var receiver = transform.Find("Receiver");
        var rfilter = receiver ? receiver.GetComponent<MeshFilter>() : null;
        var rbounds = rfilter && rfilter.sharedMesh && kit
            ? rfilter.sharedMesh.bounds : new Bounds(LooseColliderCenter, LooseColliderSize);
        shape = gameObject.AddComponent<BoxCollider>();
        shape.center = rbounds.center;
        // The box is narrower and lower than the receiver bounds, at 80 and 75 percent.
        shape.size = Vector3.Scale(rbounds.size, new Vector3(0.8f, 0.75f, 1f));
        body = gameObject.AddComponent<Rigidbody>();
        body.mass = Mass;
        body.drag = 0.05f;
        body.angularDrag = 0.3f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        body.velocity = tossHands + toss;
        // Spin grows with the toss: up to 2 rad/s plus 3 per m/s of toss, in a random direction.
        body.angularVelocity = Random.insideUnitSphere * (2f + toss.magnitude * 3f);
        // The balance point rides just ahead of the magazine.
        body.centerOfMass = kit
            ? new Vector3(0f, 0.01f, Mathf.Clamp(MuzzleLocal.z * 0.2f, -0.1f, 0.2f))
            : new Vector3(0f, 0.01f, 0.12f);
        var mfilter = magazine ? magazine.GetComponent<MeshFilter>() : null;
        magShape = gameObject.AddComponent<BoxCollider>();
        if (mfilter && mfilter.sharedMesh && kit)
        {
            magShape.center = magazine.localPosition + mfilter.sharedMesh.bounds.center;
            magShape.size = mfilter.sharedMesh.bounds.size * 0.9f;
        }
        else
        {
            magShape.center = new Vector3(0f, -0.09f, 0.14f);
            magShape.size = new Vector3(0.03f, 0.17f, 0.075f);
        }

        var chest = (hang ?? UseSling) && Owner && Owner.Body.Chest ? Owner.Body.Chest.Body : null;
        // The arms, chest and head never collide with it; without a sling no
        // body part does.
        if (Owner)
        {
            var skeleton = Owner.Body;
            foreach (var part in skeleton.Parts)
                if (part.Shape)
                {
                    bool arm = System.Array.IndexOf(skeleton.Hands, part) >= 0
                        || System.Array.IndexOf(skeleton.Forearms, part) >= 0
                        || System.Array.IndexOf(skeleton.UpperArms, part) >= 0;
                    if (!chest | arm || part == skeleton.Chest || part == skeleton.Head)
                    {
                        Physics.IgnoreCollision(shape, part.Shape);
                        Physics.IgnoreCollision(magShape, part.Shape);
                    }
                }
        }
        if (!chest) return;
        sling = gameObject.AddComponent<ConfigurableJoint>();
        sling.connectedBody = chest;
        sling.autoConfigureConnectedAnchor = false;
        // Hung under the chest, with slack up to the sling length.
        sling.anchor = new Vector3(0f, 0.05f, -0.06f);
        sling.connectedAnchor = new Vector3(0.09f, -0.04f, 0.14f);
        sling.xMotion = sling.yMotion = sling.zMotion = ConfigurableJointMotion.Limited;
        sling.linearLimit = new SoftJointLimit { limit = SlingLength };
        // The limit spring of 900 with a damper of 25 lets the sling end stretch rather than stop
        // hard.
        sling.linearLimitSpring = new SoftJointLimitSpring { spring = 900f, damper = 25f };
        sling.enableCollision = false;
    }

    // Back in the hands: the sling, body and loose colliders go.
    public void Restore(bool smooth = false)
    {
        // Immediate, so the physics parts are gone before Place below sets the pose.
        if (sling) Object.DestroyImmediate(sling);
        if (body) Object.DestroyImmediate(body);
        if (shape) Object.DestroyImmediate(shape);
        if (magShape) Object.DestroyImmediate(magShape);
        Stowed = false;
        fromPos = transform.position;
        fromRot = transform.rotation;
        // An already-held gun, or a restore that is not smooth, snaps into place; otherwise it
        // eases from where it lies.
        blend = Held || !smooth ? 1f : 0f;
        Held = true;
        Place();
    }

    void OnCollisionEnter(Collision c)
    {
        if (Held || !body || !WEAudio.Instance || Time.time < nextClatter) return;
        float speed = c.relativeVelocity.magnitude;
        if (speed < 1.2f) return;
        // At most one clatter per 0.15 s, and only for impacts above 1.2 m/s.
        nextClatter = Time.time + 0.15f;
        // The first hard hit of a long gun plays the whole rifle landing.
        var dropClip = WEGunSounds.Bank ? WEGunSounds.Bank.LongGunDown : null;
        // The landing clip plays only if the first sounded hit exceeds 2 m/s; other hits play the
        // generic drop, with pistol strength halved.
        if (!clattered && dropClip && !Pistol && speed > 2f)
            WEAudio.Instance.Foley(transform.position, dropClip, Mathf.Clamp01(speed / 5f + 0.3f), 35f);
        else
            WEAudio.Instance.RifleDrop(transform.position, speed * (Pistol ? 0.5f : 1f));
        clattered = true;
    }

    // A sparse vertex sample of a mesh with its normals, cached per mesh.
    static (Vector3[] points, Vector3[] normals) Points(Mesh mesh)
    {
        if (surface.TryGetValue(mesh, out var hit)) return hit;
        var all = mesh.vertices;
        var normals = mesh.normals;
        // Samples about 3000 vertices at most: 9000 vertices give a stride of 3 and 3000 points.
        int stride = Mathf.Max(1, all.Length / 3000);
        var picked = new List<Vector3>();
        var picked2 = new List<Vector3>();
        for (int i = 0; i < all.Length; i += stride)
        {
            picked.Add(all[i]);
            // A mesh whose normal count differs from its vertex count gets up for every normal.
            picked2.Add(normals.Length == all.Length ? normals[i] : Vector3.up);
        }
        return surface[mesh] = (picked.ToArray(), picked2.ToArray());
    }
}
}
