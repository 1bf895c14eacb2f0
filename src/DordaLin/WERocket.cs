using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// A PG-7V rocket travelling ballistically under its own motor. After `Ignition` metres
    /// it lights, it burns a second accelerating on a little randomly wavering push, throws a
    /// smoke line and a point of light, then cuts out and flies out the last of its speed.
    /// There is no aim correction: the rocket goes where it was laid. A round that strikes
    /// inside the arming distance is a dud and does not go off.
    public sealed class WERocket : MonoBehaviour
    {
        /// <summary>
        /// The list holds every live round, both real and visual; a round removes itself only in
        /// OnDestroy, so destroyed entries are skipped with the null test.
        /// </summary>
        public WESoldierBody Shooter { get; private set; }
        public bool Visual { get; private set; }
        public static readonly List<WERocket> All = new List<WERocket>();

        public const float LaunchSpeed = 115f;
        public const float Ignition = 11f;
        public const float BurnTime = 1f;
        public const float Thrust = 225f;
        public const float Arming = 4f;
        public const float Life = 4.5f;
        public const float Power = 1.7f;

        /// <summary>
        /// The round's own GameObject is put on layer 2 in Fire, so its casts never find itself.
        /// </summary>
        const int Hits = ~(1 << 2);                                     // everything but Ignore Raycast

        Vector3 velocity, stray;
        float age;
        float travelled;
        float nextStray;
        float roll;
        bool done;
        Light glow;
        TrailRenderer smoke;
        static readonly RaycastHit[] cast = new RaycastHit[16];

        /// Fired for cinema only. Two blasts stacked at the same firing point burst on the
        /// same frame and stack their light and sound, so a second shot too near a round still
        /// flying is refused.
        public static WERocket FireVisual(WEWeaponKit kit, Vector3 at, Vector3 direction)
        {
            // Refuses a shot when a round younger than 0.4 s is within 5 metres of the firing
            // point (25 is 5 squared).
            foreach (var r in All)
                if (r && r.age < 0.4f && (r.transform.position - at).sqrMagnitude < 25f) return null;
            var round = Fire(null, kit, at, direction, Vector3.zero);
            round.Visual = true;
            return round;
        }

        /// Its own speed, for the warhead's silhouette.
        public Vector3 Velocity => velocity;

        bool Burning => ignitedAt >= 0f && age - ignitedAt < BurnTime;
        float ignitedAt = -1f;

        public static WERocket Fire(WESoldierBody shooter, WEWeaponKit kit, Vector3 at,
            Vector3 direction, Vector3 inherit)
        {
            // Layer 2 keeps this object out of every cast that uses the Hits mask.
            var go = new GameObject("PG-7V rocket") { layer = 2 };      // Ignore Raycast
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(direction));
            var r = go.AddComponent<WERocket>();
            r.Shooter = shooter;
            // Inherit adds the shooter's own motion to the round, so the round's speed over the
            // ground can differ from 115.
            r.velocity = direction.normalized * LaunchSpeed + inherit;
            r.Build(kit);
            All.Add(r);
            return r;
        }

        void OnDestroy() => All.Remove(this);

        void Build(WEWeaponKit kit)
        {
            // On a batch server there is no light or trail, so glow and smoke stay null, and every
            // later use checks for that.
            if (Application.isBatchMode) return;                        // nothing drawn
            if (kit && kit.Round)
            {
                var warhead = new GameObject("Warhead");
                warhead.transform.SetParent(transform, false);
                warhead.AddComponent<MeshFilter>().sharedMesh = kit.Round;
                warhead.AddComponent<MeshRenderer>().sharedMaterials = kit.RoundMaterials;
            }
            glow = new GameObject("Motor light").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(0f, 0f, -0.6f);
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.62f, 0.3f);
            glow.range = 7f;
            glow.intensity = 0f;                                        // dark in the flight, lit when burning
            glow.shadows = LightShadows.None;
            // On the lowest mobile tier the motor light is lit per vertex, which costs less.
            if (WEPerfLite.Mobile && WEPerfLite.Tier <= 0) glow.renderMode = LightRenderMode.ForceVertex;

            smoke = gameObject.AddComponent<TrailRenderer>();
            smoke.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            smoke.time = 2.2f;
            smoke.minVertexDistance = 0.4f;
            smoke.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.12f), new Keyframe(1f, 0.9f));
            smoke.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(new Color(0.8f, 0.78f, 0.74f), 0f),
                                    new GradientColorKey(new Color(0.6f, 0.6f, 0.58f), 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.06f),
                                    new GradientAlphaKey(0f, 1f) },
            };
            smoke.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The trail stays off until ignition; Update switches it on once ignitedAt is set.
            smoke.emitting = false;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (done || dt <= 0f) return;
            float left = dt;
            // Splits the frame into steps of at most 1/240 s, so a 1/30 s frame runs 8 steps. The
            // small threshold stops a rounding remainder from adding a near-zero extra step. A
            // step that ends the round ends the loop.
            while (left > 1e-6f && !done)
            {
                float h = Mathf.Min(left, 1f / 240f);
                left -= h;
                Step(h);
            }
            if (done || Application.isBatchMode) return;

            // A spin of 2400 degrees a second, shown on screen only; it does not change the
            // flight.
            roll += dt * 2400f;
            transform.rotation = Quaternion.LookRotation(velocity) * Quaternion.Euler(0f, 0f, roll);
            bool burning = Burning;
            // The light flickers at random while the motor burns, then fades at 20 a second, so
            // from 3.4 to dark takes about 0.17 s.
            if (glow) glow.intensity = burning ? Random.Range(2.4f, 3.4f) : Mathf.MoveTowards(glow.intensity, 0f, dt * 20f);
            if (smoke) smoke.emitting = ignitedAt >= 0f;
        }

        void Step(float h)
        {
            age += h;
            float speed = velocity.magnitude;
            // The drag grows with speed squared: at 115 m/s it is 0.0006 × 115² ≈ 7.9 m/s² against
            // the flight.
            Vector3 accel = Physics.gravity - velocity * speed * 0.0006f;           // light drag, so the flight is a curve, not a parabola
            if (Burning)
            {
                // A new sideways push is drawn every 0.08 s. It is flattened at right angles to
                // the velocity, so it bends the path without changing the speed.
                if (age >= nextStray) { nextStray = age + 0.08f;
                    stray = Vector3.ProjectOnPlane(Random.insideUnitSphere * 3.5f, velocity); }
                // Max(1, speed) keeps the thrust direction finite when the round is nearly still.
                accel += velocity / Mathf.Max(1f, speed) * Thrust + stray;
            }
            velocity += accel * h;

            Vector3 from = transform.position;
            Vector3 to = from + velocity * h;
            // The cast runs before the move, so the round stops at the surface and never passes
            // through it within one step.
            if (Cast(from, to, out var hit))
            {
                transform.position = hit.point;
                Struck(hit);
                return;
            }
            transform.position = to;
            travelled += (to - from).magnitude;
            // Ignition is counted in distance flown, not in time: at 115 m/s the 11 metres take
            // about 0.1 s. Burning then lasts BurnTime from that moment.
            if (ignitedAt < 0f && travelled >= Ignition)
            {
                ignitedAt = age;
                if (WERocketFx.Instance) WERocketFx.Instance.Ignite(to, -velocity.normalized);
            }
            // When its life runs out the round bursts in the air, wherever it is.
            if (age >= Life) Burst(to, -velocity.normalized, true);
        }

        bool Cast(Vector3 from, Vector3 to, out RaycastHit hit)
        {
            hit = default;
            var seg = to - from;
            float dist = seg.magnitude;
            if (dist < 1e-5f) return false;
            // The hits come back in no set order, so the nearest one has to be found by the scan
            // below.
            int n = Physics.RaycastNonAlloc(from, seg / dist, cast, dist, Hits, QueryTriggerInteraction.Ignore);
            float first = float.MaxValue; bool any = false;
            for (int i = 0; i < n; i++)
            {
                var bone = WEShotQuery.ZoneOf(cast[i].collider);
                // the round's own shooter is standing at its muzzle, so the firer's own bones
                // never count
                if (bone && Shooter && bone.Owner == Shooter.Body) continue;
                if (cast[i].distance < first) { first = cast[i].distance; hit = cast[i]; any = true; }
            }
            return any;
        }

        void Struck(RaycastHit hit)
        {
            Vector3 dir = velocity.normalized;
            // Under 4 metres flown, the round stops without any blast or damage.
            if (travelled < WERocket.Arming)                                        // unarmed: a dud
            {
                Dud();
                return;
            }
            var bone = WEShotQuery.ZoneOf(hit.collider);
            // The burst is raised 6 cm along the surface normal so it starts just outside the
            // surface.
            Burst(hit.point + hit.normal * 0.06f, hit.normal, false);
            // Fragments go only into a body zone, and never from a visual round.
            if (bone && !Visual && WEBullets.Instance)
                WEBullets.Instance.Fragment(Shooter, hit.point - dir * 0.08f, dir, 2000f, 0.012f);
        }

        void Burst(Vector3 centre, Vector3 normal, bool air)
        {
            // The done flag makes the blast happen once, even if both a strike and the life limit
            // come in the same frame.
            if (done) return;
            done = true;
            if (!Visual && WECombat.Instance) WECombat.Instance.Detonate(centre, Shooter, Power);
            Finish();
        }

        void Dud() { done = true; Finish(); }

        /// The light goes at once, the round hides, and the trail finishes fading before it dies.
        void Finish()
        {
            if (glow) glow.enabled = false;
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r is not TrailRenderer) r.enabled = false;
            if (smoke) smoke.emitting = false;
            // The object lives on for the trail's 2.2 s so the smoke fades out; without a trail it
            // goes at once.
            Destroy(gameObject, smoke ? smoke.time : 0f);
        }

        /// Point a rocket at `to` so that, flown for its own ballistic and burn, it is at the
        /// height of `to` when it has covered the horizontal range. Up to six passes: a
        /// direction is flown, the arc is measured, and the direction is raised by what that
        /// undershot.
        public static bool Solve(Vector3 from, Vector3 to, out Vector3 direction, out float time)
        {
            var flat = to - from; flat.y = 0f;
            float range = flat.magnitude;
            time = 0f;
            direction = (to - from).normalized;
            if (range < 1f) return true;                                    // point blank
            var fwd = flat / range;
            // The first guess is the straight line of sight. Each pass then adds atan(miss /
            // range): a 1 m undershoot at 100 m raises the nose by about 0.57°.
            float angle = Mathf.Atan2(to.y - from.y, range);
            for (int pass = 0; pass < 6; pass++)
            {
                if (!Fly(fwd * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle), range,
                        out float rise, out time))
                    return false;                                           // the round's life ends short of the range
                float miss = (to.y - from.y) - rise;
                angle += Mathf.Atan2(miss, range);                          // raise the nose by the undershoot
                if (Mathf.Abs(miss) < 0.03f) break;
            }
            direction = fwd * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
            return true;
        }

        /// <summary>
        /// This has to match Step, which applies the same gravity, drag and thrust. The random push
        /// is left out, so a solved shot lands near the aim point rather than on it.
        /// </summary>
        static Vector3 Accel(Vector3 v, float t, float lit)
        {
            float speed = v.magnitude;
            var accel = Physics.gravity - v * speed * 0.0006f;
            if (lit >= 0f && t - lit < BurnTime) accel += v / Mathf.Max(1f, speed) * Thrust;
            return accel;
        }

        /// Is the rocket's flight from `from` along `direction` free of colliders until it has
        /// travelled `distance`? The arc is flown step by step with its burn and drag. Its own
        /// shooter is not in it.
        public static bool PathClear(Vector3 from, Vector3 direction, float distance,
            WESoldierBody shooter)
        {
            var p = from;
            var v = direction.normalized * LaunchSpeed;
            float t = 0f, travel = 0f, lit = -1f;
            // The flight uses 1/60 s steps, from a standing launch with no inherited speed. It
            // returns true when the round reaches the distance or runs out its life.
            while (travel < distance && t < Life)
            {
                v += Accel(v, t, lit) * (1f / 60f);
                var to = p + v * (1f / 60f);
                var seg = to - p;
                float h = seg.magnitude;
                int n = Physics.RaycastNonAlloc(p, seg / h, cast, h, Hits, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var bone = WEShotQuery.ZoneOf(cast[i].collider);
                    if (bone && shooter && bone.Owner == shooter.Body) continue;
                    // A hit beyond the distance asked about does not block the path.
                    if (travel + cast[i].distance < distance) return false;
                }
                travel += h;
                if (lit < 0f && travel >= Ignition) lit = t;
                p = to;
                t += 1f / 60f;
            }
            return true;
        }

        /// Launch along `direction` until the round has gone `range` metres horizontally;
        /// returns how far it has risen above the launch point there, and when.
        static bool Fly(Vector3 direction, float range, out float rise, out float time)
        {
            var p = Vector3.zero;
            var v = direction * LaunchSpeed;
            float t = 0f, travel = 0f;
            float lit = -1f;
            while (t < Life)
            {
                // The flight uses 1/120 s steps from the origin, so the horizontal distance is
                // measured from the launch point.
                v += Accel(v, t, lit) * (1f / 120f);
                var to = p + v * (1f / 120f);
                float horiz = new Vector2(p.x, p.z).magnitude;
                float nextHoriz = new Vector2(to.x, to.z).magnitude;
                if (nextHoriz >= range)
                {
                    // The crossing is found within the step. With horiz 99.5, nextHoriz 100.5 and
                    // range 100, cross is 0.5, giving the height and time halfway through that
                    // step.
                    float cross = (range - horiz) / Mathf.Max(1e-5f, nextHoriz - horiz);
                    rise = Mathf.Lerp(p.y, to.y, cross);
                    time = t + (1f / 120f) * cross;
                    return true;
                }
                travel += (to - p).magnitude;
                if (lit < 0f && travel >= Ignition) lit = t;
                p = to;
                t += 1f / 120f;
            }
            rise = p.y; time = t;
            return false;        // the round's life ends before it gets there
        }
    }
}
