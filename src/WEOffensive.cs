using UnityEngine;
using DordaLin;

// Offensive orders: a side's leader points at a spot on the map and gives an
// order; the side's bots carry it out and every player hears the callout.
public static class WEOffensive
{
    // Sent as one byte; 0 calls the order off without a callout.
    public enum Order : byte { None, Attack, Defend, Regroup, Hold }

    /// <summary>Callout names, indexed by the order's byte.</summary>
    public static readonly string[] OrderNames = { "", "Attack", "Defend", "Regroup", "Hold" };

    /// <summary>Seconds an order stands.</summary>
    public const float Lasts = 150f;

    // The standing order of each side, where it points and until when (Time.time).
    public static readonly Order[] Orders = new Order[2];
    public static readonly Vector3[] Spots = new Vector3[2];
    public static readonly float[] Until = new float[2];

    // Host and offline: the order takes effect here and goes out to every player.
    public static void Give(int team, Order order, Vector3 at, string by)
    {
        if (team < 0 || team > 1 || (int)order >= OrderNames.Length) return;
        Orders[team] = order; Spots[team] = at; Until[team] = Time.time + Lasts;
        if (WEFrontGame.Active)
            WEFrontGame.Instance.Stance[team] = order == Order.Attack ? WEFrontGame.Posture.Offensive
                : order == Order.Defend || order == Order.Hold ? WEFrontGame.Posture.Defensive : WEFrontGame.Posture.Balanced;
        foreach (WEBrain b in WEBrain.All)
        {
            if (!b || !b.Alive || b.Team != team || b.PlayerControlled || WENet.IsPlayerSoldier(b)) continue;
            switch (order)
            {
                case Order.Attack:   // push on the spot
                    b.Attack = true; b.Objective = at; b.HasObjective = true;
                    b.HasHome = false; b.CaptureGoal = null; b.Storming = false;
                    break;
                case Order.Defend:   // hold a ring round the spot
                    b.Attack = false; b.HomeBase = at; b.HasHome = true; b.HoldRadius = 15f;
                    b.Objective = at; b.HasObjective = true; b.CaptureGoal = null; b.Storming = false;
                    break;
                case Order.Regroup:  // gather close on the spot
                    b.Attack = false; b.HomeBase = at; b.HasHome = true; b.HoldRadius = 6f;
                    b.Objective = at; b.HasObjective = true; b.CaptureGoal = null; b.Storming = false;
                    break;
                case Order.Hold:     // stay where he stands
                    b.Attack = false; b.HomeBase = b.Here; b.HasHome = true; b.HoldRadius = 4f;
                    b.CaptureGoal = null; b.Storming = false;
                    break;
            }
        }
        if (WENet.Active && WENet.IsHost) WENet.OrderBroadcast(team, (byte)order, at, by);
        // The broadcast reaches the other players; this screen shows the callout itself.
        WEBattle d = WEBattle.Instance;
        if (order != Order.None && d && !WENet.Dedicated) d.Notice?.Invoke((by ?? "").Trim() + " : " + OrderNames[(int)order] + " order given");
    }
}
