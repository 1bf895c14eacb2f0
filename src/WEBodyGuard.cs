using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>Le corps sans le joueur (chantier "derniers détails" §14) :
/// vitesse plafonnée des os et de l'arme lâchée (plafonds élargis dans une
/// explosion), contact sol pendant les premières secondes à terre.</summary>
public class WEBodyGuard : MonoBehaviour
{
    /// <summary>
    /// Layers 2 and 8 are excluded from the ground probe.
    /// </summary>
    const int Mask = ~((1 << 2) | (1 << 8)); // sauf Ignore Raycast et la couche 8

    // ---- zones d'explosion structurées (chantier §14.1) ----
    struct Boom { public Vector3 At; public float T, R; }
    static readonly List<Boom> booms = new List<Boom>();
    public static void Blast(Vector3 at, float power)
    {
        float now = Time.time;
        // Stale entries are pruned only here, on each new blast.
        booms.RemoveAll(b => now - b.T > 1f);
        // The radius is 9√power with power floored at 0.25, so it is at least 4.5 m. For example,
        // power 4 gives 18 m.
        booms.Add(new Boom { At = at, T = now, R = 9f * Mathf.Sqrt(Mathf.Max(0.25f, power)) });
    }
    static bool InBlast(Vector3 p)
    {
        float now = Time.time;
        for (int i = booms.Count - 1; i >= 0; i--)
        {
            Boom b = booms[i];
            // A blast widens limits for only 0.8 s.
            if (now - b.T > 0.8f) continue;
            if ((p - b.At).sqrMagnitude < b.R * b.R) return true;
        }
        return false;
    }

    WESkeleton body;
    float since;            // s depuis le passage en physique
    float nextGround;       // throttle du contact sol
    float groundUntil;      // fin des réveils de contact (8 s + blast)
    bool wasAnimated = true;

    void Awake()
    {
        body = GetComponent<WESkeleton>();
        owner = GetComponentInParent<WESoldierBody>();
    }

    void FixedUpdate()
    {
        if (!body)
        {
            Destroy(this);
            return;
        }
        bool physics = body.Dead;
        if (!physics && owner && owner.Brain)
        {
            // If IsDown throws, the body is treated as not down.
            try { physics = WEHealth.IsDown(owner.Brain); }
            catch { }
        }
        // Resetting the flag lets each new fall restart the timer and the 8 s window.
        if (body.Animated || !physics) { wasAnimated = true; return; }

        if (wasAnimated) // passage en physique : réveils de contact 8 s
        {
            wasAnimated = false;
            since = 0f;
            groundUntil = Time.time + 8f;
        }
        since += Time.fixedDeltaTime;

        bool boom = InBlast(body.Chest && body.Chest.Body ? body.Chest.Body.position : transform.position);
        // A blast keeps grounding active for at least 4 s more.
        if (boom) groundUntil = Mathf.Max(groundUntil, Time.time + 4f);

        // ---- vitesse plafonnée (plafonds élargis dans une explosion) ----
        float cap = boom ? 14f : 4.5f;
        float rise = boom ? 9f : 1.5f;
        foreach (WEBone b in body.Parts)
        {
            if (!b || !b.Body || b.Body.isKinematic || b.Lost) continue;
            Vector3 v = b.Body.velocity;
            bool hit = false;
            // Upward speed is capped first (1.5 m/s, or 9 in a blast), then total speed (4.5, or
            // 14).
            if (v.y > rise) { v.y = rise; hit = true; }
            if (v.sqrMagnitude > cap * cap) { v = v.normalized * cap; hit = true; }
            if (hit) b.Body.velocity = v;
        }
        if (owner && owner.Rifle && !owner.Rifle.Held && !owner.Rifle.Stowed)
        {
            Rigidbody wr = owner.Rifle.GetComponent<Rigidbody>();
            if (wr && !wr.isKinematic)
            {
                Vector3 v = wr.velocity;
                bool hit = false;
                if (v.y > rise) { v.y = rise; hit = true; }
                if (v.sqrMagnitude > cap * cap) { v = v.normalized * cap; hit = true; }
                if (hit)
                {
                    wr.velocity = v;
                    // Spin is limited only when the linear speed was clamped.
                    wr.angularVelocity = Vector3.ClampMagnitude(wr.angularVelocity, 8f);
                }
            }
        }

        // ---- contact sol pendant les premières secondes à terre ----
        if (Time.time < groundUntil && Time.time >= nextGround)
        {
            nextGround = Time.time + 0.2f; // ~5 Hz
            Ground();
        }
    }

    void Ground()
    {
        RaycastHit hit;
        foreach (WEBone b in body.Parts)
        {
            if (!b || !b.Body || b.Body.isKinematic || b.Lost) continue;
            Vector3 c = b.Body.worldCenterOfMass;
            // The ray covers just the 0.45 m above the centre of mass, so it hits only when that
            // centre is below a surface.
            if (!Physics.Raycast(c + Vector3.up * 0.45f, Vector3.down, out hit, 0.45f, Mask, QueryTriggerInteraction.Ignore)) continue;
            if (hit.collider.attachedRigidbody) continue; // surface mobile : ignorée
            float dh = hit.point.y - c.y;
            // A 2 cm tolerance avoids nudging parts that are resting on the surface.
            if (dh <= 0.02f) continue;
            float r = b.Shape is CapsuleCollider cap ? cap.radius : 0.06f;
            // A part is lifted by its depth plus 60% of its radius, capped at 0.4 m. For example,
            // a depth of 0.1 with radius 0.06 gives 0.136.
            b.Body.position += Vector3.up * Mathf.Min(dh + r * 0.6f, 0.4f);
            Vector3 v = b.Body.velocity;
            // Only downward velocity is removed, so upward motion is left intact.
            if (v.y < 0f) { v.y = 0f; b.Body.velocity = v; }
        }
    }

    WESoldierBody owner;
}
