using System.Collections.Generic;
using System.Text;
using UnityEngine;
using DordaLin;

/// <summary>
/// Weapon attachments, one letter each: s silencer, b muzzle brake, g vertical grip, l light,
/// c AK side rail, r red dot, h holographic, q thermal holographic, k Aimpoint, a ACOG,
/// o SOCOM scope, i REAP-IR, p 1P29, t thermal mode. The player's own are kept per weapon in
/// PlayerPrefs ("we.mods.&lt;weapon&gt;"); another player's come from the network as one
/// comma-separated list: "akm" (that weapon silenced), "akm:sro" (its attachments) and
/// "key=value" entries (his look). Fitted attachments are children of the weapon named
/// "WE silencer", "WE red dot"..., which the first-person view copies and the sights look
/// through. Also here: the gun tape setting and the soldiers' look codes.
/// </summary>
public static class WEMods
{
    // ------------------------------------------------------------------ state

    static readonly Dictionary<string, string> mine = new Dictionary<string, string>();
    static readonly Dictionary<WEBrain, string> worn = new Dictionary<WEBrain, string>();

    /// <summary>Is <paramref name="mod"/> fitted on the player's <paramref name="weaponId"/>?</summary>
    public static bool Has(string weaponId, char mod) => Own(weaponId).IndexOf(mod) >= 0;

    /// <summary>Fits or removes one of the player's attachments, kept across sessions.</summary>
    public static void SetOn(string weaponId, char mod, bool on)
    {
        if (string.IsNullOrEmpty(weaponId)) return;
        string was = Own(weaponId);
        if ((was.IndexOf(mod) >= 0) == on) return;
        string now = on ? was + mod : was.Replace(mod.ToString(), "");
        mine[weaponId] = now;
        PlayerPrefs.SetString("we.mods." + weaponId, now);
        PlayerPrefs.Save();
    }

    static string Own(string weaponId)
    {
        if (string.IsNullOrEmpty(weaponId)) return "";
        if (!mine.TryGetValue(weaponId, out string s))
        {
            s = PlayerPrefs.GetString("we.mods." + weaponId, "");
            mine[weaponId] = s;
        }
        return s;
    }

    /// <summary>The host's record of a player's attachments, as his client declared them.</summary>
    public static void SetSilenced(WEBrain b, string silencedList) => Wear(b, silencedList);

    /// <summary>Another player's attachments and look, as the host sends them round.</summary>
    public static void SetMods(WEBrain b, string mods) => Wear(b, mods);

    static void Wear(WEBrain b, string list)
    {
        if (!b) return;
        // Soldiers destroyed since are dropped on the way.
        var gone = new List<WEBrain>();
        foreach (var k in worn.Keys) if (!k) gone.Add(k);
        foreach (var k in gone) worn.Remove(k);
        worn[b] = list ?? "";
    }

    static bool IsMine(WEBrain b) => b && WEBattle.Instance && WEBattle.Instance.Possessed == b;

    /// <summary>The attachment letters on <paramref name="weaponId"/> in <paramref name="b"/>'s hands:
    /// the player's own for the soldier he plays, else what he declared, else none.</summary>
    static string Letters(WEBrain b, string weaponId)
    {
        if (!b || string.IsNullOrEmpty(weaponId)) return "";
        // The host's own player is recorded too (with nothing declared): his own choice wins.
        if (!IsMine(b) && worn.TryGetValue(b, out string list))
        {
            foreach (string raw in list.Split(','))
            {
                string e = raw.Trim();
                if (e.Length == 0 || e.IndexOf('=') >= 0) continue;
                int colon = e.IndexOf(':');
                if (colon < 0) { if (e == weaponId) return "s"; }
                else if (e.Substring(0, colon) == weaponId) return e.Substring(colon + 1);
            }
            return "";
        }
        return IsMine(b) ? Own(weaponId) : "";
    }

    /// <summary>Does <paramref name="b"/> fire <paramref name="weaponId"/> through a silencer?</summary>
    public static bool Silenced(WEBrain b, string weaponId) => Letters(b, weaponId).IndexOf('s') >= 0;

    /// <summary>The weapon whose report a silenced <paramref name="baseId"/> makes: the
    /// catalogue's own suppressed rifle, else the weapon itself.</summary>
    public static string SilencedSound(string baseId)
    {
        foreach (WEWeaponDef d in WEWeaponList.All)
            if (d.Sound == WEGunSound.Suppressed) return d.Id;
        return baseId;
    }

    static readonly Dictionary<WEWeaponDef, WEWeaponDef> hushed = new Dictionary<WEWeaponDef, WEWeaponDef>();

    /// <summary>
    /// The definition a shot sounds as: the weapon's own, or through a silencer its quiet twin
    /// (the suppressed report at the suppressed rifle's loudness, id "~" plus its own so it
    /// draws the suppressed family's clips).
    /// </summary>
    public static WEWeaponDef SoundDef(WEWeaponDef def, WESoldierBody shooter)
    {
        if (def == null || def.Suppressed || !shooter || !Silenced(shooter.Brain, def.Id)) return def;
        if (!hushed.TryGetValue(def, out WEWeaponDef quiet))
        {
            WEWeaponDef model = WEWeaponList.Get(SilencedSound(def.Id));
            quiet = def.Copy();
            quiet.Id = "~" + def.Id;
            quiet.Sound = WEGunSound.Suppressed;
            quiet.Suppressed = true;
            quiet.Loudness = Mathf.Min(def.Loudness, model != null && model.Suppressed ? model.Loudness : 0.35f);
            hushed[def] = quiet;
        }
        return quiet;
    }

    // ------------------------------------------------------------------ looks and tape

    static int codeFrame = -1;
    static readonly string[] codes = new string[2];

    /// <summary>
    /// The look a soldier wears, as "key=value" entries after "v=1": the player's own from his
    /// chosen slots, another player's as he declared it, and "" (no look of his own) for the rest.
    /// </summary>
    public static string LookCode(WEBrain b, int team)
    {
        if (!b) return "";
        if (!IsMine(b) && worn.TryGetValue(b, out string list))
        {
            var sb = new StringBuilder();
            foreach (string raw in list.Split(','))
            {
                string e = raw.Trim();
                if (e.IndexOf('=') <= 0) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(e);
            }
            return sb.ToString();
        }
        if (!IsMine(b)) return "";
        team = Mathf.Clamp(team, 0, 1);
        // Built once a frame: the skins ask every frame.
        if (codeFrame != Time.frameCount) { codeFrame = Time.frameCount; codes[0] = codes[1] = null; }
        if (codes[team] == null)
        {
            var sb = new StringBuilder("v=1");
            foreach (var slot in WELook.Slots(team))
                sb.Append(',').Append(slot.Key).Append('=').Append(WELook.Value(team, slot.Key));
            codes[team] = sb.ToString();
        }
        return codes[team];
    }

    /// <summary>Limb tape (mask bits: 1 left arm, 2 right arm, 4 left leg, 8 right leg) and helmet
    /// tape style: the player's settings for his own soldier, all four limbs and style 0 for others.</summary>
    public static void TapeCfg(WEBrain b, out int mask, out int style)
    {
        if (IsMine(b)) { mask = WESkin.TapeMask; style = WESkin.HelmStyle; }
        else { mask = 15; style = 0; }
    }

    public static readonly string[] GunTapeNames = { "None", "Black", "Olive", "Tan" };
    public static readonly string[] GunTapeNamesFr = { "Aucun", "Noir", "Olive", "Sable" };
    static readonly Color[] tapeColors = { Color.clear, new Color(0.06f, 0.06f, 0.06f), new Color(0.27f, 0.3f, 0.17f), new Color(0.62f, 0.53f, 0.38f) };

    /// <summary>The tape wrapped round the player's handguard, 0 (none) to 3.</summary>
    public static int GunTape
    {
        get => Mathf.Clamp(PlayerPrefs.GetInt("we.gun.tape", 0), 0, GunTapeNames.Length - 1);
        set { PlayerPrefs.SetInt("we.gun.tape", Mathf.Clamp(value, 0, GunTapeNames.Length - 1)); PlayerPrefs.Save(); }
    }

    // ------------------------------------------------------------------ the parts

    /// <summary>An optic: its name, the height of its sight line above its foot, its length,
    /// its magnification (1 = none, no glass of its own) and whether it sees heat.</summary>
    struct Optic
    {
        public string Name;
        public float Height, Length, Zoom;
        public bool Thermal;
    }

    // In the order the sight line looks for them: the magnifying ones first.
    static readonly Optic[] optics =
    {
        new Optic { Name = "WE scope", Height = 0.045f, Length = 0.26f, Zoom = 4f, Thermal = true },
        new Optic { Name = "WE acog", Height = 0.04f, Length = 0.14f, Zoom = 4f },
        new Optic { Name = "WE 1p29", Height = 0.05f, Length = 0.2f, Zoom = 4f },
        new Optic { Name = "WE reap", Height = 0.045f, Length = 0.16f, Zoom = 3f, Thermal = true },
        new Optic { Name = "WE holo T", Height = 0.03f, Length = 0.07f, Zoom = 1f, Thermal = true },
        new Optic { Name = "WE holo", Height = 0.03f, Length = 0.07f, Zoom = 1f },
        new Optic { Name = "WE aimpoint", Height = 0.035f, Length = 0.07f, Zoom = 1f },
        new Optic { Name = "WE red dot", Height = 0.025f, Length = 0.03f, Zoom = 1f },
    };

    static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

    static Material Mat(string name, Color c)
    {
        if (!mats.TryGetValue(name, out Material m) || !m)
        {
            m = new Material(Shader.Find("Standard")) { name = name, color = c };
            mats[name] = m;
        }
        return m;
    }

    static Material Metal => Mat("WE mod metal", new Color(0.07f, 0.07f, 0.075f));
    static Material Glass => Mat("WE mod glass", new Color(0.25f, 0.4f, 0.35f, 0.5f));

    /// <summary>The weapon's points in its own space: muzzle, rear and front sight, support hand.</summary>
    static void Points(WEWeaponDef def, out Vector3 muzzle, out Vector3 rear, out Vector3 front, out Vector3 support)
    {
        WEWeaponKit kit = def != null ? def.Kit : null;
        if (kit && kit.Measured)
        {
            muzzle = kit.Muzzle; rear = kit.RearSight; front = kit.FrontSight; support = kit.Support;
        }
        else
        {
            muzzle = new Vector3(0f, 0.055f, 0.65f);
            rear = WEGun.RearSightTop; front = WEGun.FrontSightTip;
            support = new Vector3(0f, 0f, WEGun.DrivenSupport);
        }
    }

    static Transform Root(Transform model, string name, Vector3 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(model, false);
        t.localPosition = at;
        return t;
    }

    static Transform Part(Transform root, PrimitiveType type, string name, Vector3 at, Vector3 size, bool alongZ, Material m)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        // Only the shape is kept: a part must not stop rounds or the hands.
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(root, false);
        go.transform.localPosition = at;
        // Unity's cylinder stands 2 units on its y: laid along z it takes the length halved.
        if (alongZ)
        {
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            size = type == PrimitiveType.Cylinder ? new Vector3(size.x, size.z * 0.5f, size.y) : new Vector3(size.x, size.z, size.y);
        }
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = m;
        return go.transform;
    }

    static void Clear(Transform model, params string[] names)
    {
        foreach (string n in names)
            for (Transform t = model.Find(n); t; t = model.Find(n))
            {
                // Renamed so the next Find skips it before Destroy takes effect.
                t.name = "(old) " + n;
                t.gameObject.SetActive(false);
                Object.Destroy(t.gameObject);
            }
    }

    /// <summary>
    /// Fits silencer, red dot, SOCOM scope, light (<paramref name="l1"/> the lamp,
    /// <paramref name="l2"/> its beam), holographic sights and the top rail to a weapon model,
    /// replacing what was fitted before. The player's gun tape goes round the handguard.
    /// </summary>
    public static void Dress(Transform model, WEWeaponDef def, bool s, bool r, bool o,
        bool l1, bool l2, bool h, bool q, bool rail)
    {
        Dress(model, def, s, r, o, l1, l2, h, q, rail, GunTape);
    }

    static void Dress(Transform model, WEWeaponDef def, bool s, bool r, bool o,
        bool l1, bool l2, bool h, bool q, bool rail, int tape)
    {
        if (!model) return;
        Clear(model, "WE silencer", "WE red dot", "WE scope", "WE light", "WE holo", "WE holo T", "WE rail", "WE tape");
        Points(def, out Vector3 muzzle, out Vector3 rear, out Vector3 front, out Vector3 support);
        float top = rear.y - 0.02f;
        if (rail)
        {
            var t = Root(model, "WE rail", new Vector3(0f, top, rear.z + 0.07f));
            Part(t, PrimitiveType.Cube, "Rail", Vector3.zero, new Vector3(0.022f, 0.008f, 0.16f), false, Metal);
        }
        if (s)
        {
            var t = Root(model, "WE silencer", muzzle + Vector3.forward * 0.09f);
            Part(t, PrimitiveType.Cylinder, "Can", Vector3.zero, new Vector3(0.036f, 0.036f, 0.18f), true, Metal);
        }
        if (l1)
        {
            var t = Root(model, "WE light", new Vector3(0.028f, support.y + 0.02f, Mathf.Max(support.z, 0.2f) + 0.1f));
            Part(t, PrimitiveType.Cylinder, "Body", Vector3.zero, new Vector3(0.025f, 0.025f, 0.1f), true, Metal);
            Part(t, PrimitiveType.Cylinder, "Glass", Vector3.forward * 0.051f, new Vector3(0.022f, 0.022f, 0.002f), true, Glass);
            if (l2)
            {
                var beam = new GameObject("Beam").AddComponent<Light>();
                beam.transform.SetParent(t, false);
                beam.transform.localPosition = Vector3.forward * 0.055f;
                beam.type = LightType.Spot;
                beam.range = 40f;
                beam.spotAngle = 38f;
                beam.intensity = 3.2f;
                beam.shadows = LightShadows.None;
                // Off until the player switches it on.
                beam.enabled = false;
            }
        }
        if (r) Sight(model, "WE red dot", top, rear.z + 0.08f);
        if (h) Sight(model, "WE holo", top, rear.z + 0.08f);
        if (q) Sight(model, "WE holo T", top, rear.z + 0.08f);
        if (o) Sight(model, "WE scope", top, rear.z + 0.1f);
        if (tape > 0 && tape < tapeColors.Length)
        {
            var t = Root(model, "WE tape", new Vector3(0f, support.y + 0.03f, Mathf.Max(support.z, 0.2f)));
            Part(t, PrimitiveType.Cube, "Wrap", Vector3.zero, new Vector3(0.05f, 0.05f, 0.05f), false, Mat("WE tape " + tape, tapeColors[tape]));
        }
    }

    /// <summary>Fits ACOG, vertical grip, muzzle brake (never over a silencer), REAP-IR, 1P29 and
    /// Aimpoint, replacing what was fitted before.</summary>
    public static void DressExtra(Transform model, WEWeaponDef def, bool a, bool g, bool b, bool i, bool p, bool k)
    {
        if (!model) return;
        Clear(model, "WE acog", "WE grip", "WE brake", "WE reap", "WE 1p29", "WE aimpoint");
        Points(def, out Vector3 muzzle, out Vector3 rear, out Vector3 front, out Vector3 support);
        float top = rear.y - 0.02f;
        if (g)
        {
            var t = Root(model, "WE grip", new Vector3(0f, support.y - 0.03f, Mathf.Max(support.z, 0.2f) + 0.04f));
            Part(t, PrimitiveType.Cube, "Grip", new Vector3(0f, -0.04f, 0f), new Vector3(0.028f, 0.08f, 0.03f), false, Metal);
        }
        Transform can = model.Find("WE silencer");
        if (b && !(can && can.gameObject.activeSelf))
        {
            var t = Root(model, "WE brake", muzzle + Vector3.forward * 0.025f);
            Part(t, PrimitiveType.Cylinder, "Brake", Vector3.zero, new Vector3(0.026f, 0.026f, 0.05f), true, Metal);
        }
        if (a) Sight(model, "WE acog", top, rear.z + 0.09f);
        if (i) Sight(model, "WE reap", top, rear.z + 0.09f);
        if (p) Sight(model, "WE 1p29", top, rear.z + 0.1f);
        if (k) Sight(model, "WE aimpoint", top, rear.z + 0.08f);
    }

    static void Sight(Transform model, string name, float top, float z)
    {
        Optic spec = optics[0];
        foreach (Optic o in optics) if (o.Name == name) spec = o;
        var t = Root(model, name, new Vector3(0f, top, z));
        float hgt = spec.Height, len = spec.Length;
        Part(t, PrimitiveType.Cube, "Mount", new Vector3(0f, hgt * 0.3f, 0f), new Vector3(0.02f, hgt * 0.6f, len * 0.5f), false, Metal);
        if (spec.Zoom > 1f)
            Part(t, PrimitiveType.Cylinder, "Tube", new Vector3(0f, hgt, 0f), new Vector3(0.034f, 0.034f, len), true, Metal);
        else
            Part(t, PrimitiveType.Cube, "Hood", new Vector3(0f, hgt, 0f), new Vector3(0.032f, 0.03f, len), false, Metal);
        if (spec.Zoom <= 1f && !spec.Thermal) return;
        // A magnifying or heat-seeing sight draws its view on its glass.
        WEGun rifle = model.GetComponent<WEGun>();
        Transform frame = rifle ? rifle.transform : t;
        Vector3 lensRear = frame.InverseTransformPoint(t.TransformPoint(new Vector3(0f, hgt, -len * 0.5f)));
        Vector3 lensFront = frame.InverseTransformPoint(t.TransformPoint(new Vector3(0f, hgt, len * 0.5f)));
        WEScope.Make(t, new Vector3(0f, hgt, -len * 0.5f - 0.002f), rifle, lensRear, lensFront, 0.015f, 0.08f, spec.Zoom, spec.Thermal);
    }

    // ------------------------------------------------------------------ on the gun

    static readonly Dictionary<WEGun, string> fitted = new Dictionary<WEGun, string>();
    static readonly Dictionary<WEGun, int> checkedAt = new Dictionary<WEGun, int>();

    /// <summary>Keeps a soldier's gun dressed as his attachments for it say, once a frame.</summary>
    public static void Fit(WEGun gun)
    {
        if (checkedAt.TryGetValue(gun, out int frame) && frame == Time.frameCount) return;
        if (checkedAt.Count > 256)
        {
            var gone = new List<WEGun>();
            foreach (var g in checkedAt.Keys) if (!g) gone.Add(g);
            foreach (var g in gone) { checkedAt.Remove(g); fitted.Remove(g); }
        }
        checkedAt[gun] = Time.frameCount;
        WEWeaponDef def = gun.Def;
        if (def == null) return;
        WEBrain brain = gun.Owner ? gun.Owner.Brain : null;
        string on = Letters(brain, def.Id);
        int tape = IsMine(brain) ? GunTape : 0;
        string key = def.Id + "|" + on + "|" + tape;
        if (fitted.TryGetValue(gun, out string was) && was == key) return;
        fitted[gun] = key;
        Transform t = gun.transform;
        bool Is(char c) => on.IndexOf(c) >= 0;
        Dress(t, def, Is('s'), Is('r'), Is('o'), Is('l'), Is('l'), Is('h'), Is('q'), Is('c') || Is('a') || Is('i'), tape);
        DressExtra(t, def, Is('a'), Is('g'), Is('b'), Is('i'), Is('p'), Is('k'));
    }

    /// <summary>
    /// The sight line through the optic fitted to <paramref name="gun"/>, in the gun's space:
    /// <paramref name="aperture"/> at its rear, <paramref name="reticle"/> at its front. False
    /// with no optic fitted: the gun's own sights serve.
    /// </summary>
    public static bool EyeLine(WEGun gun, out Vector3 aperture, out Vector3 reticle)
    {
        aperture = reticle = Vector3.zero;
        if (!gun) return false;
        Fit(gun);
        foreach (Optic o in optics)
        {
            Transform t = gun.transform.Find(o.Name);
            if (!t || !t.gameObject.activeSelf) continue;
            aperture = gun.transform.InverseTransformPoint(t.TransformPoint(new Vector3(0f, o.Height, -o.Length * 0.5f)));
            reticle = gun.transform.InverseTransformPoint(t.TransformPoint(new Vector3(0f, o.Height, o.Length * 0.5f)));
            return true;
        }
        return false;
    }

    static readonly Dictionary<Mesh, Mesh> folded = new Dictionary<Mesh, Mesh>();
    static readonly Dictionary<Mesh, Mesh> unfolded = new Dictionary<Mesh, Mesh>();

    /// <summary>
    /// The iron sights of the weapon's own first-person mesh under an optic: the rear sight's
    /// leaf is laid flat (every vertex within 3 cm of it, above the receiver, brought down to
    /// 1.5 cm under its aperture) so it does not block the glass; without an optic the mesh
    /// comes back as it was. <paramref name="offset"/> is where the mesh sits in the weapon.
    /// </summary>
    public static void IronApply(MeshFilter body, Vector3 offset, WEWeaponDef def, bool hasOptic)
    {
        if (!body || !body.sharedMesh || def == null) return;
        Mesh shown = body.sharedMesh;
        Mesh original = unfolded.TryGetValue(shown, out Mesh o) && o ? o : shown;
        if (!hasOptic) { if (shown != original) body.sharedMesh = original; return; }
        WEWeaponKit kit = def.Kit;
        if (!kit || !kit.Measured || !original.isReadable) return;
        if (!folded.TryGetValue(original, out Mesh flat) || !flat)
        {
            Vector3 sight = kit.RearSight - offset;
            float floor = sight.y - 0.015f;
            Vector3[] v = original.vertices;
            for (int n = 0; n < v.Length; n++)
            {
                Vector2 d = new Vector2(v[n].x - sight.x, v[n].z - sight.z);
                if (d.sqrMagnitude < 0.03f * 0.03f && v[n].y > floor) v[n].y = floor;
            }
            flat = Object.Instantiate(original);
            flat.name = original.name + " (irons down)";
            flat.vertices = v;
            flat.RecalculateBounds();
            folded[original] = flat;
            unfolded[flat] = original;
        }
        if (shown != flat) body.sharedMesh = flat;
    }

    /// <summary>A plain assault pack for the armory, when the soldiers' own is not loaded.</summary>
    public static void PackModel(Transform parent)
    {
        if (!parent) return;
        var t = Root(parent, "Assault pack", Vector3.zero);
        Material cloth = Mat("WE pack cloth", new Color(0.26f, 0.28f, 0.18f));
        Material strap = Mat("WE pack strap", new Color(0.12f, 0.12f, 0.1f));
        Part(t, PrimitiveType.Cube, "Body", Vector3.zero, new Vector3(0.3f, 0.42f, 0.16f), false, cloth);
        Part(t, PrimitiveType.Cube, "Lid", new Vector3(0f, 0.2f, 0.01f), new Vector3(0.3f, 0.06f, 0.18f), false, cloth);
        Part(t, PrimitiveType.Cube, "Pouch L", new Vector3(-0.18f, -0.05f, 0f), new Vector3(0.06f, 0.2f, 0.12f), false, cloth);
        Part(t, PrimitiveType.Cube, "Pouch R", new Vector3(0.18f, -0.05f, 0f), new Vector3(0.06f, 0.2f, 0.12f), false, cloth);
        Part(t, PrimitiveType.Cube, "Strap L", new Vector3(-0.08f, 0f, -0.09f), new Vector3(0.04f, 0.4f, 0.02f), false, strap);
        Part(t, PrimitiveType.Cube, "Strap R", new Vector3(0.08f, 0f, -0.09f), new Vector3(0.04f, 0.4f, 0.02f), false, strap);
    }
}
