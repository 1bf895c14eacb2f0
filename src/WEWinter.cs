/*
 * Gives the maps that have snow a winter look. Frost, called repeatedly for a battle, swaps the
 * materials of plants and trees for whitened copies, and FrostTex bakes and caches their textures.
 * Snowfall, called each frame with an amount and a night level, keeps one persistent particle
 * system of flakes above the camera and stops emitting while something is overhead. Stop lets the
 * falling flakes finish. In the editor, Frost also runs two ground diagnostics, which only write
 * to the log.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Winter on the maps that have snow : snow falls over the player and frost whitens
/// the plants and the trees.
/// </summary>
public static class WEWinter
{
    /// <summary>
    /// Only the two named maps have winter; any other name, including null, gives false.
    /// </summary>
    public static bool HasWinter(string map)
    {
        return map == "Serebryanka" || map == "Andriivka";
    }

    /// <summary>
    /// The player preference key holding the offline winter choice for a map.
    /// </summary>
    public static string PrefKey(string map)
    {
        return "we.off.winter." + map;
    }

    /// <summary>
    /// The stored winter choice for a map. Default on.
    /// </summary>
    public static bool OfflineChoice(string map)
    {
        return PlayerPrefs.GetInt(PrefKey(map), 1) == 1;
    }

    /// <summary>
    /// Winter is off on any map without it. When WENet.Active is true and WENet.IsHost is false, it
    /// is always on. Otherwise the expression groups as (not OfflineWar and not WECine.On) or the
    /// stored choice, so the stored choice matters only during an offline war or while WECine.On is
    /// true.
    /// </summary>
    public static bool On
    {
        get
        {
            string m = DordaLin.WEScenes.CurrentMap;
            if (!HasWinter(m)) return false;
            if (WENet.Active && !WENet.IsHost) return true;
            return !WENet.OfflineWar && !WECine.On || OfflineChoice(m);
        }
    }

    /// <summary>
    /// Maps each original material to its frosted copy, so renderers sharing a material share one
    /// copy. An entry whose copy has been destroyed is rebuilt.
    /// </summary>
    static readonly Dictionary<Material, Material> frosted = new Dictionary<Material, Material>();
    /// <summary>
    /// The battle whose frost state the fields below track; a new battle resets them.
    /// </summary>
    static DordaLin.WEBattle frostedFor;
    static int frostTries;
    static bool frostAny;
    static float nextFrost;
    static readonly string[] FrostNames = new string[] { "WE trees", "WE trees extra", "WE grass", "WE grass cards", "WE country decor" };

    public static void Frost(DordaLin.WEBattle d)
    {
        // A null or destroyed battle is ignored. Batch mode skips the work because nothing is
        // drawn.
        if (!d || Application.isBatchMode) return;
        if (d != frostedFor)
        {
            frostedFor = d;
            frostTries = 0;
            nextFrost = 0f;
            frostAny = false;
        }
        // A battle gets at most six passes, at least three seconds of unscaled time apart, so
        // plants that appear later are also caught.
        if (frostTries >= 6 || Time.unscaledTime < nextFrost) return;
        nextFrost = Time.unscaledTime + 3f;
        frostTries++;
        int t = 0;
        List<Transform> plants = new List<Transform>();
        // Names must match an entry in FrostNames exactly.
        foreach (Transform o in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (System.Array.IndexOf(FrostNames, o.name) >= 0) plants.Add(o);
        foreach (Transform o in plants)
        {
            string nm = o.name;
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
            {
                Material[] m = r.sharedMaterials;
                bool any = false;
                for (int k = 0; k < m.Length; k++)
                {
                    Material mat = m[k];
                    // Skipping names ending in " frost" keeps a second pass from frosting a copy
                    // again.
                    if (!mat || mat.name.EndsWith(" frost")) continue;
                    Material f;
                    if (!frosted.TryGetValue(mat, out f) || !f)
                    {
                        f = new Material(mat) { name = mat.name + " frost" };
                        bool grass = nm.StartsWith("WE grass");
                        // Grass gets a warmer white and a heavier tint. For example, 0.25 of the
                        // way toward (0.86, 0.84, 0.78), where trees and decor move 0.2 toward a
                        // cooler grey.
                        Color white = grass ? new Color(0.86f, 0.84f, 0.78f) : new Color(0.78f, 0.81f, 0.8f);
                        Texture2D s = mat.mainTexture as Texture2D;
                        if (s)
                        {
                            Texture2D fr = FrostTex(s, grass ? 0.7f : 0.62f);
                            if (fr) f.mainTexture = fr;
                        }
                        if (f.HasProperty("_Color")) f.color = Color.Lerp(mat.color, white, grass ? 0.25f : 0.2f);
                        if (f.HasProperty("_Glossiness"))
                            f.SetFloat("_Glossiness", Mathf.Min(f.GetFloat("_Glossiness"), 0.25f));
                        frosted[mat] = f;
                    }
                    m[k] = f;
                    any = true;
                }
                // t counts renderers changed, not materials.
                if (any) { r.sharedMaterials = m; t++; }
            }
        }
        // Once a pass has frosted something, a later pass that changes nothing ends the passes for
        // this battle.
        if (t > 0)
        {
            Debug.Log("[WE] hiver : " + t + " plantes / arbres givrés");
            frostAny = true;
        }
        else if (frostAny)
            // Everything is already frosted : no further tries.
            frostTries = 6;
        // Ground diagnostics, in the editor only.
        if (frostTries == 1 && Application.isEditor) GroundStats();
        if (frostTries == 2 && Application.isEditor) GroundUnder();
    }

    static void GroundStats()
    {
        int[] buckets = new int[10];
        int n = 0;
        foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            Material m = r.sharedMaterial;
            // Only meshes on the DordaLin/Ground shader that do not use _UseUV and have readable
            // meshes are sampled.
            if (!m || !m.shader || m.shader.name != "DordaLin/Ground") continue;
            if (m.HasProperty("_UseUV") && m.GetFloat("_UseUV") > 0.5f) continue;
            MeshFilter f = r.GetComponent<MeshFilter>();
            if (!f || !f.sharedMesh || !f.sharedMesh.isReadable) continue;
            n++;
            Color32[] c = f.sharedMesh.colors32;
            // Every seventh vertex alpha goes into one of ten buckets. For example, alpha 200
            // gives 2000 / 256 = 7, and 255 gives 9.
            for (int i = 0; i < c.Length; i += 7) buckets[Mathf.Clamp(c[i].a * 10 / 256, 0, 9)]++;
        }
        Debug.Log("[WE] hiver : sol " + n + " maillages, alpha par dixièmes " + string.Join(" ", buckets));
    }

    static void GroundUnder()
    {
        Camera cam = Camera.main;
        if (!cam) return;
        // The ray starts one unit above the camera, runs 30 units down through every layer and
        // ignores triggers.
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position + Vector3.up, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit h in hits)
        {
            Renderer renderer = h.collider.GetComponent<Renderer>();
            Material mat = renderer ? renderer.sharedMaterial : null;
            try
            {
                MeshFilter mf = h.collider.GetComponent<MeshFilter>();
                Mesh mesh = mf ? mf.sharedMesh : null;
                // Logs the colour and the UV channel 2 value of the first vertex of the hit
                // triangle. Errors while reading the mesh are caught and logged, so the rest of
                // the hit line is still written.
                if (mesh && mesh.isReadable && h.triangleIndex >= 0)
                {
                    int[] tris = mesh.triangles;
                    Color[] cols = mesh.colors;
                    List<Vector2> ex = new List<Vector2>();
                    mesh.GetUVs(2, ex);
                    int v = tris[h.triangleIndex * 3];
                    Debug.Log("[WE] hiver : couleur du sol " + (cols.Length > v ? cols[v].ToString() : "-") + " ex " + (ex.Count > v ? ex[v].ToString() : "-") + " pente " + h.normal.y.ToString("F2") + " à " + h.point);
                }
            }
            catch (System.Exception ex2) { Debug.Log("[WE] hiver : " + ex2.Message); }
            Debug.Log("[WE] hiver : sous le joueur " + h.collider.name + " (" + (h.collider.transform.parent ? h.collider.transform.parent.name : "-") + ") " + (mat ? mat.name + " / " + (mat.shader ? mat.shader.name : "?") : "pas de rendu"));
        }
        foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            if (r.bounds.Contains(new Vector3(cam.transform.position.x, r.bounds.center.y, cam.transform.position.z)) && r.bounds.size.y <= 6f && r.bounds.size.x >= 8f)
            {
                Material m = r.sharedMaterial;
                Debug.Log("[WE] hiver : rendu plat sous le joueur " + r.name + " (" + (r.transform.parent ? r.transform.parent.name : "-") + ") " + (m ? m.name + " / " + (m.shader ? m.shader.name : "?") : "-"));
            }
    }

    static readonly Dictionary<Texture2D, Texture2D> frostTex = new Dictionary<Texture2D, Texture2D>();

    // The frost is baked into a downscaled copy of the texture, cached per source texture.
    static Texture2D FrostTex(Texture2D src, float k)
    {
        Texture2D t;
        // A failed bake stores null, so the source is not tried again and the caller keeps the
        // original texture.
        if (frostTex.TryGetValue(src, out t)) return t;
        t = null;
        try
        {
            // The longer side is capped at 512, or 256 on mobile, keeping the aspect ratio. For
            // example, 1024x512 on desktop becomes 512x256. Neither side goes below 8.
            int cap = Mathf.Min(Mathf.Max(src.width, src.height), Application.isMobilePlatform ? 256 : 512);
            int w = Mathf.Max(8, src.width >= src.height ? cap : cap * src.width / Mathf.Max(1, src.height));
            int h = Mathf.Max(8, src.height >= src.width ? cap : cap * src.height / Mathf.Max(1, src.width));
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Blit scales the source into the temporary target, which must be active for
            // ReadPixels. Afterwards the previous active target is restored and the temporary one
            // is released.
            RenderTexture was = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 p = px[i];
                // Brightness uses the 0.30/0.59/0.11 weights, compressed to 0.75 of its range and
                // lifted by 0.38, so black gives 0.38 and white clamps to 1.
                float l = Mathf.Clamp01((0.30f * p.r + 0.59f * p.g + 0.11f * p.b) / 255f * 0.75f + 0.38f);
                // Each channel moves toward that brightness with a slight blue tint. For grass (k
                // 0.7) a black pixel ends with red about 0.7 × 0.38 × 0.97 ≈ 0.26. Alpha is kept.
                float r = Mathf.Lerp(p.r / 255f, l * 0.97f, k), g = Mathf.Lerp(p.g / 255f, l * 0.99f, k), b = Mathf.Lerp(p.b / 255f, l * 1.03f, k);
                px[i] = new Color32((byte)(Mathf.Clamp01(r) * 255f), (byte)(Mathf.Clamp01(g) * 255f), (byte)(Mathf.Clamp01(b) * 255f), p.a);
            }
            tex.SetPixels32(px);
            tex.wrapMode = src.wrapMode;
            tex.name = src.name + " frost";
            // Builds the mipmaps and releases the CPU copy, so the result can no longer be read.
            tex.Apply(true, true);
            t = tex;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[WE] hiver : texture givrée " + src.name + " : " + ex.Message);
        }
        frostTex[src] = t;
        return t;
    }

    static ParticleSystem snow;
    static bool underRoof;
    static float nextRoof;

    /// <summary>
    /// amount 0..1, night 0..1. Local only : every machine sees its own flakes.
    /// </summary>
    public static void Snowfall(float amount, float night)
    {
        Camera cam = Camera.main;
        // A near-zero amount, a missing camera or batch mode only stops emission.
        if (amount < 0.02f || !cam || Application.isBatchMode) { Stop(); return; }
        if (!snow)
        {
            GameObject go = new GameObject("WE snow");
            // The system is made once and survives scene loads. It is cleared before it is
            // configured, then started.
            Object.DontDestroyOnLoad(go);
            snow = go.AddComponent<ParticleSystem>();
            snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule mp = snow.main;
            mp.loop = true;
            mp.startLifetime = new ParticleSystem.MinMaxCurve(7f, 10f);
            mp.startSpeed = 0f;
            mp.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.075f);
            mp.maxParticles = 2500;
            mp.simulationSpace = ParticleSystemSimulationSpace.World;
            mp.gravityModifier = 0f;
            ParticleSystem.VelocityOverLifetimeModule vo = snow.velocityOverLifetime;
            vo.enabled = true;
            vo.space = ParticleSystemSimulationSpace.World;
            vo.x = new ParticleSystem.MinMaxCurve(-0.6f, 0.9f);
            vo.y = new ParticleSystem.MinMaxCurve(-1.7f, -1.0f);
            vo.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.6f);
            ParticleSystem.NoiseModule n = snow.noise;
            n.enabled = true;
            n.strength = 0.45f;
            n.frequency = 0.35f;
            n.scrollSpeed = 0.2f;
            n.quality = ParticleSystemNoiseQuality.Low;
            ParticleSystem.ShapeModule sh = snow.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            // A 34 by 34 box. Flakes start still, then fall 1.0 to 1.7 units a second, with some
            // drift and noise, for 7 to 10 seconds.
            sh.scale = new Vector3(34f, 1f, 34f);
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            Shader sh2 = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            pr.sharedMaterial = new Material(sh2) { mainTexture = Flake(), color = Color.white };
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            snow.Play();
        }
        // The upward ray, 25 units from just above the camera, is cast at most every 0.25 seconds.
        if (Time.unscaledTime >= nextRoof)
        {
            // No snow while something is overhead.
            nextRoof = Time.unscaledTime + 0.25f;
            underRoof = Physics.Raycast(cam.transform.position + Vector3.up * 0.3f, Vector3.up, 25f, ~0, QueryTriggerInteraction.Ignore);
        }
        if (underRoof && snow.particleCount > 0) snow.Clear();
        // The emitter sits 9 units above the camera and 5 units ahead of it, so flakes fall into
        // view.
        snow.transform.position = cam.transform.position + Vector3.up * 9f + cam.transform.forward * 5f;
        float peak = 2500f;
        if (WEPerfLite.Mobile)
        {
            int t = WEPerfLite.Tier;
            // Desktop peaks at 2500. On mobile, tier 2 gives 1500, tier 1 gives 900, higher tiers
            // give 2200 and tier 0 or below gives 500. The result is scaled by 0.6 under Boost and
            // by FxScale, and never goes below 250.
            peak = t > 0 ? (t == 2 ? 1500f : (t == 1 ? 900f : 2200f)) : 500f;
            peak = Mathf.Max(250f, peak * (WEPerfLite.Boost ? 0.6f : 1f) * WEPerfLite.FxScale);
        }
        ParticleSystem.MainModule m = snow.main;
        int cap = Mathf.RoundToInt(peak);
        if (m.maxParticles != cap) m.maxParticles = cap;
        m.startColor = Color.Lerp(new Color(1f, 1f, 1f, 0.85f), new Color(0.45f, 0.5f, 0.6f, 0.6f), night);
        ParticleSystem.EmissionModule e = snow.emission;
        // With an average lifetime of 8.5 seconds, peak / 8.5 × amount keeps about peak × amount
        // flakes alive. For example, 2500 at amount 0.5 gives 147 a second, about 1250 flakes.
        e.rateOverTime = underRoof ? 0f : peak / 8.5f * amount;
        if (!snow.isPlaying) snow.Play();
    }

    public static void Stop()
    {
        // Unlike the clear used at creation, this stops emission only, so flakes already in the
        // air fall out. Snowfall calls Play again when needed.
        if (snow && snow.isPlaying) snow.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    static Texture2D Flake()
    {
        const int s = 32;
        Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "WE flake", wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[s * s];
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Pixel centres map to -1..1. Alpha is a smoothstep of one minus the distance from
                // the centre, giving a soft round flake with clear corners.
                float dx = (x + 0.5f) / s * 2f - 1f, dy = (y + 0.5f) / s * 2f - 1f;
                float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                d = d * d * (3f - 2f * d);
                px[y * s + x] = new Color32(255, 255, 255, (byte)(d * 255f));
            }
        t.SetPixels32(px);
        t.Apply(false, true);
        return t;
    }
}
