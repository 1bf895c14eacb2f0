/*
 * Draws short-lived tracer lines from a pool of twelve line renderers built in Awake, and counts
 * shots and surface hits for other code to read. Fire lays a two-point line from muzzle to end,
 * and Update hides each line once its time is past. Impacts and explosions are passed on to WEVfx,
 * and ricochet sounds to WEAudio. In batch mode Awake stops before the pool is built, so the
 * drawing steps return early while the counters still run.
 */
using UnityEngine;

namespace DordaLin
{
    /// The guns' shot effects: tracers drawn from a small pool built in code, while
    /// impacts and explosions are handed to WEVfx. Shots and surface hits are counted.
    public sealed class WEShotFx : MonoBehaviour
    {
        public int MarkCapacity;

        /// <summary>
        /// Set by Awake to the newest instance; OnDestroy clears it only while it still points
        /// here, so a later instance is not wiped out.
        /// </summary>
        public static WEShotFx Instance { get; set; }

        public int Marks => 0;
        public int SurfaceHits { get; set; }
        public int Shots { get; set; }

        LineRenderer[] tracers;

        /// <summary>
        /// Per tracer, the Time.time after which Update hides it; next is the slot the following
        /// Fire will overwrite.
        /// </summary>
        float[] until;
        int next;

        void Awake()
        {
            Instance = this;
            if (Application.isBatchMode) return;
            // One material is shared by every tracer line.
            var tracerMat = new Material(Shader.Find("Sprites/Default")) { name = "WE tracer" };
            tracers = new LineRenderer[12];
            until = new float[tracers.Length];
            for (int i = 0; i < tracers.Length; i++)
            {
                var go = new GameObject("WE tracer"); go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = tracerMat; lr.positionCount = 2; lr.useWorldSpace = true;
                lr.startWidth = 0.012f; lr.endWidth = 0.004f;
                lr.startColor = new Color(1f, 0.85f, 0.55f, 0.55f);
                lr.endColor = new Color(1f, 0.8f, 0.5f, 0f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
                lr.enabled = false;
                tracers[i] = lr;
            }
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            if (tracers == null) return;
            for (int i = 0; i < tracers.Length; i++)
                if (tracers[i].enabled && Time.time > until[i]) tracers[i].enabled = false;
        }

        public void Fire(Vector3 muzzle, Vector3 end)
        {
            Shots++;     // counted even where there is no world to show it in
            if (tracers == null) return;   // a batch server has nothing to show
            // Slots are reused in turn: with twelve lines, the thirteenth shot takes slot 0 again,
            // so a burst longer than the pool overwrites the oldest tracer even if it is still
            // showing.
            var lr = tracers[next];
            lr.SetPosition(0, muzzle); lr.SetPosition(1, end); lr.enabled = true;
            // Each tracer is visible for 0.045 s, which at 60 frames a second is two or three
            // frames before Update disables it.
            until[next] = Time.time + 0.045f;
            next = (next + 1) % tracers.Length;
        }

        public void Flash(Vector3 muzzle, Vector3 f, float scale = 1f, bool suppressed = false)
        {
            // Raises the shot count without laying a tracer.
            Shots++;
        }

        public void Explosion(Vector3 point, float scale = 1f)
        {
            WEVfx.Explosion(point, scale);
        }

        public void Impact(RaycastHit hit, Vector3 direction)
        {
            SurfaceHits++;                     // counted in batch too: the shooting tests read it
            WEVfx.Impact(hit, direction, true);
        }

        public void Ricochet(Vector3 at, Vector3 away, Vector3 normal)
        {
            if (WEAudio.Instance) WEAudio.Instance.Ricochet(at);
        }

        public void PortPuff(Vector3 port, Vector3 right, float heat) { }
        public void Wisp(Vector3 at, float heat) { }

        public void WheelDust(Vector3 at, Vector3 velocity, float size, Color tone)
        {
        }

        public void Clod(Vector3 at, Vector3 velocity, float size)
        {
        }

        public void Sparks(Vector3 at, Vector3 direction, int count, float speed = 9f)
        {
        }

        public void Flare(Vector3 at, float scale) { }

        public static int SurfaceOf(Collider c) => (int)WEVfx.SurfaceOf(c);

        public void Trim(float share) { }

        public void Clear()
        {
        }
    }
}
