/*
 * Runs a small FPV attack drone: Launch builds its frame, hitbox, lights and looping motor sound,
 * and each Update drains battery, checks the radio link, picks an acceleration from either player
 * input or a bot state machine, then moves by sphere-casting and reorients. The bot path takes
 * off, flies to an area, circles it while scanning for enemies, and dives at the chosen target.
 * The drone ends by Fall (unpowered tumble) or Explode, and Finish destroys it. Static registries
 * map live drones and their hitbox colliders so other code can find a drone from a physics hit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DordaLin
{
    public sealed class WEDrone : MonoBehaviour
    {
        public enum State
        {
            TakeOff,
            Transit,
            Search,
            Attack,
            Falling,
            Done
        }

        /// <summary>
        /// Filled and emptied by OnEnable/OnDisable, so it holds only enabled drones.
        /// </summary>
        public static readonly List<WEDrone> All = new List<WEDrone>();
        /// <summary>
        /// Filled by Build with the hitbox and cleared in OnDisable, letting Of resolve a hit
        /// collider back to its drone.
        /// </summary>
        private static readonly Dictionary<Collider, WEDrone> byCollider = new Dictionary<Collider, WEDrone>();
        private static readonly string[] Callsigns = { "SHMEL", "OSA", "HORNET", "VORON", "KOMAR", "BERKUT", "SAPSAN", "STRIZH", "FILIN", "YASTREB" };

        public bool PlayerFlown;
        /// <summary>
        /// Listeners are invoked at most once: every call site clears the delegate right after
        /// invoking it.
        /// </summary>
        public System.Action<WEDrone> Ended;

        private const float BatterySeconds = 240f;
        /// <summary>
        /// Layer mask passed to every ground, line-of-sight and link query below.
        /// </summary>
        private const int Solid = -261;

        [System.NonSerialized] public float Yaw;
        [System.NonSerialized] public float Pitch;
        [System.NonSerialized] public Vector3 Stick;
        [System.NonSerialized] public bool Boost;
        [System.NonSerialized] public bool NoLink;
        /// <summary>
        /// When set, Update only advances timers and calls Orient, skipping battery, link, steering
        /// and movement.
        /// </summary>
        [System.NonSerialized] public bool Scripted;

        private Vector3 home;
        private Vector3 area;
        private float stateTime;
        private float lostFor;
        private float nextLink;
        private float nextScan;
        private float roll;
        private float spin;
        private int hits;
        private bool damaged;
        private Transform frame;
        private Renderer[] hull;
        private AudioSource buzz;
        private static AudioClip buzzClip;
        private Transform leds;
        private Light ledLight;

        public State Now { get; private set; }
        public WEBrain Pilot { get; private set; }
        public int Team { get; private set; }
        public Vector3 Velocity { get; set; }
        public float FlightTime { get; private set; }
        public float Altitude { get; private set; }
        public Transform Eye { get; private set; }
        public WEBrain Target { get; private set; }
        public string Callsign { get; private set; } = "";
        public float Battery { get; private set; } = 1f;
        public float Link { get; private set; } = 100f;
        public string EndReason { get; private set; } = "";

        public bool Flying
        {
            get { return Now != State.Done && Now != State.Falling; }
        }

        public static WEDrone Of(Collider c)
        {
            // Returns null for a destroyed or null collider as well as for one never registered.
            WEDrone drone;
            if (!c || !byCollider.TryGetValue(c, out drone))
                return null;
            return drone;
        }

        public void ShowHull(bool on)
        {
            if (hull == null)
                return;
            foreach (Renderer r in hull)
            {
                if (r)
                    r.enabled = on;
            }
        }

        /// <summary>
        /// With no pilot the drone is on team 0. The callsign is picked by the absolute instance ID
        /// modulo the list length, so it stays fixed for that object.
        /// </summary>
        public static WEDrone Launch(WEBrain pilot, Vector3 at, float yaw, bool player, Vector3 area)
        {
            GameObject go = new GameObject("FPV drone");
            go.transform.position = at;
            WEDrone drone = go.AddComponent<WEDrone>();
            drone.Pilot = pilot;
            drone.Team = pilot ? pilot.Team : 0;
            drone.PlayerFlown = player;
            drone.Yaw = yaw;
            drone.Callsign = Callsigns[Mathf.Abs(go.GetInstanceID()) % Callsigns.Length];
            drone.home = at;
            drone.area = area;
            drone.Now = State.TakeOff;
            drone.Build();
            return drone;
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                byCollider.Remove(c);
        }

        /// <summary>
        /// The frame is a child object so Orient-independent pieces (LEDs, audio, hitbox) stay on
        /// the root while ShowHull toggles only the frame's renderers.
        /// </summary>
        private void Build()
        {
            frame = new GameObject("Frame").transform;
            frame.SetParent(transform, false);
            Material carbon = new Material(Shader.Find("Standard")) { color = new Color(0.07f, 0.07f, 0.075f) };
            Part(PrimitiveType.Cube, new Vector3(0f, 0.02f, 0f), new Vector3(0.08f, 0.035f, 0.12f), carbon);
            Part(PrimitiveType.Cube, Vector3.zero, new Vector3(0.36f, 0.012f, 0.028f), carbon).localEulerAngles = new Vector3(0f, 45f, 0f);
            Part(PrimitiveType.Cube, Vector3.zero, new Vector3(0.36f, 0.012f, 0.028f), carbon).localEulerAngles = new Vector3(0f, -45f, 0f);
            Part(PrimitiveType.Cylinder, new Vector3(0f, -0.04f, 0.16f), new Vector3(0.055f, 0.13f, 0.055f), carbon).localEulerAngles = new Vector3(90f, 0f, 0f);

            Eye = new GameObject("Camera").transform;
            Eye.SetParent(frame, false);
            Eye.localPosition = new Vector3(0f, 0.03f, 0.09f);
            Eye.localEulerAngles = new Vector3(-8f, 0f, 0f);
            // Collected before the LEDs are made, so the LED spheres are not part of the hull.
            hull = frame.GetComponentsInChildren<Renderer>();

            // The hitbox is a trigger on the root; the root is moved to layer 2, which the
            // movement sphere cast in Update excludes, so the drone never collides with itself.
            SphereCollider hitbox = gameObject.AddComponent<SphereCollider>();
            hitbox.isTrigger = true;
            hitbox.radius = 0.45f;
            gameObject.layer = 2;
            byCollider[hitbox] = this;

            // Without graphics or audio, the LEDs, light and buzz are never created; Update checks
            // each of them before use.
            if (Application.isBatchMode)
                return;

            Material red = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, 0.12f, 0.08f) };
            Material green = new Material(Shader.Find("Unlit/Color")) { color = new Color(0.2f, 1f, 0.3f) };
            leds = new GameObject("LEDs").transform;
            leds.SetParent(transform, false);
            // Runs twice, side -1 and +1: a red sphere on the left and a green one on the right.
            // Their renderers start off, and Update later shows or hides the whole LED object.
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject led = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(led.GetComponent<Collider>());
                led.transform.SetParent(leds, false);
                led.transform.localPosition = new Vector3(side * 0.15f, 0.03f, -0.1f);
                led.transform.localScale = Vector3.one * 0.07f;
                Renderer r = led.GetComponent<Renderer>();
                r.sharedMaterial = side < 0 ? red : green;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.enabled = false;
            }
            ledLight = leds.gameObject.AddComponent<Light>();
            ledLight.type = LightType.Point;
            ledLight.color = new Color(1f, 0.2f, 0.15f);
            ledLight.range = 7f;
            ledLight.intensity = 2.5f;
            ledLight.shadows = LightShadows.None;

            buzz = gameObject.AddComponent<AudioSource>();
            buzz.clip = Buzz();
            buzz.loop = true;
            buzz.spatialBlend = 1f;
            buzz.rolloffMode = AudioRolloffMode.Logarithmic;
            buzz.minDistance = 12f;
            buzz.maxDistance = 380f;
            buzz.dopplerLevel = 0.6f;
            // Starts at a random point in the shared clip so several drones do not buzz in phase.
            buzz.time = Random.Range(0f, buzz.clip.length);
            buzz.Play();
        }

        /// <summary>
        /// Builds a collider-less, shadowless primitive under the frame and returns its transform
        /// so callers can rotate it.
        /// </summary>
        private Transform Part(PrimitiveType type, Vector3 pos, Vector3 scale, Material m)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(frame, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// Synthesizes one second of audio once and caches it in the static field for every later
        /// drone.
        /// </summary>
        private static AudioClip Buzz()
        {
            if (buzzClip)
                return buzzClip;

            const int rate = 44100;
            float[] samples = new float[rate];
            System.Random noise = new System.Random(11);
            // Four slightly detuned motor frequencies beat against each other; each contributes a
            // sawtooth plus three sine harmonics.
            float[] motors = { 380f, 391f, 403f, 417f };
            float hiss = 0f;
            for (int i = 0; i < rate; i++)
            {
                float t = i / (float)rate;
                float sum = 0f;
                foreach (float freq in motors)
                {
                    float phase = t * freq;
                    float saw = phase % 1f * 2f - 1f;
                    sum += saw
                        + Mathf.Sin(phase * 4f * Mathf.PI) * 0.55f
                        + Mathf.Sin(phase * 6f * Mathf.PI) * 0.3f
                        + Mathf.Sin(phase * 10f * Mathf.PI) * 0.18f;
                }
                // One-pole low-pass on white noise: each sample keeps 75% of the previous hiss and
                // adds 25% of a new random value in [-1, 1]. The fixed seed makes the clip
                // identical every run.
                hiss = hiss * 0.75f + ((float)noise.NextDouble() * 2f - 1f) * 0.25f;
                // Scales the mix down and clamps to the valid sample range.
                samples[i] = Mathf.Clamp(sum * 0.13f + hiss * 0.12f, -1f, 1f);
            }
            buzzClip = AudioClip.Create("WE drone buzz", rate, 1, rate, false);
            buzzClip.SetData(samples, 0);
            return buzzClip;
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            if (leds)
            {
                // LEDs hide once the drone stops flying and while the drone camera is looking
                // through this very drone.
                bool showLeds = Flying && WEDroneCam.Viewing != this;
                if (leds.gameObject.activeSelf != showLeds)
                    leds.gameObject.SetActive(showLeds);
                if (showLeds)
                {
                    // Blinks at 2.2 cycles per second, lit for the first 45% of each cycle; the
                    // instance ID shifts the phase so drones blink out of step.
                    bool blink = (Time.time * 2.2f + GetInstanceID() * 0.37f) % 1f < 0.45f;
                    ledLight.enabled = blink;
                    leds.localScale = Vector3.one * (blink ? 1.25f : 0.8f);
                }
            }

            // The LED update runs before this check, so it still happens while the game is paused
            // (dt 0).
            if (dt <= 0f || Now == State.Done)
                return;

            stateTime += dt;
            FlightTime += dt;

            if (Scripted)
            {
                Orient(dt);
                return;
            }

            if (Flying)
            {
                // A full battery lasts 240 s; a player boosting drains it 1.6 times faster, so
                // about 150 s of continuous boost.
                Battery = Mathf.Max(0f, Battery - dt / BatterySeconds * (PlayerFlown && Boost ? 1.6f : 1f));
                if (Battery <= 0f)
                    Fall("battery dead");
            }

            // The link is reevaluated every 0.25 s, not every frame; UpdateLink's loss timer
            // depends on that step.
            if (Flying && Time.time >= nextLink)
            {
                nextLink = Time.time + 0.25f;
                UpdateLink();
            }

            // A falling drone gets gravity plus drag of 0.15 times its velocity; a flying one gets
            // whichever steering the pilot type uses.
            Vector3 accel = !Flying
                ? Physics.gravity - Velocity * 0.15f
                : (PlayerFlown ? PlayerSteer() : BotSteer());
            Velocity += accel * dt;

            Vector3 step = Velocity * dt;
            float dist = step.magnitude;
            RaycastHit hit;
            // Sweeps a 0.2 m sphere along this frame's step, ignoring triggers and layer 2, and
            // discards hits that Own treats as the pilot's own body.
            if (dist > 0.0001f
                && Physics.SphereCast(transform.position, 0.2f, step / dist, out hit, dist, ~(1 << 2), QueryTriggerInteraction.Ignore)
                && !Own(hit.collider))
            {
                // Moves up to the hit, stopping 0.02 m short so the next cast does not start
                // inside the surface.
                transform.position += step / dist * Mathf.Max(0f, hit.distance - 0.02f);
                // Except for drones whose kind is 3, any hit above 4 m/s or any hit while falling
                // explodes, so only kind-3 drones reach the bounce and "crashed" branches below.
                if (WEDrones.KindOf(this) != 3 && (Velocity.magnitude > 4f || !Flying))
                {
                    Explode(hit.point + hit.normal * 0.1f, "impact");
                    return;
                }
                // Otherwise the drone slides along the surface keeping 30% of the velocity
                // component parallel to it.
                Velocity = Vector3.ProjectOnPlane(Velocity, hit.normal) * 0.3f;
                if (!Flying)
                {
                    Velocity = Vector3.zero;
                    Now = State.Done;
                    EndReason = "crashed";
                    Finish();
                    return;
                }
            }
            else
            {
                transform.position += step;
            }

            Orient(dt);
            Altitude = transform.position.y - Ground(transform.position);

            // Bot attackers detonate themselves once within 1.5 m of the target's chest; player
            // drones rely on impacts or Detonate instead.
            if (Flying && !PlayerFlown && Now == State.Attack && Target && Target.Alive)
            {
                if ((Chest(Target) - transform.position).magnitude < 1.5f)
                    Explode(transform.position, "on target");
            }

            if (buzz)
            {
                // Load grows with acceleration (full at 20 m/s²) and speed (full at 30 m/s),
                // capped at 1; it raises pitch from 0.85 to 1.4, then scaled by 1.45. After flight
                // ends the pitch and volume glide toward 0.2 and silence.
                float load = Flying ? Mathf.Clamp01(accel.magnitude / 20f + Velocity.magnitude / 30f) : 0f;
                buzz.pitch = Flying ? (0.85f + load * 0.55f) * 1.45f : Mathf.MoveTowards(buzz.pitch, 0.2f, dt);
                float volume = 1f;
                // Any exception reading the preference leaves the volume at 1.
                try
                {
                    volume = WEPrefs.EffectsVolume;
                }
                catch
                {
                }
                buzz.volume = (Flying ? 0.85f + load * 0.15f : Mathf.MoveTowards(buzz.volume, 0f, dt * 1.5f))
                    * volume * (PlayerFlown && WEDroneCam.Active ? 0.35f : 1f);
            }

            // While falling, the rate decays from 60 by 40 per second of state time, reaching zero
            // after 1.5 s.
            spin += dt * (Flying ? 60f : Mathf.Max(0f, 60f - stateTime * 40f));
        }

        /// <summary>
        /// Only during the first 1.5 s of flight, a hit on a bone belonging to the pilot's own body
        /// is not counted as a collision; later, or with no pilot, every hit counts.
        /// </summary>
        private bool Own(Collider c)
        {
            if (!Pilot || FlightTime > 1.5f)
                return false;
            WEBone bone = WEShotQuery.ZoneOf(c);
            return bone && Pilot.Body && bone.Owner == Pilot.Body.Body;
        }

        private void Orient(float dt)
        {
            // WEFpv.Orient can take over orientation entirely; when it returns true nothing else
            // here runs.
            if (WEFpv.Orient(this, dt))
                return;

            if (Flying)
            {
                Quaternion want;
                Vector3 flat = new Vector3(Velocity.x, 0f, Velocity.z);
                if (PlayerFlown)
                {
                    // Banking comes from sideways speed relative to the yaw heading: 10 m/s to the
                    // right gives a roll target of -16°, capped at ±35°.
                    float side = Vector3.Dot(Velocity, Quaternion.Euler(0f, Yaw, 0f) * Vector3.right);
                    roll = Mathf.Lerp(roll, Mathf.Clamp(-side * 1.6f, -35f, 35f), dt * 4f);
                    want = Quaternion.Euler(Pitch, Yaw, roll);
                }
                else if (Now == State.Attack && Velocity.sqrMagnitude > 4f)
                {
                    want = Quaternion.LookRotation(Velocity);
                }
                else
                {
                    // Heading follows horizontal velocity above 0.5 m/s, otherwise keeps the
                    // current yaw; nose-down pitch is 1.4° per m/s, reaching the 30° cap at about
                    // 21.4 m/s.
                    float heading = flat.sqrMagnitude > 0.25f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : transform.eulerAngles.y;
                    want = Quaternion.Euler(Mathf.Clamp(flat.magnitude * 1.4f, 0f, 30f), heading, 0f);
                }
                // Using 1 - exp(-dt·k) keeps the turn rate independent of frame rate; player
                // drones (k 18) snap much faster than bots (k 5).
                transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-dt * (PlayerFlown ? 18f : 5f)));
                return;
            }

            // A drone that is no longer flying tumbles at fixed rates on all three axes.
            transform.rotation *= Quaternion.Euler(dt * 220f, dt * 160f, dt * 90f);
        }

        /// <summary>
        /// The first player-steered frame skips takeoff and goes straight to Transit.
        /// </summary>
        private Vector3 PlayerSteer()
        {
            if (Now == State.TakeOff)
            {
                Now = State.Transit;
                stateTime = 0f;
            }

            Vector3 fpv;
            // WEFpv.Steer may supply the acceleration instead of the stick mapping below.
            if (WEFpv.Steer(this, out fpv))
                return fpv;

            Quaternion look = Quaternion.Euler(Pitch, Yaw, 0f);
            Vector3 right = Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;
            float speed = Boost ? 31f : 21f;
            // Stick.z drives along the full look direction, Stick.x strafes at 55% of speed, and
            // Stick.y climbs or sinks at up to 9 m/s.
            Vector3 wanted = look * Vector3.forward * Stick.z * speed
                + right * Stick.x * speed * 0.55f
                + Vector3.up * Stick.y * 9f;
            // Proportional control: acceleration is 2.2 times the velocity error, capped at 18 (26
            // when boosting). A 10 m/s error yields 22, clipped to 18.
            return Vector3.ClampMagnitude((wanted - Velocity) * 2.2f, Boost ? 26f : 18f);
        }

        private Vector3 BotSteer()
        {
            Vector3 pos = transform.position;
            Vector3 goal = pos;
            float speed = 0f;

            switch (Now)
            {
                case State.TakeOff:
                    goal = home + Vector3.up * 24f;
                    speed = 8f;
                    // Climbs toward 24 m above home and leaves takeoff after 14 m of climb or 4 s,
                    // whichever comes first.
                    if (pos.y > home.y + 14f || stateTime > 4f)
                    {
                        Now = State.Transit;
                        stateTime = 0f;
                    }
                    break;

                case State.Transit:
                    // Aims 40 m above the ground at the area and switches to Search once within 40
                    // m horizontally.
                    goal = Over(area, 40f);
                    speed = 18f;
                    if (Flat(area - pos).magnitude < 40f)
                    {
                        Now = State.Search;
                        stateTime = 0f;
                    }
                    Scan();
                    break;

                case State.Search:
                {
                    // Circles the area on a 32 m radius at 0.32 rad/s (one lap about every 19.6
                    // s); the instance ID offsets the start angle so drones spread out.
                    float angle = stateTime * 0.32f + Mathf.Abs(GetInstanceID()) % 100;
                    goal = Over(area + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 32f, 38f);
                    speed = 12f;
                    Scan();
                    break;
                }

                case State.Attack:
                    // By operator precedence, a blocked line of sight only aborts the attack after
                    // 2.5 s in Attack; a missing or dead target aborts at once.
                    if (!Target || !Target.Alive || Physics.Linecast(pos, Chest(Target), Solid, QueryTriggerInteraction.Ignore) && stateTime > 2.5f)
                    {
                        Target = null;
                        Now = State.Search;
                        stateTime = 0f;
                        goal = Over(pos, 30f);
                        speed = 10f;
                    }
                    else
                    {
                        Vector3 chest = Chest(Target);
                        // Leads the target by the estimated time to reach it, using at least 8 m/s
                        // and at most 1.2 s. At 20 m and 10 m/s that is 2 s, capped to 1.2 s of
                        // the target's pelvis velocity.
                        float lead = Mathf.Min(1.2f, (chest - pos).magnitude / Mathf.Max(8f, Velocity.magnitude));
                        goal = chest + Target.Body.Body.PelvisVelocity * lead;
                        // Dive speed ramps from 14 to 27 m/s over the first 2 s of the attack.
                        speed = Mathf.Lerp(14f, 27f, Mathf.Clamp01(stateTime / 2f));
                    }
                    break;
            }

            Vector3 toGoal = goal - pos;
            // Speed eases in near the goal at 1.5 per metre (4 m away caps a 12 m/s request at 6),
            // except while attacking, when the added speed term keeps it at full speed.
            Vector3 wanted = toGoal.sqrMagnitude > 0.01f
                ? toGoal.normalized * Mathf.Min(speed, toGoal.magnitude * 1.5f + (Now == State.Attack ? speed : 0f))
                : Vector3.zero;
            // A damaged drone gets a smooth random push of up to ±8 per axis from Perlin noise.
            Vector3 wobble = damaged
                ? new Vector3(
                    Mathf.PerlinNoise(stateTime * 2.3f, 1f) - 0.5f,
                    Mathf.PerlinNoise(stateTime * 2.1f, 5f) - 0.5f,
                    Mathf.PerlinNoise(stateTime * 1.9f, 9f) - 0.5f) * 16f
                : Vector3.zero;
            bool attacking = Now == State.Attack;
            // Attack uses a stiffer gain (3.2) and higher cap (24) than cruising (1.6 and 12).
            return Vector3.ClampMagnitude((wanted - Velocity) * (attacking ? 3.2f : 1.6f) + wobble, attacking ? 24f : 12f);
        }

        /// <summary>
        /// Throttled to twice a second; picks the nearest enemy within 140 m whose chest is in
        /// unobstructed view, skipping its own team, the dead, those without a body and those with
        /// hands raised. A hit switches the drone to Attack.
        /// </summary>
        private void Scan()
        {
            if (Time.time < nextScan)
                return;
            nextScan = Time.time + 0.5f;

            Vector3 pos = transform.position;
            WEBrain best = null;
            float bestDist = 140f;
            foreach (WEBrain brain in WEBrain.All)
            {
                if (!brain || brain.Team == Team || !brain.Alive || !brain.Body || brain.HandsRaised)
                    continue;
                Vector3 chest = Chest(brain);
                float dist = (chest - pos).magnitude;
                if (dist > bestDist || Physics.Linecast(pos, chest, Solid, QueryTriggerInteraction.Ignore))
                    continue;
                best = brain;
                bestDist = dist;
            }

            if (best)
            {
                Target = best;
                Now = State.Attack;
                stateTime = 0f;
            }
        }

        private static Vector3 Over(Vector3 p, float h)
        {
            return new Vector3(p.x, Ground(p) + h, p.z);
        }

        /// <summary>
        /// Casts down from 60 m above the point over 200 m; with no ground hit it assumes ground 30
        /// m below the point.
        /// </summary>
        private static float Ground(Vector3 p)
        {
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, out hit, 200f, Solid, QueryTriggerInteraction.Ignore))
                return p.y - 30f;
            return hit.point.y;
        }

        private static Vector3 Chest(WEBrain b)
        {
            return b.Body.Body.Chest.Body.position;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Runs on the 0.25 s cadence from Update. The pilot being dead, missing or in a falling,
        /// collapsing or on-ground phase drops the drone immediately.
        /// </summary>
        private void UpdateLink()
        {
            if (NoLink)
            {
                Link = 100f;
                return;
            }

            bool pilotDown = Pilot && Pilot.Body
                && (Pilot.Body.Phase == WEBodyPhase.Falling
                    || Pilot.Body.Phase == WEBodyPhase.OnGround
                    || Pilot.Body.Phase == WEBodyPhase.Collapsing);
            if (!Pilot || !Pilot.Alive || pilotDown)
            {
                Fall("signal lost");
                return;
            }

            Vector3 antenna = Pilot.Body.Body.Head.Body.position + Vector3.up * 0.3f;
            float signal = 100f - Vector3.Distance(antenna, transform.position) / 9f;
            if (Physics.Linecast(antenna, transform.position, Solid, QueryTriggerInteraction.Ignore))
                signal -= 38f;
            if (Physics.Linecast(antenna + Vector3.up * 2f, transform.position + Vector3.up * 0.5f, Solid, QueryTriggerInteraction.Ignore))
                signal -= 26f;

            // Moves halfway toward the noisy signal each check, clamped to 0..100, then WEDrones
            // may adjust it.
            Link = Mathf.Clamp(Mathf.Lerp(Link, signal + Random.Range(-3f, 3f), 0.5f), 0f, 100f);
            Link = WEDrones.AdjustLink(this, Link);
            // Link below 6 adds 0.25 per check and any better reading resets it; the fifth
            // consecutive bad check (1.25) drops the drone.
            lostFor = Link < 6f ? lostFor + 0.25f : 0f;
            if (lostFor > 1.2f)
                Fall("signal lost");
        }

        /// <summary>
        /// Only a flying drone can fall; it notifies Ended and keeps falling under Update's gravity
        /// branch until a hit explodes or stops it.
        /// </summary>
        public void Fall(string why)
        {
            if (!Flying)
                return;
            Now = State.Falling;
            stateTime = 0f;
            EndReason = why;
            Link = 0f;
            Ended?.Invoke(this);
            Ended = null;
        }

        public void Detonate()
        {
            if (Now != State.Done)
                Explode(transform.position, "detonated");
        }

        /// <summary>
        /// Acts even on a falling drone: 62% of hits make it fall with a random kick, the rest
        /// explode it. A falling drone that falls again is unchanged, since Fall ignores non-flying
        /// drones.
        /// </summary>
        public void Shot(WEBrain by)
        {
            if (Now == State.Done)
                return;
            float roll = Random.value;
            hits++;
            if (roll < 0.62f)
            {
                Fall("shot down");
                Velocity += Random.insideUnitSphere * 3f;
            }
            else
            {
                Explode(transform.position, "shot down");
            }
            if (by)
                WEBattle.Report(by.name + " shoots down a drone", by.Team);
        }

        /// <summary>
        /// Only affects flying drones: 25% explode, otherwise it falls with its velocity cut to 30%
        /// plus a small random push.
        /// </summary>
        public void Struck(WEBrain by)
        {
            if (!Flying)
                return;
            hits++;
            if (Random.value < 0.25f)
            {
                Explode(transform.position, "knocked down");
            }
            else
            {
                Fall("knocked down");
                Velocity = Velocity * 0.3f + Random.insideUnitSphere * 2f;
            }
            if (by)
                WEBattle.Report(by.name + " knocks a drone out of the air", by.Team);
        }

        /// <summary>
        /// Runs at most once, because Done is set first. An earlier reason such as "signal lost" is
        /// kept unless this one is a detonation, a target hit or an impact.
        /// </summary>
        private void Explode(Vector3 at, string why)
        {
            if (Now == State.Done)
                return;
            bool wasFlying = Flying;
            Now = State.Done;
            if (EndReason == "" || why == "detonated" || why == "on target" || why == "impact")
                EndReason = why;
            transform.position = at;
            if (WECombat.Instance)
                WECombat.Instance.Detonate(at, Pilot ? Pilot.Body : null, WEDrones.Power(this));
            if (wasFlying)
            {
                Ended?.Invoke(this);
                Ended = null;
            }
            Finish();
        }

        /// <summary>
        /// Destroying the object disables it, so OnDisable then removes the drone from All and its
        /// colliders from the lookup.
        /// </summary>
        private void Finish()
        {
            Ended?.Invoke(this);
            Ended = null;
            if (buzz)
                buzz.Stop();
            Destroy(gameObject);
        }
    }
}
