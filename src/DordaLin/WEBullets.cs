/*
 * Runs every shot and grenade fragment as a pooled Bullet record. Fire and Fragment take a record
 * from the pool and put it in the flying list. Update cuts each frame into sub-steps and calls
 * Step. Step integrates the motion, lets Trace resolve bodies, props and surfaces along the
 * segment, then lets Panes check drones. A record marked Done goes through Finish, which reports
 * it and returns it to the pool. The raycast buffers and the one-shot NextZero are shared state,
 * so traces must not overlap and NextZero must be set just before the Fire it is meant for.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    // Persistent ballistic projectiles. Every shot owns a Bullet record that is
    // integrated with drag and gravity in short sub-steps. A round can pass
    // through a body, pierce a wall depending on its material, ricochet at
    // glancing angles, hit drones along its path, and ends as a hit or on a
    // surface.
    public sealed class WEBullets : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the component that woke last wins; OnDestroy clears it only while it
        /// still points at this component.
        /// </summary>
        public static WEBullets Instance { get; private set; }
        // Everything but the Ignore Raycast layer.
        private const int ShotMask = ~(1 << 2);
        // Layer mask of the drone glass triggers.
        private const int GlassLayer = 4;

        /// <summary>
        /// A mutable record that is reused through the pool. Take clears its tracking fields and
        /// references, and the caller then sets position, velocity, drag and mass.
        /// </summary>
        private sealed class Bullet
        {
            /// <summary>
            /// Origin stays at the launch point; Sense, the shot log and Ended use it as the start
            /// of the path.
            /// </summary>
            public Vector3 Pos, Vel, Origin;
            /// <summary>
            /// Drag is multiplied by the current speed in Step. Age is in seconds. Path adds up
            /// only the steps that Trace did not stop.
            /// </summary>
            public float Drag, Mass, Age, Path;
            public WESoldierBody Shooter;
            public WEBone Last;       // target whose skeleton the soft hit test skips
            public Collider Inside;   // wall being driven through, skipped by the next trace
            public bool Shard;        // a grenade fragment: no piercing, no proximity drone hits, not reported
            /// <summary>
            /// Once set, Update stops sub-stepping this bullet and hands it to Finish in the same
            /// frame.
            /// </summary>
            public bool Done;
            public bool Sensed;       // no Sense call when the bullet finishes
            // Half-width of the corridor within which a flying drone is hit.
            public float DroneReach;
            /// <summary>
            /// Set by Panes on any drone hit; afterwards the proximity test is skipped for the rest
            /// of the flight.
            /// </summary>
            public bool DroneHit;
            // How the bullet ended, for the test log and Ended.
            public string End;
        }

        /// <summary>
        /// Earth can never be pierced, because Reach returns 0 for it.
        /// </summary>
        private enum Stuff
        {
            Wood = 0,
            Brick = 1,
            Concrete = 2,
            Earth = 3,
        }

        /// <summary>
        /// Iterated backwards in Update so that RemoveAt does not skip an entry.
        /// </summary>
        private readonly List<Bullet> flying = new List<Bullet>();
        private readonly Stack<Bullet> pool = new Stack<Bullet>();
        /// <summary>
        /// Shared by every Trace call; a segment yields at most 24 hits and any beyond that are not
        /// seen.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private readonly RaycastHit[] panes = new RaycastHit[6];

        /// <summary>
        /// RaycastNonAlloc does not return hits in order, so Trace sorts them nearest first before
        /// handling them.
        /// </summary>
        private static readonly Comparer<RaycastHit> byDistance =
            Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance));

        // Seconds a host rewinds remote targets when judging another client's shot.
        public static float Lag = 0.2f;

        public int Flying => flying.Count;
        // Body strikes counted since this component was created.
        public int Hits { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Base chance of a ricochet at a grazing angle of zero, scaled down linearly to 0 at
        /// GlanceAngle.
        /// </summary>
        public float Ricochet = 0.6f;
        /// <summary>
        /// In degrees between the path and the surface plane; a head-on hit is 90.
        /// </summary>
        public float GlanceAngle = 12f;
        public const float ZeroRange = 100f;
        /// <summary>
        /// Receives origin, end point and End text for each finished bullet that is not a fragment.
        /// </summary>
        public static System.Action<Vector3, Vector3, string> Ended;
        // Zero range for the next shot only; reset by Fire.
        public static float NextZero;
        /// <summary>
        /// Static, so the log budget is shared by every instance for the life of the process.
        /// </summary>
        private static int testLogged;

        // Lethality scale handed to the combat code: (kinetic energy / 486)^0.6.
        public static float EnergyOf(float mass, float speed)
        {
            // Example: 0.01 kg at 800 m/s is 3200 J; 3200/486 ≈ 6.58, and 6.58^0.6 ≈ 3.1. A round
            // of exactly 486 J gives 1.
            return Mathf.Pow(0.5f * mass * speed * speed / 486f, 0.6f);
        }

        public void Fire(WESoldierBody shooter, Vector3 muzzle, Vector3 direction,
            WEWeaponDef weapon, bool tracer, Vector3 inherit = default)
        {
            Bullet b = Take();
            b.Origin = b.Pos = muzzle;
            // Floored at 50 m/s, which keeps the zeroing division below well away from zero.
            float muzzleV = Mathf.Max(50f, weapon.MuzzleVelocity);
            Vector3 aim = direction.normalized;
            // A NextZero above 1 is clamped to 5..900 m; otherwise the 100 m default applies.
            // Zeroing it at once means an override affects one shot only.
            float zero = NextZero > 1f ? Mathf.Clamp(NextZero, 5f, 900f) : ZeroRange;
            NextZero = 0f;
            // Raise the aim so a round of the weapon's own velocity and drag
            // drops back onto the sight line at the zero range.
            float t = zero / muzzleV;
            // Example with gravity at -9.81, 800 m/s, a 100 m zero and Drag 0.001: t = 0.125 s,
            // plain drop ≈ 0.0766 m, drag factor 1 + 0.001*800*0.125*0.5 = 1.05, so drop ≈ 0.080
            // m.
            float drop = 0.5f * -Physics.gravity.y * t * t * (1f + weapon.Drag * muzzleV * t * 0.5f);
            // Adds drop/zero as a vertical tilt, about 0.0008 in the example, and renormalises so
            // the speed stays muzzleV.
            aim = (aim + Vector3.up * (drop / zero)).normalized;
            // The inherited velocity is added after the aim correction, so it is not part of the
            // zeroing.
            b.Vel = aim * muzzleV + inherit;
            b.Drag = weapon.Drag;
            b.Mass = weapon.BulletMass;
            b.Shooter = shooter;
            // Shotgun rounds get twice as wide a corridor (1.1 m) in the drone proximity test.
            b.DroneReach = WEWeapons.IsShotgun(weapon) ? 1.1f : 0.55f;
            if (WEAudio.Instance)
            {
                // The pass sound and suppression follow the straight shot line
                // up to the first thing it meets.
                Vector3 far = Physics.Raycast(muzzle, direction, out RaycastHit sg, 900f,
                    ShotMask, QueryTriggerInteraction.Ignore) ? sg.point : muzzle + direction * 900f;
                WEAudio.Instance.BulletPassed(muzzle, far, muzzleV);
                // The bullet is already in flight here, so an exception from LocalBrain or
                // WESuppress is swallowed and does not cancel the shot.
                try
                {
                    var local = LocalBrain();
                    // The last argument is true only when the shooter is the body of the locally
                    // possessed brain.
                    WESuppress.Shot(muzzle, far, local && local.Body == shooter);
                }
                catch
                {
                }
            }
        }

        // A grenade fragment: light, draggy, never pierces walls and is not
        // reported when it ends.
        public void Fragment(WESoldierBody thrower, Vector3 from, Vector3 direction,
            float speed, float mass)
        {
            Bullet b = Take();
            b.Pos = b.Origin = from;
            b.Vel = direction.normalized * speed;
            // Drag is 0.018 for a 0.5 g fragment and falls with heavier ones. Example: 4 g is a
            // ratio of 8, 8^0.33 ≈ 1.99, so drag ≈ 0.009.
            b.Drag = 0.018f / Mathf.Pow(mass / 0.0005f, 0.33f);
            b.Mass = mass;
            b.Shooter = thrower;
            b.Shard = true;
            // Marked sensed so that Finish does not call Sense for fragments.
            b.Sensed = true;
        }

        // --- Pool ---

        private Bullet Take()
        {
            Bullet b = pool.Count > 0 ? pool.Pop() : new Bullet();
            b.Age = b.Path = 0f;
            b.Last = null;
            b.Inside = null;
            b.Shooter = null;
            b.Shard = b.Done = b.Sensed = false;
            b.DroneHit = false;
            // Kept when the bullet ends through Step's age, speed or height limits rather than by
            // a hit.
            b.End = "spent";
            // Added to flying at once, so the bullet is stepped in the next Update.
            flying.Add(b);
            return b;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta, as when time is paused, leaves every bullet where it is.
            if (dt <= 0f)
            {
                return;
            }

            for (int i = flying.Count - 1; i >= 0; i--)
            {
                Bullet b = flying[i];
                float remaining = dt;
                // Example: dt = 0.02 s gives steps of 1/120, 1/120 and about 0.0033 s. The 1e-6
                // floor stops float leftovers from adding a tiny extra step.
                while (remaining > 1e-6f && !b.Done)
                {
                    // Sub-steps of at most 1/120 s.
                    float h = Mathf.Min(remaining, 1f / 120f);
                    remaining -= h;
                    Step(b, h);
                }
                if (b.Done)
                {
                    Finish(b);
                    flying.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Classifies by keywords in the lowercased collider name plus the renderer's shared
        /// material name. The order of the tests decides overlaps: "concrete fence" is Wood because
        /// wood words are tested before concrete ones. Names matching nothing count as Brick.
        /// </summary>
        private static Stuff Material(Collider c)
        {
            if (c is TerrainCollider) return Stuff.Earth;
            string n = c.name.ToLowerInvariant();
            var r = c.GetComponent<Renderer>();
            if (r && r.sharedMaterial)
            {
                n += " " + r.sharedMaterial.name.ToLowerInvariant();
            }
            if (n.Contains("ground") || n.Contains("terrain") || n.Contains("trench")
                || n.Contains("earth") || n.Contains("dirt") || n.Contains("sand"))
            {
                return Stuff.Earth;
            }
            if (n.Contains("wood") || n.Contains("plank") || n.Contains("fence")
                || n.Contains("door") || n.Contains("roof") || n.Contains("sheet")
                || n.Contains("corrugat") || n.Contains("metal") || n.Contains("crate")
                || n.Contains("shed") || n.Contains("barn") || n.Contains("tree"))
            {
                return Stuff.Wood;
            }
            if (n.Contains("concrete") || n.Contains("bunker") || n.Contains("panel")
                || n.Contains("city") || n.Contains("building"))
            {
                return Stuff.Concrete;
            }
            return Stuff.Brick;
        }

        // Thickness a round of the given energy can cross: joules / 8000, 22000, 60000.
        private static float Reach(float joules, Stuff m)
        {
            // Example at 3200 J: wood 0.40 m, brick 0.145 m, concrete 0.053 m.
            switch (m)
            {
                case Stuff.Wood: return joules / 8000f;
                case Stuff.Brick: return joules / 22000f;
                case Stuff.Concrete: return joules / 60000f;
                default: return 0f;
            }
        }

        private static bool Pierce(Collider col, Vector3 entry, Vector3 dir, float speed, float mass,
            Stuff m, out Vector3 exit, out float exitSpeed)
        {
            exit = entry;
            exitSpeed = 0f;
            float reach = Reach(0.5f * mass * speed * speed, m);
            // A reach under 4 mm is treated as no penetration at all.
            if (reach < 0.004f)
            {
                return false;
            }
            // Look back from beyond the reach to find the far side of the collider.
            float probe = Mathf.Min(reach, 0.6f) + 0.02f;
            // If no face is met within the probe length, the wall is taken as too thick to cross.
            if (!col.Raycast(new Ray(entry + dir * probe, -dir), out RaycastHit back, probe))
            {
                return false;
            }
            float thickness = probe - back.distance;
            if (thickness > reach)
            {
                return false;
            }
            exit = back.point;
            // Energy left falls linearly with the share of reach used, so speed follows its square
            // root, less 8 %. Example: reach 0.4 m and thickness 0.1 m give sqrt(0.75)*0.92 ≈
            // 0.80, so 800 m/s leaves at about 637 m/s.
            exitSpeed = speed * Mathf.Sqrt(Mathf.Clamp01(1f - thickness / reach)) * 0.92f;
            // Exits slower than 120 m/s count as stopped in the wall.
            return exitSpeed > 120f;
        }

        /// <summary>
        /// Sphere radii in metres around each bone for the soft test; regions not listed return 0
        /// and are never soft-hit.
        /// </summary>
        private static float SoftRadius(WEBodyPart r)
        {
            switch (r)
            {
                case WEBodyPart.Head: return 0.15f;
                case WEBodyPart.Chest: return 0.26f;
                case WEBodyPart.Pelvis: return 0.22f;
                case WEBodyPart.Thigh: return 0.14f;
                case WEBodyPart.Shin: return 0.11f;
                case WEBodyPart.UpperArm:
                case WEBodyPart.Forearm: return 0.09f;
                default: return 0f;
            }
        }

        // Nearest body part whose sphere the segment passes through, before
        // reach; with lag, each part is also tested where it stood lag seconds ago.
        private bool SoftHit(Bullet b, Vector3 a, Vector3 dir, float reach, float lag,
            out WEBone zone, out float at, out Vector3 point)
        {
            zone = null;
            at = float.MaxValue;
            point = a;
            if (reach <= 0f)
            {
                return false;
            }

            // Bodies whose pelvis lies more than half the reach plus 2.5 m from the segment's
            // middle are skipped before any bone is tested.
            float slack = reach * 0.5f;
            Vector3 mid = a + dir * slack;
            float cull = slack + 2.5f;
            foreach (var brain in WEBrain.All)
            {
                if (!brain || !brain.Alive || !brain.Body || !brain.Body.Body)
                {
                    continue;
                }
                var body = brain.Body.Body;
                // The shooter's own body is never soft-hit.
                if (b.Shooter && body == b.Shooter.Body)
                {
                    continue;
                }
                if (!body.Pelvis || (body.Pelvis.transform.position - mid).sqrMagnitude > cull * cull)
                {
                    continue;
                }
                // The rewind uses the pelvis velocity for every bone, and the second sample places
                // each bone where it was lag seconds earlier.
                Vector3 rewind = -body.PelvisVelocity * lag;
                int samples = lag > 0f ? 2 : 1;

                foreach (var bone in body.Parts)
                {
                    if (!bone || bone.Lost || bone == b.Last)
                    {
                        continue;
                    }
                    float radius = SoftRadius(bone.Region);
                    if (radius <= 0f)
                    {
                        continue;
                    }
                    for (int p = 0; p < samples; p++)
                    {
                        Vector3 target = bone.transform.position + (p == 1 ? rewind : Vector3.zero);
                        // Projects the bone onto the segment and clamps to 0..reach to get the
                        // nearest point on the segment.
                        float along = Mathf.Clamp(Vector3.Dot(target - a, dir), 0f, reach);
                        Vector3 cp = a + dir * along;
                        // The along >= at test keeps only hits nearer than the best so far, so
                        // across all bodies and both samples the closest entry wins.
                        if ((target - cp).sqrMagnitude > radius * radius || along >= at)
                        {
                            continue;
                        }
                        at = along;
                        zone = bone;
                        point = cp;
                    }
                }
            }
            return zone;
        }

        // --- Flight ---

        private void Step(Bullet b, float h)
        {
            // aim is the velocity at the start of the step and v its speed; Panes receives this
            // pre-step speed.
            Vector3 aim = b.Vel;
            float v = aim.magnitude;
            float drag = b.Drag * v;
            // Speed decays exponentially at rate Drag*speed, giving quadratic drag, and then
            // gravity is added. Example: Drag 0.001 at 800 m/s over 1/120 s gives exp(-0.0067), so
            // about 794.7 m/s.
            Vector3 vel = aim * Mathf.Exp(-drag * h) + Physics.gravity * h;
            Vector3 from = b.Pos;
            // The position advances by the average of the old and new velocities.
            Vector3 to = from + (aim + vel) * 0.5f * h;
            b.Age += h;
            if (Trace(b, from, to, ref vel))
            {
                // Trace has moved the bullet to where the step stopped.
                Panes(b, from, b.Pos, v);
                // After a ricochet or a pierce the limits below are not checked this step, and a
                // bullet Trace ended stays Done.
                b.Vel = vel;
                return;
            }

            Panes(b, from, to, v);
            b.Path += (to - from).magnitude;
            b.Pos = to;
            b.Vel = vel;
            // A bullet ends as "spent" after 4 s, below 80 m/s or under y = -60.
            if (b.Age > 4f || vel.magnitude < 80f || to.y < -60f)
            {
                b.Done = true;
            }
        }

        // Traces one step. Returns true when the bullet stopped, ricocheted or
        // pierced a wall; b.Pos is then set and vel holds the new velocity.
        private bool Trace(Bullet b, Vector3 a, Vector3 c, ref Vector3 vel)
        {
            Vector3 delta = c - a;
            float dist = delta.magnitude;
            if (dist < 1e-5f)
            {
                return false;
            }
            Vector3 dir = delta / dist;
            // Triggers are ignored here; drone glass triggers are handled separately in Panes.
            int n = Physics.RaycastNonAlloc(a, dir, hits, dist, ShotMask, QueryTriggerInteraction.Ignore);
            if (n > 1)
            {
                System.Array.Sort(hits, 0, n, byDistance);
            }
            WECombat combat = WECombat.Instance;

            // When rallies exist, the segment is passed to WESquadField with the shooter's team,
            // up to the first hit that is neither the shooter nor the wall being crossed.
            if (WESquadField.Rallies.Count > 0 && b.Shooter && b.Shooter.Brain)
            {
                float clear = dist;
                for (int k = 0; k < n; k++)
                {
                    Collider col = hits[k].collider;
                    if (col && !WEShotQuery.IsShooter(col) && col != b.Inside)
                    {
                        clear = hits[k].distance;
                        break;
                    }
                }
                WESquadField.Bullet(a, dir, clear, b.Shooter.Brain.Team);
            }

            float speed = vel.magnitude;
            // The soft test runs only for non-fragment rounds whose shooter has Played set.
            if (!b.Shard && b.Shooter && b.Shooter.Played)
            {
                // The soft test runs up to the first solid obstacle.
                float reach = dist;
                for (int k = 0; k < n; k++)
                {
                    Collider col = hits[k].collider;
                    // Body-part colliders do not end the soft range; they are compared later
                    // against the soft point.
                    if (!col || WEShotQuery.IsShooter(col) || col == b.Inside || WEShotQuery.ZoneOf(col))
                    {
                        continue;
                    }
                    // The same test as the push branch below: dynamic rigidbodies off layer 0 are
                    // pushed aside, so only other colliders end the soft range.
                    if (!hits[k].rigidbody || hits[k].rigidbody.isKinematic || col.gameObject.layer == 0)
                    {
                        reach = hits[k].distance;
                        break;
                    }
                }
                // Rewinding applies only on the host of an active network session, and only to
                // shots not fired by the local possessed brain.
                float lag = WENet.Active && WENet.IsHost
                    && (!b.Shooter.Brain || b.Shooter.Brain != LocalBrain()) ? Lag : 0f;
                if (SoftHit(b, a, dir, reach, lag, out WEBone soft, out float at, out Vector3 point))
                {
                    // A collider hit on another body part before it wins instead.
                    bool first = true;
                    // A collider hit on another body's part (not the last one struck) nearer than
                    // the soft point leaves the hit to the collider loop.
                    for (int k = 0; k < n; k++)
                    {
                        WEBone hard = WEShotQuery.ZoneOf(hits[k].collider);
                        if (hard && hard.Owner != (b.Shooter ? b.Shooter.Body : null)
                            && hard != b.Last && hits[k].distance < at)
                        {
                            first = false;
                            break;
                        }
                    }
                    if (first)
                    {
                        if (combat)
                        {
                            // A soft hit is never passed as going through, and the bullet always
                            // stops here.
                            combat.Strike(b.Shooter, soft, point, -dir, dir, EnergyOf(b.Mass, speed), false);
                        }
                        Hits++;
                        b.Last = soft;
                        b.Pos = point;
                        b.Done = true;
                        b.End = "in " + soft.Owner.name + " " + soft.Region.ToString() + " (large)";
                        return true;
                    }
                }
            }

            // Nothing was hit, so any wall being crossed has been left behind.
            if (n == 0)
            {
                b.Inside = null;
                return false;
            }

            for (int x = 0; x < n; x++)
            {
                RaycastHit hit = hits[x];
                Collider col = hit.collider;
                if (WEShotQuery.IsShooter(col) || col == b.Inside)
                {
                    continue;
                }
                WEBone bone = WEShotQuery.ZoneOf(col);
                if (bone)
                {
                    // The shooter's own body is ignored for its first 0.05 s of flight, and the
                    // part last struck is never hit twice in a row.
                    if ((b.Shooter && bone.Owner == b.Shooter.Body && b.Age < 0.05f) || bone == b.Last)
                    {
                        continue;
                    }
                    bool vital = bone.Region == WEBodyPart.Chest || bone.Region == WEBodyPart.Pelvis
                        || bone.Region == WEBodyPart.Head;
                    // Example at 800 m/s: chest gives 800*0.45 - 60 = 300, so it passes through; a
                    // limb leaves 500. A fragment at 400 m/s on a limb leaves 280 - 220 = 60 and
                    // stops.
                    float left = speed * (vital ? 0.45f : 0.7f) - (b.Shard ? 220f : 60f);
                    bool through = left > 150f;
                    if (combat)
                    {
                        combat.Strike(b.Shooter, bone, hit.point, hit.normal, dir,
                            EnergyOf(b.Mass, speed) * (b.Shard ? 0.9f : 1f), through);
                    }
                    Hits++;
                    b.Last = bone;
                    if (!through)
                    {
                        b.Pos = hit.point;
                        b.Done = true;
                        b.End = "in " + bone.Owner.name + " " + bone.Region.ToString();
                        return true;
                    }
                    // The loop continues with the reduced speed, so later hits in the same segment
                    // use it, and Step stores the new velocity.
                    vel = dir * left;
                    speed = left;
                    continue;
                }

                if (hit.rigidbody && !hit.rigidbody.isKinematic && col.gameObject.layer != 0)
                {
                    // The impulse is capped at 6. Example: 0.01 kg at 800 m/s gives 9.6, which is
                    // capped to 6. The bullet keeps its speed and goes on.
                    hit.rigidbody.AddForceAtPosition(dir * Mathf.Min(6f, b.Mass * speed * 1.2f),
                        hit.point, ForceMode.Impulse);
                    continue;
                }

                WEBunker.Struck(col);
                // Bunkers and vehicles hear of every solid hit that reaches this point, with
                // fragment energy halved.
                WEVehicle.Struck(col, hit.point, dir, EnergyOf(b.Mass, speed) * (b.Shard ? 0.5f : 1f));
                float glance = 90f - Vector3.Angle(-dir, hit.normal);
                Stuff stuff = Material(col);
                // Wood never ricochets. Example: at 6° with the defaults the chance is 0.6*0.5 =
                // 0.3, or 0.12 for a fragment.
                if (stuff != Stuff.Wood && glance < GlanceAngle
                    && Random.value < Ricochet * (1f - glance / GlanceAngle) * (b.Shard ? 0.4f : 1f))
                {
                    Vector3 bounce = (Vector3.Reflect(dir, hit.normal)
                        + hit.normal * Random.Range(0.02f, 0.12f)
                        + Random.insideUnitSphere * 0.06f).normalized;
                    // The bounce keeps 35–70 % of the speed, more at shallower angles; at 6° it
                    // keeps 52.5 %.
                    vel = bounce * speed * Mathf.Lerp(0.35f, 0.7f, 1f - glance / GlanceAngle);
                    // Lifted 1 cm off the surface so the next trace does not start on it. Clearing
                    // Last lets the bounced round hit the same body again.
                    b.Pos = hit.point + hit.normal * 0.01f;
                    b.Last = null;
                    if (WEShotFx.Instance)
                    {
                        WEShotFx.Instance.Ricochet(hit.point, bounce, hit.normal);
                    }
                    if (combat)
                    {
                        combat.SurfaceHit(hit, dir, !b.Shard);
                    }
                    return true;
                }
                // Fragments leave a surface effect on only about 30 % of hits.
                if (combat && (!b.Shard || Random.value < 0.3f))
                {
                    combat.SurfaceHit(hit, dir, !b.Shard);
                }
                if (!b.Shard && Pierce(col, hit.point, dir, speed, b.Mass, stuff,
                    out Vector3 exit, out float outSpeed))
                {
                    vel = dir * outSpeed;
                    // Inside makes the next trace ignore this collider while the bullet is still
                    // within it; a trace that stops nowhere clears it again.
                    b.Pos = exit + dir * 0.01f;
                    b.Inside = col;
                    // A short cast back from 5 cm beyond the exit finds the exit face, so an
                    // effect appears on that side too.
                    if (combat && col.Raycast(new Ray(exit + dir * 0.05f, -dir), out RaycastHit back, 0.1f))
                    {
                        combat.SurfaceHit(back, -dir, false);
                    }
                    return true;
                }
                b.Pos = hit.point;
                b.Done = true;
                b.End = "on " + col.name;
                return true;
            }
            // Every hit was skipped, passed through or pushed, so the bullet is no longer inside a
            // wall and flies on to the end of the step.
            b.Inside = null;
            return false;
        }

        /// <summary>
        /// Returns null when there is no battle; otherwise returns the battle's possessed brain.
        /// </summary>
        private static WEBrain LocalBrain()
        {
            WEBattle battle = WEBattle.Instance;
            if (!battle)
            {
                return null;
            }
            return battle.Possessed;
        }

        // Drones are hit through their trigger colliders on the glass layer or,
        // when flying, by passing within DroneReach of the segment. A bullet
        // hits at most once through the proximity test.
        private void Panes(Bullet b, Vector3 a, Vector3 c, float speed)
        {
            Vector3 delta = c - a;
            float dist = delta.magnitude;
            if (dist < 1e-4f)
            {
                return;
            }
            // Triggers are included, since the drone panes are trigger colliders.
            int n = Physics.RaycastNonAlloc(a, delta / dist, panes, dist, GlassLayer,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var d = WEDrone.Of(panes[i].collider);
                // A drone is skipped when its pilot is the shooter's brain. Every other pane in
                // the segment counts, so one segment can hit several drones.
                if (d && (!b.Shooter || d.Pilot == null || b.Shooter.Brain != d.Pilot))
                {
                    d.Shot(b.Shooter ? b.Shooter.Brain : null);
                    b.DroneHit = true;
                }
            }

            // The proximity test runs at most once per bullet, never for fragments, and not after
            // any pane hit.
            if (b.DroneHit || b.DroneReach <= 0f || b.Shard || WEDrone.All.Count == 0)
            {
                return;
            }
            Vector3 forward = delta / dist;
            foreach (var d in WEDrone.All)
            {
                if (!d || !d.Flying)
                {
                    continue;
                }
                if (b.Shooter && d.Pilot != null && b.Shooter.Brain == d.Pilot)
                {
                    continue;
                }
                Vector3 rel = d.transform.position - a;
                float along = Vector3.Dot(rel, forward);
                // The drone must lie within the segment stretched by DroneReach at both ends.
                if (along < -b.DroneReach || along > dist + b.DroneReach)
                {
                    continue;
                }
                // Its distance to the nearest point of the segment must be within DroneReach. Only
                // the first drone found is hit before the method returns.
                if ((rel - forward * Mathf.Clamp(along, 0f, dist)).sqrMagnitude
                    > b.DroneReach * b.DroneReach)
                {
                    continue;
                }
                d.Shot(b.Shooter ? b.Shooter.Brain : null);
                b.DroneHit = true;
                return;
            }
        }

        // One finished bullet: the combat code hears it, a shot log is written
        // for player rounds when enabled, and Ended is raised for non-fragments.
        private void Finish(Bullet b)
        {
            // Fragments are marked sensed at launch, so this runs only for shots from Fire.
            if (!b.Sensed && WECombat.Instance)
            {
                WECombat.Instance.Sense(b.Shooter, b.Origin, b.Pos);
            }
            if (WENet.ShotLog && !b.Shard && b.Shooter && b.Shooter.Brain
                && b.Shooter.Brain.PlayerControlled)
            {
                // Budgeted so a held trigger cannot flood the log.
                if (testLogged++ < 3000)
                {
                    Debug.Log("[WE] TEST balle de " + b.Shooter.name + " : " + (b.End ?? "?")
                        + " après " + (b.Pos - b.Origin).magnitude.ToString("0.0") + " m");
                }
            }
            if (!b.Shard)
            {
                Ended?.Invoke(b.Origin, b.Pos, b.End);
            }
            // References are cleared before pooling so a pooled record keeps no scene objects
            // alive.
            b.Shooter = null;
            b.Last = null;
            b.Inside = null;
            pool.Push(b);
        }

        public void Clear()
        {
            // Bullets cleared here skip Finish, so no Sense or Ended is raised for them; Take
            // resets their references on reuse.
            foreach (Bullet b in flying)
            {
                pool.Push(b);
            }
            flying.Clear();
        }
    }
}
