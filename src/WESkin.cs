using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Dresses the soldier body in DordaLin's own model. The jackets and vests get a generated
// camouflage or a solid colour, each squad can have its own painted uniform, and the helmet
// can be shot off.
[DefaultExecutionOrder(500)]
public partial class WESkin : MonoBehaviour
{
    // The helmet comes off when the soldier is shot, and stays off until they are alive again.
    private bool helmetGone;
    private float helmetAt;
    private static int popsAlive;

    public static bool Broken;
    private const string Dir = "DordaLin/Soldier/";
    private static bool loaded;
    private static GameObject prefab;
    private static Material baseMat;
    private static Material headMat;
    private static Texture2D headTex;
    private static Texture2D bodyNrm;
    private static Texture2D headNrm;
    private static Color32[] basePx; private static int W, H;
    private static Mesh ringMesh;
    private static MaterialPropertyBlock heatBlock;
    public static bool PreviewNvg;
    public static bool PreviewPack;
    private static byte[] zones;
    private static bool zonesTried;
    private WEBrain brain;
    private DordaLin.WESkeleton body;
    private Transform chestT;
    private Transform pool;
    private float poolBorn;
    private bool poolTried;
    private SkinnedMeshRenderer bodySmr;
    private SkinnedMeshRenderer headSmr;
    private Mesh fullBody;
    private SkinnedMeshRenderer[] smrs;
    private static float nextArmLog;
    private bool ready;
    private MeshRenderer headTape;
    private int helmetSlot;
    private string outfitKey = "";
    private float rescanAt;
    public Dictionary<string, Transform> Bones;
    public static bool ForceFull;
    public static bool EmoteView;
    private bool idleErr;
    private float nextHandLog;
    private static bool camJumped;
    private static Vector3 lastCamPos;
    private const string Dir3 = "DordaLin/Soldier3/";
    private static bool aaa;
    private static Shader tapedSh;
    private static bool tapedTried;
    private static Dictionary<string, int> curLook;
    private static bool curNvg;
    private static int curTeam;
    public static bool LastVdv;
    private static string ruCamTop;
    private static string ruCamPants;
    private static string ruCamVest;
    private static string ruCamHelm;
    private static int aaaDiagCount;
    private static MaterialPropertyBlock tapeBlock;
    [NonSerialized]
    public bool AaaVdv;
    private Transform[] idleBones;
    private float idleW;
    private Vector3 idleLastHips;
    private float idleSpeed;
    private bool idleHad;
    public static int IdleApplied;
    private static Mesh packMesh;
    private static bool packTried;
    private const string Dir2 = "DordaLin/Soldier2/";
    private static bool modular;
    private SkinnedMeshRenderer helmSmr;
    private SkinnedMeshRenderer helmStrap;
    private bool pack;
    private MeshRenderer[] helmStyleR;

    public static void PopHelmet(DordaLin.WESkeleton body, Vector3 dir)
    {
        if (Application.isBatchMode) return;
        WESkin sk = Of(body);
        if (!sk) return;
        try { sk.Pop(dir); }
        catch (Exception e) { Debug.LogWarning("[WE] casque qui saute : " + e.Message); }
    }

    private void Pop(Vector3 dir)
    {
        // helmetGone stops a second pop from the same soldier; popsAlive counts flying helmets
        // across all soldiers.
        if (helmetGone || smrs == null || popsAlive > 24) return; // only so many flying at once
        Camera cam = Camera.main;
        Transform head = Bone("Head");
        if (!head) return;
        // Squared distance, 14400 for 120 m, so no square root is taken.
        if (cam && (cam.transform.position - head.position).sqrMagnitude > 120f * 120f) return;

        List<Renderer> pieces = new List<Renderer>();
        foreach (SkinnedMeshRenderer r in smrs)
            if (r && r.enabled && r.sharedMesh && !r.forceRenderingOff && r != headSmr && r != bodySmr
                && r.name.IndexOf("Helmet", StringComparison.OrdinalIgnoreCase) >= 0) pieces.Add(r);
        if (helmStrap && helmStrap.enabled && !pieces.Contains(helmStrap)) pieces.Add(helmStrap);
        if (pieces.Count == 0) return;
        if (helmStyleR != null)
            foreach (MeshRenderer r in helmStyleR) if (r && !r.forceRenderingOff) pieces.Add(r);

        // A copy flies off, not the soldier's own helmet. The copies are baked out of the
        // renderer as it is at this instant, so the current pose is captured.
        GameObject go = new GameObject("WE helmet (shot off)");
        go.transform.position = head.position;
        Bounds box = new Bounds(head.position, Vector3.zero);
        // The box starts as a point at the head and is replaced by the first piece's bounds, so
        // that point is not part of the final box.
        bool first = false;
        foreach (Renderer r in pieces)
        {
            GameObject piece = new GameObject(r.name);
            piece.transform.SetParent(go.transform, false);
            Mesh mesh;
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (smr)
            {
                mesh = new Mesh { name = r.name + " (baked)" };
                // The bake takes the renderer's scale into the vertices, so the baked piece keeps
                // unit scale; the static branch below copies lossyScale instead.
                smr.BakeMesh(mesh, true);
                piece.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) { Destroy(piece); continue; }
                mesh = mf.sharedMesh;
                piece.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                piece.transform.localScale = r.transform.lossyScale;
            }
            MeshFilter nf = piece.AddComponent<MeshFilter>(); nf.sharedMesh = mesh;
            MeshRenderer mr = piece.AddComponent<MeshRenderer>(); mr.sharedMaterials = r.sharedMaterials;
            if (first) box.Encapsulate(r.bounds); else { box = r.bounds; first = true; }
            r.forceRenderingOff = true;          // the original is only hidden
            helmetHidden.Add(r);
        }
        if (!first) { Destroy(go); return; }

        BoxCollider col = go.AddComponent<BoxCollider>();
        // The holder sits at the head with no rotation, so the world bounds only need moving into
        // its space.
        col.center = go.transform.InverseTransformPoint(box.center);
        // Shrunk by 15% to fit inside the shell, but no side is under 0.12 m.
        col.size   = Vector3.Max(box.size * 0.85f, Vector3.one * 0.12f);   // never thinner than 12cm
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 1.3f; rb.drag = 0.05f; rb.angularDrag = 0.4f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;   // a small shell must not tunnel through the ground
        // A zero direction falls back to straight back from the face.
        Vector3 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : -head.forward;
        // Horizontal push of 2.5 to 4.5 plus lift of 1.8 to 3.2, capped at 6. Level shots stay
        // under the cap (4.5 and 3.2 at right angles give about 5.5); a shot straight up would
        // give 7.7 and is cut to 6.
        rb.velocity = Vector3.ClampMagnitude(d * UnityEngine.Random.Range(2.5f, 4.5f) + Vector3.up * UnityEngine.Random.Range(1.8f, 3.2f), 6f);
        rb.angularVelocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(6f, 12f);

        // Not with the thing it came off.
        foreach (Collider c in Physics.OverlapSphere(head.position, 2.5f, ~0, QueryTriggerInteraction.Ignore))
            if (c && c.attachedRigidbody && c.attachedRigidbody != rb) Physics.IgnoreCollision(col, c);

        helmetGone = true; helmetAt = Time.time; popsAlive++;
        go.AddComponent<Gone>();
        // The flying copy is destroyed 90 seconds later whatever happens.
        Destroy(go, 90f);
    }

    // Whatever else redraws the soldier, the helmet stays off : it keeps being hidden until the
    // soldier is alive again more than two seconds later, then it comes back and the look is
    // shown again. Late in the script order so this wins the race.
    private void KeepHelmetGone()
    {
        if (!helmetGone) return;
        // The two seconds stop the helmet coming straight back when the soldier still counts as
        // alive just after the shot.
        if (brain && brain.Alive && Time.time - helmetAt > 2.0f)
        {
            helmetGone = false;
            foreach (Renderer r in helmetHidden) if (r) r.forceRenderingOff = false;
            helmetHidden.Clear();
            if (mode >= 0)
            {
                int was = mode;
                // mode is moved off its value before Show(was), so Show gets the old look back as
                // a different value from the current one.
                mode = -2;
                Show(was);
            }
            return;
        }
        // Hidden again on every call, because other code may turn these renderers back on.
        foreach (Renderer r in helmetHidden) if (r) r.forceRenderingOff = true;
    }

    // The helmet renderer this soldier wears now, or null once it has been shot off.
    public static UnityEngine.Renderer HelmetOf(DordaLin.WESkeleton body)
    {
        WESkin sk = Of(body);
        if (!sk || sk.helmetGone) return null;
        if (sk.helmSmr && sk.helmSmr.enabled && sk.helmSmr.sharedMesh) return sk.helmSmr;
        // Otherwise look for the AAA kit's helmet among the skinned parts.
        try { SkinnedMeshRenderer f = AAAHelmet(sk.smrs); if (f) return f; }
        catch { }
        return null;
    }

    /// <summary>
    /// On when the setting was never saved.
    /// </summary>
    public static bool Enabled => PlayerPrefs.GetInt("we.skin", 1) == 1;

    // A soldier may turn up again after being put away : remember the outfit they wore.
    public static void Remember(WEBrain b, int team, int squad, int jacket, int helmet, int vest)
    {
        // A later call for the same soldier replaces the earlier outfit.
        if (b) outfits[b] = new[] { team, squad, jacket, helmet, vest };
    }

    // The helmet tape colour of this soldier : from their own look when there is one,
    // else their squad colour, then their team.
    public static Color TapeColorOf(WEBrain b)
    {
        if (aaa && b)
        {
            int team = Mathf.Clamp(b.Team, 0, 1);
            Dictionary<string, int> lk = WELook.Cached(WEMods.LookCode(b, team));
            // A look counts only when it has a "v" entry; a missing tape slot means slot 0.
            if (lk != null && lk.ContainsKey("v"))
            {
                int slot;
                return WELook.TapeColorFor(team, lk.TryGetValue("tc", out slot) ? slot : 0);
            }
        }
        int[] my;
        // Needs at least team and squad.
        if (b && outfits.TryGetValue(b, out my) && my != null && my.Length > 1)
            return WEFactions.Squad(my[0], my[1]).Color;
        return WEFactions.TeamColors[b ? Mathf.Clamp(b.Team, 0, 1) : 0];
    }

    // The full outfit this soldier is wearing, [team, squad, jacket, helmet, vest].
    // A soldier rebuilt later must not come back as somebody else.
    public static int[] OutfitOf(WEBrain b)
    {
        int[] my;
        // A copy, so callers cannot change the stored outfit.
        if (b && outfits.TryGetValue(b, out my) && my != null) return (int[])my.Clone();
        int team = b ? Mathf.Clamp(b.Team, 0, 1) : 0;
        int sq = 0;
        WESkin sk = b && b.Body ? Of(b.Body.Body) : null;
        if (sk && sk.ShownSquad >= 0) sq = sk.ShownSquad;
        return new[] { team, sq, 0, 0, 0 };
    }

    private static bool Load()
    {
        // Runs once; later calls only report whether loading worked.
        if (loaded) return !Broken;
        loaded = true;
        try
        {
            // The modular kit first, when it is there.
            if (LoadModular()) return true;

            prefab  = Resources.Load<GameObject>(Dir + "Swat");
            baseMat = Resources.Load<Material>(Dir + "SoldierMat");
            // Kept readable so GetPixels32 works; W and H then size every noise field and body
            // texture.
            Texture2D body = Img("body_d", false, true);
            if (!prefab || !body) { Debug.LogWarning("[WESkin] modèle ou texture absent : corps d'origine conservé"); Broken = true; return false; }
            W = body.width; H = body.height; basePx = body.GetPixels32();
            UnityEngine.Object.Destroy(body);
            headTex = Img("head_d", false, false);            // the painted face
            bodyNrm = Img("body_n", true,  false);
            headNrm = Img("head_n", true,  false);
            return true;
        }
        catch (Exception e) { Debug.LogException(e); Broken = true; return false; }
    }

    private static Texture2D Img(string n, bool linear, bool keepReadable)
    {
        TextAsset raw = Resources.Load<TextAsset>(Dir + n);       // raw bytes : no .meta file needed
        if (!raw) return null;
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        // The 2x2 size is replaced by the image's own. Non-readable textures drop their CPU copy.
        if (!t.LoadImage(raw.bytes, !keepReadable)) { UnityEngine.Object.Destroy(t); return null; }
        t.name = "WE " + n; t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 2;
        Resources.UnloadAsset(raw); // the PNG bytes are no longer needed : the texture above holds the image
        return t;
    }

    private static Material NewMat(string name)
    {
        // Falls back to the Standard shader when the base material is absent.
        Material m = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        m.name = name; m.color = Color.white; m.SetFloat("_Metallic", 0f);
        return m;
    }

    // ---- pattern building ---------------------------------------------------------------

    private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

    private static float Hash(int ix, int iy, int seed)
    {
        unchecked
        {
            // unchecked lets the products wrap around instead of throwing; the low 16 bits divided
            // by 65535 give 0..1.
            int h = ix * 374761393 + iy * 668265263 + seed * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (float)((uint)(h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }
    }

    private static float VNoise(float x, float y, int seed)
    {
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        // Smoothstep, 3t² − 2t³: the slope is zero at each lattice point so cells join without
        // creases. fx = 0.5 stays 0.5.
        fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
        float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed), c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
        float ab = a + (b - a) * fx, cd = c + (d - c) * fx;
        return ab + (cd - ab) * fy;
    }

    // Three octaves of smooth noise, 0..1. `s` keeps the pattern size proportional to the texture.
    private static float Noise3(float x, float y, int seed, float s)
    {
        // The weights sum to 1, so the result stays in 0..1. At 1024 px the features are 70, 26
        // and 9 px; at 2048 px, s = 2 doubles them.
        return 0.55f * VNoise(x / (70f * s), y / (70f * s), seed) +
               0.30f * VNoise(x / (26f * s), y / (26f * s), seed + 7) +
               0.15f * VNoise(x / (9f * s), y / (9f * s), seed + 13);
    }

    // A whole-texture noise field in 0..255, built once per pattern : blocky ("digital")
    // patterns evaluate the noise once per block.
    private static byte[] Field(int pixel, int seed)
    {
        // Pattern 4 with seed 11 gives key 4011; keys stay distinct only while seed is under 1000.
        int key = pixel * 1000 + seed;
        byte[] f;
        if (fields.TryGetValue(key, out f)) return f;
        f = new byte[W * H];
        float s = W / 1024f;
        if (pixel > 0)
        {
            // Blocks of 4 px at 1024 wide become 8 px at 2048; never below 1. Each block takes the
            // noise at its top-left pixel.
            int blk = Mathf.Max(1, Mathf.RoundToInt(pixel * s));
            for (int y = 0; y < H; y += blk)
                for (int x = 0; x < W; x += blk)
                {
                    byte v = (byte)(Mathf.Clamp01(Noise3(x, y, seed, s)) * 255f);
                    for (int by = y; by < Mathf.Min(H, y + blk); by++)
                        for (int bx = x; bx < Mathf.Min(W, x + blk); bx++)
                            f[by * W + bx] = v;
                }
        }
        else
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    f[y * W + x] = (byte)(Mathf.Clamp01(Noise3(x, y, seed, s)) * 255f);
        }
        fields[key] = f;
        return f;
    }

    // A 256-entry lookup : each noise level takes the palette colour of its band.
    private static Color[] Bands(Color[] pal, float[] th)
    {
        Color[] table = new Color[256];
        for (int i = 0; i < 256; i++)
        {
            float v = i / 255f;
            int band = 0;
            while (band < th.Length && v >= th[band]) band++;
            table[i] = pal[Mathf.Min(band, pal.Length - 1)];
        }
        return table;
    }

    // Which colours (and which noise seed) a jacket or vest of this choice uses.
    // choice 0 = the faction default.
    private static void JacketStyle(int team, int jacket, out Color[] table, out byte[] field, out Color solid)
    {
        table = null; field = null; solid = Color.clear;
        string nm = jacket > 0 && jacket < WEFactions.Jackets.Length ? WEFactions.Jackets[jacket].Name : "";
        // Choice 0 is the faction default: EMR for team 1, MM-14 otherwise.
        if (jacket <= 0) nm = team == 1 ? "EMR" : "MM-14";
        if (nm.Contains("MM-14"))    { table = Bands(MM14, PixTh);  field = Field(4, 3);  return; }
        if (nm.Contains("EMR"))      { table = Bands(EMR, PixTh);   field = Field(4, 11); return; }
        if (nm.Contains("Multicam")) { table = Bands(MULTI, BlobTh); field = Field(0, 21); return; }
        // A solid jacket is brightened by 25%.
        solid = WEFactions.Jackets[jacket].Color * 1.25f;
    }

    private static void VestStyle(int team, int vest, out Color[] table, out byte[] field, out Color solid)
    {
        table = null; field = null;
        // The team's default vest colour stays when the choice is out of range.
        solid = team == 1 ? Hex(0x4A5236) : Hex(0x5B5E40);
        if (vest > 0 && vest < WEFactions.Vests.Length)
        {
            if (WEFactions.Vests[vest].Name.Contains("Multicam")) { table = Bands(MULTI, BlobTh); field = Field(0, 21); return; }
            solid = WEFactions.Vests[vest].Color * 1.15f;
        }
    }

    // One body material per outfit : the vest colour and the jacket pattern laid over the
    // base texture, shaded by its brightness.
    private static Material BodyMat(int team, int jacket, int vest)
    {
        string key = team + "/" + jacket + "/" + vest;
        Material cached;
        // A destroyed material compares false and is rebuilt.
        if (bodyMats.TryGetValue(key, out cached) && cached) return cached;

        Color[] jTab, vTab; byte[] jFld, vFld; Color jSolid, vSolid;
        JacketStyle(team, jacket, out jTab, out jFld, out jSolid);
        VestStyle(team, vest, out vTab, out vFld, out vSolid);

        Color32[] px = new Color32[basePx.Length];
        for (int i = 0; i < px.Length; i++)
        {
            Color32 o = basePx[i];
            float r = o.r / 255f, g = o.g / 255f, b = o.b / 255f, a = o.a / 255f;
            float lum = 0.30f * r + 0.59f * g + 0.11f * b;
            Color j = jTab != null ? jTab[jFld[i]] : jSolid;
            // Luminance 0.32 keeps the jacket colour as is; 0.16 halves it. The factor is held
            // between 0.35 and 1.7.
            float jl = Mathf.Clamp(lum / 0.32f, 0.35f, 1.7f);
            Color v = vTab != null ? vTab[vFld[i]] : vSolid;
            // The darkest pixels keep their own colour, the rest take the vest colour; the
            // jacket then covers what the base texture's alpha marks as jacket.
            float vl = Mathf.Clamp(lum / 0.16f, 0.3f, 2.2f) * 0.62f;
            // 0 up to luminance 0.05, 1 from 0.15; 0.10 gives 0.5.
            float msk = Mathf.Clamp01((lum - 0.05f) / 0.10f);
            float bvr = r + (v.r * vl - r) * msk, bvg = g + (v.g * vl - g) * msk, bvb = b + (v.b * vl - b) * msk;
            // The base alpha weighs the jacket over the vest result; the output is always opaque.
            float nr = bvr + (j.r * jl - bvr) * a, ng = bvg + (j.g * jl - bvg) * a, nb = bvb + (j.b * jl - bvb) * a;
            px[i] = new Color32((byte)(Mathf.Clamp01(nr) * 255f), (byte)(Mathf.Clamp01(ng) * 255f), (byte)(Mathf.Clamp01(nb) * 255f), 255);
        }
        Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, true, false) { name = "WE body " + key, wrapMode = TextureWrapMode.Repeat, anisoLevel = 2 };
        // Mipmaps are built and the CPU copy dropped; the pixels are not read back later.
        t.SetPixels32(px); t.Apply(true, true);
        Material m = NewMat("WE body " + key);
        m.mainTexture = t;
        if (bodyNrm) { m.SetTexture("_BumpMap", bodyNrm); m.EnableKeyword("_NORMALMAP"); }
        m.SetFloat("_Glossiness", 0.12f);
        bodyMats[key] = m;
        return m;
    }

    // A squad's own uniform : its painted texture, or null when the squad has none.
    private static Material SquadMat(int team, int squad)
    {
        string key = "squad_" + team + "_" + squad;
        // A squad without a texture is cached as null too, so the file is not looked up again.
        Material cached; if (bodyMats.TryGetValue(key, out cached)) return cached;
        Texture2D tex = Img(key, false, false);
        Material m = null;
        if (tex)
        {
            m = NewMat("WE " + key);
            m.mainTexture = tex;
            if (bodyNrm) { m.SetTexture("_BumpMap", bodyNrm); m.EnableKeyword("_NORMALMAP"); }
            m.SetFloat("_Glossiness", 0.12f);
        }
        bodyMats[key] = m;
        return m;
    }

    // ---- drawn for the preview screen ---------------------------------------------------
    // Loads a copy of the model, normalised to a fixed height, and reports its body and head
    // parts.

    public static GameObject PreviewModel(out SkinnedMeshRenderer body, out SkinnedMeshRenderer head, out int helmSlot)
    {
        body = null; head = null; helmSlot = 0;
        if (!Load()) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab);
        go.name = "DordaLin preview soldier";
        // Animators go so nothing overwrites the arm pose set below.
        foreach (Animator a in go.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.Destroy(a);
        if (modular) HideFps(go.transform);   // the arms-only rig is for the first-person camera, not this view
        Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
        {
            // Only the part after the last ':' names a bone; the first bone found under a name
            // wins.
            string n = t.name; int q = n.LastIndexOf(':'); if (q >= 0) n = n.Substring(q + 1);
            if (!bones.ContainsKey(n)) bones[n] = t;
        }
        if (modular) ModularBones(bones, go);
        Transform topT;                     // 181cm to the top of the head
        if (bones.TryGetValue("HeadTop_End", out topT) && topT.position.y > 0.05f)
            go.transform.localScale *= 1.81f / topT.position.y;
        if (modular && !aaa)
        {
            try { PreviewTapeBuild(go, bones); }
            catch (Exception e) { Debug.LogWarning("[WESkin] scotch de l'aperçu : " + e.Message); }
        }
        // Both arms are turned to hang down along the body.
        for (int aside = 0; aside < 2; aside++)
        {
            string side = aside == 0 ? "Left" : "Right";
            Transform arm, fore, hand;
            if (!bones.TryGetValue(side + "Arm", out arm) || !bones.TryGetValue(side + "ForeArm", out fore) || !bones.TryGetValue(side + "Hand", out hand)) continue;
            float inward = Mathf.Sign(arm.position.x);
            Aim(arm, fore, new Vector3(inward * 0.12f, -1f, 0.05f));
            Aim(fore, hand, new Vector3(inward * 0.05f, -1f, 0.12f));
        }
        Transform hips; bones.TryGetValue("Hips", out hips);
        foreach (SkinnedMeshRenderer s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            string n = s.name + " " + (s.sharedMesh ? s.sharedMesh.name : ""); n = n.ToLowerInvariant();
            // Any renderer with "head" in its name or mesh name becomes head, the last such one
            // winning; all others fall to body.
            if (n.Contains("head")) head = s; else body = s;
            s.updateWhenOffscreen = true;
            if (aaa && hips)
            {
                // Deformed from the hips, with fixed bounds large enough for the whole figure.
                s.rootBone = hips; s.updateWhenOffscreen = false;
                float sc = Mathf.Max(0.0001f, hips.lossyScale.x);
                // A 2.6 m cube in world size: with hip scale 0.01 that is 260 local units.
                s.localBounds = new Bounds(Vector3.zero, Vector3.one * (2.6f / sc));
            }
        }
        if (aaa) HideStatic(go.transform);   // the AAA rig's static props go too
        if (head && head.sharedMesh && head.sharedMesh.subMeshCount > 1)
        {
            // The helmet is taken to be the wider of the first two submeshes.
            try { helmSlot = head.sharedMesh.GetSubMesh(0).bounds.size.x >= head.sharedMesh.GetSubMesh(1).bounds.size.x ? 0 : 1; }
            catch { }
        }
        if (modular)
        {
            // Static state: cleared so the preview does not pick up an in-game soldier's look.
            curLook = null;                // the preview asks for the look itself
            curNvg = false;
            SkinnedMeshRenderer tv;
            ApplyModular(go.GetComponentsInChildren<SkinnedMeshRenderer>(false), 0, 0, 0, 0, 0, 0, false, out head, out body, out tv);
            SkinnedMeshRenderer pb = body;
            if (pb) pb.updateWhenOffscreen = true;
        }
        return go;
    }

    public static void DressPreview(SkinnedMeshRenderer body, SkinnedMeshRenderer head, int helmSlot,
                                    int team, int squad, int jacket, int vest, int helmet)
    {
        if (modular && body && body.transform.parent)
        {
            team = Mathf.Clamp(team, 0, 1);
            int nsq = WEFactions.Squads[team].Length;
            squad = Mathf.Clamp(squad, 0, nsq - 1);
            // The look picked for the preview (AAA kit only).
            curLook = aaa ? WELook.PreviewLook(team) : null;
            curNvg = aaa && PreviewNvg;   // the night vision kit, when picked
            SkinnedMeshRenderer h, b, w;
            // Jacket bits 0-1, 2-3, 4-5 and 6-7 are four separate choices, vest bits 0-3 and 4-7
            // two more. For jacket 0x25 they come out as 1, 1, 2 and 0.
            ApplyModular(body.transform.parent.GetComponentsInChildren<SkinnedMeshRenderer>(false),
                team, Pick(jacket & 3, squad, nsq), Pick((jacket >> 4) & 3, squad, nsq), Pick(vest & 15, squad, nsq),
                Pick(helmet, squad, nsq), 0, false, out h, out b, out w,
                (jacket >> 2) & 3, (jacket >> 6) & 3, (vest >> 4) & 15);
            // Reset so later soldiers are not dressed with the preview's look.
            curLook = null;
            curNvg = false;
            if (aaa)   // the backpack, as picked
            {
                Transform spine = null;
                foreach (Transform t in body.transform.parent.GetComponentsInChildren<Transform>(true))
                    if (t.name == "spine_03") { spine = t; break; }
                try { AttachPack(spine, PreviewPack, team); }
                catch (Exception e) { Debug.LogWarning("[WESkin] sac (aperçu) : " + e.Message); }
            }
            return;
        }

        team = Mathf.Clamp(team, 0, 1);
        int n = WEFactions.Squads[team].Length;
        squad = Mathf.Clamp(squad, 0, n - 1);
        // This path reads the jacket as two 4-bit fields, unlike the 2-bit fields of the modular
        // path.
        Material bm = MixMat(team, Pick(jacket & 15, squad, n), Pick((jacket >> 4) & 15, squad, n), Pick(vest, squad, n)) ?? SquadMat(team, squad);
        Material hm = SquadMat(team, Pick(helmet, squad, n)) ?? bm;
        if (body && bm) body.sharedMaterial = bm;
        if (head)
        {
            int nm = head.sharedMesh ? Mathf.Max(1, head.sharedMesh.subMeshCount) : 1;
            Material[] mats = new Material[nm];
            // The helmet material only goes on when the head has more than one submesh.
            for (int i = 0; i < nm; i++) mats[i] = i == helmSlot && nm > 1 ? hm : HeadMat();
            head.sharedMaterials = mats;
        }
    }

    // choice = 1 + the picked index, 0 = the squad's own
    private static int Pick(int choice, int squad, int nsq) { return Mathf.Clamp(choice > 0 ? choice - 1 : squad, 0, Mathf.Max(0, nsq - 1)); }

    // A squad's own texture pixels, read once.
    private static Color32[] SquadPixels(int team, int squad)
    {
        string key = "squad_" + team + "_" + squad;
        Color32[] px;
        if (squadPx.TryGetValue(key, out px)) return px;
        Texture2D t = Img(key, false, true);
        px = t ? t.GetPixels32() : null;
        if (t) UnityEngine.Object.Destroy(t);
        // null is cached as well for a squad without a texture.
        squadPx[key] = px;
        return px;
    }
}
