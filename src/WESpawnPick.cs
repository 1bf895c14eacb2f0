using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// On the death screen of a network battle: where to deploy next, the main base
// or one of the side's points (request 44; the host deploys him there).
public static class WESpawnPick
{
    /// <summary>The choice last sent, shown as picked.</summary>
    public static string Picked { get; private set; }

    public static bool Showing => WENet.Active && !WENet.Dedicated && WERealism.DeadScreen;

    // Label and choice of each place the player can deploy at.
    public static List<KeyValuePair<string, string>> Choices()
    {
        var l = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(WELang.T("MAIN BASE"), WENet.BaseChoice) };
        WEPlayer me = WENet.Me;
        if (me == null || !WEFrontGame.Active) return l;
        foreach (WEBasePoint p in WEFrontGame.Instance.SpawnPoints(me.Team))
            if (p && !p.HomeBase) l.Add(new KeyValuePair<string, string>(WEFrontGame.Name(p).ToUpperInvariant(), p.Label));
        return l;
    }

    public static void Pick(string choice)
    {
        Picked = choice;
        WENet.Request(44, w => w.Write(choice));
    }
}
