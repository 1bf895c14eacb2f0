using UnityEngine;
using DordaLin;

/// <summary>
/// Movement pace every soldier shares: how long a fall takes to settle, how long a bot lies
/// before getting up, how fast he gets up. Apply puts a soldier on the standard walking and
/// running pace; Nerf slows a bot the host pours in, so players keep a small edge.
/// </summary>
public static class WEMove
{
    /// <summary>Seconds a fall lasts at least before the body may settle on the ground.</summary>
    public static float FallSettle = 0.45f;
    /// <summary>Seconds after which a fall ends whatever the body's speed.</summary>
    public static float FallMax = 3.5f;
    /// <summary>Seconds a bot lies on the ground before trying to get up.</summary>
    public static float GroundWait = 1.4f;
    /// <summary>Rate at which the get-up stages run, 1 = their own pace.</summary>
    public static float RecoverBoost = 1f;

    /// <summary>Standard pace, m/s.</summary>
    public const float Walk = 1.25f, Run = 2.1f;
    /// <summary>Share of the standard pace a nerfed bot keeps.</summary>
    public const float BotPace = 0.92f;

    public static void Apply(WEBrain b)
    {
        if (!b || !b.Body) return;
        b.Body.WalkSpeed = Walk;
        b.Body.RunSpeed = Run;
    }

    public static void Nerf(WEBrain b)
    {
        if (!b || !b.Body) return;
        b.Body.WalkSpeed = Walk * BotPace;
        b.Body.RunSpeed = Run * BotPace;
    }
}
