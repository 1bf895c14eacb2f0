using System.Collections.Generic;
using UnityEngine;
namespace DordaLin {

    /// <summary>
    /// The war's two rule sets. Capture (Points): the flags change hands under the men standing
    /// on them and the round is won by holding them. Frontline: no flags between the bases, the
    /// two armies push a line across the ground, and the side pushed back bleeds tickets. In both,
    /// every man lost costs his side a ticket.
    /// </summary>
    public static class WEFrontline {
        /// <summary>
        /// Capture with points, or frontline when false. The host picks it with the round; a client
        /// gets it with the battle (message 103).
        /// </summary>
        public static bool Points { get; set; } = true;

        /// <summary>The name shown under the clock and in the round's plan.</summary>
        public static string ModeName => WELang.T(Points ? "CAPTURE" : WEOneLife.On ? "ONE LIFE" : "FRONTLINE");

        /// <summary>
        /// Team 0's share of the ground between the two home bases, 0..1. Team 1 holds the rest.
        /// </summary>
        static float front = 0.5f;
        /// <summary>Fractions of a ticket bled so far, per team.</summary>
        static readonly float[] bleed = new float[2];
        /// <summary>The dead already charged a ticket, so each body costs one ticket once.</summary>
        static readonly HashSet<WEBrain> charged = new HashSet<WEBrain>();

        const float GroundSpeed = 0.01f;     // the line moves at most 1% of the field per second
        const float Margin = 0.05f;          // a side under 45% of the ground is losing it
        const float GroundBleed = 0.5f;      // tickets per second per unit of ground under half
        const float PointBleed = 0.05f;      // tickets per second per point held fewer than the enemy

        /// <summary>
        /// A new round starts clean: the line back in the middle, nothing bled, and the bodies
        /// already on the ground not charged again. Without points, the flags between the bases
        /// go: frontline is fought over ground.
        /// </summary>
        public static void Strip(List<WEBasePoint> points) {
            front = 0.5f;
            bleed[0] = bleed[1] = 0f;
            charged.Clear();
            foreach (var b in WEBrain.All) if (b && !b.Alive) charged.Add(b);
            points.RemoveAll(p => !p);
            if (Points) return;
            foreach (var p in points) if (!p.HomeBase) Object.Destroy(p.gameObject);
            points.RemoveAll(p => !p.HomeBase);
        }

        /// <summary>
        /// A base added only so a side has somewhere to land: it works as a point but shows no
        /// pole or flag, and nothing bumps into it.
        /// </summary>
        public static void Hide(WEBasePoint p) {
            if (!p) return;
            foreach (var r in p.GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (var c in p.GetComponentsInChildren<Collider>()) c.enabled = false;
        }

        /// <summary>
        /// Counts who stands on each point, moves its bar towards the side with more men there,
        /// hands the flag over at the ends of the bar, grows the supply of the points held, and
        /// moves the front line after the two armies.
        /// </summary>
        public static void Tick(WEFrontGame game, float dt) {
            foreach (var p in game.Points) if (p) p.Present[0] = p.Present[1] = 0;
            float[] along = new float[2];
            int[] men = new int[2];
            Vector3 a = Home(game, 0), ab = Home(game, 1) - a;
            ab.y = 0f;
            foreach (var b in WEBrain.All) {
                if (!WEFrontGame.Standing(b) || (b.Team != 0 && b.Team != 1)) continue;
                Vector3 at = WEFrontGame.Position(b);
                foreach (var p in game.Points) {
                    if (!p) continue;
                    Vector3 d = at - p.transform.position;
                    d.y = 0f;
                    if (d.sqrMagnitude < p.Radius * p.Radius) p.Present[b.Team]++;
                }
                if (ab.sqrMagnitude > 1f) {
                    Vector3 r = at - a;
                    r.y = 0f;
                    along[b.Team] += Mathf.Clamp01(Vector3.Dot(r, ab) / ab.sqrMagnitude);
                    men[b.Team]++;
                }
            }
            foreach (var p in game.Points) {
                if (!p) continue;
                int lead = p.Present[0] - p.Present[1];
                // The bar runs from +1 (team 0) to -1 (team 1): CaptureRate of it per second per
                // man more than the enemy. Equal numbers hold it where it is.
                if (lead != 0) p.Control = Mathf.Clamp(p.Control + lead * game.CaptureRate * 2f * dt, -1f, 1f);
                // A side keeps its flag while the bar stays on its half; past the middle the point
                // is nobody's until the bar reaches the far end.
                int owner = p.Control >= 1f ? 0 : p.Control <= -1f ? 1
                    : (p.Owner == 0 && p.Control > 0f) || (p.Owner == 1 && p.Control < 0f) ? p.Owner : -1;
                if (owner != p.Owner) {
                    int old = p.Owner;
                    p.SetOwner(owner);
                    p.Credits = 0f;
                    if (owner >= 0) game.Director.Event(game.Director.Teams[owner].Name + " takes " + WEFrontGame.Name(p), owner);
                    else game.Director.Event(game.Director.Teams[old].Name + " loses " + WEFrontGame.Name(p), old);
                    game.PointEvent?.Invoke(p, old, owner);
                }
                // A held point gathers one man of supply every CreditEvery seconds, up to the cap.
                if (p.Owner >= 0 && !p.Unlimited) p.Credits = Mathf.Min(WEBasePoint.MaxCredits, p.Credits + dt / game.CreditEvery);
            }
            // The line sits halfway between the two armies' average places; an army alone on the
            // field pushes it all the way.
            float target = front;
            if (men[0] > 0 && men[1] > 0) target = (along[0] / men[0] + along[1] / men[1]) * 0.5f;
            else if (men[0] > 0) target = 1f;
            else if (men[1] > 0) target = 0f;
            front = Mathf.MoveTowards(front, target, GroundSpeed * dt);
        }

        /// <summary>Each new body costs its side a ticket; the side that is losing bleeds more.</summary>
        public static void Bleed(WEFrontGame game, float dt) {
            foreach (var b in WEBrain.All) {
                if (!b || b.Alive || !charged.Add(b)) continue;
                int t = Mathf.Clamp(b.Team, 0, 1);
                game.Tickets[t] = Mathf.Max(0, game.Tickets[t] - 1);
            }
            int l = Losing();
            if (l < 0) return;
            float rate = Points ? PointBleed * (game.Owned(1 - l) - game.Owned(l)) : GroundBleed * (0.5f - Share(l));
            bleed[l] += rate * dt;
            while (bleed[l] >= 1f) {
                bleed[l] -= 1f;
                game.Tickets[l] = Mathf.Max(0, game.Tickets[l] - 1);
            }
        }

        /// <summary>
        /// The side losing the round right now: fewer points held in Capture, under 45% of the
        /// ground in Frontline. -1 when neither, or with no game.
        /// </summary>
        public static int Losing() {
            var g = WEFrontGame.Instance;
            if (!g) return -1;
            if (Points) {
                int a = g.Owned(0), b = g.Owned(1);
                return a == b ? -1 : a < b ? 0 : 1;
            }
            return Share(0) < 0.5f - Margin ? 0 : Share(1) < 0.5f - Margin ? 1 : -1;
        }

        /// <summary>The part of the ground between the bases that a side holds, 0..1.</summary>
        public static float Share(int team) => team == 0 ? front : 1f - front;

        /// <summary>A client takes the host's line as it comes with the war's state (WEWar).</summary>
        public static void Received(float share0) { front = Mathf.Clamp01(share0); }

        /// <summary>Where a side's home lies, whoever holds it now: its home base, else the director's marker.</summary>
        static Vector3 Home(WEFrontGame game, int team) {
            foreach (var p in game.Points) if (p && p.HomeBase && p.HomeTeam == team) return p.transform.position;
            var t = game.Director.Teams[team].Base;
            return t ? t.position : Vector3.zero;
        }
    }
}
