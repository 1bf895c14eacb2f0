using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DordaLin;

// Player squads of the war lobby: a player creates one (name and tape colour)
// and leads it, others join it, up to Seats men. WEPlayer.SquadNo holds the
// number of his squad on his side, 0 for none. The host decides (request 70)
// and sends the list with the lobby.
public static class WESquads
{
    public sealed class Sq
    {
        public int Team;
        public int Num;       // 1, 2, 3... per side
        public int Tape;      // index in TapeNames[Team]
        public string Name = "";
        public int Leader;    // player id
    }

    public const int Seats = 6;

    static readonly List<Sq> all = new List<Sq>();
    public static IEnumerable<Sq> All => all;

    public static readonly string[][] TapeNames =
    {
        new[] { "yellow", "blue", "green", "red", "white" },
        new[] { "white", "red", "orange", "black", "green" },
    };
    static readonly Color[][] tapeColors =
    {
        new[] { new Color(1f, 0.84f, 0f), new Color(0.15f, 0.45f, 1f), new Color(0.3f, 0.75f, 0.25f), new Color(0.9f, 0.2f, 0.15f), new Color(0.95f, 0.95f, 0.92f) },
        new[] { new Color(0.95f, 0.95f, 0.92f), new Color(0.9f, 0.2f, 0.15f), new Color(1f, 0.55f, 0.1f), new Color(0.12f, 0.12f, 0.12f), new Color(0.3f, 0.75f, 0.25f) },
    };

    public static Color TapeColor(int side, int tape)
    {
        Color[] c = tapeColors[Mathf.Clamp(side, 0, 1)];
        return c[Mathf.Clamp(tape, 0, c.Length - 1)];
    }

    public static string TapeName(int side, int tape)
    {
        string[] n = TapeNames[Mathf.Clamp(side, 0, 1)];
        return n[Mathf.Clamp(tape, 0, n.Length - 1)];
    }

    // Men in squad num of that side.
    public static int Count(int side, int num)
    {
        int n = 0;
        foreach (WEPlayer p in WENet.Players) if (p.Team == side && p.SquadNo == num && num > 0) n++;
        return n;
    }

    static Sq Find(int side, int num) => all.Find(q => q.Team == side && q.Num == num);

    public static bool IsLeader(WEPlayer p)
    {
        if (p == null || p.SquadNo <= 0) return false;
        Sq q = Find(p.Team, p.SquadNo);
        return q != null && q.Leader == p.Id;
    }

    // The player behind a soldier: his own on the host, the one of that name and side on a client.
    public static WEPlayer PlayerOf(WEBrain b)
    {
        if (!b) return null;
        foreach (WEPlayer p in WENet.Players) if (p.Soldier == b) return p;
        string n = (b.name ?? "").Trim();
        foreach (WEPlayer p in WENet.Players) if (p.Team == b.Team && p.Name == n) return p;
        return null;
    }

    // Request 70: 1 creates (name, tape), 2 joins (number), 3 leaves.
    public static void ServerRequest(WEPlayer p, BinaryReader r)
    {
        int act = r.ReadByte();
        int side = Mathf.Clamp(p.Team, 0, 1);
        if (act == 1)
        {
            string name = (r.ReadString() ?? "").Trim();
            int tape = Mathf.Clamp(r.ReadByte(), 0, TapeNames[side].Length - 1);
            if (name.Length < 2) return;
            if (name.Length > 20) name = name.Substring(0, 20);
            Leave(p);
            int num = 1;
            while (Find(side, num) != null) num++;
            all.Add(new Sq { Team = side, Num = num, Tape = tape, Name = name, Leader = p.Id });
            p.SquadNo = num;
        }
        else if (act == 2)
        {
            int num = r.ReadByte();
            if (num == p.SquadNo || Find(side, num) == null || Count(side, num) >= Seats) return;
            Leave(p);
            p.SquadNo = num;
        }
        else if (act == 3) Leave(p);
    }

    // Out of his squad: the next member leads, and an empty squad is dissolved.
    public static void Leave(WEPlayer p)
    {
        if (p == null || p.SquadNo <= 0) return;
        Sq q = Find(p.Team, p.SquadNo);
        p.SquadNo = 0;
        if (q == null) return;
        WEPlayer next = WENet.Players.Find(x => x != p && x.Team == q.Team && x.SquadNo == q.Num);
        if (next == null) all.Remove(q);
        else if (q.Leader == p.Id) q.Leader = next.Id;
    }

    // The player has left the server.
    public static void Gone(WEPlayer p) => Leave(p);

    // Appended to the lobby: the squads, then each listed player's squad number.
    public static void Write(BinaryWriter w)
    {
        w.Write((byte)all.Count);
        foreach (Sq q in all)
        {
            w.Write((byte)q.Team); w.Write((byte)q.Num); w.Write((byte)q.Tape);
            w.Write(q.Name); w.Write(q.Leader);
        }
        foreach (WEPlayer p in WENet.Players) w.Write((byte)p.SquadNo);
    }

    // Read after the lobby's players, in the order Write sent them.
    public static void Read(BinaryReader r)
    {
        all.Clear();
        int n = r.ReadByte();
        for (int i = 0; i < n; i++)
            all.Add(new Sq { Team = r.ReadByte(), Num = r.ReadByte(), Tape = r.ReadByte(), Name = r.ReadString(), Leader = r.ReadInt32() });
        foreach (WEPlayer p in WENet.Players) p.SquadNo = r.ReadByte();
    }
}
