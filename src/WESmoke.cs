/*
 * Models a drifting smoke cloud whose effective size follows a fixed timeline and which can block
 * a line segment, for example a line of sight. Spawn creates the cloud, registers it in the static
 * All list, and builds particles only outside batch mode, so Radius and Blocks still work
 * headless. Update moves the cloud, stops emission after Hold seconds and destroys it at 55
 * seconds, and OnDestroy removes it from All. Blocks and Clear both walk the shared All list.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class WESmoke : MonoBehaviour
{
    /// <summary>
    /// Holds every live cloud, added in Spawn and removed in OnDestroy or Clear. Entries can be
    /// destroyed Unity objects, which the loops skip with a truthiness check.
    /// </summary>
    public static readonly List<WESmoke> All = new List<WESmoke>();

    public const float Fuse = 1.6f;
    const float Grow = 6f,
        Hold = 35f,
        Fade = 8f,
        MaxR = 6f,
        Lift = 1.6f;
    readonly List<ParticleSystem> parts = new List<ParticleSystem>();
    float born;
    Vector3 drift;
    public float Age => Time.time - born;
    /// <summary>
    /// The radius eases from 0 to MaxR over the first Grow seconds, stays full until 41 s, then
    /// shrinks linearly to 0 at 49 s. At t = 45, Fade gives 1 - 4/8 = 0.5, so the radius is 3.
    /// </summary>
    public float Radius
    {
        get
        {
            float t = Age;
            float r = MaxR * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Grow));
            if (t > Grow + Hold)
                r *= Mathf.Clamp01(1f - (t - Grow - Hold) / Fade);
            return r;
        }
    }
    /// <summary>
    /// Lifts the center with the cloud's size but never above Lift. At full radius 6, 0.45 * 6 =
    /// 2.7 is capped to 1.6.
    /// </summary>
    public Vector3 Center => transform.position + Vector3.up * Mathf.Min(Lift, Radius * 0.45f);

    public static WESmoke Spawn(Vector3 at)
    {
        var go = new GameObject("WE smoke cloud");
        go.transform.position = at;
        var sm = go.AddComponent<WESmoke>();
        sm.born = Time.time;
        // The seed comes only from the rounded x and z, so clouds spawned at the same rounded spot
        // drift in the same direction.
        float ang = (float)new System.Random(Mathf.RoundToInt(at.x) * 73856093 ^ Mathf.RoundToInt(at.z) * 19349663).NextDouble() * Mathf.PI * 2f;
        // The drift speed is 0.12 units per second along the chosen heading, with no vertical
        // part.
        sm.drift = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.12f;
        All.Add(sm);
        if (!Application.isBatchMode)
            sm.Build();
        return sm;
    }

    /// <summary>
    /// Treats each cloud as a sphere around Center and checks whether the closest point of the
    /// segment lies inside it.
    /// </summary>
    public static bool Blocks(Vector3 start, Vector3 end)
    {
        for (int i = 0; i < All.Count; i++)
        {
            var sm = All[i];
            if (!sm)
                continue;
            // The blocking sphere is 85% of the visual radius, and clouds under 0.8 are ignored.
            // At full size r = 5.1, and late in the fade a cloud stops blocking early.
            float r = sm.Radius * 0.85f;
            if (r < 0.8f)
                continue;
            Vector3 c = sm.Center;
            Vector3 d = end - start;
            float len2 = d.sqrMagnitude;
            // t is the projection of the center onto the segment, clamped to the ends. A
            // near-zero-length segment uses the start point.
            float t = len2 > 1e-6f ? Mathf.Clamp01(Vector3.Dot(c - start, d) / len2) : 0f;
            if ((start + d * t - c).sqrMagnitude < r * r)
            {
                // A segment of length 2 or less that starts inside the sphere does not count as
                // blocked. A longer segment, or one starting outside, does.
                if (len2 > 4f || (start - c).sqrMagnitude > r * r)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries two effect templates in order, treating exceptions as "not found". If neither loads,
    /// it falls back to a plain particle system.
    /// </summary>
    void Build()
    {
        GameObject tpl = null;
        try
        {
            tpl = WEVfx.Part("Shots/Muzzle Flash/Looped/VFX_Muzzle_Flash_Rifle_Looped", "Smoke Front");
        }
        catch { }

        if (tpl == null)
            try
            {
                tpl = WEVfx.Part("Shots/Squibs/VFX_Squib_Dirt_01", "Slow Puff Center");
            }
            catch { }

        Debug.Log("[WE] fumigène : nuage à " + transform.position + (tpl ? " (fumée du pack d'effets)" : " (particules simples)"));

        if (tpl == null)
            BuildPlain();
        else
        {
            float fx = 1f;
            try
            {
                // Limits the emission-rate multiplier to 0.4–1. It stays 1 if reading it throws.
                fx = Mathf.Clamp(WEPerfMode.FxScale, 0.4f, 1f);
            }
            catch { }
            // A small dense low layer plus a wide, taller, slower-rising layer. The rate is per
            // second, scaled by fx.
            AddPart(tpl, Vector3.up * 0.3f, new Vector3(1.5f, 1.5f, 0.5f), 14f * fx, 3.6f, 5.6f, 0.5f);
            AddPart(tpl, Vector3.up * 1f, new Vector3(7f, 7f, 1.8f), 11f * fx, 4.6f, 7.2f, 0.22f);
        }
    }

    void AddPart(GameObject tpl, Vector3 local, Vector3 box, float rate, float size0, float size1, float rise)
    {
        // Clones the template under the cloud, then keeps only its root ParticleSystem. Child
        // systems are deactivated and lights are disabled.
        var go = Object.Instantiate(tpl, transform);
        go.name = "smoke";
        go.transform.localPosition = local;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        var ps = go.GetComponent<ParticleSystem>();
        foreach (var other in go.GetComponentsInChildren<ParticleSystem>(true))
            if (other != ps)
                other.gameObject.SetActive(false);
        foreach (var lt in go.GetComponentsInChildren<Light>(true))
            lt.enabled = false;
        // Clears anything the clone started emitting before the settings are rewritten, so only
        // particles made with the new settings appear.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.maxParticleSize = 6f;
            var mat = r.sharedMaterial;
            // Hides renderers whose shader is a distortion shader or is unsupported, leaving only
            // plain smoke visible.
            if (mat && mat.shader && (mat.shader.name.Contains("Distortion") || !mat.shader.isSupported))
                r.enabled = false;
        }
        var main = ps.main;
        main.loop = true;
        main.duration = 2f;
        main.prewarm = false;
        main.startDelay = 0f;
        main.playOnAwake = false;
        // World space keeps emitted puffs where they were born while the parent drifts. The
        // velocity module below adds the drift, at four times the cloud's speed, plus the rise.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startSize3D = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 13f);
        main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
        main.gravityModifier = 0f;
        main.maxParticles = 220;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.79f, 0.8f, 0.95f), new Color(0.9f, 0.9f, 0.9f, 0.9f));
        var em = ps.emission;
        em.enabled = true;
        // Removes template bursts and sub-emitters, so the only emission is the steady rate.
        em.SetBursts(new ParticleSystem.Burst[0]);
        em.rateOverDistance = 0f;
        em.rateOverTime = rate;
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Box;
        sh.position = Vector3.zero;
        sh.rotation = new Vector3(-90f, 0f, 0f);
        sh.scale = box;
        sh.randomDirectionAmount = 0.6f;
        var se = ps.subEmitters;
        se.enabled = false;
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(drift.x * 4f);
        vel.y = new ParticleSystem.MinMaxCurve(rise);
        vel.z = new ParticleSystem.MinMaxCurve(drift.z * 4f);
        var siz = ps.sizeOverLifetime;
        siz.enabled = true;
        siz.separateAxes = false;
        // Each particle starts at half its start size, reaches 1.25× at 35% of its life and 1.9×
        // at death.
        siz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.35f, 1.25f), new Keyframe(1f, 1.9f)));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.92f, 0.92f, 0.92f), 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.85f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);
        // Registering the system lets Update stop its emission and Particles count it.
        parts.Add(ps);
        ps.Play(false);
    }

    void BuildPlain()
    {
        var go = new GameObject("smoke");
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.startLifetime = 11f;
        main.startSpeed = 0.5f;
        main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
        main.startColor = new Color(0.85f, 0.85f, 0.85f, 0.8f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 140;
        var em = ps.emission;
        em.rateOverTime = 10f;
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 1.5f;
        var pr = go.GetComponent<ParticleSystemRenderer>();
        // If neither shader is found, the renderer keeps whatever material it had.
        var shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
        if (shader)
            pr.sharedMaterial = new Material(shader) { color = new Color(0.85f, 0.85f, 0.85f, 0.6f) };
        parts.Add(ps);
        ps.Play(false);
    }
    void Update()
    {
        float t = Age;
        transform.position += drift * Time.deltaTime;
        // After Hold seconds no new puffs spawn. Existing ones live out their 9–13 s lifetime,
        // well before destruction at 55 s.
        if (t > Hold)
        {
            foreach (var ps in parts)
                if (ps)
                {
                    var em = ps.emission;
                    if (em.enabled)
                        em.enabled = false;
                }
        }

        if (t > 55f)
            Destroy(gameObject);
    }

    void OnDestroy()
    {
        All.Remove(this);
    }

    public int Particles
    {
        get
        {
            int n = 0;
            foreach (var ps in parts)
                if (ps)
                    n += ps.particleCount;
            return n;
        }
    }

    public static void Clear()
    {
        // Destroy is deferred, so the list is cleared right away. The later OnDestroy removals
        // then find nothing to remove.
        for (int i = All.Count - 1; i >= 0; i--)
            if (All[i])
                Object.Destroy(All[i].gameObject);
        All.Clear();
    }
}
