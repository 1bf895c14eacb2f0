using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace DordaLin {

    /// <summary>
    /// Tickets and capture points for war. points fly the owner's flag, produce reinforcements
    /// and settle the round; the blue zone is the truce. Spawning only exists here: the
    /// free-for-all keeps its own rules untouched.
    /// </summary>
    public sealed class WEFrontGame : MonoBehaviour {
        public float CaptureRate = 0.085f;                 // fraction of the bar per second per man
        public float WaveInterval = 24f;                   // seconds between waves while standing bodies wait
        public int StartTickets = 0;                       // the whole party gets this many lives between them; 0 reads the setting
        public int BodiesKept = 16;                        // dead soldiers' bodies on the ground before the oldest far ones go
        public float CreditEvery = 14f;                    // seconds between a base's supply growing one man
        public const float CaptureHold = 120f;             // seconds one side must hold every point to win

        /// <summary>
        /// Set by Setup and cleared only by this same instance's OnDestroy, so a newer game is
        /// never wiped by an older one going away.
        /// </summary>
        public static WEFrontGame Instance { get; private set; }
        /// <summary>
        /// Unity's bool conversion is false for a destroyed component, so this is false both with
        /// no game and with a destroyed one.
        /// </summary>
        public static bool Active => Instance && Instance.enabled;
        public readonly List<WEBasePoint> Points = new List<WEBasePoint>();
        public readonly int[] Tickets = new int[2];
        public int PlayerTeam = -1;                        // the side our player fights for; decides what "held" means on a shared point
        public readonly Posture[] Stance = new Posture[] { Posture.Balanced, Posture.Balanced };
        public readonly WEBasePoint[] Primary = new WEBasePoint[2];     // the point each side is pushing for
        public readonly WEBasePoint[] Secondary = new WEBasePoint[2];   // the point each side would take instead when forced
        public readonly string[] Plan = new[] { "", "" };
        public readonly int[] ReservedUnit = new[] { -1, -1 };
        /// <summary>
        /// Roster slots per side. The index is the soldier's RosterIndex, and a null slot is a man
        /// not yet spawned, which counts as down.
        /// </summary>
        readonly List<WEBrain>[] unitOf = { new List<WEBrain>(), new List<WEBrain>() };
        /// <summary>
        /// Roster index to the time that man was first seen down. It is not refreshed while he
        /// stays down.
        /// </summary>
        readonly Dictionary<int, float>[] downSince = { new Dictionary<int, float>(), new Dictionary<int, float>() };
        float nextCount, nextBodies, nextPlan;
        readonly float[] nextWave = new float[2], lastWave = new float[2];
        /// <summary>
        /// Keyed by the brain itself. Destroyed keys are pruned in Bodies.
        /// </summary>
        readonly Dictionary<WEBrain, float> deadSince = new Dictionary<WEBrain, float>();

        public WEBattle Director { get; private set; }
        public int Winner { get; private set; } = -1;
        public int TicketsAtStart { get; private set; }
        public bool Started { get; private set; }
        public float EndedAt { get; private set; }
        public readonly Assault[] MainAttack = new Assault[2];      // a planned push on the primary point; each stages until enough men are ready
        public readonly Assault[] SideAttack = new Assault[2];      // the same, on the alternative the planner falls to when it is not enough

        // a push recruits men who are near the target and march the whole group in together, rather than
        // each man setting off alone the moment one more soldier happens to exist
        public sealed class Assault {
            public WEBasePoint Target;
            public Phase Phase;
            public Vector3 Staging;          // where the group is gathering
            public float Since;              // when this phase began, for the patience checks
            public int Members;              // pushing at it right now
            public int Ready;                // standing at the staging point, waiting on the rest
        }
        public enum Phase { Gather, Advance, Storm }

        // static on purpose: a method parameter that matches nothing is simply stripped from the
        // shipped IL2CPP game and can no longer be set, so the option has to live outside a signature
        public static bool EndOnTie;
        public static float CaptureLimit = 1500f;          // seconds before the side holding the most points wins a Capture round; 1500 is 25 minutes
        /// <summary>
        /// allTeam is -1 while nobody holds everything.
        /// </summary>
        float allSince = -1f;                              // when one side first held every point, to enforce the 2-minute win
        int allTeam = -1;
        public float RoundStartedAt = -1f;                 // when the round actually began, so the 25-minute timer counts from the same moment as the 1500 one
        public string EndReason = "";                      // what decided the round, for the result panel
        public enum Posture { Balanced, Offensive, Defensive }  // how a side plays the round: where its men spawn, how far they roam

        /// <summary>
        /// An existing component is reused, so a second call resets the game rather than stacking
        /// another one.
        /// </summary>
        public static WEFrontGame Begin(WEBattle director) {
            var existing = director.GetComponent<WEFrontGame>();
            if (!existing) existing = director.gameObject.AddComponent<WEFrontGame>();
            existing.Setup(director);
            return existing;
        }

        void Setup(WEBattle director) {
            Instance = this;
            Director = director;
            Winner = -1; Started = false; EndReason = ""; RoundStartedAt = -1f; allTeam = -1; allSince = -1f;
            Points.Clear();
            // Where(p => p) drops points that Unity has already destroyed.
            Points.AddRange(WEBasePoint.All.Where(p => p));
            WEFrontline.Strip(Points);          // capture mode arrives with its points; frontline re-capping an old run is what made it reverse the owners and count the fight as won in advance
            // With fewer than two points, every existing point is destroyed and two home bases are
            // built from the director's markers.
            if (Points.Count < 2) { BuildBases(); WEFrontline.Strip(Points); }
            // New fallback bases go under the first point's parent. This is null when there are no
            // points.
            var home = Points.Count > 0 && Points[0] ? Points[0].transform.parent : null;
            for (int team = 0; team < 2; team++) {        // an old point scene can leave a side without any base of its own; fall back to the director's base markers
                int t = team;
                // A side already has a base if any home base was its own or is owned by it.
                if (Points.Any(p => p && p.HomeBase && (p.HomeTeam == t || p.Owner == t))) continue;
                var b = Director.Teams[team].Base ? Director.Teams[team].Base.position : Director.BasePoint(team);
                var at = WEBasePoint.Build(home, Director.Teams[team].Name + " base", b, team, home: true);
                Points.Add(at);
                WEFrontline.Hide(at);
            }
            // Home bases first, then points by ordinal label. HomeOf and FrontSpawn take the first
            // match, so this order decides where men land.
            Points.Sort((a, b) => a.HomeBase == b.HomeBase ? string.CompareOrdinal(a.Label, b.Label) : a.HomeBase ? -1 : 1);
            // Control starts at +1 for team 0, -1 for team 1 and 0 for a neutral point.
            foreach (var p in Points) { p.Control = p.Owner == 0 ? 1 : p.Owner == 1 ? -1 : 0; p.SetOwner(p.Owner); p.HomeTeam = p.HomeBase ? p.Owner : -1; p.Credits = 0f; }   // a contested home that lost its flag comes back under its own team's command, so its supply counter and reinforcements go to the right side
            TicketsAtStart = StartTickets > 0 ? StartTickets : WEHealth.StartTickets;
            ApplySettings();              // the next-round settings panel may have changed these before this first round
            Tickets[0] = Tickets[1] = TicketsAtStart;
            for (int team = 0; team < 2; team++) {
                unitOf[team].Clear();
                downSince[team].Clear();
                // One empty slot per configured bot. Soldiers claim slots below and waves fill the
                // ones left empty.
                for (int i = WEMatch.Bots[team]; i > 0; i--) unitOf[team].Add(null);
            }
            foreach (var b in director.Soldiers) {
                // A team value outside 0..1 is folded onto side 0 or 1.
                int t = Mathf.Clamp(b.Team, 0, 1);
                // Only the first soldier with a given index takes the slot. Duplicates and
                // out-of-range indices stay off the roster but are still sent home.
                if (b.RosterIndex >= 0 && b.RosterIndex < unitOf[t].Count && !unitOf[t][b.RosterIndex]) unitOf[t][b.RosterIndex] = b;
                Hold(b, HomeOf(t));
            }
        }

        void BuildBases() {
            foreach (var p in WEBasePoint.All.ToList()) if (p) Destroy(p.gameObject);
            Points.Clear();
            var anchor = new GameObject("Capture points").transform;
            var a = Director.Teams[0].Base ? Director.Teams[0].Base.position : Director.BasePoint(0);
            var b = Director.Teams[1].Base ? Director.Teams[1].Base.position : Director.BasePoint(1);
            Points.Add(WEBasePoint.Build(anchor, Director.Teams[0].Name + " base", a, 0, home: true));
            Points.Add(WEBasePoint.Build(anchor, Director.Teams[1].Name + " base", b, 1, home: true));
        }

        /// <summary>Tickets, wave cadence and the body limit, straight from the menu. Also called when the settings change between rounds.</summary>
        public void ApplySettings() {
            // The saved choice is clamped so a stale value cannot index past the table.
            WaveInterval = WEPrefs.WaveIntervals[Mathf.Clamp(WEPrefs.Waves, 0, WEPrefs.WaveIntervals.Length - 1)];
            BodiesKept = WEPrefs.BodiesKept;
            // Room for both rosters plus 6. For example, 10 and 12 bots give a floor of 28
            // whatever the setting says.
            if (Director) Director.MaxSoldiers = Mathf.Max(WEPrefs.SoldierLimit, WEMatch.Bots[0] + WEMatch.Bots[1] + 6);
        }

        /// <summary>Play as the same side again: everyone back at their base, tickets restored.</summary>
        public void StartRound() {
            // Only the first call does anything.
            if (Started) return;
            Started = true;
            // the clock runs over the whole round, so the 25-minute cap is measured from here and not from
            // when the last point was won: a loser must not be allowed to drag a round out forever
            RoundStartedAt = Time.time;
            Director.ResetBattleClock();
            // Waves are first checked 2 s in. Because lastWave is now, the 3-second gap in Wave
            // holds the first arrivals back until at least 3 s.
            for (int t = 0; t < 2; t++) { nextWave[t] = Time.time + 2f; lastWave[t] = Time.time; }
            Director.Event(WEFrontline.Points ? "Capture: take all 5 points and hold them 2 minutes to win (25 min max)"
                : WEOneLife.On ? "ONE LIFE: you only have one life. 100 tickets per side, the round ends at 0"
                : "Frontline: push the enemy back, 100 tickets per side", -1);
        }

        void Update() {
            if (!Director || WEGameState.Current == WEGameState.State.Menu) return;
            if (Director.Possessed) PlayerTeam = Director.Possessed.Team;
            if (Time.time >= nextCount) {
                // the rates below assume the tick length they were tuned at; after a pause,
                // a lost frame or a hitch that gap is what keeps one big advance alive
                float elapsed = Time.time - (nextCount - 0.25f);
                nextCount = Time.time + 0.25f;
                // The cap of 0.5 means a long pause advances capture and bleed by at most two
                // ticks' worth.
                if (Started && Winner < 0) { WEFrontline.Tick(this, Mathf.Min(elapsed, 0.5f)); WEFrontline.Bleed(this, Mathf.Min(elapsed, 0.5f)); }
            }
            // Runs before start and after the end too, so down times are current when waves
            // resume.
            TrackUnits();
            if (!Started || Winner >= 0) return;
            if (Time.time >= nextPlan) { nextPlan = Time.time + 4f; Plan[0] = Plan[1] = WEFrontline.ModeName; }
            // Each side is checked every 2 s. Wave itself decides whether anyone is actually sent.
            for (int team = 0; team < 2; team++) if (Time.time >= nextWave[team]) { nextWave[team] = Time.time + 2f; Wave(team); }
            if (Time.time >= nextBodies) { nextBodies = Time.time + 3f; Bodies(); }
            CheckEnd();
        }

        public static string Name(WEBasePoint p) { return p.HomeBase ? p.Label : "point " + p.Label; }

        public bool Bleeding(int team) {
            return WEFrontline.Losing() == team;
        }

        /// <summary>Remembers since when each man of a roster has been down, so the wave can age him.</summary>
        void TrackUnits() {
            for (int team = 0; team < 2; team++) {
                var roster = unitOf[team];
                for (int i = 0; i < roster.Count; i++) {
                    var b = roster[i];
                    if (b && b.Alive && b.Captive == WEBrain.Captivity.None) { downSince[team].Remove(i); continue; }
                    if (!downSince[team].ContainsKey(i)) downSince[team][i] = Time.time;
                }
            }
        }

        public int Owned(int team) { int n = 0; foreach (var p in Points) if (p.Owner == team) n++; return n; }

        // seconds left before a Capture round is settled by the point count
        public float CaptureLeft => RoundStartedAt < 0 ? CaptureLimit : Mathf.Max(0f, CaptureLimit - (Time.time - RoundStartedAt));

        public void ForceEnd(int winner, string why) {
            // Once a winner exists, later calls are ignored and the first reason stands.
            if (Winner >= 0) return;
            EndReason = why;
            End(winner);
        }

        void CheckEnd() {
            if (WEFrontline.Points) {
                if (RoundStartedAt < 0) RoundStartedAt = Time.time;     // a scene that never went through StartRound still gets a clock
                // milestones and bleed can change who owns what, so the hold is timed off who holds
                // *everything* left and restarts the moment that stops being true
                int all = -1;
                // The Count > 0 check keeps an empty list from counting as held by side 0. Home
                // bases count among "every point".
                for (int t = 0; t < 2; t++) if (Points.Count > 0 && Owned(t) == Points.Count) all = t;
                // Any change of holder, including to nobody, restarts the 120-second hold.
                if (all != allTeam) { allTeam = all; allSince = Time.time; }
                if (all >= 0 && Time.time - allSince >= CaptureHold) { EndReason = "holds every point"; End(all); return; }
                // At the limit, more points wins. On a tie, side 0 wins only when EndOnTie is set.
                if (CaptureLeft <= 0f) { int a = Owned(0), b = Owned(1); if (a != b) { EndReason = "holds the most points"; End(a > b ? 0 : 1); } else if (EndOnTie) { EndReason = "holds the most points"; End(0); } }
                return;    // a tie with EndOnTie off keeps going
            }
            // Outside Capture mode a round ends only on a side's tickets reaching exactly 0, and
            // the other side wins.
            for (int team = 0; team < 2; team++) if (Tickets[1 - team] == 0) { EndReason = "the enemy is out of tickets"; End(team); return; }
        }

        void End(int winner) {
            Winner = winner;
            // Unscaled, so the time since the end keeps counting while a pause has timeScale at 0.
            EndedAt = Time.unscaledTime;
            Director.Event(Director.Teams[winner].Name + " wins: " + (string.IsNullOrEmpty(EndReason) ? "the enemy is spent" : EndReason), winner);
            // Bots stop attacking. A player-controlled man is left alone.
            foreach (var b in WEBrain.All) if (b && b.Alive && !b.PlayerControlled) b.Attack = false;
            // The result panel, here and on every client (message 161).
            WEEndScreen.Show(winner, EndReason, WENet.Map, WENet.EndScreenSeconds);
            WENet.BroadcastAll(161, w => { w.Write((byte)winner); w.Write(EndReason); w.Write(WENet.Map); w.Write((byte)WENet.EndScreenSeconds); });
            // Listeners run after Winner and EndReason are set.
            Ended?.Invoke(winner);
        }

        /// <summary>
        /// Prefers the side's owned home base, then any owned point. Returns null when it owns
        /// nothing.
        /// </summary>
        public WEBasePoint HomeOf(int team) => Points.FirstOrDefault(p => p.HomeBase && p.Owner == team) ?? Points.FirstOrDefault(p => p.Owner == team);
        public IEnumerable<WEBasePoint> SpawnPoints(int team) => Points.Where(p => p.Owner == team);

        // a side can be pinned against a point it owns while the enemy stands on it too;
        // men on foot and in vehicles both count as "on" it
        public bool CanSpawnAt(WEBasePoint p, int team) =>
            p && p.Owner == team && p.Present[1 - team] == 0 && (p.Unlimited || p.Credits >= 1f);

        /// <summary>
        /// Credits are floored, so 3.7 shows as "3/8".
        /// </summary>
        public static string CreditText(WEBasePoint p) => p.Unlimited ? "∞" : Mathf.FloorToInt(p.Credits) + "/8";

        public IEnumerable<int> Fallen(int team) {
            // Indices come out in ascending roster order, so lower slots are reinforced first.
            for (int i = 0; i < unitOf[team].Count; i++) if (downSince[team].ContainsKey(i)) yield return i;
        }

        public Action<int, WEBasePoint, int> Reinforced;      // team, where, how many
        public Action<WEBasePoint, int, int> PointEvent;      // point, old owner, new owner
        public Action<int> Ended;

        /// <summary>
        /// An out-of-range index gives null rather than throwing.
        /// </summary>
        public WEBrain UnitSoldier(int team, int index) => index < 0 || index >= unitOf[team].Count ? null : unitOf[team][index];
        /// <summary>
        /// 0 for a man who is not down.
        /// </summary>
        public float DownFor(int team, int index) => downSince[team].TryGetValue(index, out var t) ? Time.time - t : 0f;

        void Wave(int team) {
            if (Tickets[team] <= 0) return;
            // Only men down for at least 5 s are sent, and never the reserved slot.
            var down = Fallen(team).Where(i => DownFor(team, i) >= 5f && i != ReservedUnit[team]).ToList();
            if (down.Count == 0) return;
            if (Time.time - lastWave[team] < 3f) return;               // men arrive together, not one by one
            var point = FrontSpawn(team);
            if (!point) return;
            int arrived = 0;
            // The wave stops at the first failed respawn, because the point ran out of credits or
            // an enemy stepped on it. The rest wait for the next wave.
            foreach (var i in down) { if (Tickets[team] <= 0) break; if (Respawn(team, i, point)) arrived++; else break; }
            // Stamped even when nobody arrived, so a failed wave also delays the next one by 3 s.
            lastWave[team] = Time.time;
            if (arrived > 0) {
                // Only groups of 3 or more are announced. Reinforced fires for any size.
                if (arrived >= 3) Director.Event(Director.Teams[team].Name + ": reinforcements - " + arrived + (arrived == 1 ? " man" : " men") + " at " + Name(point), team);
                Reinforced?.Invoke(team, point, arrived);
            }
        }

        /// <summary>The same roster man back in the fight, at the given point.</summary>
        public WEBrain Respawn(int team, int index, WEBasePoint p) {
            // Returns null without touching the roster or spending a credit.
            if (Tickets[team] <= 0 || !CanSpawnAt(p, team)) return null;
            var old = unitOf[team][index];
            if (old && !Standing(old)) old.name += " "; // the corpse must not hand over the animator
            var b = Director.SpawnBot(team, p.Spawn());
            // A failed spawn leaves the slot pointing at the old man and the credit unspent.
            if (!b) return null;
            b.RosterIndex = index;
            unitOf[team][index] = b;
            downSince[team].Remove(index);
            // Credits never go below 0.
            if (!p.Unlimited) p.Credits = Mathf.Max(0f, p.Credits - 1f);
            if (old && old.Alive && old.Captive == WEBrain.Captivity.None) old.RosterIndex = -1;      // get back up instead of being cloned
            Hold(b, p);
            return b;
        }

        /// <summary>The point reinforcements land on: the home base once it is free, otherwise the first
        /// owned point with room. Used by the wave and by Frontline spawning.</summary>
        public WEBasePoint FrontSpawn(int team) {
            // Returns null when no owned point can take men right now.
            var home = HomeOf(team);
            if (home && CanSpawnAt(home, team)) return home;
            return SpawnPoints(team).FirstOrDefault(p => CanSpawnAt(p, team));
        }

        void Bodies() {
            var down = new List<WEBrain>();
            foreach (var b in WEBrain.All) {
                if (!b || !b.Body) continue;
                // The possessed body is never counted or removed.
                if (!b.Alive && b != Director.Possessed) {
                    if (!deadSince.ContainsKey(b)) deadSince[b] = Time.time;
                    down.Add(b);
                }
            }
            foreach (var d in deadSince.Keys.Where(k => !k).ToList()) deadSince.Remove(d);
            // Nothing happens until the dead outnumber BodiesKept.
            if (down.Count <= BodiesKept) return;
            var here = Director.View ? Director.View.transform.position : Vector3.zero;
            // Oldest dead first. OrderBy has already buffered the list, so removing from down
            // inside the loop does not disturb the iteration.
            foreach (var b in down.OrderBy(x => deadSince[x])) {
                if (down.Count <= BodiesKept) break;
                // Within 35 m of the camera and dead under CaptureHold, 120 s. Such bodies can
                // keep the count above BodiesKept.
                if ((Position(b) - here).sqrMagnitude < 35f * 35f && Time.time - deadSince[b] < CaptureHold) continue;   // dead at your feet just a moment ago: leave him where he fell
                deadSince.Remove(b);
                // Taken out of the brain list and the host before the object is destroyed.
                WEBrain.All.Remove(b);
                Director.Host.Unregister(b.Body);
                Destroy(b.gameObject);
                down.Remove(b);
            }
        }

        void Hold(WEBrain b, WEBasePoint p) {
            if (!b || !p) return;
            // Resets a man to defend p. He does not attack, and he stays within its radius plus 8.
            b.Attack = false;
            b.HasHome = true;
            b.HomeBase = p.transform.position;
            b.CaptureGoal = null;      // before this a storming man went straight back to taking whatever he was given, which is how respawns undid a position
            b.Storming = false;
            b.HoldRadius = p.Radius + 8f;
            // The objective is 20 units along world +z from the point.
            b.Objective = p.transform.position + Vector3.forward * 20f;
            b.HasObjective = true;
        }

        /// <summary>The man has just stood up on the point he was sent to: hold it instead of charging on.</summary>
        public void Took(WEBrain b) {
            if (!b) return;
            b.CaptureGoal = null;
            b.Storming = false;
        }

        /// <summary>Still in the fight, not sitting garrisoned: a man inside a bunker is Alive but has
        /// let go of his controls, which is why this is checked everywhere and not just Alive.</summary>
        public static bool Standing(WEBrain b) => b && b.Body && b.Alive && b.Captive == WEBrain.Captivity.None && !b.HandsRaised;
        /// <summary>
        /// Requires Body to be set. Standing checks that, while this does not.
        /// </summary>
        public static Vector3 Position(WEBrain b) => b.Body.Body.Pelvis.Body.position;

        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
