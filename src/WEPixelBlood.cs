using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// Pixel art low-poly blood: small red drops that fly in an arc, then stay stuck at
/// their impact point (aligned to the surface normal) on terrain, walls and characters.
/// Two modes, by shader support:
///  - "DordaLin/BloodDrops" available : textured SPLATS (splatter atlas), drops stuck
///    on steep surfaces slide down them.
///  - Otherwise : crisp low-poly cubes on a plain Standard material.
/// Sources: Impact() bursts, Drip() trickles, bleeding live characters and fresh corpses.
public class WEPixelBlood : MonoBehaviour {
    const int MaxFly = 450, MaxStuck = 3500;
    const float Life = 45f;
    static WEPixelBlood inst;

    readonly Fly[] fly = new Fly[MaxFly];
    readonly Vector3[] sp = new Vector3[MaxStuck], sn = new Vector3[MaxStuck];
    readonly float[] ss = new float[MaxStuck], sborn = new float[MaxStuck], sslide = new float[MaxStuck];
    int nFly, sHead, sCount;
    int stuckCap = MaxStuck;   // shared budget, refreshed ~1 Hz on mobile
    float nextCap;
    bool dirty; float nextBuild;
    /// <summary>
    /// BuildFly and BuildStuck share these lists, and each clears them first.
    /// </summary>
    readonly List<Vector3> vs = new(), ns = new();
    readonly List<int> ts = new();
    readonly List<Vector2> uvs = new();
    readonly List<Color32> cols = new();
    Mesh flyMesh, stuckMesh;
    Material mat;
    int mask;
    bool drops; float nextDrip;

    /// Creates the singleton on first use. Headless (batch mode) runs do no GPU work at all.
    static WEPixelBlood Get() {
        // This returns null in batch mode, so every caller checks the result.
        if (Application.isBatchMode) return null;
        if (!inst) {
            var go = new GameObject("DordaLin pixel blood");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WEPixelBlood>();
        }
        return inst;
    }

    void Awake() {
        var bloodSh = Shader.Find("DordaLin/BloodDrops");
        if (bloodSh && bloodSh.isSupported) {
            drops = true;
            mat = new Material(bloodSh) { name = "we_blood_drops", mainTexture = Atlas() };
        } else {
            mat = new Material(Shader.Find("Standard")) { name = "we_pixel_blood", color = new Color(0.32f, 0.015f, 0.015f) };
            mat.SetFloat("_Glossiness", 0.62f);   // faux sang coagule : un peu humide
            mat.SetFloat("_Metallic", 0f);
        }
        flyMesh = new Mesh { name = "we blood fly" }; flyMesh.MarkDynamic();
        stuckMesh = new Mesh { name = "we blood stuck", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // Raycasts skip layers 2 and 8.
        mask = ~((1 << 2) | (1 << 8));
    }

    // ---------------------------------------------------------------- emission

    /// <summary>Burst of flying drops at an impact; culled beyond 140 m from the camera.
    /// No camera = no cull.</summary>
    public static void Impact(Vector3 at, Vector3 normal, Vector3 dir, int n) {
        var p = Get();
        if (!p) return;
        var cam = Camera.main;
        if (cam && (cam.transform.position - at).sqrMagnitude > 140 * 140) return;
        // A near-zero direction falls back to spraying against the normal.
        Vector3 kick = dir.sqrMagnitude > 0.01f ? dir.normalized : -normal;
        // A burst is 2.5 drops per unit of n, so the death burst of 26 gives 65. On mobile, an
        // FxScale of 0.3 would give 20, which is raised back to 26.
        int count = Mathf.RoundToInt(n * 2.5f);
        // Mobile scales the burst by the effects budget, never below n.
        if (Application.isMobilePlatform) count = Mathf.Max(n, Mathf.RoundToInt(count * WEPerfMode.FxScale));
        for (int i = 0; i < count; i++) {
            // Every third drop flies back against the kick, and slower.
            Vector3 v = (i % 3 == 0 ? -kick * Random.Range(0.8f, 3f) : kick * Random.Range(3f, 11f))
                      + Random.insideUnitSphere * 2.6f + Vector3.up * Random.Range(0f, 1.8f);
            p.Add(at + Random.insideUnitSphere * 0.05f, v, Random.Range(0.005f, 0.016f));
        }
    }

    /// Slow trickle : a dying man still bleeding.
    public static void Drip(Vector3 at) {
        var p = Get();
        if (!p) return;
        p.Add(at + Random.insideUnitSphere * 0.05f,
              Random.insideUnitSphere * 0.25f + Vector3.down * 0.4f, Random.Range(0.006f, 0.013f));
    }

    void Add(Vector3 p, Vector3 v, float s) {
        int cap = Application.isMobilePlatform
            ? (WEPerfMode.Tier >= 3 ? 300 : WEPerfMode.Tier == 2 ? 220 : 140) : MaxFly;
        if (nFly < cap) fly[nFly++] = new Fly { P = p, V = v, S = s };
        else fly[Random.Range(0, Mathf.Min(cap, nFly))] = new Fly { P = p, V = v, S = s };
    }

    /// Stuck at an impact point, aligned to the surface normal; size ~ impact size.
    /// <param name="slide">true lets a drop on a steep surface slide a random distance
    /// down it; false for floor pools.</param>
    void Stick(Vector3 p, Vector3 n, float s, bool slide) {
        int i = sHead;
        // Offset the centre slightly along the normal, off the surface.
        sp[i] = p + n * 0.002f;
        sn[i] = n;
        ss[i] = s * Random.Range(1.3f, 2.8f);
        sborn[i] = Time.time;
        // Only surfaces whose normal has y below 0.6 (steeper than about 53 degrees) slide, by
        // 0.08 to 0.6 m. At 0.06 m/s that takes up to 10 s.
        sslide[i] = slide && n.y < 0.6f ? Random.Range(0.08f, 0.6f) : 0f;
        sHead = (sHead + 1) % MaxStuck;
        // The ring overwrites its oldest slot. Capping sCount at stuckCap drops older entries from
        // the live window without clearing them.
        sCount = Mathf.Min(stuckCap, sCount + 1);
        dirty = true;
    }

    /// Created at startup (Get skips batch mode).
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Boot() => Get();

    static readonly RaycastHit[] hits = new RaycastHit[4];

    /// Tracked actors and their corpse timers (the bleed-out comes from the pelvis).
    struct Dead {
        public float T0, NextDrip, NextPool;
        public Vector3 Ground;
        public bool HasGround;
    }
    readonly Dictionary<WEBrain, Dead> dead = new();
    readonly HashSet<WEBrain> alive = new();
    readonly List<WEBrain> gone = new(), keys = new();

    static Transform Torso(WEBrain b) {
        var s = b && b.Body ? b.Body.Body : null;
        return s && s.Pelvis ? s.Pelvis.transform : (b ? b.transform : null);
    }

    /// Deaths are blood sources : the corpse keeps bleeding a few seconds (drip + pool growing
    /// from the pelvis out, ground = base at death) then stops.
    /// Periodic scan of the brains : dead -> bleeding corpse, alive again -> cleared.
    void Deaths() {
        float now = Time.time;
        if (now >= nextScan) {
            nextScan = now + 0.2f;
            var cam = Camera.main;
            foreach (var b in WEBrain.All) {
                if (!b) continue;
                // A brain that is alive again stops bleeding at once.
                if (b.Alive) { alive.Add(b); dead.Remove(b); continue; }
                // Remove returns false for a brain never seen alive, so bodies already dead at the
                // first scan do not bleed. Removing it also means each death is handled once.
                if (!alive.Remove(b) || dead.ContainsKey(b)) continue;   // never seen alive, or already tracked
                var t = Torso(b);
                if (!t) continue;
                // no point tracking (or bleeding) corpses far from the camera.
                if (cam && (cam.transform.position - t.position).sqrMagnitude > 90 * 90) continue;
                dead[b] = new Dead { T0 = now, NextDrip = now, NextPool = now + 0.6f };
                Impact(t.position + Vector3.up * 0.1f, Vector3.up, Random.onUnitSphere, 26);
                WEBloodFlow.Begin(t.position);
            }
        }
        gone.Clear();
        // Keys are copied so the loop can write entries back while iterating.
        keys.Clear(); keys.AddRange(dead.Keys);
        foreach (var b in keys) {
            var d = dead[b];
            float age = now - d.T0;
            var t = Torso(b);
            // Tracking ends at 14 s, or when the brain or its torso is destroyed.
            if (!b || !t || age > 14f) { gone.Add(b); continue; }
            if (now >= d.NextDrip && age < 6) {
                for (int i = 0; i < 3; i++) Drip(t.position + Random.insideUnitSphere * 0.15f);
                // The drip interval grows from 0.05 s to 0.25 s over the first 6 s; at age 3 it is
                // 0.15 s.
                d.NextDrip = now + Mathf.Lerp(0.05f, 0.25f, age / 6f);
            }
            if (now >= d.NextPool) {
                // Ground once, then a growing pool around the spot.
                if (!d.HasGround && Physics.Raycast(t.position + Vector3.up * 0.3f,
                        Vector3.down, out var gh, 3f, mask, QueryTriggerInteraction.Ignore)) {
                    d.Ground = gh.point; d.HasGround = true;
                }
                if (d.HasGround) {
                    // The pool radius grows from 0.12 m at death to 0.6 m at 12 s; age 6 gives
                    // 0.36 m.
                    float reach = Mathf.Lerp(0.12f, 0.6f, Mathf.Clamp01(age / 12f));
                    for (int i = 0; i < 4; i++) {
                        Vector2 o = Random.insideUnitCircle * reach;
                        Stick(d.Ground + new Vector3(o.x, 0, o.y), Vector3.up,
                              Random.Range(0.025f, 0.055f), false);
                    }
                }
                d.NextPool = now + 0.3f;
            }
            // Dead is a struct, so the edited copy must be written back.
            dead[b] = d;
        }
        foreach (var b in gone) dead.Remove(b);
        // Destroyed brains compare equal to null and are pruned once the set passes 400.
        if (alive.Count > 400) alive.RemoveWhere(x => !x);   // bounded memory
    }
    float nextScan;

    void Update() {
        Deaths();
        // Clamping dt keeps a frame hitch from moving drops in one large jump.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);

        // Flying cubes: arc + stick at first contact.
        for (int i = 0; i < nFly; i++) {
            var c = fly[i];
            c.Age += dt;
            c.V += Physics.gravity * dt;
            // Linear drag removes about 45 % of speed per second.
            c.V *= 1f - 0.45f * dt;
            Vector3 dp = c.V * dt;
            float dist = dp.magnitude;
            // Drops still flying after 4 s are removed without sticking.
            bool dead = c.Age > 4f;
            if (!dead && dist > 1e-4f) {
                // The ray is lengthened by the drop size so a drop sticks when its edge reaches a
                // surface. Hits come unordered and the buffer holds only four, hence the
                // nearest-hit search. Colliders with an attached rigidbody are never stuck to.
                int h = Physics.RaycastNonAlloc(c.P, dp / dist, hits, dist + c.S, mask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                int bi = -1;
                for (int k = 0; k < h; k++)
                    if (hits[k].distance < best && !hits[k].collider.attachedRigidbody) { best = hits[k].distance; bi = k; }
                if (bi >= 0) {
                    Stick(hits[bi].point, hits[bi].normal, c.S, true);
                    dead = true;
                } else c.P += dp;
            }
            // Swap-remove: the last drop fills slot i and i is visited again, so order is not
            // kept.
            if (dead) { fly[i] = fly[--nFly]; i--; } else fly[i] = c;
        }

        // Sliding drops: move each live stuck drop down its surface.
        bool slid = false;
        // sHead is the next write slot, and the live drops are the sCount slots just before it.
        // Adding MaxStuck keeps the modulo non-negative, e.g. sHead 2 and sCount 5 give first slot
        // 3497.
        int first = ((sHead - sCount) + MaxStuck) % MaxStuck;
        for (int k = 0; k < sCount; k++) {
            int i = (first + k) % MaxStuck;
            if (sslide[i] <= 0f) continue;
            Vector3 gdir = Vector3.ProjectOnPlane(Vector3.down, sn[i]);
            // The projected length is sqrt(1 - n.y²), so this also stops drops whose normal is
            // within about 6 degrees of straight down.
            if (gdir.sqrMagnitude < 0.01f) { sslide[i] = 0f; continue; }   // surface turned horizontal
            float step = Mathf.Min(sslide[i], 0.06f * dt);
            sp[i] += gdir.normalized * step;
            sslide[i] -= step;
            slid = true;
        }
        if (slid) dirty = true;

        // Bleeding characters (~3 Hz): a drip from each bleeding bone of actors near the camera.
        if (Time.time >= nextDrip) {
            nextDrip = Time.time + 0.35f;
            var cam = Camera.main;
            if (cam) foreach (var r in WEBrain.All)
                if (r && r.Alive && r.Body && r.Body.Body && (r.Here - cam.transform.position).sqrMagnitude < 60 * 60) {
                    int mask = WEHealth.BleedMaskOf(r);
                    if (mask == 0) continue;
                    for (int f = 0; f < 7; f++) {
                        // Bit f of the mask marks bone f as bleeding; seven bones are checked.
                        if ((mask & (1 << f)) == 0) continue;
                        var b = WEHealth.BoneOf(r.Body.Body, f);
                        if (b) Drip(b.transform.position);
                    }
                }
        }

        // Budget refresh (~1 Hz) bounds the shared stuck pool on mobile. Existing
        // stuck entries above the cap are culled here.
        if (Time.unscaledTime >= nextCap) {
            // Unscaled time keeps the budget refreshing while the game is paused.
            nextCap = Time.unscaledTime + 1f;
            int tierCap = WEPerfLite.Mobile
                ? (WEPerfLite.Tier > 0 ? (WEPerfLite.Tier == 2 ? 2500 : WEPerfLite.Tier == 1 ? 1500 : MaxStuck) : 700) : MaxStuck;
            if (WEPerfLite.Mobile && WEPerfLite.Boost) tierCap = Mathf.RoundToInt(tierCap * 0.6f);
            stuckCap = Mathf.Clamp(tierCap, 100, MaxStuck);
            // Shrinking sCount discards the oldest entries, since the window always ends at sHead.
            if (sCount > stuckCap) { sCount = stuckCap; dirty = true; }
        }

        // Expire from the tail (oldest stuck pixel).
        if (sCount > 0 && Time.time - sborn[((sHead - sCount) + MaxStuck) % MaxStuck] > Life) { sCount--; dirty = true; }
        // Splats thin out over their last 12 s: keep rebuilding while the oldest one fades.
        if (drops && sCount > 0 && Time.time - sborn[((sHead - sCount) + MaxStuck) % MaxStuck] > WEPixelBlood.Life - 12f)
            dirty = true;

        if (dirty && Time.time >= nextBuild) {
            // A full rebuild costs in proportion to sCount, so it runs at most four times a second
            // and fades step every 0.25 s.
            nextBuild = Time.time + 0.25f;
            dirty = false;
            BuildStuck();
        }
        // This also runs once after the last drop lands, to empty the mesh.
        if (nFly > 0 || flyMesh.vertexCount > 0) BuildFly();
        if (nFly > 0) Graphics.DrawMesh(flyMesh, Matrix4x4.identity, mat, 0, null, 0, null, false, false);
        if (sCount > 0) Graphics.DrawMesh(stuckMesh, Matrix4x4.identity, mat, 0, null, 0,
            null, false, true);   // receives shadows, casts none
    }

    void BuildFly() {
        vs.Clear(); ns.Clear(); ts.Clear(); uvs.Clear(); cols.Clear();
        var cam = Camera.main;
        if (drops && cam) {
            // Camera-facing square splats.
            Vector3 right = cam.transform.right, up = cam.transform.up, away = -cam.transform.forward;
            for (int i = 0; i < nFly; i++) {
                float s = fly[i].S * 0.75f;
                Quad(fly[i].P, right * s, up * s, away, 3, 255);
            }
        } else {
            for (int i = 0; i < nFly; i++) Cube(fly[i].P, Vector3.up, fly[i].S, 1f);
        }
        flyMesh.Clear();
        if (vs.Count == 0) return;
        flyMesh.SetVertices(vs);
        flyMesh.SetNormals(ns);
        if (drops) { flyMesh.SetUVs(0, uvs); flyMesh.SetColors(cols); }
        flyMesh.SetTriangles(ts, 0);
        flyMesh.RecalculateBounds();
    }

    void BuildStuck() {
        vs.Clear(); ns.Clear(); ts.Clear(); uvs.Clear(); cols.Clear();
        int base_ = ((sHead - sCount) + MaxStuck) % MaxStuck;
        for (int k = 0; k < sCount; k++) {
            int i = (base_ + k) % MaxStuck;
            float age = Time.time - sborn[i];
            // The cheap cubes shrink out over their last 6 s instead of popping.
            float fade = age > (Life - 6f) ? Mathf.Clamp01((Life - age) / 6f) : 1f;
            if (drops) {
                // Splats grow a little at first, then fade out over their last 12 s.
                float wither = age > (Life - 12f) ? Mathf.Clamp01((Life - age) / 12f) : 1f;
                // Size grows by up to 15 % over the first 3 s.
                Splat(sp[i], sn[i], ss[i] * (1f + 0.15f * Mathf.Clamp01(age / 3f)), i,
                      (byte)(255 * Mathf.Lerp(0f, 0.92f, wither)));
            } else Splat(sp[i], sn[i], ss[i] * Mathf.Max(0.15f, fade), i, 255);
        }
        stuckMesh.Clear();
        if (vs.Count == 0) return;
        stuckMesh.SetVertices(vs);
        stuckMesh.SetNormals(ns);
        if (drops) { stuckMesh.SetUVs(0, uvs); stuckMesh.SetColors(cols); }
        stuckMesh.SetTriangles(ts, 0);
        stuckMesh.RecalculateBounds();
    }

    /// One splat or pixel quad. Spin and stretch vary quasi-randomly with the seed.
    void Splat(Vector3 c, Vector3 n, float s, int seed, byte alpha) {
        // The reference axis switches when n is near vertical so the cross product does not
        // vanish.
        Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 b = Vector3.Cross(n, t);
        // 2.399963 rad is the golden angle, so consecutive slots get well-spread spins.
        float ang = seed * 2.399963f % 6.2831855f;
        // ratio runs from 1.0 to 1.72 in 0.12 steps. u is stretched and v shrunk by it, so the
        // area stays the same.
        float ratio = 1f + (seed % 7) * 0.12f;
        Vector3 u = (t * Mathf.Cos(ang) + b * Mathf.Sin(ang)) * s * 0.5f * ratio;
        Vector3 v = (b * Mathf.Cos(ang) - t * Mathf.Sin(ang)) * s * 0.5f / ratio;
        if (drops) {
            u *= 1.6f; v *= 1.6f;
            // Stuck splats use cells 0 to 2 only, while flying drops use cell 3. The seed is the
            // ring slot, so a splat keeps its look across rebuilds.
            Quad(c, u, v, n, (seed * 7 + (seed >> 3)) % 3, alpha);
        } else Face(c, u, v, n);
    }

    /// Textured quad = one cell (0 LT, 1 RT, 2 LB, 3 RB) of the 2x2 atlas.
    void Quad(Vector3 c, Vector3 u, Vector3 v, Vector3 n, int cell, byte alpha) {
        Face(c, u, v, n);
        // Bit 0 of the cell picks the column and bit 1 the row, matching the ox/oy layout in
        // Atlas().
        float u0 = (cell & 1) * 0.5f, v0 = (cell >> 1) * 0.5f;
        // Vertex order of Face(): (-u-v, -u+v, +u+v, +u-v)
        uvs.Add(new Vector2(u0, v0));
        uvs.Add(new Vector2(u0, v0 + 0.5f));
        uvs.Add(new Vector2(u0 + 0.5f, v0 + 0.5f));
        uvs.Add(new Vector2(u0 + 0.5f, v0));
        var col = new Color32(255, 255, 255, alpha);
        cols.Add(col); cols.Add(col); cols.Add(col); cols.Add(col);
    }

    /// 256x256 blood atlas : four seeded 128 cells (disc wash with ragged
    /// perlin boundary + scattered micro-droplets; cell 3 is a plain round blob),
    /// with a mip chain.
    static Texture2D atlas;
    static Texture2D Atlas() {
        if (atlas) return atlas;
        atlas = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, name = "WE blood drops" };
        var px = new Color32[256 * 256];
        // With a fixed seed the atlas is identical on every run.
        var rng = new System.Random(31);
        for (int cell = 0; cell < 4; cell++) {
            int ox = (cell & 1) * 128, oy = (cell >> 1) * 128;
            float nx = (float)rng.NextDouble() * 50f, ny = (float)rng.NextDouble() * 50f;
            int drops = cell == 3 ? 0 : 6 + rng.Next(8);
            var dx = new float[drops]; var dy = new float[drops]; var dr = new float[drops];
            for (int d = 0; d < drops; d++) {
                float ang = (float)rng.NextDouble() * 6.2832f;
                // Micro-droplets sit 0.26 to 0.46 from the centre, around the 0.2 to 0.25 main
                // disc.
                float rd = 0.26f + (float)rng.NextDouble() * 0.2f;
                dx[d] = Mathf.Cos(ang) * rd; dy[d] = Mathf.Sin(ang) * rd;
                dr[d] = 0.012f + (float)rng.NextDouble() * 0.03f;
            }
            float baseR = cell == 3 ? 0.42f : 0.2f + (float)rng.NextDouble() * 0.05f;
            for (int py = 0; py < 128; py++) for (int pxx = 0; pxx < 128; pxx++) {
                // cell-local uv centred on 0 (-0.5..0.5)
                float uu = (pxx + 0.5f) / 128f - 0.5f, vv = (py + 0.5f) / 128f - 0.5f;
                float r = Mathf.Sqrt(uu * uu + vv * vv), a = Mathf.Atan2(vv, uu);
                float bumpI = cell == 3 ? 0f
                    : (Mathf.PerlinNoise(nx + Mathf.Cos(a) * 1.6f, ny + Mathf.Sin(a) * 1.6f) - 0.5f) * 0.12f
                      + (Mathf.PerlinNoise(ny + Mathf.Cos(a) * 5f, nx + Mathf.Sin(a) * 5f) - 0.5f) * 0.05f;
                // ragged boundary with a soft edge band
                float alpha = baseR + bumpI;
                float cov = Mathf.Clamp01((alpha - r) / 0.035f);
                // Shade is 0.65 at the centre and rises to 1 at the rim.
                float val = 1f - 0.35f * Mathf.Clamp01(1f - r / Mathf.Max(0.01f, alpha));
                for (int d = 0; d < drops; d++) {
                    float dd = Mathf.Sqrt((uu - dx[d]) * (uu - dx[d]) + (vv - dy[d]) * (vv - dy[d]));
                    float md = Mathf.Clamp01((dr[d] - dd) / 0.012f);
                    if (md > cov) { cov = md; val = 0.85f; }
                }
                // A two-pixel transparent border keeps bilinear and mip sampling from picking up
                // the neighbouring cell.
                if (pxx < 2 || py < 2 || pxx > 125 || py > 125) cov = 0f;   // corner bleed guard
                // slight luminance wobble
                byte id = (byte)(255f * Mathf.Clamp01(val * (0.90f + 0.10f * Mathf.PerlinNoise(
                              nx + uu * 30f, ny + vv * 30f))));
                px[(oy + py) * 256 + ox + pxx] = new Color32(id, id, id, (byte)(255f * cov));
            }
        }
        atlas.SetPixels32(px);
        // true rebuilds the mip chain from the new pixels.
        atlas.Apply(true);
        return atlas;
    }

    /// Six faces of a cube of edge s, scaled by thick along the normal.
    void Cube(Vector3 c, Vector3 n, float s, float thick) {
        Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 b = Vector3.Cross(n, t);
        Vector3 u = t * s * 0.5f, v = b * s * 0.5f, h = n * s * 0.5f * thick;
        Face(c + h, u, v, n); Face(c - h, v, u, -n);
        Face(c + u, h, v, t); Face(c - u, v, h, -t);
        Face(c + v, u, h, b); Face(c - v, h, u, -b);
    }

    /// Outward-wound quad from centre c with half-edges u, v; outward test against n.
    void Face(Vector3 c, Vector3 u, Vector3 v, Vector3 n) {
        int i = vs.Count;
        vs.Add(c - u - v); vs.Add(c - u + v); vs.Add(c + u + v); vs.Add(c + u - v);
        ns.Add(n); ns.Add(n); ns.Add(n); ns.Add(n);
        // Triangle order follows whichever winding gives a geometric normal along n, so callers
        // can pass u and v in either order.
        Vector3 geo = Vector3.Cross(vs[i + 1] - vs[i], vs[i + 2] - vs[i]);
        if (Vector3.Dot(geo, n) > 0) { ts.Add(i); ts.Add(i + 1); ts.Add(i + 2); ts.Add(i); ts.Add(i + 2); ts.Add(i + 3); }
        else { ts.Add(i); ts.Add(i + 2); ts.Add(i + 1); ts.Add(i); ts.Add(i + 3); ts.Add(i + 2); }
    }

    struct Fly { public Vector3 P, V; public float S, Age; }
}

/// PC image effect (bloom, contrast, saturation, vignette); a watcher adds or toggles it
/// on the main camera according to WEPostFx.Wanted (prefs + performance mode).
public class WEPostFx : MonoBehaviour {
    static Material mat;
    static bool tried;

    public static bool Wanted {
        get {
            if (Application.isBatchMode || Application.isMobilePlatform) return false;
            // A missing preference counts as enabled.
            if (PlayerPrefs.GetInt("we.postfx", 1) == 0) return false;
            return WEPerfMode.PostWanted;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Boot() {
        if (Application.isBatchMode || Application.isMobilePlatform) return;
        var go = new GameObject("DordaLin PostFx watcher");
        DontDestroyOnLoad(go);
        go.AddComponent<Watcher>();
    }

    class Watcher : MonoBehaviour {
        float next;
        void Update() {
            if (Time.unscaledTime < next) return;
            // Unscaled time keeps the watcher checking while paused.
            next = Time.unscaledTime + 1f;
            var cam = Camera.main;
            if (!cam) return;
            var fx = cam.GetComponent<WEPostFx>();
            if (Wanted && !fx) cam.gameObject.AddComponent<WEPostFx>();
            else if (fx && fx.enabled != Wanted) fx.enabled = Wanted;
        }
    }

    void OnRenderImage(RenderTexture src, RenderTexture dst) {
        if (!mat && !tried) {
            // This is set before the lookup so a missing shader warns only once; later frames blit
            // straight through.
            tried = true;
            var sh = Shader.Find("Hidden/DordaLin/Post");
            if (sh && sh.isSupported) mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            else Debug.LogWarning("[WE] image PC : shader indisponible");
        }
        if (!mat) { Graphics.Blit(src, dst); return; }
        mat.SetFloat("_Threshold", 0.78f);
        mat.SetFloat("_Intensity", 0.32f);
        mat.SetFloat("_Contrast", 1.07f);
        mat.SetFloat("_Sat", 0.96f);
        mat.SetFloat("_Vignette", 0.22f);
        // Quarter-res extraction, eighth-res blur, back to quarter-res bloom.
        int bw = Mathf.Max(1, src.width / 4), bh = Mathf.Max(1, src.height / 4);
        var ext = RenderTexture.GetTemporary(bw, bh, 0, src.format);
        var tA = RenderTexture.GetTemporary(bw / 2 > 0 ? bw / 2 : 1, bh / 2 > 0 ? bh / 2 : 1, 0, src.format);
        var bloom = RenderTexture.GetTemporary(bw, bh, 0, src.format);
        Graphics.Blit(src, ext, mat, 0);   // extraction
        Graphics.Blit(ext, tA, mat, 1);        // blur down
        Graphics.Blit(tA, bloom, mat, 1);      // blur up
        mat.SetTexture("_Bloom", bloom);
        Graphics.Blit(src, dst, mat, 2);       // composite
        // The composite pass reads bloom, so the temporaries are released only after it.
        RenderTexture.ReleaseTemporary(ext);
        RenderTexture.ReleaseTemporary(tA);
        RenderTexture.ReleaseTemporary(bloom);
    }
}
