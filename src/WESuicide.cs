using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Redeploy from the field (request 51): the soldier is taken out after a short
// delay, and the usual respawn brings the player back at a deploy point.
public static class WESuicide
{
    /// <summary>Seconds between the request and the soldier going down.</summary>
    public const float Delay = 3f;

    static readonly HashSet<WEBrain> busy = new HashSet<WEBrain>();

    // Host: starts the soldier's way out.
    public static void Begin(WEBrain b)
    {
        WEBattle d = WEBattle.Instance;
        if (!b || !b.Alive || busy.Contains(b) || !d) return;
        busy.Add(b);
        d.StartCoroutine(Out(b));
    }

    static IEnumerator Out(WEBrain b)
    {
        yield return new WaitForSeconds(Delay);
        busy.Remove(b);
        if (b && b.Alive && b.Body) WEHealth.KillNow(b.Body, b.Body);
    }

    // The soldier is on his way out: his hands and weapon are not his own.
    public static bool Busy(WEBrain b) => b && busy.Contains(b);

    /// <summary>The soldier this screen plays is on his way out.</summary>
    public static bool LocalBusy
    {
        get { WEBattle d = WEBattle.Instance; return d && Busy(d.Possessed); }
    }
}
