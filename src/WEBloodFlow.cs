/*
 * Grows a blood pool on the ground under a body. Begin finds ground below the torso and adds a
 * component that builds a ground-hugging pool mesh, then traces a downhill path and, if it is long
 * enough, a ribbon along it with a second pool at its end. The meshes are built once. After that,
 * Apply only feeds the custom shader a radius and a flow front through one reused
 * MaterialPropertyBlock, ten times a second, until 90 seconds after creation. The shader, material
 * and shape texture are static and shared, and a static queue limits how many flows exist at once.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Живая кровь под убитым. Лужа растёт за PoolTime секунд, затем фронт стекает
/// лентой вниз по склону около 9 см/с, а в конце ленты набирается вторая лужа.
/// Сетки лежат на земле; рост и фронт задаются шейдеру через блок свойств материала.
/// </summary>
public class WEBloodFlow : MonoBehaviour
{
    const float PoolMax = 1.25f, PoolTime = 50f, FlowSpeed = 0.09f;
    const int Grid = 15;
    const int MaxPools = 14;
    /// <summary>Живые лужи; самые старые удаляются сверх MaxPools.</summary>
    static readonly Queue<WEBloodFlow> live = new Queue<WEBloodFlow>();

    static Material mat;
    static Shader shader;
    MaterialPropertyBlock mpb;
    Renderer poolR, flowR, endR;
    float born;
    float flowLen, endMax, poolMax;
    static Texture2D shape;
    float nextApply;

    public static WEBloodFlow Begin(Vector3 torso)
    {
        if (Application.isBatchMode) return null;
        if (!Mat()) return null;
        // Begin gives up in batch mode, when the blood shader is missing or unsupported, or when
        // no ground lies within 2.1 below the torso (the ray starts 0.4 above and is 2.5 long).
        if (!Ground(torso + Vector3.up * 0.4f, 2.5f, out var c, out _)) return null;
        var go = new GameObject("WE blood flow") { transform = { position = c } };
        var f = go.AddComponent<WEBloodFlow>(); f.Build(c);
        live.Enqueue(f);
        // Beyond MaxPools, the oldest flows are destroyed together with their child meshes; flows
        // destroyed elsewhere hold a slot until they are dequeued.
        while (live.Count > MaxPools)
        {
            var old = live.Dequeue();
            if (old) Object.Destroy(old.gameObject);
        }
        return f;
    }

    static Material Mat()
    {
        if (mat) return mat;
        if (!shader) shader = Shader.Find("DordaLin/Blood");
        if (!shader || !shader.isSupported) return null;
        mat = new Material(shader) { name = "WE blood liquid", enableInstancing = false };
        mat.mainTexture = Shape();
        return mat;
    }

    /// <summary>Форма лужи без резких краёв.</summary>
    static Texture2D Shape()
    {
        if (shape) return shape;
        shape = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "WE blood shape" };
        var px = new Color32[256 * 256];
        float ox = 3.7f, oy = 8.1f;
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                float dx = (x + 0.5f) / 256 - 0.5f, dy = (y + 0.5f) / 256 - 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy) * 2;
                float ang = Mathf.Atan2(dy, dx);
                float b = 0.13f * Mathf.Sin(ang * 3 + 0.7f) + 0.08f * Mathf.Sin(ang * 5 + 2.1f) + 0.05f * Mathf.Sin(ang * 9);
                // неровность контура шумом
                float n = (Mathf.PerlinNoise(ox + dx * 9, oy + dy * 9) - 0.5f) * 0.18f;
                float rim = 0.78f + b + n;
                // The ×14 ramp gives a soft edge about 0.07 wide: with rim 0.78 the mask is solid
                // out to r ≈ 0.71 and clear past 0.78.
                float a = Mathf.Clamp01((rim - r) * 14f);
                // к краю светлее, в середине темнее
                float i = Mathf.Clamp01(Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(r / Mathf.Max(0.2f, rim))) * (0.9f + 0.1f * Mathf.PerlinNoise(oy + dx * 30, ox + dy * 30)));
                byte v = (byte)(i * 255);
                px[y * 256 + x] = new Color32(v, v, v, (byte)(a * 255));
            }
        shape.SetPixels32(px);
        shape.Apply(true);
        return shape;
    }

    static bool Ground(Vector3 from, float depth, out Vector3 p, out Vector3 n)
    {
        // On a miss, p stays at the start point, n points up and false is returned. Slopes are
        // accepted down to normal.y 0.5, slightly steeper than WEBlood's floor test.
        p = from; n = Vector3.up;
        float best = float.MaxValue;
        bool got = false;
        foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, depth, ~(1 << 8), QueryTriggerInteraction.Ignore))
            if (!h.rigidbody && !h.collider.GetComponentInParent<DordaLin.WEBone>() && h.normal.y >= 0.5f && h.distance < best)
            { best = h.distance; p = h.point; n = h.normal; got = true; }
        return got;
    }

    // ========== ГЕОМЕТРИЯ ==========
    void Build(Vector3 c)
    {
        born = Time.time;
        mpb = new MaterialPropertyBlock();
        // poolMax has to be set before Downhill, which uses it for the minimum path length.
        poolMax = PoolMax * Random.Range(0.85f, 1.1f);
        // сетка охватывает лужу целиком с запасом
        poolR = Pool(transform, Vector3.zero, poolMax + 0.15f, c.y);
        var path = Downhill(c);
        if (path.Count >= 4)
        {
            // Ribbon sets flowLen, which endMax needs next. For example, flowLen 1.6 gives endMax
            // 0.4; anything under 1 or over 2.4 hits the 0.25 or 0.6 clamp.
            flowR = Ribbon(path);
            endMax = Mathf.Clamp(flowLen * 0.25f, 0.25f, 0.6f);
            var end = path[path.Count - 1];
            var e = new GameObject("end pool").transform; e.SetParent(transform, false); e.position = end;
            endR = Pool(e, Vector3.zero, endMax + 0.1f, end.y);
        }
        Apply();
    }

    /// <summary>Сетка, уложенная на землю короткими лучами сверху;
    /// точки без земли или слишком высокие становятся прозрачными.</summary>
    Renderer Pool(Transform parent, Vector3 offset, float radius, float y0)
    {
        // Lays a 15 × 15 vertex grid spanning ±radius in X and Z around the parent; radius 1.4
        // gives 0.2 spacing. Each vertex probes from 0.45 above y0 for 1.6, so it takes ground
        // from 0.25 above y0 down to 1.15 below.
        var vert = new Vector3[Grid * Grid];
        var col = new Color[Grid * Grid];
        Vector3 o = parent.position;
        for (int zi = 0; zi < Grid; zi++)
            for (int xi = 0; xi < Grid; xi++)
            {
                float lx = (xi / (float)(Grid - 1) * 2 - 1) * radius, lz = (zi / (float)(Grid - 1) * 2 - 1) * radius;
                Vector3 w = o + new Vector3(lx, 0, lz);
                bool got = Ground(new Vector3(w.x, y0 + 0.45f, w.z), 1.6f, out var p, out _);
                // земля выше лужи более чем на 25 см не берётся
                if (got && p.y - y0 > 0.25f) got = false;
                // Misses sit 5 cm below y0 with vertex alpha 0. Every vertex is lifted 12 mm and
                // stored relative to the parent's position.
                vert[zi * Grid + xi] = new Vector3(lx, (got ? p.y : y0 - 0.05f) - o.y + 0.012f, lz);
                col[zi * Grid + xi] = new Color(1, 1, 1, got ? 1 : 0);
            }
        var tris = new List<int>();
        for (int zi = 0; zi < Grid - 1; zi++)
            for (int xi = 0; xi < Grid - 1; xi++)
            {
                int i = zi * Grid + xi;
                tris.Add(i); tris.Add(i + Grid); tris.Add(i + 1);
                tris.Add(i + 1); tris.Add(i + Grid); tris.Add(i + Grid + 1);
            }
        var mesh = new Mesh { name = "WE blood pool" };
        mesh.vertices = vert; mesh.colors = col; mesh.triangles = tris.ToArray();
        // Pools carry zero UVs and uv2, so, unlike the ribbon, they hold no accumulated length.
        mesh.uv = new Vector2[vert.Length];
        mesh.uv2 = new Vector2[vert.Length];
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var go = new GameObject("pool"); go.transform.SetParent(parent, false); go.transform.localPosition = offset;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = true;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
        return mr;
    }

    /// <summary>На каждом шаге пробует восемь направлений и идёт туда, где земля ниже всего, без резких разворотов. Слишком короткий путь отбрасывается.</summary>
    List<Vector3> Downhill(Vector3 c)
    {
        var path = new List<Vector3>();
        Vector3 cur = c, dir = Vector3.zero;
        // Walks at most 45 steps of 0.14 horizontally; each probe starts 0.3 above the candidate
        // and reaches 0.6 below it.
        for (int step = 0; step < 45; step++)
        {
            Vector3 best = cur; float bestY = cur.y - 0.004f; bool found = false; Vector3 bestDir = Vector3.zero;
            for (int k = 0; k < 8; k++)
            {
                float ang = k * Mathf.PI / 4f;
                var d = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                // Skips directions more than about 100 degrees off the current heading, which
                // rules out the three backward-facing ones of the eight.
                if (dir != Vector3.zero && Vector3.Dot(d, dir) < -0.2f) continue;
                if (!Ground(cur + d * 0.14f + Vector3.up * 0.3f, 0.9f, out var p, out _)) continue;
                if (p.y - cur.y > 0.02f) continue;
                // A small bonus favours keeping the heading. To beat the starting bar of 4 mm
                // below cur, a point straight ahead needs to be just over 1 mm lower, one 45
                // degrees off about 1.9 mm, and one at 90 degrees 4 mm.
                float score = p.y - (dir != Vector3.zero ? Vector3.Dot(d, dir) * 0.003f : 0);
                if (score < bestY) { bestY = score; best = p; bestDir = d; found = true; }
            }
            if (!found) break;
            dir = dir == Vector3.zero ? bestDir : (dir + bestDir).normalized;
            // The start point is added only after a first step succeeds, so a path is never a
            // single point.
            if (path.Count == 0) path.Add(cur);
            cur = best; path.Add(cur);
        }
        float len = 0;
        for (int i = 1; i < path.Count; i++) len += Vector3.Distance(path[i - 1], path[i]);
        // Paths shorter than 0.6 × poolMax + 0.35 are dropped; with poolMax 1.25 that is 1.1 m.
        if (len < poolMax * 0.6f + 0.35f) path.Clear();
        return path;
    }

    /// <summary>Лента вдоль пути: V — поперёк ширины,
    /// U2 — накопленная длина для фронта потока.</summary>
    Renderer Ribbon(List<Vector3> path)
    {
        int n = path.Count;
        var vert = new Vector3[n * 2];  var uv = new Vector2[n * 2];
        var uv2 = new Vector2[n * 2];   var col = new Color[n * 2];
        float acc = 0;
        Vector3 origin = transform.position;
        for (int i = 0; i < n; i++)
        {
            if (i > 0) acc += Vector3.Distance(path[i - 1], path[i]);
            var tan = (path[Mathf.Min(n - 1, i + 1)] - path[Mathf.Max(0, i - 1)]); tan.y = 0;
            if (tan.sqrMagnitude < 1e-6f) tan = Vector3.forward;
            var side = Vector3.Cross(Vector3.up, tan.normalized);
            // Half-width narrows from 7 cm to 4.5 cm along the path and is scaled by a noise
            // factor of 0.8 to 1.2 keyed to the point index.
            float half = Mathf.Lerp(0.07f, 0.045f, i / (float)n) * (0.8f + 0.4f * Mathf.PerlinNoise(i * 0.35f, 2.3f));
            var drop = Vector3.up * 0.014f;
            vert[i * 2]     = path[i] - side * half + drop - origin;
            vert[i * 2 + 1] = path[i] + side * half + drop - origin;
            uv[i * 2] = new Vector2(0, 0); uv[i * 2 + 1] = new Vector2(0, 1);
            // uv2.x holds the distance from the path start to this row, in the same units as the
            // front that Apply sends as _Flow.
            uv2[i * 2] = uv2[i * 2 + 1] = new Vector2(acc, 1);
            col[i * 2] = col[i * 2 + 1] = Color.white;
        }
        flowLen = acc;
        var tris = new List<int>();
        for (int i = 0; i < n - 1; i++)
        {
            int a = i * 2;
            tris.Add(a); tris.Add(a + 2); tris.Add(a + 1);
            tris.Add(a + 1); tris.Add(a + 2); tris.Add(a + 3);
        }
        var mesh = new Mesh { name = "WE blood flow" };
        mesh.vertices = vert; mesh.uv = uv; mesh.uv2 = uv2; mesh.colors = col; mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var go = new GameObject("flow"); go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = true;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        return mr;
    }

    // ========== КАДР ==========
    void Update()
    {
        if (Time.time < nextApply) return;
        // Disabling the component 90 s after creation stops Update and leaves the last values in
        // place.
        nextApply = Time.time + 0.1f;   // десять шагов в секунду хватает
        Apply();
        if (Time.time - born > 90f) enabled = false;
    }

    float endAt = -1f;

    void Apply()
    {
        float age = Time.time - born;
        // At age 12.5 s, k = 0.5, so the pool radius is halfway from 0.12 to poolMax; it reaches
        // poolMax at 50 s.
        float k = Mathf.Sqrt(Mathf.Clamp01(age / PoolTime));   // быстро разливается, затем растёт всё медленнее
        // The single property block is cleared before each renderer, so values set for one
        // renderer don't carry over to the next.
        if (poolR) { mpb.Clear(); mpb.SetFloat("_R", Mathf.Lerp(0.12f, poolMax, k)); mpb.SetFloat("_Flow", 0); poolR.SetPropertyBlock(mpb); }
        // The front starts 6 s after creation and moves 9 cm/s; with flowLen 1.6 it reaches the
        // end at about 23.8 s.
        float front = Mathf.Max(0, age - 6f) * FlowSpeed;
        if (flowR)
        {
            mpb.Clear(); mpb.SetFloat("_Flow", front); mpb.SetFloat("_R", 1); flowR.SetPropertyBlock(mpb);
            if (endAt < 0 && front >= flowLen) endAt = Time.time;   // фронт добежал до конца — начинает расти нижняя лужа
        }
        if (endR)
        {
            float ek = endAt < 0 ? 0 : Mathf.Sqrt(Mathf.Clamp01((Time.time - endAt) / 25f));
            mpb.Clear(); mpb.SetFloat("_R", Mathf.Lerp(0.01f, endMax, ek)); mpb.SetFloat("_Flow", 0);
            // The end pool stays hidden until the front arrives, then grows to endMax over 25 s
            // with the same square-root easing.
            endR.SetPropertyBlock(mpb); endR.enabled = ek > 0;
        }
    }
}
