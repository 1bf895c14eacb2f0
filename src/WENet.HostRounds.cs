using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using DordaLin;

// Host side of the battle: the war's rounds, spawn places, hit claims and what the host
// tells its players.
public partial class WENet : MonoBehaviour
{
    // ---------------------------------------------------------------- bots
    /// <summary>Bots per side as one code, a decimal digit per side (0-9 each).</summary>
    public static int MakeBotCode(int ua, int ru) { return Mathf.Clamp(ua, 0, 9) * 10 + Mathf.Clamp(ru, 0, 9); }

    /// <summary>Bots wanted on a side: the offline counts when set, else the lobby's code.</summary>
    public static int BotsFor(int team)
    {
        team = Mathf.Clamp(team, 0, 1);
        if (OffBots[team] >= 0) return OffBots[team];
        return team == 0 ? BotCode / 10 : BotCode % 10;
    }

    // ---------------------------------------------------------------- the war
    // Every frame of a war host, in the lobby too.
    void PersistentTick()
    {
        // The official war resets every day at 05:00 and starts over from the first map.
        if (Dedicated)
        {
            if (nextReset == DateTime.MinValue) nextReset = NextReset(DateTime.Now);
            else if (DateTime.Now >= nextReset)
            {
                nextReset = NextReset(DateTime.Now);
                Debug.Log("[WE] guerre : remise à zéro du jour");
                RotationIndex = -1;
                NextRound();
                return;
            }
        }
        // A war waits for no leader: its lobby starts the round by itself.
        if (State != WEState.Lobby) { lobbySince = -1f; return; }
        if (lobbySince < 0f) lobbySince = Time.unscaledTime;
        else if (Time.unscaledTime - lobbySince >= ClaimWindow) { lobbySince = -1f; HostStart(); }
    }

    static DateTime NextReset(DateTime now)
    {
        DateTime at = now.Date.AddHours(5);
        return at > now ? at : at.AddDays(1);
    }

    // Every frame of a war's battle on its host.
    void PersistentBattle(WEBattle d)
    {
        // The war as it stands, tickets and reset clock, to everyone once a second.
        if (Time.unscaledTime >= nextWarState)
        {
            nextWarState = Time.unscaledTime + 1f;
            bool daily = Dedicated;
            DateTime reset = daily ? nextReset : DateTime.MinValue;
            Broadcast(140, w => WEWar.Write(w, daily, reset));
        }
        WEFrontGame g = WEFrontGame.Instance;
        if (!g || g.Winner < 0) { warWonAt = -1f; return; }
        // Won: the end screen counts down, then the next round begins.
        if (warWonAt < 0f) warWonAt = Time.unscaledTime;
        else if (Time.unscaledTime - warWonAt >= EndScreenSeconds) NextRound();
    }

    /// <summary>The next round of the war, on everyone's screen at once: the offline war plays
    /// its map again, a server takes the next map of its rotation.</summary>
    void NextRound()
    {
        if (OfflineWar) { Map = OfflineMap; WEFrontline.Points = OfflineCapture; }
        else
        {
            RotationIndex = (RotationIndex + 1) % Rotation.Length;
            Map = Rotation[RotationIndex].Map;
            WEFrontline.Points = Rotation[RotationIndex].Capture;
            BotCode = WarBots;
        }
        warWonAt = -1f;
        WEEndScreen.Hide();
        State = WEState.Lobby;
        HostStart();
    }

    // ---------------------------------------------------------------- view
    // A network battle is seen in first person; turning it on snaps the eye to the body.
    void FirstPersonView(WEBattle d)
    {
        if (Dedicated || d.FirstPerson) return;
        d.FirstPerson = true;
        try
        {
            if (eyesSetF != null) eyesSetF.SetValue(d, false);
            if (pivotSetF != null) pivotSetF.SetValue(d, false);
        }
        catch { }
    }

    // ---------------------------------------------------------------- hit claims
    /// <summary>Host: a player's soldier fired a round, which may back one hit claim.</summary>
    public static void ShotFired(WEBrain shooter)
    {
        if (!Active || !IsHost || !shooter) return;
        Queue<float> q;
        if (!openShots.TryGetValue(shooter, out q)) { ForgetGone(); openShots[shooter] = q = new Queue<float>(); }
        q.Enqueue(Time.time);
        while (q.Count > 0 && (q.Count > 60 || Time.time - q.Peek() > ClaimWindow)) q.Dequeue();
    }

    // Shooters that are gone leave the books.
    static void ForgetGone()
    {
        List<WEBrain> gone = new List<WEBrain>();
        foreach (WEBrain b in openShots.Keys) if (!b) gone.Add(b);
        foreach (WEBrain b in serverHits.Keys) if (!b && !gone.Contains(b)) gone.Add(b);
        foreach (WEBrain b in gone) { openShots.Remove(b); serverHits.Remove(b); }
    }

    // Every blow the host's own simulation deals: a player's round that landed here is spent.
    void OnServerHit(WESoldierBody shooter, WEBone zone)
    {
        if (!Active || !IsHost || !shooter || !zone || !zone.Owner) return;
        WEBrain by = shooter.Brain;
        if (!by || !IsPlayerSoldierStatic(by)) return;
        WESoldierBody body = zone.Owner.GetComponent<WESoldierBody>();
        WEBrain victim = body ? body.Brain : null;
        if (!victim || victim == by) return;
        List<KeyValuePair<WEBrain, float>> l;
        if (!serverHits.TryGetValue(by, out l)) serverHits[by] = l = new List<KeyValuePair<WEBrain, float>>();
        l.RemoveAll(h => Time.time - h.Value > ClaimWindow);
        l.Add(new KeyValuePair<WEBrain, float>(victim, Time.time));
        Queue<float> q;
        if (openShots.TryGetValue(by, out q) && q.Count > 0) q.Dequeue();
    }

    /// <summary>A client saw its round strike a soldier (request 56: the bone and the point on it,
    /// in metres from the bone). The host strikes him too when the host's own round missed,
    /// the claim follows a round fired within ClaimWindow and the anti-cheat finds the line clear.</summary>
    void HitClaim(WEPlayer p, ushort soldierId, int part, Vector3 dir)
    {
        WEBrain shooter = p.Soldier;
        WEBrain victim;
        if (!shooter || !shooter.Alive || !shooter.Body || !brainOf.TryGetValue(soldierId, out victim)
            || !victim || victim == shooter || !victim.Alive || !victim.Body) return;
        WESkeleton sk = victim.Body.Body;
        if (!sk || part < 0 || part >= sk.Parts.Count || !sk.Parts[part]) return;
        WEBone zone = sk.Parts[part];
        Vector3 at = zone.transform.TransformPoint(dir);
        // The host's own round already struck this man: the claim adds nothing.
        List<KeyValuePair<WEBrain, float>> hits;
        if (serverHits.TryGetValue(shooter, out hits))
            foreach (KeyValuePair<WEBrain, float> h in hits)
                if (h.Key == victim && Time.time - h.Value <= ClaimWindow) return;
        if (!WEAntiCheat.ClaimOk(p, shooter, victim, zone, at, ClaimWindow)) return;
        // One claim per round fired.
        Queue<float> q;
        if (!openShots.TryGetValue(shooter, out q)) return;
        while (q.Count > 0 && Time.time - q.Peek() > ClaimWindow) q.Dequeue();
        if (q.Count == 0) return;
        q.Dequeue();
        WEBattle d = WEBattle.Instance;
        WECombat combat = d && d.Host ? d.Host : WECombat.Instance;
        if (!combat) return;
        WEGun g = shooter.Body.Rifle;
        Vector3 from = g ? g.Muzzle : shooter.Here + Vector3.up * 1.4f;
        Vector3 line = (at - from).normalized;
        // The same blow the client dealt its puppet.
        combat.Strike(shooter.Body, zone, at, -line, line, 1200f, false);
    }

    // ---------------------------------------------------------------- spawning
    /// <summary>Bunker: the player takes his new post at once, his soldier made afresh there.</summary>
    void BunkerRespawn(WEPlayer p)
    {
        WEBrain old = p.Soldier;
        if (!old) return;
        // No soldier and no death time: the next host frame spawns him, at his kept post.
        p.Soldier = null;
        p.DeadSince = -1f;
        p.SpawnRetryAt = 0f;
        Despawn(old);
    }

    /// <summary>Where a soldier of a side deploys: the point picked on the spawn map when his
    /// side can land there, the home base for BaseChoice, else the front's spawn; the base
    /// ring outside a front game.</summary>
    Vector3 DeployPoint(WEBattle d, int team, string choice)
    {
        team = Mathf.Clamp(team, 0, 1);
        WEFrontGame g = WEFrontGame.Instance;
        if (WEFrontGame.Active)
        {
            if (!string.IsNullOrEmpty(choice) && choice != BaseChoice)
                foreach (WEBasePoint p in g.SpawnPoints(team))
                    if (p && p.Label == choice && g.CanSpawnAt(p, team)) return ClearSpot(p.Spawn(), ClaimWindow, 4);
            WEBasePoint at = choice == BaseChoice ? g.HomeOf(team) : g.FrontSpawn(team);
            if (at) return ClearSpot(at.Spawn(), 3f, 4);
        }
        return d.BasePoint(team);
    }

    /// <summary>A free standing place near a spot: the spot itself, then random places within
    /// the radius; the spot when none is free.</summary>
    Vector3 ClearSpot(Vector3 at, float radius, int tries)
    {
        for (int i = 0; i < tries; i++)
        {
            Vector3 p = at;
            if (i > 0) { Vector2 r = UnityEngine.Random.insideUnitCircle * radius; p += new Vector3(r.x, 0f, r.y); }
            NavMeshHit hit;
            if (NavMesh.SamplePosition(p, out hit, 4f, NavMesh.AllAreas)) p = hit.position;
            if (Free(p)) return p;
        }
        return at;
    }

    // No soldier within 1.3 m and nothing solid where a man stands.
    static bool Free(Vector3 p)
    {
        foreach (WEBrain b in WEBrain.All)
            if (b && b.Alive && Vector3.ProjectOnPlane(b.Here - p, Vector3.up).magnitude < 1.3f) return false;
        return !Physics.CheckCapsule(p + Vector3.up * 0.4f, p + Vector3.up * 1.6f, 0.35f, ~(1 << 2), QueryTriggerInteraction.Ignore);
    }

    /// <summary>Asks for a fresh soldier (the death screen's "respawn here").</summary>
    public static void RequestRespawn() { Request(51, null); }

    /// <summary>A line for the player whose soldier this is: sent to a remote player, shown
    /// here for the local one.</summary>
    public static void TellPlayerOf(WEBrain b, string text)
    {
        if (!b || string.IsNullOrEmpty(text)) return;
        if (I && Active && IsHost)
            foreach (WEPlayer p in Players)
                if (p.Soldier == b) { I.Tell(p, text); return; }
        WEBattle d = WEBattle.Instance;
        if (d && d.Possessed == b && d.Notice != null) d.Notice(text);
    }
}
