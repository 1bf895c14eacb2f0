using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// One life per round: on such a server a fallen player is out until the next
// round, and coming back under another connection does not give him a new life.
public static class WEOneLife
{
    /// <summary>
    /// The host sets it with the server's mode; a client gets it with the battle (message 103).
    /// </summary>
    public static bool On;

    /// <summary>
    /// Device ids and player ids whose life is spent in the current round.
    /// </summary>
    static readonly HashSet<string> spent = new HashSet<string>();
    /// <summary>
    /// Device id to player id, learnt once the site has named the player: the first hello only
    /// carries the device.
    /// </summary>
    static readonly Dictionary<string, string> pidOf = new Dictionary<string, string>();
    /// <summary>
    /// The battle the ledger belongs to. Compared by reference, so leaving the battle (none) or
    /// loading a new one both start a fresh round.
    /// </summary>
    static WEBattle round;

    /// <summary>Seconds between the death and the player leaving the server, so he sees how he died.</summary>
    const float LeaveAfter = 8f;

    static void Fresh()
    {
        WEBattle b = WEBattle.Instance;
        if (ReferenceEquals(b, round)) return;
        round = b;
        spent.Clear();
        pidOf.Clear();
    }

    public static bool Blocked(string device, string pid, out string why)
    {
        why = "";
        if (!On) return false;
        Fresh();
        string known;
        // A hello without a player id is looked up through the id its device had this round.
        if (string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(device) && pidOf.TryGetValue(device, out known)) pid = known;
        bool dead = (!string.IsNullOrEmpty(device) && spent.Contains(device)) || (!string.IsNullOrEmpty(pid) && spent.Contains(pid));
        if (!dead) return false;
        why = "ONE LIFE - you already died in this round.\nCome back when the next round starts.";
        return true;
    }

    // The player's soldier has just died (host).
    public static void Died(WEPlayer p)
    {
        if (!On || p == null) return;
        Fresh();
        if (!string.IsNullOrEmpty(p.Device)) spent.Add(p.Device);
        if (!string.IsNullOrEmpty(p.Pid)) spent.Add(p.Pid);
        // No respawn for him: the host only spawns joined players.
        p.Joined = false;
        Debug.Log("[WE] une vie : " + p.Name + " est mort, hors jeu jusqu'à la prochaine manche");
        // The host's own player stays as a spectator; anyone else leaves once the death has played out.
        if (p.Conn != null && WENet.I) WENet.I.StartCoroutine(Leave(p));
    }

    static IEnumerator Leave(WEPlayer p)
    {
        yield return new WaitForSeconds(LeaveAfter);
        if (p.Conn == null || p.Conn.Closed || !WENet.Players.Contains(p)) yield break;
        WENet.AdminKick(p, "ONE LIFE - you died.\nYou can come back when the next round starts.");
    }

    // The site has named the player (host): his device now answers for his player id.
    public static void Welcome(WEPlayer p)
    {
        if (!On || p == null) return;
        Fresh();
        if (!string.IsNullOrEmpty(p.Device) && !string.IsNullOrEmpty(p.Pid)) pidOf[p.Device] = p.Pid;
    }
}
