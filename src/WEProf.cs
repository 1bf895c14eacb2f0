using System.Diagnostics;
using UnityEngine;

// Milliseconds spent in each phase of the frame, summed until the host's performance line
// reads and clears them: the FixedUpdate scripts, the physics steps after them, Update and
// LateUpdate. A first and a last component on the network object time each phase.
public static class WEProf
{
    public static double FixedMs { get; set; }
    public static double PhysicsMs { get; set; }
    public static double UpdateMs { get; set; }
    public static double LateMs { get; set; }

    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double fixedAt, physicsAt = -1, updateAt, lateAt;

    static double Now => clock.Elapsed.TotalMilliseconds;

    // The physics step ran between the last FixedUpdate script and now.
    static void EndPhysics()
    {
        if (physicsAt < 0) return;
        PhysicsMs += Now - physicsAt;
        physicsAt = -1;
    }

    [DefaultExecutionOrder(-32000)]
    public sealed class First : MonoBehaviour
    {
        void FixedUpdate() { EndPhysics(); fixedAt = Now; }
        void Update() { EndPhysics(); updateAt = Now; }
        void LateUpdate() { lateAt = Now; }
    }

    [DefaultExecutionOrder(32000)]
    public sealed class Last : MonoBehaviour
    {
        void FixedUpdate() { double now = Now; FixedMs += now - fixedAt; physicsAt = now; }
        void Update() { UpdateMs += Now - updateAt; }
        void LateUpdate() { LateMs += Now - lateAt; }
    }
}
