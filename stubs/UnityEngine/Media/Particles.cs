// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer (Unity engine): the settings
// as Unity's modules hold them (module structs are views onto their system, so writes through a copy
// stick) and a plain simulation of the particles (born by the emission rate and bursts, moved by
// their velocity and gravity, dead after their lifetime), so particleCount and isPlaying are right.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    /// <summary>
    /// There are only five shapes here. Unity's enum also has shells, meshes, edges, donuts,
    /// rectangles and more, and numbers its values differently, so values cast from Unity's numbers
    /// do not match.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float maxParticleSize { get; set; } = 0.5f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component, IEngineBehaviour
    {
        // ---------- values: constants, random between two constants, or a curve ----------
        internal enum CurveMode { Constant, Curve, TwoConstants }

        /// <summary>
        /// Unity's MinMaxCurve also has a TwoCurves mode and public mode, constant, constantMin,
        /// constantMax, curve and curveMultiplier members. Here the values sit in internal fields
        /// and can only be set through the constructors.
        /// </summary>
        public struct MinMaxCurve
        {
            // As Unity keeps it: scalar is the constant, the upper constant or the curve's multiplier.
            internal CurveMode mode;
            internal float scalar, minScalar;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant) { mode = CurveMode.Constant; scalar = constant; minScalar = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = CurveMode.TwoConstants; scalar = max; minScalar = min; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = CurveMode.Curve; scalar = multiplier; minScalar = 0f; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // t: where in the particle's life or the system's cycle (0..1); lerp: the random pick.
            internal float Evaluate(float t, float lerp)
            {
                switch (mode)
                {
                    case CurveMode.TwoConstants: return minScalar + (scalar - minScalar) * lerp;
                    case CurveMode.Curve: return (curve != null ? curve.Evaluate(t) : 0f) * scalar;
                    default: return scalar;
                }
            }
        }

        /// <summary>
        /// Unity's MinMaxGradient also has TwoGradients and RandomColor modes and public color and
        /// gradient members. Here colours are only stored, since no particle carries a colour.
        /// </summary>
        public struct MinMaxGradient
        {
            internal enum GradientMode { Color, TwoColors, Gradient }
            internal GradientMode mode;
            internal Color colorMin, colorMax;
            internal Gradient gradient;

            public MinMaxGradient(Color color) { mode = GradientMode.Color; colorMax = color; colorMin = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = GradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = GradientMode.Gradient; colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>
        /// Unity's Burst has public constructors and properties for time, count, cycles, interval
        /// and probability. Here the fields are internal and there is no constructor, so a burst a
        /// script builds keeps a constant count of 0 and emits nothing.
        /// </summary>
        public struct Burst
        {
            internal float time, repeatInterval, probability;
            internal MinMaxCurve count;
            internal int cycleCount;    // 0: for ever
        }

        // ---------- the settings, per module ----------
        struct MainData
        {
            public float duration;
            public bool loop, prewarm, startSize3D, playOnAwake;
            public MinMaxCurve startDelay, startLifetime, startSpeed, startSize, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemScalingMode scaling;
            public int maxParticles;
        }
        struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime, rateOverDistance; }
        struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType type;
            public float radius, angle, randomDirectionAmount;
            public Vector3 position, rotation, scale;
        }
        struct VelocityData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        struct NoiseData { public bool enabled; public MinMaxCurve strength, scrollSpeed; public float frequency; public ParticleSystemNoiseQuality quality; }
        struct SizeData { public bool enabled, separateAxes; public MinMaxCurve size; }
        struct ColorData { public bool enabled; public MinMaxGradient color; }

        MainData mainData = new MainData
        {
            duration = 5f, loop = true, playOnAwake = true, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
            startColor = Color.white, maxParticles = 1000,
        };
        EmissionData emissionData = new EmissionData { enabled = true, rateOverTime = 10f };
        Burst[] bursts = new Burst[0];
        ShapeData shapeData = new ShapeData { enabled = true, type = ParticleSystemShapeType.Cone, radius = 1f, angle = 25f, scale = Vector3.one };
        VelocityData velocityData;
        NoiseData noiseData = new NoiseData { strength = 1f, frequency = 0.5f, quality = ParticleSystemNoiseQuality.High };
        SizeData sizeData = new SizeData { size = new MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f))) };
        ColorData colorData = new ColorData { color = Color.white };
        bool subEmittersOn, lightsOn, collisionOn;

        // ---------- the simulation's state ----------
        struct Particle { public Vector3 position, velocity, extra; public float age, life, gravity; }
        static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        static int seeds = 1;
        List<Particle> particles = new List<Particle>();
        System.Random rng = new System.Random(seeds++);
        bool playing, wasActive;
        float time, delayLeft, rateCarry, distanceCarry;
        int[] burstsFired = new int[0];
        Vector3 lastPosition;

        public ParticleSystem() { all.Add(this); }

        // ---------- the modules ----------
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public LightsModule lights => new LightsModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration
            {
                get => ps.mainData.duration;
                set
                {
                    if (ps.IsAlive())
                    {
                        Debug.LogWarning("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles.");
                        return;
                    }
                    ps.mainData.duration = Mathf.Max(0.05f, value);
                }
            }
            public bool loop { get => ps.mainData.loop; set => ps.mainData.loop = value; }
            /// <summary>
            /// Prewarm is kept but never used: Begin starts from time 0 either way. With prewarm
            /// on, Unity starts a looping system as if one full cycle had already run.
            /// </summary>
            public bool prewarm { get => ps.mainData.prewarm; set => ps.mainData.prewarm = value; }
            public MinMaxCurve startDelay { get => ps.mainData.startDelay; set => ps.mainData.startDelay = value; }
            public MinMaxCurve startLifetime { get => ps.mainData.startLifetime; set => ps.mainData.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.mainData.startSpeed; set => ps.mainData.startSpeed = value; }
            /// <summary>
            /// Particles here have no size, so startSize and startSize3D change nothing, unlike in
            /// Unity.
            /// </summary>
            public bool startSize3D { get => ps.mainData.startSize3D; set => ps.mainData.startSize3D = value; }
            public MinMaxCurve startSize { get => ps.mainData.startSize; set => ps.mainData.startSize = value; }
            public MinMaxGradient startColor { get => ps.mainData.startColor; set => ps.mainData.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.mainData.gravityModifier; set => ps.mainData.gravityModifier = value; }
            /// <summary>
            /// Custom falls back to local-space emission in Emit. Unlike Unity's MainModule, there
            /// is no customSimulationSpace transform to follow.
            /// </summary>
            public ParticleSystemSimulationSpace simulationSpace { get => ps.mainData.space; set => ps.mainData.space = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.mainData.scaling; set => ps.mainData.scaling = value; }
            public bool playOnAwake { get => ps.mainData.playOnAwake; set => ps.mainData.playOnAwake = value; }
            public int maxParticles { get => ps.mainData.maxParticles; set => ps.mainData.maxParticles = Mathf.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionData.enabled; set => ps.emissionData.enabled = value; }
            public MinMaxCurve rateOverTime { get => ps.emissionData.rateOverTime; set => ps.emissionData.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => ps.emissionData.rateOverTime.scalar; set => ps.emissionData.rateOverTime.scalar = value; }
            public MinMaxCurve rateOverDistance { get => ps.emissionData.rateOverDistance; set => ps.emissionData.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts)
            {
                ps.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
                ps.burstsFired = new int[ps.bursts.Length];
            }
        }

        /// <summary>
        /// Unlike Unity's ShapeModule, there is no angle property (nor arc, length or mesh
        /// settings). A cone therefore always spreads at the 25 degrees set in shapeData.
        /// </summary>
        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.shapeData.enabled; set => ps.shapeData.enabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeData.type; set => ps.shapeData.type = value; }
            public float radius { get => ps.shapeData.radius; set => ps.shapeData.radius = Mathf.Max(0f, value); }
            public float randomDirectionAmount { get => ps.shapeData.randomDirectionAmount; set => ps.shapeData.randomDirectionAmount = Mathf.Clamp01(value); }
            public Vector3 position { get => ps.shapeData.position; set => ps.shapeData.position = value; }
            public Vector3 rotation { get => ps.shapeData.rotation; set => ps.shapeData.rotation = value; }
            public Vector3 scale { get => ps.shapeData.scale; set => ps.shapeData.scale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.velocityData.enabled; set => ps.velocityData.enabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocityData.space; set => ps.velocityData.space = value; }
            public MinMaxCurve x { get => ps.velocityData.x; set => ps.velocityData.x = value; }
            public MinMaxCurve y { get => ps.velocityData.y; set => ps.velocityData.y = value; }
            public MinMaxCurve z { get => ps.velocityData.z; set => ps.velocityData.z = value; }
        }

        /// <summary>
        /// These settings are kept only: Step never applies noise, while Unity's noise module moves
        /// the particles when enabled.
        /// </summary>
        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.noiseData.enabled; set => ps.noiseData.enabled = value; }
            public MinMaxCurve strength { get => ps.noiseData.strength; set => ps.noiseData.strength = value; }
            public float frequency { get => ps.noiseData.frequency; set => ps.noiseData.frequency = Mathf.Max(0.0001f, value); }
            public MinMaxCurve scrollSpeed { get => ps.noiseData.scrollSpeed; set => ps.noiseData.scrollSpeed = value; }
            public ParticleSystemNoiseQuality quality { get => ps.noiseData.quality; set => ps.noiseData.quality = value; }
        }

        /// <summary>
        /// These settings are kept only: no particle has a size, so, unlike Unity, enabling this
        /// module changes nothing.
        /// </summary>
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeData.enabled; set => ps.sizeData.enabled = value; }
            public bool separateAxes { get => ps.sizeData.separateAxes; set => ps.sizeData.separateAxes = value; }
            public MinMaxCurve size { get => ps.sizeData.size; set => ps.sizeData.size = value; }
        }

        /// <summary>
        /// These settings are kept only: no particle has a colour, so enabling this module changes
        /// nothing here.
        /// </summary>
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorData.enabled; set => ps.colorData.enabled = value; }
            public MinMaxGradient color { get => ps.colorData.color; set => ps.colorData.color = value; }
        }

        /// <summary>
        /// Only the enabled flag exists here. Unity's sub-emitters module also holds the systems to
        /// spawn and their triggers.
        /// </summary>
        public struct SubEmittersModule
        {
            readonly ParticleSystem ps;
            internal SubEmittersModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.subEmittersOn; set => ps.subEmittersOn = value; }
        }

        public struct LightsModule
        {
            readonly ParticleSystem ps;
            internal LightsModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.lightsOn; set => ps.lightsOn = value; }
        }

        /// <summary>
        /// Only the enabled flag exists here. With collision enabled, Unity makes particles bounce
        /// off or die on colliders; this simulation never tests particles against anything.
        /// </summary>
        public struct CollisionModule
        {
            readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.collisionOn; set => ps.collisionOn = value; }
        }

        // ---------- playing ----------
        public bool isPlaying { get { Sync(); return playing; } }
        public int particleCount { get { Sync(); return particles.Count; } }

        /// <summary>
        /// Unity's ParticleSystem also has Pause, Simulate, isPaused, isStopped, isEmitting and a
        /// public time. None of these exist in this stub.
        /// </summary>
        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.Begin(); }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear();
            }
        }

        public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.particles.Clear(); }

        internal bool IsAlive() { Sync(); return playing || particles.Count > 0; }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            var list = withChildren && go != null ? go.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
            foreach (var s in list) { s.Sync(); yield return s; }
        }

        // A system comes alive when its object is active (playing then if playOnAwake is set) and
        // stops, cleared, when its object goes inactive.
        void Sync()
        {
            bool active = go != null && !destroyed && go.activeInHierarchy;
            if (active == wasActive) return;
            wasActive = active;
            if (active)
            {
                if (mainData.playOnAwake) Begin();
            }
            else { playing = false; particles.Clear(); }
        }

        void Begin()
        {
            if (playing || !wasActive) return;
            playing = true;
            time = 0f;
            rateCarry = distanceCarry = 0f;
            delayLeft = mainData.startDelay.Evaluate(0f, Rand());
            if (burstsFired.Length != bursts.Length) burstsFired = new int[bursts.Length];
            Array.Clear(burstsFired, 0, burstsFired.Length);
            lastPosition = transform.position;
        }

        float Rand() => (float)rng.NextDouble();

        // ---------- the simulation ----------
        internal static void TickAll(float dt)
        {
            foreach (var s in all.ToArray())
            {
                if (s.destroyed) { all.Remove(s); continue; }
                s.Sync();
                if (s.wasActive && dt > 0f) s.Step(dt);
            }
        }

        void Step(float dt)
        {
            // The particles age, move and die.
            Vector3 gravity = Gravity;
            Quaternion rot = transform.rotation;
            bool world = mainData.space == ParticleSystemSimulationSpace.World;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.age += dt;
                if (p.age >= p.life) { particles.RemoveAt(i); continue; }
                float t = p.age / p.life;
                p.velocity += gravity * (p.gravity * dt);
                Vector3 v = p.velocity;
                if (velocityData.enabled)
                {
                    var extra = new Vector3(velocityData.x.Evaluate(t, p.extra.x), velocityData.y.Evaluate(t, p.extra.y), velocityData.z.Evaluate(t, p.extra.z));
                    bool extraWorld = velocityData.space == ParticleSystemSimulationSpace.World;
                    if (extraWorld != world) extra = extraWorld ? Quaternion.Inverse(rot) * extra : rot * extra;
                    v += extra;
                }
                p.position += v * dt;
                particles[i] = p;
            }

            // Emission.
            if (!playing) return;
            if (delayLeft > 0f)
            {
                delayLeft -= dt;
                if (delayLeft > 0f) return;
                dt = -delayLeft;
                delayLeft = 0f;
            }
            float duration = mainData.duration;
            // A system that does not loop plays until its cycle is over and its last particle dead.
            if (!mainData.loop && time >= duration)
            {
                if (particles.Count == 0) playing = false;
                return;
            }
            time += dt;
            if (time >= duration)
            {
                FireBursts(duration);
                if (mainData.loop) { time %= duration; Array.Clear(burstsFired, 0, burstsFired.Length); }
                else time = duration;
            }
            FireBursts(time);
            if (emissionData.enabled)
            {
                float norm = time / duration;
                rateCarry += Mathf.Max(0f, emissionData.rateOverTime.Evaluate(norm, Rand())) * dt;
                int n = (int)rateCarry;
                rateCarry -= n;
                Vector3 now = transform.position;
                distanceCarry += Mathf.Max(0f, emissionData.rateOverDistance.Evaluate(norm, Rand())) * (now - lastPosition).magnitude;
                lastPosition = now;
                int d = (int)distanceCarry;
                distanceCarry -= d;
                Emit(n + d);
            }
            if (!mainData.loop && time >= duration && particles.Count == 0) playing = false;
        }

        // The bursts due up to this time of the cycle (before its end), each cycle of each once.
        void FireBursts(float upTo)
        {
            if (!emissionData.enabled) return;
            for (int i = 0; i < bursts.Length; i++)
            {
                var b = bursts[i];
                int cycles = b.repeatInterval > 0f ? (b.cycleCount <= 0 ? int.MaxValue : b.cycleCount) : 1;
                while (burstsFired[i] < cycles)
                {
                    float at = b.time + burstsFired[i] * Mathf.Max(b.repeatInterval, 0f);
                    if (at > upTo || at >= mainData.duration) break;
                    burstsFired[i]++;
                    if (Rand() <= b.probability) Emit(Mathf.RoundToInt(b.count.Evaluate(at / mainData.duration, Rand())));
                }
            }
        }

        /// <summary>
        /// This method is private here. Unity's ParticleSystem.Emit(int) is public, so scripts
        /// using this stub cannot emit particles by hand.
        /// </summary>
        void Emit(int count)
        {
            float norm = time / Mathf.Max(mainData.duration, 0.0001f);
            count = Mathf.Min(count, mainData.maxParticles - particles.Count);
            for (int k = 0; k < count; k++)
            {
                float life = mainData.startLifetime.Evaluate(norm, Rand());
                if (life <= 0f) continue;
                ShapePoint(out Vector3 pos, out Vector3 dir);
                float speed = mainData.startSpeed.Evaluate(norm, Rand());
                Vector3 scale = mainData.scaling == ParticleSystemScalingMode.Hierarchy ? transform.lossyScale
                    : mainData.scaling == ParticleSystemScalingMode.Local ? transform.localScale : Vector3.one;
                pos = Vector3.Scale(pos, scale);
                if (mainData.space == ParticleSystemSimulationSpace.World)
                {
                    pos = transform.position + transform.rotation * pos;
                    dir = transform.rotation * dir;
                }
                particles.Add(new Particle
                {
                    position = pos, velocity = dir * speed, life = life, gravity = mainData.gravityModifier.Evaluate(norm, Rand()),
                    extra = new Vector3(Rand(), Rand(), Rand()),
                });
            }
        }

        // A point of the emitting shape and the direction a particle leaves it in, in the system's space.
        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero;
            dir = Vector3.forward;
            if (!shapeData.enabled) return;
            float r = shapeData.radius;
            switch (shapeData.type)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = RandomDirection();
                    if (shapeData.type == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    pos = dir * (r * Mathf.Pow(Rand(), 1f / 3f));
                    break;
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.Circle:
                {
                    float a = Rand() * 2f * Mathf.PI, d = Mathf.Sqrt(Rand());
                    var disc = new Vector3(Mathf.Cos(a) * d, Mathf.Sin(a) * d, 0f);
                    pos = disc * r;
                    if (shapeData.type == ParticleSystemShapeType.Circle) dir = d > 0f ? disc / d : Vector3.right;
                    else
                    {
                        float spread = Mathf.Sin(Mathf.Clamp(shapeData.angle, 0f, 90f) * Mathf.Deg2Rad);
                        dir = (new Vector3(disc.x * spread, disc.y * spread, 0f) + Vector3.forward).normalized;
                    }
                    break;
                }
                case ParticleSystemShapeType.Box:
                    pos = new Vector3(Rand() - 0.5f, Rand() - 0.5f, Rand() - 0.5f);
                    break;
            }
            var shapeRot = Quaternion.Euler(shapeData.rotation);
            pos = shapeRot * Vector3.Scale(pos, shapeData.scale) + shapeData.position;
            dir = shapeRot * dir;
            if (shapeData.randomDirectionAmount > 0f)
                dir = Vector3.Lerp(dir, RandomDirection(), shapeData.randomDirectionAmount).normalized;
        }

        Vector3 RandomDirection()
        {
            float z = Rand() * 2f - 1f, a = Rand() * 2f * Mathf.PI, s = Mathf.Sqrt(1f - z * z);
            return new Vector3(s * Mathf.Cos(a), s * Mathf.Sin(a), z);
        }

        static Vector3 Gravity => Physics.gravity;

        // ---------- engine hooks ----------
        void IEngineBehaviour.OnEngineEnable() { }
        void IEngineBehaviour.OnEngineDisable() { }
        void IEngineBehaviour.OnEngineDestroy() { all.Remove(this); playing = false; particles.Clear(); }

        // Instantiate copies the settings; the copy starts with no particles and plays on awake.
        internal override void CopyState(Component source, Func<object, object> remap)
        {
            base.CopyState(source, remap);
            particles = new List<Particle>();
            rng = new System.Random(seeds++);
            playing = wasActive = false;
            time = delayLeft = rateCarry = distanceCarry = 0f;
            burstsFired = new int[bursts.Length];
        }
    }
}
