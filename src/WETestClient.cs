using UnityEngine;
using DordaLin;

// A test client ("-wetestclient" launch flag): once in a battle its soldier drives itself,
// walking a slow circle and firing a short burst every six seconds, so a host can be loaded
// and checked without anyone at the controls. On a phone the touch controls keep driving.
public static class WETestClient
{
    public static readonly bool On = WEConfig.Arg("-wetestclient") != null;

    public static bool Phone => Application.isMobilePlatform;

    /// <summary>This frame's input for the test soldier.</summary>
    public static WEInput Drive(WEBrain b)
    {
        WEInput i = default(WEInput);
        float t = Time.time;
        Vector3 dir = new Vector3(Mathf.Sin(t * 0.2f), 0f, Mathf.Cos(t * 0.2f));
        i.Move = dir;
        i.AimPoint = b.Here + dir * 40f + Vector3.up * 1.2f;
        i.FirstPerson = true;
        i.Aim = true;
        i.Fire = t % 6f < 0.5f;
        return i;
    }
}
