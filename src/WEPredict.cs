using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// Anticipation du déplacement d'un soldat à partir de ses commandes, pour
/// compenser la latence réseau mesurée : les parties du corps sont décalées
/// vers la position prévue. Rendu seulement — aucun effet sur le réseau.
/// </summary>
public static class WEPredict
{
  public static bool Enabled = true;  // désactivable
  /// <summary>Latence utilisée tant que le ping n'est pas mesuré.</summary>
  public const float DefaultLag = 0.21f;
  /// <summary>
  /// lastT below zero means no earlier frame, so the first call gets dt = 0.
  /// </summary>
  static float lag = DefaultLag, lastT = -1f;
  /// <summary>Latence courante utilisée pour la prédiction.</summary>
  public static float Lag => lag;
  static void UpdateLag(float dt) {
    float p = WENet.PingMs;      // ping mesuré
    // An unmeasured ping is negative. For example, 80 ms plus a SoldierDelay of 0.1 gives 0.18 s,
    // and the result is held between 0.12 and 1.0 s.
    float target = p >= 0 ? Mathf.Clamp(p * 0.001f + WENet.SoldierDelay, 0.12f, 1.0f)
                          : DefaultLag;
    // The lag moves by at most 0.3 s per second: going from 0.21 to 0.51 takes one second.
    lag = Mathf.MoveTowards(lag, target, dt * 0.3f);
  }

  /// <summary>Le déplacement qui est encore à venir (placé par Apply).</summary>
  public static Vector3 Offset { get; private set; }

  static readonly List<KeyValuePair<float, Vector3>> hist = new List<KeyValuePair<float, Vector3>>();
  static Vector3 pos, vel;
  static bool live;

  static float SpeedOf(WEBrain me, WEInput inp) {
    WESoldierBody b = me.Body;
    if (!b) return 0;
    // Sur un client, les facteurs de vitesse de WEPerf s'appliquent
    float walk = b.WalkSpeed, run = b.RunSpeed;
    if (WENet.IsClient) { walk *= WEPerf.WalkBoost; run *= WEPerf.RunBoost; }
    float m = inp.Run ? run : walk;
    // Aiming or firing overrides running. Aiming wins over firing.
    if (inp.Aim || inp.Fire) m = walk * (inp.Aim ? 0.6f : 0.75f);
    if (inp.Surrender) m = walk * 0.6f;
    // For example, a run speed of 4 becomes 3.52, then the cap of 3.05.
    m = Mathf.Min(m * 0.88f, 3.05f);
    // Crouching multiplies the speed by a constant 0.442.
    if (inp.Crouch && !inp.Surrender) m *= Mathf.Lerp(1f, 0.38f, 0.9f);
    return m;
  }

  /// <summary>Décale les parties du soldat de l'avance prévue ; sans effet s'il est
  /// mort, assis ou occupé ailleurs.</summary>
  public static void Apply(WEBrain me, Transform[] parts, Transform pelvis, bool seated) {
    float now = Time.time;
    // dt is capped at 0.1 s so a frame stall cannot move the prediction far.
    float dt = lastT < 0 ? 0 : Mathf.Clamp(now - lastT, 0, 0.1f);
    lastT = now;
    UpdateLag(dt);   // la latence suit le ping même quand la prédiction est coupée
    if (!Enabled || !me || !me.Alive || !pelvis || seated || WEDroneCam.Busy || WESuicide.Busy(me)) {
      // Tout est remis à zéro : à la remise en marche, on repart de la position actuelle.
      live = false;
      Offset = Vector3.zero;
      hist.Clear();
      return;
    }
    Vector3 target = pelvis.position; target.y = 0;
    if (!live) { pos = target; vel = Vector3.zero; live = true; hist.Clear(); }

    WEInput inp = me.Input;
    Vector3 want = inp.Move; want.y = 0;
    // Inputs with a length under 0.1 count as standing still.
    vel = want.sqrMagnitude > 0.01f ? want.normalized * SpeedOf(me, inp) : Vector3.zero;
    // On glisse le long d'un obstacle au lieu de le traverser
    Vector3 step = vel * dt;
    RaycastHit h;
    // The cast is made at pelvis height, with a 5 cm margin, leaving out layers 2 and 8 and
    // triggers.
    if (step.sqrMagnitude > 1e-8f && Physics.SphereCast(new Vector3(pos.x, pelvis.position.y, pos.z),
      0.22f, step.normalized, out h, step.magnitude + 0.05f, ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore)
      && !WEShotQuery.ZoneOf(h.collider)) {   // hors zones de tir
      Vector3 n = h.normal; n.y = 0;
      // A hit whose normal is almost vertical, like a floor, leaves the step unchanged.
      if (n.sqrMagnitude > 1e-4f) step = Vector3.ProjectOnPlane(step, n.normalized);
    }
    pos += step;
    hist.Add(new KeyValuePair<float, Vector3>(now, pos));
    while (hist.Count > 2 && now - hist[0].Key > 1.5f) hist.RemoveAt(0);

    // La position prévue il y a lag.
    Vector3 past = pos;
    // Takes the newest sample that is at least lag old. If there is none, the current position is
    // used.
    for (int i = hist.Count - 1; i >= 0; i--)
      if (now - hist[i].Key >= lag) { past = hist[i].Value; break; }
    Vector3 dLag = target - past;

    // Un déplacement brutal (coup, saut) : on se cale au lieu d'en rattraper la trace
    if (dLag.magnitude > 2.5f) { pos = target; hist.Clear(); dLag = Vector3.zero; }

    // Rejoindre progressivement la position réelle
    Vector3 corr = dLag * (1f - Mathf.Exp(-dt * 5f));
    pos += corr;
    // Without this, the next frame would measure the same gap again and correct twice.
    for (int i = 0; i < hist.Count; i++)   // la trace suit la correction
      hist[i] = new KeyValuePair<float, Vector3>(hist[i].Key, hist[i].Value + corr);

    Vector3 off = Vector3.ClampMagnitude(pos - target, 1.2f);   // décalage limité à 1,2 m
    off.y = 0;
    Offset = off;
    if (off.sqrMagnitude < 1e-8f) return;
    foreach (var t in parts) if (t) t.position += off;
  }
}
