using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DordaLin;

// The squads' works in the field. A squad leader plants his squad's rally
// point (where his squad deploys) and lays out FOB sites, which the side builds
// up with the spade; a finished FOB is where the whole side deploys. The enemy
// can shoot or blow them down. The host decides (request 71) and sends the list
// to everyone (message 190).
public static class WESquadField
{
    public sealed class Site
    {
        public int Team;
        public int Squad;          // the squad's number for a rally, 0 for a FOB
        public Vector3 At;
        public float Build = 1f;   // a FOB starts at 0 and serves once it reaches 1
        public float Health = 1f;
        public bool Fob => Squad == 0;
    }

    const float RallyReach = 5f;   // a leader plants his rally within this of where he stands
    const float BuildReach = 5f;   // a spade helps a FOB site within this
    const float BuildStep = 0.1f;  // ten spade strokes build a FOB
    const int FobsPerSide = 2;

    static readonly List<Site> sites = new List<Site>();   // the host's own list
    static readonly List<Site> seen = new List<Site>();    // what the host last sent, as this screen shows it
    static readonly List<GameObject> shown = new List<GameObject>();

    /// <summary>The battle the works stand in: a new battle starts with an empty field.</summary>
    static WEBattle field;

    /// <summary>Every rally point and FOB site in the field: the host's list, or the last one received.</summary>
    public static List<Site> Rallies { get { Fresh(); return WENet.IsClient ? seen : sites; } }

    static void Fresh()
    {
        WEBattle b = WEBattle.Instance;
        if (ReferenceEquals(b, field)) return;
        field = b;
        sites.Clear(); seen.Clear(); shown.Clear();
    }

    // Request 71: [kind][where]. 0 takes his rally down, 1 plants it, 2 lays out a FOB, 3 builds a FOB up.
    public static void ServerRequest(WEPlayer p, BinaryReader r)
    {
        int kind = r.ReadByte();
        Vector3 at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        WEBrain b = p.Soldier;
        Fresh();
        if (WENet.State != WEState.InGame || !b || !b.Alive) return;
        int side = Mathf.Clamp(p.Team, 0, 1);
        // Everything is done where the man stands.
        if ((Flat(b.Here) - Flat(at)).magnitude > RallyReach) return;
        if (kind == 3) { if (Build(side, at)) Publish(); return; }
        if (!WESquads.IsLeader(p)) return;
        if (kind == 0) { sites.RemoveAll(s => !s.Fob && s.Team == side && s.Squad == p.SquadNo); Publish(); return; }
        if (WESafeZone.InBase(at, 1 - side)) return;
        if (kind == 1)
        {
            sites.RemoveAll(s => !s.Fob && s.Team == side && s.Squad == p.SquadNo);
            sites.Add(new Site { Team = side, Squad = p.SquadNo, At = at });
        }
        else if (kind == 2)
        {
            // The oldest FOB of the side gives way past the limit.
            var fobs = sites.FindAll(s => s.Fob && s.Team == side);
            if (fobs.Count >= FobsPerSide) sites.Remove(fobs[0]);
            sites.Add(new Site { Team = side, Squad = 0, At = at, Build = 0f });
        }
        else return;
        Publish();
    }

    static bool Build(int side, Vector3 at)
    {
        Site s = Unfinished(sites, side, at);
        if (s == null) return false;
        s.Build = Mathf.Min(1f, s.Build + BuildStep);
        return true;
    }

    static Site Unfinished(List<Site> list, int side, Vector3 at)
    {
        foreach (Site s in list)
            if (s.Fob && s.Team == side && s.Build < 1f && (Flat(s.At) - Flat(at)).magnitude < BuildReach) return s;
        return null;
    }

    // A spade stroke: next to an unfinished FOB site of one's side it builds the site instead of digging.
    public static bool BuildNear(Vector3 at)
    {
        WEPlayer me = WENet.Me;
        WEBattle d = WEBattle.Instance;
        int side = me != null ? me.Team : d && d.Possessed ? d.Possessed.Team : -1;
        if (side < 0 || Unfinished(Rallies, Mathf.Clamp(side, 0, 1), at) == null) return false;
        WENet.Request(71, w => { w.Write((byte)3); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
        return true;
    }

    // Where the player deploys, if his squad has a rally point or his side a finished FOB.
    public static Vector3? SpawnAt(WEPlayer p)
    {
        Fresh();
        int side = Mathf.Clamp(p.Team, 0, 1);
        Site pick = p.SquadNo > 0 ? sites.Find(s => !s.Fob && s.Team == side && s.Squad == p.SquadNo) : null;
        if (pick == null)
        {
            // The FOB furthest forward, nearest the enemy's base.
            Vector3 enemy;
            bool known = WESafeZone.BaseOf(1 - side, out enemy);
            foreach (Site s in sites)
                if (s.Fob && s.Team == side && s.Build >= 1f
                    && (pick == null || !known || (s.At - enemy).sqrMagnitude < (pick.At - enemy).sqrMagnitude)) pick = s;
        }
        if (pick == null) return null;
        Vector2 r = Random.insideUnitCircle * (pick.Fob ? 4f : 1.5f);
        return pick.At + new Vector3(r.x, 0.1f, r.y);
    }

    // An explosion (host): the enemy's works within reach lose strength.
    public static void Blast(Vector3 centre, float power, int team)
    {
        Fresh();
        float reach = 4f + 3f * power;
        bool hit = false;
        foreach (Site s in sites)
        {
            if (s.Team == team) continue;
            float dist = (s.At - centre).magnitude;
            if (dist >= reach) continue;
            s.Health -= power * (1f - dist / reach) * (s.Fob ? 0.5f : 1.5f);
            hit = true;
        }
        if (hit) Fall();
    }

    // A bullet's flight through the clear air from `from` (host): it chips an enemy work it passes through.
    public static void Bullet(Vector3 from, Vector3 dir, float dist, int team)
    {
        bool hit = false;
        foreach (Site s in sites)
        {
            if (s.Team == team) continue;
            Vector3 c = s.At + Vector3.up * 0.6f;
            float t = Mathf.Clamp(Vector3.Dot(c - from, dir), 0f, dist);
            if ((from + dir * t - c).sqrMagnitude > 0.7f * 0.7f) continue;
            s.Health -= s.Fob ? 0.02f : 0.05f;
            hit = true;
        }
        if (hit) Fall();
    }

    static void Fall()
    {
        int before = sites.Count;
        foreach (Site s in sites)
            if (s.Health <= 0f) WEBattle.Report(WEFactions.TeamNames[s.Team] + (s.Fob ? " : FOB destroyed" : " : squad " + s.Squad + " rally point destroyed"), s.Team);
        sites.RemoveAll(s => s.Health <= 0f);
        if (sites.Count != before) Publish();
    }

    // Sends the list to every player; this screen shows it too.
    static void Publish()
    {
        WENet.BroadcastAll(190, Write);
        // In an offline war the broadcast already comes back here through Read.
        if (!WENet.OfflineWar) Show(sites);
    }

    static void Write(BinaryWriter w)
    {
        w.Write((byte)Mathf.Min(sites.Count, 255));
        for (int i = 0; i < sites.Count && i < 255; i++)
        {
            Site s = sites[i];
            w.Write((byte)s.Team); w.Write((byte)s.Squad);
            w.Write(s.At.x); w.Write(s.At.y); w.Write(s.At.z);
            w.Write((byte)Mathf.RoundToInt(s.Build * 100f));
        }
    }

    // Message 190: the whole list, replacing the last one.
    public static void Read(BinaryReader r)
    {
        Fresh();
        var got = new List<Site>();
        int n = r.ReadByte();
        for (int i = 0; i < n; i++)
        {
            var s = new Site { Team = r.ReadByte(), Squad = r.ReadByte() };
            s.At = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.Build = r.ReadByte() / 100f;
            got.Add(s);
        }
        Show(got);
    }

    static void Show(List<Site> list)
    {
        if (!ReferenceEquals(list, seen)) { seen.Clear(); seen.AddRange(list); }
        foreach (GameObject g in shown) if (g) Object.Destroy(g);
        shown.Clear();
        if (WENet.Dedicated) return;
        foreach (Site s in seen)
        {
            // A rally is a marked box on a stake; a FOB grows from a flat outline to a full bunker.
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = s.Fob ? "WE FOB" : "WE rally " + s.Squad;
            Object.Destroy(g.GetComponent<Collider>());
            float h = s.Fob ? Mathf.Lerp(0.15f, 1.6f, s.Build) : 0.5f;
            g.transform.localScale = s.Fob ? new Vector3(3f, h, 3f) : new Vector3(0.6f, h, 0.4f);
            g.transform.position = s.At + Vector3.up * h * 0.5f;
            g.GetComponent<Renderer>().material.color = s.Fob ? new Color(0.36f, 0.33f, 0.24f) : WESquads.TapeColor(s.Team, s.Squad > 0 ? TapeOf(s) : 0);
            shown.Add(g);
        }
    }

    static int TapeOf(Site s)
    {
        foreach (WESquads.Sq q in WESquads.All) if (q.Team == s.Team && q.Num == s.Squad) return q.Tape;
        return 0;
    }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
}
