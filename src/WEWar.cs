using System;
using System.IO;
using UnityEngine;
using DordaLin;

// The state of the war as the host sends it (message 140): whether it is the
// persistent war, when it resets, each side's tickets and where the front runs.
public static class WEWar
{
    /// <summary>The persistent war: one long capture war that resets every day at 05:00.</summary>
    public static bool Persistent { get; private set; }
    /// <summary>The host has given the time left before the reset.</summary>
    public static bool HasClock { get; private set; }
    /// <summary>Each side's tickets, as last received.</summary>
    public static readonly int[] Tickets = new int[2];

    /// <summary>When the war resets, on this machine's clock.</summary>
    static DateTime resetAt;

    const int ResetHour = 5;

    // Message 140: [persistent][has clock][seconds to the reset][tickets 0][tickets 1][team 0's ground, 0..1].
    public static void Read(BinaryReader r)
    {
        Persistent = r.ReadBoolean();
        HasClock = r.ReadBoolean();
        int left = r.ReadInt32();
        resetAt = DateTime.Now.AddSeconds(left);
        Tickets[0] = r.ReadInt32();
        Tickets[1] = r.ReadInt32();
        WEFrontline.Received(r.ReadSingle());
    }

    // The host's side of message 140: the war as it stands, with the reset time it keeps.
    public static void Write(BinaryWriter w, bool persistent, DateTime reset)
    {
        bool clock = reset > DateTime.Now;
        w.Write(persistent);
        w.Write(clock);
        w.Write(clock ? (int)(reset - DateTime.Now).TotalSeconds : 0);
        WEFrontGame g = WEFrontGame.Instance;
        w.Write(g ? g.Tickets[0] : 0);
        w.Write(g ? g.Tickets[1] : 0);
        w.Write(WEFrontline.Share(0));
    }

    // Time left before the reset, as "5 h 07 min" or "12 min": the host's clock once it has
    // been given, else the next 05:00 here.
    public static string ResetText()
    {
        DateTime now = DateTime.Now;
        DateTime at = HasClock ? resetAt : now.Date.AddHours(ResetHour);
        if (!HasClock && at <= now) at = at.AddDays(1);
        TimeSpan left = at - now;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        int h = (int)left.TotalHours, m = left.Minutes;
        return h > 0 ? h + " h " + m.ToString("00") + " min" : Mathf.Max(1, m) + " min";
    }
}
