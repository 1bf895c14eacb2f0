/*
 * Builds grenade visuals and live grenades. Model and SmokeModel attach the arsenal's prop to a
 * parent, or primitives when it returns none. Throw adds a bouncing physics body and a fuse to
 * that visual and returns the component. Each fixed step, a grenade held to a hand follows it
 * kinematically. Once the fuse has run from the moment of the throw, a smoke grenade spawns one
 * cloud and is removed 50 s later, while a frag detonates through the combat instance and is
 * removed at once.
 */
using UnityEngine;

namespace DordaLin {

    public sealed class WEGrenade : MonoBehaviour {
        /// <summary>
        /// One physic material, created on the first throw and shared by every grenade after it.
        /// </summary>
        static UnityEngine.PhysicMaterial bounce;
        public float Fuse = 4.4f;
        public WESoldierBody Thrower;

        /// <summary>The RGD-5 in the prop's in-hand convention: lever pressed against the sides, fuse and
        /// detonator caps up top while carried. Shared by the throw and by a man carrying a live one.
        /// Without the prop it falls back to a plain sphere.</summary>
        public static Transform Model(Transform parent, bool pin) {
            var g = WEArsenal.Grenade(parent, pin);
            if (g) return g;
            var fallback = new GameObject("RGD-5 (simple)").transform;
            fallback.SetParent(parent, false);
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's own collider goes so the visual never collides; Throw adds the one
            // physics collider.
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(fallback, false);
            body.transform.localScale = new Vector3(0.058f, 0.07f, 0.058f);
            body.GetComponent<Renderer>().material.color = new Color(0.22f, 0.26f, 0.15f);
            return fallback;
        }

        public static Transform SmokeModel(Transform parent, bool pin) {
            var g = WEArsenal.SmokeGrenade(parent, pin);
            if (g) return g;
            var fallback = new GameObject("Smoke grenade (simple)").transform;
            fallback.SetParent(parent, false);
            var can = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(can.GetComponent<Collider>());
            can.transform.SetParent(fallback, false);
            can.transform.localScale = new Vector3(0.062f, 0.058f, 0.062f);
            can.GetComponent<Renderer>().material.color = new Color(0.24f, 0.27f, 0.17f);
            var cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(cap.GetComponent<Collider>());
            cap.transform.SetParent(fallback, false);
            cap.transform.localPosition = new Vector3(0f, 0.062f, 0f);
            cap.transform.localScale = new Vector3(0.05f, 0.006f, 0.05f);
            cap.GetComponent<Renderer>().material.color = new Color(0.82f, 0.82f, 0.78f);
            return fallback;
        }

        public bool Smoke;
        bool smoked;

        /// <summary>The hand the grenade is held by: while set, the grenade follows it as a kinematic body.</summary>
        [System.NonSerialized] public Rigidbody HeldTo;
        [System.NonSerialized] public Vector3 HeldAt;

        /// <summary>Smoke is not hot: it bursts on a short fuse with no blast, and what it leaves is a
        /// cloud to walk through.</summary>
        public static WEGrenade Throw(WESoldierBody thrower, Vector3 at, Quaternion rotation, Vector3 velocity, bool smoke = false) {
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            var g = new GameObject(smoke ? "Smoke grenade" : "RGD-5 grenade") { layer = 2 };
            g.transform.SetPositionAndRotation(at, rotation);
            if (smoke) SmokeModel(g.transform, false); else Model(g.transform, false);
            if (!bounce) bounce = new PhysicMaterial("WE grenade") { bounciness = 0.28f, dynamicFriction = 0.55f, staticFriction = 0.7f, bounceCombine = PhysicMaterialCombine.Average };
            var col = g.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis, so the capsule stands upright: 0.10 m tall, 0.029 m
            // radius.
            col.direction = 1;
            col.radius = 0.029f;
            col.height = 0.10f;
            col.sharedMaterial = bounce;
            var body = g.AddComponent<Rigidbody>();
            body.mass = 0.6f;
            body.drag = 0.04f;
            body.angularDrag = 0.6f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.velocity = velocity;
            body.angularVelocity = Random.insideUnitSphere * 9f;
            // Without this the grenade would hit the thrower's own limbs the moment it leaves the
            // hand.
            if (thrower && thrower.Body) foreach (var bone in thrower.Body.Parts) if (bone && bone.Shape) Physics.IgnoreCollision(col, bone.Shape);
            var w = g.AddComponent<WEGrenade>();
            w.Thrower = thrower;
            w.lit = Time.time;
            // A frag's fuse is randomised between 4 and 4.8 s, so grenades thrown together do not
            // all burst on the same step; smoke then overrides it to 1.6 s.
            w.Fuse = Random.Range(4f, 4.8f);
            if (smoke) { w.Smoke = true; w.Fuse = 1.6f; }
            return w;
        }

        /// <summary>
        /// Time.time at the throw; every fuse check measures from it.
        /// </summary>
        float lit;

        void FixedUpdate() {
            if (HeldTo) {
                var rb = GetComponent<Rigidbody>();
                // While kinematic, MovePosition carries the body to HeldAt, read in the hand's
                // local space.
                rb.isKinematic = true;
                rb.MovePosition(HeldTo.transform.TransformPoint(HeldAt));
            }
            // The fuse keeps counting while the grenade is held, so a grenade still in the hand
            // goes off when it runs out.
            if (Time.time - lit < Fuse) return;
            if (Smoke) {
                // The smoked flag spawns the cloud only once, even though this step keeps running
                // until the object is destroyed.
                if (!smoked) { smoked = true; WESmoke.Spawn(transform.position); Destroy(gameObject, 50f); }
                return;
            }
            var c = WECombat.Instance;
            if (c) c.Detonate(transform.position + Vector3.up * 0.04f, Thrower, 1f);
            Destroy(gameObject);
        }
    }
}
