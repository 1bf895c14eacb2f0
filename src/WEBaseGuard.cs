using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Keeps the main bases out of the fight (with WESafeZone): nobody hurts anyone
// from the air, and a player who walks into the enemy's main base has a few
// seconds to turn back before he dies.
public static class WEBaseGuard
{
    /// <summary>Seconds a player may stay in the enemy's main base (the countdown WESafeZone shows).</summary>
    public const float Grace = 6f;

    // The man is in the air: in a helicopter off the ground.
    public static bool Flying(WEBrain b)
    {
        if (!b) return false;
        WECar car = WECar.CarOf(b);
        if (!car || car.Kind == null || !car.Kind.Heli) return false;
        Vector3 p = car.transform.position;
        return p.y - Ground(p) > 2.5f;
    }

    static float Ground(Vector3 p)
    {
        if (WETrenchField.Active) return WETrenchField.HeightAt(p);
        RaycastHit hit;
        return Physics.Raycast(p + Vector3.down * 0.5f, Vector3.down, out hit, 500f, ~(1 << 2), QueryTriggerInteraction.Ignore) ? hit.point.y : p.y;
    }

    // Standing inside the other side's main base.
    public static bool InEnemyZone(WEBrain b)
    {
        if (!b || !b.Body || (b.Team != 0 && b.Team != 1)) return false;
        Vector3 at;
        try { at = b.Here; } catch { at = b.transform.position; }
        return WESafeZone.InBase(at, 1 - b.Team);
    }

    static readonly Dictionary<WEBrain, float> since = new Dictionary<WEBrain, float>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        GameObject o = new GameObject("DordaLin base guard");
        Object.DontDestroyOnLoad(o);
        o.AddComponent<Runner>();
    }

    // The host enforces the rule; clients only show the countdown.
    sealed class Runner : MonoBehaviour
    {
        float next;

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.25f;
            // Online only, where WESafeZone shows the countdown; the host decides.
            if (!WEBattle.Instance || WENet.State != WEState.InGame || WENet.IsClient || WEBunker.On) { since.Clear(); return; }
            foreach (WEBrain b in WEBrain.All)
            {
                if (!b || !b.Alive || !(b.PlayerControlled || WENet.IsPlayerSoldier(b)) || !InEnemyZone(b)) { if (b) since.Remove(b); continue; }
                float t;
                if (!since.TryGetValue(b, out t)) { since[b] = Time.time; continue; }
                if (Time.time - t < Grace) continue;
                since.Remove(b);
                WEHealth.KillNow(b.Body, null);
            }
            // Bodies gone from the list are forgotten.
            var gone = new List<WEBrain>();
            foreach (var kv in since) if (!kv.Key || !WEBrain.All.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var b in gone) since.Remove(b);
        }
    }
}
