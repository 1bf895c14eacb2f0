using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// DordaLin — ANTI-CHEAT SERVEUR.
///
/// Le serveur valide ce que le client envoie (commandes, visée) et les touches qu'il annonce.
/// Chaque détection rapporte des points ; au-delà du seuil cumulé → kick (kick = ban TEMPORAIRE
/// 30 min, re-join possible).
/// Tolérances larges (lag, saut, knockback d'explosion) : pas de faux bans.
/// </summary>
public static class WEAntiCheat
{
    public static bool Enabled = true;

    /// <summary>Points à partir desquels on kick (oubliés au fil du temps + effacés au kick).</summary>
    public const int KickScore = 14;
    /// <summary>Fenêtre de mémoire des détections (s).</summary>
    public const float Window = 120f;

    static readonly Dictionary<string, List<KeyValuePair<float, int>>> score = new Dictionary<string, List<KeyValuePair<float, int>>>();

    /// <summary>
    /// The identity used is Pid, else Device, else Name. Each kind gets its own prefix, so values
    /// from different kinds never collide.
    /// </summary>
    static string Key(WEPlayer p)
    {
        return String.IsNullOrEmpty(p.Pid) ? (String.IsNullOrEmpty(p.Device) ? "n:" + p.Name : "d:" + p.Device) : "p:" + p.Pid;
    }

    // ── TRACE DES TIRS (pour valider un hit — aimbot/silent aim/wallhack) ──
    // Le serveur garde, par tireur, les derniers tirs (instant + origine + direction).
    struct Shot { public float T; public Vector3 From; public Vector3 Dir; }
    static readonly Dictionary<WEBrain, List<Shot>> shots = new Dictionary<WEBrain, List<Shot>>();
    public static void Fired(WEBrain b, Vector3 from, Vector3 dir)
    {
        if (!b) return;
        List<Shot> l; if (!shots.TryGetValue(b, out l)) shots[b] = l = new List<Shot>();
        l.Add(new Shot { T = Time.time, From = from, Dir = dir.normalized });
        // Only the last 40 shots per shooter are kept.
        if (l.Count > 40) l.RemoveRange(0, l.Count - 40);
    }

    /// <summary>VALIDE un hit : existait-il un tir (dans la fenêtre <paramref name="window"/>) dont la
    /// direction passe par le point touché (angle limité), sans mur entre ?</summary>
    public static bool ClaimOk(WEPlayer p, DordaLin.WEBrain shooter, DordaLin.WEBrain victim,
                               DordaLin.WEBone zone, Vector3 at, float window)
    {
        if (!Enabled) return true;
        List<Shot> l; if (!shots.TryGetValue(shooter, out l) || l.Count == 0) { Flag(p, "touche sans tir", 2); return false; }
        float now = Time.time;
        var target = victim.Body ? victim.Body.Body : null;
        Vector3 vitZona = target ? target.PelvisVelocity : Vector3.zero;
        bool enLinea = false, linea = false;
        for (int i = l.Count - 1; i >= 0; i--)
        {
            var s = l[i];
            // Shots are scanned newest first, so the first one older than the window ends the
            // search.
            if (now - s.T > window) break;
            Vector3 seg = at - s.From;
            float dist = seg.magnitude;
            // A hit within 5 cm of the shot origin counts as both in line and unobstructed.
            if (dist < 0.05f) { enLinea = linea = true; break; }
            // The allowed angle grows with target speed and shrinks with distance, but never goes
            // under 3°. At 10 m a still target gives atan2(1.2, 10) ≈ 6.8°. At 5 m/s it gives
            // atan2(3.2, 10) ≈ 17.7°. At 40 m a still target gets the 3° floor.
            float slack = Mathf.Max(3f, Mathf.Atan2(1.2f + vitZona.magnitude * 0.4f, dist) * Mathf.Rad2Deg);
            if (Vector3.Angle(s.Dir, seg) > slack) continue;
            enLinea = true;
            // The second ray aims at where the target was 0.3 s earlier, and either ray is enough.
            if (Clear(s.From, at, target) || Clear(s.From, at - vitZona * 0.3f, target)) { linea = true; break; }
        }
        if (!enLinea) { Flag(p, "touche hors de la ligne de tir sur " + victim.name, 2); return false; }
        if (!linea) { Flag(p, "touche à travers un mur sur " + victim.name, 1); return false; }
        return true;
    }
    /// <summary>Valide la commande que le client envoie : valeurs non finies → zéro ; déplacement
    /// demandé trop grand → ramené au rayon max ; Throttle/Steer bornés à [-1,1].</summary>
    public static void Sanitize(WEPlayer p, ref DordaLin.WEInput inp)
    {
        // When disabled, input passes through completely, with no clamping either.
        if (!Enabled) return;
        // sqrMagnitude 2.25 is a length of 1.5. Longer moves are cut to 1.42, e.g. length 2
        // becomes 1.42. Lengths from 1.42 to 1.5 pass unchanged and unflagged.
        if (!Finite(inp.Move)) { inp.Move = Vector3.zero; Flag(p, "commande invalide", 1); }
        else if (inp.Move.sqrMagnitude > 2.25f)
        { inp.Move = Vector3.ClampMagnitude(inp.Move, 1.42f); Flag(p, "déplacement trop rapide demandé", 1); }
        if (!Finite(inp.AimPoint)) { inp.AimPoint = Vector3.zero; Flag(p, "visée invalide", 1); }
        // NaN has to be zeroed before the clamps below, because every comparison with NaN is false
        // and Mathf.Clamp would let it through.
        if (!float.IsFinite(inp.Throttle) || !float.IsFinite(inp.Steer))
        { inp.Throttle = inp.Steer = 0f; Flag(p, "commande invalide", 1); }
        inp.Throttle = Mathf.Clamp(inp.Throttle, -1f, 1f);
        inp.Steer = Mathf.Clamp(inp.Steer, -1f, 1f);
    }
    static bool Finite(Vector3 v) { return Single.IsFinite(v.x) && Single.IsFinite(v.y) && Single.IsFinite(v.z); }

    /// <summary>
    /// This buffer is shared by all calls. Hits past the 24th are ignored, and any one blocker
    /// found rejects the line.
    /// </summary>
    static readonly RaycastHit[] rh = new RaycastHit[24];

    /// <summary>Ligne de tir dégagée entre deux points :
    ///   • les zones de touche sont ignorées ;
    ///   • un collider sans rigidbody, ou kinématique, ou de 60 kg et plus → BLOQUE ;
    ///   • un rigidbody léger (&lt;60 kg) laisse passer.</summary>
    static bool Clear(Vector3 a, Vector3 b, DordaLin.WESkeleton target)
    {
        var d = b - a;
        float len = d.magnitude;
        if (len < 0.3f) return true;
        // Mask -5 is every layer except layer 2. The ray stops 0.25 m short of the hit point, so
        // the target's own surface does not block it.
        int n = UnityEngine.Physics.RaycastNonAlloc(a, d / len, rh, len - 0.25f, -5, UnityEngine.QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var c = rh[i].collider;
            if (!c || c.isTrigger) continue;
            if (DordaLin.WEShotQuery.ZoneOf(c)) continue;
            var rb = c.attachedRigidbody;
            if (!rb || rb.isKinematic || rb.mass >= 60f) return false;
        }
        return true;
    }

    /// <summary>Enregistre un flag anti-triche. Kick seulement après plusieurs détections dans la fenêtre.</summary>
    public static void Flag(WEPlayer p, string what, int points)
    {
        if (p == null || !Enabled) return;
        string k = Key(p);
        List<KeyValuePair<float, int>> l;
        if (!score.TryGetValue(k, out l)) score[k] = l = new List<KeyValuePair<float, int>>();
        float now = Time.time;
        // Entries older than Window are only dropped when the player gets flagged again. Fourteen
        // points take, for example, seven 2-point flags within 120 s.
        l.RemoveAll(e => now - e.Key > Window);
        l.Add(new KeyValuePair<float, int>(now, points));
        int sum = 0;
        foreach (var e in l) sum += e.Value;
        Debug.Log("[WE] anti-triche : " + p.Name + " (" + (p.Pid ?? "?") + ") : " + what + " (" + sum + "/" + KickScore + ")");
        // The score is cleared before the kick, so a player who rejoins starts from zero.
        if (sum >= KickScore) { l.Clear(); WEAdmin.CheatKick(p, "Anti-cheat: " + what, KickMinutes); }
    }
    /// <summary>Kicks por anti-cheat: ban temporal (no definitivo).</summary>
    public const int KickMinutes = 30;

    /// <summary>Oublie les tirs d'un joueur parti.</summary>
    public static void Forget(WEBrain b) { if (b) shots.Remove(b); }
}
