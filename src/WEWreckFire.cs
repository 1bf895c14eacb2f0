/*
 * Puts a burning-wreck effect on a destroyed car. Begin measures the car body in the car's own
 * local space, finds the ground under it and fires a one-off blast. It then creates a separate
 * fire object, whose Build clones particle prefabs into flame, smoke and ember emitters. That
 * object is not parented to the car: LateUpdate copies the car's pose onto it each frame, scales
 * every emitter's rate by time-based fire and smoke curves, flickers an optional light and
 * triggers a few cook-off pops. A static list caps how many wrecks burn at once by performance
 * level, evicting the oldest first; the fire stops on its own once the car is gone or 56 seconds
 * have passed.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Persistent fire on a vehicle wreck: a compact flame, smoke plume and ember set built from
// VFX prefabs, attached to the carcass and burning out over about a minute.
public class WEWreckFire : MonoBehaviour {
    const string FirePrefab  = "Explosions/Explosions VFX/Generic/Particles/VFX_Explosion_Generic";
    const string SmokePrefab = "Shots/Squibs/VFX_Squib_Dirt_01";
    /// <summary>
    /// Seconds since Build: flame rates hold until FireFull and reach zero at FireOut; smoke holds
    /// until SmokeFull and falls to a tenth at SmokeOut, when the wreck is extinguished.
    /// </summary>
    const float FireFull = 30f, FireOut = 50f, SmokeFull = 40f, SmokeOut = 56f, End = 70f;

    WECar car;
    /// <summary>
    /// born is the Time.time of Build; nextPop is the Time.time of the next cook-off.
    /// </summary>
    float born, nextPop;
    int popsLeft;
    /// <summary>
    /// Top centre of the body bounds in car-local space; smoke, embers and cook-off pops are placed
    /// relative to it.
    /// </summary>
    Vector3 localTop;
    readonly List<Em> ems = new List<Em>();
    Light glow;
    float glowBase;

    public static void Begin (WECar c) {
        // Does nothing for a null or destroyed car, or on headless or dedicated-server runs.
        if (!c || Application.isBatchMode || WENet.Dedicated) return;
        // Car-relative bounds of the visible body geometry.
        Bounds lb = new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        // Each renderer's world-space box has its eight corners taken into car space, so the
        // result stays a car-aligned box even when the car is rotated; particle and disabled
        // renderers are skipped.
        foreach (Renderer r in c.GetComponentsInChildren<Renderer>()) {
            if (!r || r is ParticleSystemRenderer || !r.enabled) continue;
            Bounds b = r.bounds;
            // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, so i from 0 to 7
            // covers every corner once.
            for (int i = 0; i < 8; i++) {
                Vector3 p = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 l = c.transform.InverseTransformPoint(p);
                // The first corner seeds the box; growing the initial zero box instead would
                // wrongly include the car origin.
                if (any) lb.Encapsulate(l); else { lb = new Bounds(l, Vector3.zero); any = true; }
            }
        }
        // With no usable renderer, or a measured box more than 30 units across on x or z, a
        // default 2.2 by 2.2 by 5 box centred 1.1 above the origin is used instead.
        if (!any || lb.size.x > FireFull || lb.size.z > FireFull) lb = new Bounds(
                new Vector3(0, 1.1f, 0), new Vector3(2.2f, 2.2f, 5f));
        Vector3 head = c.transform.TransformPoint(new Vector3(lb.center.x, lb.max.y, lb.center.z));
        Vector3 foot = c.transform.TransformPoint(new Vector3(lb.center.x, lb.min.y, lb.center.z));
        RaycastHit grHit;
        // Casts 8 units down from half a unit above the roof, ignoring triggers and layers 2 and
        // 8; a hit on any car, this one included, is not taken as ground, so foot then stays at
        // the bottom of the bounds.
        if (Physics.Raycast(head + Vector3.up * 0.5f, Vector3.down, out grHit, 8f, ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore) &&
            !grHit.collider.GetComponentInParent<WECar>())
            foot = grHit.point;
        bool blasted = false;
        // The blast runs from the ground to 80% of the way up the body; if it reports false or
        // throws, a smaller generic explosion one unit above the car origin is used instead.
        try { blasted = WEVfx.VehicleBlast(foot, Vector3.Lerp(foot, head, 0.8f)); }
        catch { }
        if (!blasted) try { WEVfx.Explosion(c.transform.position + Vector3.up * 1f, 1.4f); } catch { }
        try {
            // Build must run after car is set, because it calls Follow, which reads the car's
            // pose.
            GameObject go = new GameObject("WE wreck fire " + c.KindName);
            WEWreckFire w = go.AddComponent<WEWreckFire>();
            w.car = c;
            w.Build(lb);
        } catch (System.Exception e) { Debug.Log("[WE] carcasse en feu : " + e.Message); }
    }

    /// <summary>
    /// Every live wreck fire in creation order; Build trims it to the per-level cap and OnDestroy
    /// removes entries.
    /// </summary>
    static readonly List<WEWreckFire> all = new List<WEWreckFire>();
    /// <summary>
    /// Performance level from 0 to 2; if WEPerfMode throws, the top level 2 is assumed.
    /// </summary>
    static int Level { get { int l = 2; try { l = WEPerfMode.Level; } catch { } return Mathf.Clamp(l, 0, 2); } }
    /// <summary>
    /// Extra effect multiplier: 1 unless custom performance settings are on, in which case their
    /// value is clamped to 0.2 through 1.
    /// </summary>
    static float FxScale {
        get { float s = 1f; try { if (WEPerfMode.Custom) s = Mathf.Clamp(WEPerfMode.CFx, 0.2f, 1f); } catch { } return s; }
    }
    // deterministic per-map wind so every client's carcass burns the same way
    public static Vector3 Wind {
        // Hashes the map name with a multiply-by-31 string hash, keeps the non-negative bits and
        // takes the remainder by 360 as a yaw. For a map named "A", h = 17 × 31 + 65 = 592 and the
        // yaw is 232 degrees, giving a horizontal vector of length 1.8.
        get {
            string m = ""; try { m = WEScenes.CurrentMap ?? ""; } catch { }
            int h = 17;
            foreach (char ch in m) h = h * 31 + ch;
            float ang = (h & 0x7fffffff) % 360;
            return (Quaternion.Euler(0, ang, 0) * Vector3.forward) * 1.8f;
        }
    }

    void Build (Bounds lb) {
        born = Time.time;
        // The new fire joins the list before trimming, so with a cap of 3 and three older fires,
        // the one at index 0 is extinguished.
        all.Add(this);
        int lvl = Level;
        int cap = lvl == 2 ? 5 : lvl == 1 ? 3 : 2;
        // Destroyed entries are dropped first so they do not count against the cap.
        all.RemoveAll(x => !x);
        while (all.Count > cap) { WEWreckFire v = all[0]; all.RemoveAt(0); if (v) v.Extinguish(); }
        // Snapping to the car now means the local positions set below land on the car body from
        // the first frame.
        Follow();
        // Rate scale: for example, level 1 with FxScale 1 gives k = 0.7, so the front fire emits
        // 9.8 and the rear flare 6.3 particles per second.
        float k = FxScale * (lvl == 2 ? 1f : lvl == 1 ? 0.7f : 0.45f);
        // Width and length are clamped so tiny or huge bounds still give a sensible emitter box.
        float w = Mathf.Clamp(lb.size.x, 1.2f, 4f), len = Mathf.Clamp(lb.size.z, 2f, 12f);
        localTop = new Vector3(lb.center.x, lb.max.y, lb.center.z);
        Vector3 wind = Wind;

        // Falls back to another child of the same prefab when the first is not found; with
        // neither, no flames are added.
        GameObject fire = WEVfx.Part(FirePrefab, "Block Thin");
        if (!fire) fire = WEVfx.Part(FirePrefab, "Block");
        if (fire) {
            // Engine / hood fire clearly in front of the occupant cabin.
            Vector3 a = new Vector3(lb.center.x, lb.min.y + lb.size.y * 0.62f, lb.center.z + len * 0.28f);
            AddFire(fire, a, new Vector3(w * 0.55f, len * 0.25f, 0.3f), 14f * k, 1f, wind);
            // Second small flare toward the rear quarter on the larger levels.
            if (lvl >= 1)
                AddFire(fire, new Vector3(lb.center.x, lb.min.y + lb.size.y * 0.7f, lb.center.z - len * 0.08f),
                    new Vector3(w * 0.5f, len * 0.22f, 0.3f), 9f * k, 0.8f, wind);
        }
        // Smoke sits just above the roof; its rate is 7, 4 or 2.5 per second for levels 2, 1 and
        // 0, before FxScale.
        GameObject puff = WEVfx.Part(SmokePrefab, "Slow Puff Center");
        if (!puff) puff = WEVfx.Part(SmokePrefab, "Slow Puff Cone");
        if (puff) AddSmoke(puff, localTop + Vector3.up * 0.2f, new Vector3(w * 0.5f, len * 0.4f, 0.2f),
            (lvl == 2 ? 7f : lvl == 1 ? 4f : 2.5f) * FxScale, lvl, wind);
        // Embers and the glow light exist only at levels 1 and 2.
        if (lvl >= 1) {
            GameObject sp = WEVfx.Part(FirePrefab, "Sparks");
            if (sp) AddEmbers(sp, localTop - Vector3.up * 0.3f, new Vector3(w * 0.6f, len * 0.4f, 0.2f), (lvl == 1 ? 3f : 6f) * FxScale, wind);
        }
        if (lvl >= 1) {
            // a point light that flickers — the carcass lights up the night
            glow = new GameObject("WE wreck glow").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(lb.center.x, lb.max.y + 0.6f, lb.center.z + len * 0.15f);
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.55f, 0.22f);
            glow.shadows = LightShadows.None;
            glow.range = 10f;
            glowBase = 2.4f;
            glow.intensity = glowBase;
        }
        // Level 0 gets one cook-off; otherwise Random.Range's exclusive upper bound gives two or
        // three.
        popsLeft = lvl == 0 ? 1 : Random.Range(2, 4);
        // The first pop comes 4 to 12 seconds after ignition.
        nextPop = Time.time + Random.Range(4f, 12f);
    }

    // Instantiates a particle prefab as a child, disables its child systems and lights,
    // and puts its own system back to a plain looping shape.
    ParticleSystem Clone (GameObject tpl, Vector3 localPos, Vector3 box) {
        // The copy is parented to the fire object, so its local position is car-relative once
        // Follow has run.
        GameObject go = Object.Instantiate(tpl, transform);
        go.name = tpl.name;
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        ParticleSystem self = go.GetComponent<ParticleSystem>();
        // Only the prefab's root system is kept; its child systems and any lights are switched
        // off.
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            if (ps != self) ps.gameObject.SetActive(false);
        foreach (Light li in go.GetComponentsInChildren<Light>(true)) li.enabled = false;
        // Stopping and clearing discards anything emitted on instantiation before the settings
        // below take effect.
        self.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Drop distortion and unsupported-shader renderers — keep the smoke/flame.
        foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            Material m = r.sharedMaterial;
            if (m && m.shader) {
                string sn = m.shader.name;
                if (sn.Contains("Distortion") || m.name.Contains("Distortion") || !m.shader.isSupported)
                    r.enabled = false;
            }
        }
        ParticleSystem.MainModule main = self.main;
        main.loop = true;
        main.duration = 2f;
        main.prewarm = false;
        main.startDelay = 0f;
        main.playOnAwake = false;
        // World simulation keeps particles already emitted where they were born, while the carrier
        // object follows the car.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startSize3D = false;
        ParticleSystem.EmissionModule em = self.emission;
        em.enabled = true;
        // An empty burst array removes all burst emission carried over from the prefab.
        em.SetBursts(new ParticleSystem.Burst[0]);
        // no bursts and no distance emission: only the steady rate set by the caller
        em.rateOverDistance = 0f;
        ParticleSystem.ShapeModule sh = self.shape;
        sh.enabled = true;
        // a box on the body, turned to face up
        sh.shapeType = ParticleSystemShapeType.Box;
        sh.position = Vector3.zero;
        sh.rotation = new Vector3(-90f, 0f, 0f);
        // With the -90 degree x rotation, the box's y extent lies along the car's length and z is
        // the thin vertical thickness, which is how the callers fill it.
        sh.scale = box;
        sh.randomDirectionAmount = 0.15f;
        ParticleSystem.SubEmittersModule sub = self.subEmitters;
        sub.enabled = false;
        ParticleSystem.LightsModule li2 = self.lights;
        li2.enabled = false;
        ParticleSystem.CollisionModule col = self.collision;
        col.enabled = false;
        return self;
    }

    /// <summary>
    /// Flames rise at 1.7 units per second and drift with 35 percent of the wind; the base rate is
    /// stored with Fire set, so LateUpdate scales it by the fire curve.
    /// </summary>
    void AddFire (GameObject tpl, Vector3 at, Vector3 box, float rate, float size, Vector3 wind) {
        ParticleSystem ps = Clone(tpl, at, box);
        ParticleSystem.MainModule main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.7f * size, 1.5f * size);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.1f);
        main.gravityModifier = 0f;
        main.maxParticles = 60;
        ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(wind.x * 0.35f);
        vel.y = new ParticleSystem.MinMaxCurve(1.7f);
        vel.z = new ParticleSystem.MinMaxCurve(wind.z * 0.35f);
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = rate;
        ems.Add(new Em { P = ps, Rate = rate, Fire = true });
        ps.Play(false);
    }

    // Smoke parcels rise and are carried downwind.
    void AddSmoke (GameObject tpl, Vector3 at, Vector3 box, float rate, int lvl, Vector3 wind) {
        ParticleSystem ps = Clone(tpl, at, box);
        ParticleSystem.MainModule main = ps.main;
        // Lifetime is 12, 9 or 7 seconds for levels 2, 1 and 0, and each particle lives 75 to 100
        // percent of it, so level 2 smoke lasts 9 to 12 seconds.
        float life = lvl == 1 ? 9f : lvl == 2 ? 12f : 7f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
        main.startSize = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
        main.gravityModifier = 0f;
        main.maxParticles = lvl == 2 ? 110 : lvl == 1 ? 50 : 30;
        // dark charcoal
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.07f, 0.065f, 0.06f, 0.92f),
                                                         new Color(0.17f, 0.16f, 0.15f, 0.85f));
        ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        // Full wind plus 2.4 upward, so smoke leans further downwind than flames or embers.
        vel.x = new ParticleSystem.MinMaxCurve(wind.x);
        vel.y = new ParticleSystem.MinMaxCurve(2.4f);
        vel.z = new ParticleSystem.MinMaxCurve(wind.z);
        // puff up as it rises
        ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.separateAxes = false;
        // Size grows from 0.45 to 2.6 times the start size over each particle's life.
        sol.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.4f, 1.3f), new Keyframe(1f, 2.6f)));
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        // fade in quickly, thin out and fade away at the end of life
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.85f, 0.85f), 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.75f, 0.55f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = rate;
        // Fire is false, so this emitter follows the slower smoke curve.
        ems.Add(new Em { P = ps, Rate = rate, Fire = false });
        ps.Play(false);
    }

    void AddEmbers (GameObject tpl, Vector3 at, Vector3 box, float rate, Vector3 wind) {
        ParticleSystem ps = Clone(tpl, at, box);
        ParticleSystem.MainModule main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3.2f);
        // Negative gravity lifts embers a little on top of their 1.2 upward velocity; they take 80
        // percent of the wind.
        main.gravityModifier = -0.12f;
        main.maxParticles = 40;
        ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(wind.x * 0.8f);
        vel.y = new ParticleSystem.MinMaxCurve(1.2f);
        vel.z = new ParticleSystem.MinMaxCurve(wind.z * 0.8f);
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = rate;
        // Embers count as fire and die out with the flames.
        ems.Add(new Em { P = ps, Rate = rate, Fire = true });
        ps.Play(false);
    }

    /// <summary>
    /// Pairs an emitter with its base rate, so each frame's multiplier is computed from the
    /// original rate instead of compounding; Fire picks which curve applies.
    /// </summary>
    class Em { public ParticleSystem P; public float Rate; public bool Fire; }

    /// <summary>
    /// Copies the car's world position and rotation; once the car is destroyed, the fire stays
    /// where it last was.
    /// </summary>
    void Follow () {
        if (!car) return;
        transform.SetPositionAndRotation(car.transform.position, car.transform.rotation);
    }

    /// <summary>
    /// Time of the first Extinguish, or -1 while still burning; once set, LateUpdate does nothing.
    /// </summary>
    float lost = -1f;
    void Extinguish () {
        if (lost < 0f) lost = Time.time;
        // StopEmitting lets particles already in the air finish their life.
        foreach (Em e in ems) if (e.P) e.P.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (glow) glow.enabled = false;
        // The 14 second delay outlasts the longest smoke lifetime of 12 seconds, so the plume
        // fades out before the object is destroyed.
        Object.Destroy(gameObject, 14f);
    }

    void LateUpdate () {
        if (lost >= 0f) return; // winding down locally
        float t = Time.time - born;
        if (!car || t > SmokeOut) { Extinguish(); return; }
        Follow();
        // Fire is 1 until 30 s and then falls linearly to 0 at 50 s; at t = 40 it is 0.5.
        float fire = t < FireFull ? 1f : Mathf.Clamp01(1f - (t - FireFull) / (FireOut - FireFull));
        // Smoke holds until 40 s and then drops to 0.1 at 56 s; at t = 48 it is 0.55. In the first
        // 3 seconds it is scaled from 0.6 up to 1, so at t = 1.5 it is 0.8 of that value.
        float smoke = t < SmokeFull ? 1f : Mathf.Lerp(1f, 0.1f, (t - SmokeFull) / (SmokeOut - SmokeFull));
        if (t < 3f) smoke *= 0.6f + 0.4f * t / 3f; // ramp the plume up instead of a cloud of puffs
        foreach (Em e in ems) if (e.P) {
            ParticleSystem.EmissionModule em = e.P.emission;
            // The multiplier is recomputed from the stored base each frame, so a base of 14 at
            // fire 0.5 gives 7 per second.
            em.rateOverTimeMultiplier = e.Rate * (e.Fire ? fire : smoke);
        }
        if (glow) {
            // noise plus a sine so the flicker never settles into a beat
            float j = 0.65f + 0.35f * Mathf.PerlinNoise(Time.time * 7f, born) + 0.15f * Mathf.Sin(Time.time * 23f);
            // j stays roughly between 0.5 and 1.15, and the light fades with the fire curve; at
            // 0.02 or below it is switched off.
            glow.intensity = glowBase * fire * j;
            glow.enabled = fire > 0.02f;
        }
        // an ammo cook-off every so often in the first half
        if (popsLeft > 0 && Time.time > nextPop && t < 35f) {
            popsLeft--;
            // Later pops come 5 to 14 seconds apart, and none start after 35 seconds even if some
            // remain.
            nextPop = Time.time + Random.Range(5f, 14f);
            // A random point up to 0.6 sideways and 1.2 along the car, 0.4 below the roof, turned
            // into world space.
            Vector3 p = transform.TransformPoint(localTop + new Vector3(Random.Range(-0.6f, 0.6f), -0.4f, Random.Range(-1.2f, 1.2f)));
            // Each effect call is guarded so a failure cannot stop the rest of the frame's update.
            try { WEVfx.Pop(p); } catch { }
            try { WEBoom.Explosion(p, false); } catch { }
        }
    }

    /// <summary>
    /// Keeps the static list from holding destroyed fires.
    /// </summary>
    void OnDestroy () { all.Remove(this); }
}
