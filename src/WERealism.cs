using UnityEngine;
using DordaLin;

// The realistic death: once the player's soldier is killed the screen is his
// death screen (WEDeathScreen draws it) - who killed him and with what - until
// he is back in the fight. Nothing else is drawn over it.
public static class WERealism
{
    // side: 0 no killer, 1 an enemy, 2 a team-mate, 3 himself (as WENet.KilledBy sends it).
    static string killer = "", pid = "", weapon = "";
    static int side;
    /// <summary>-1 while the player is not dead.</summary>
    static float killedAt = -1f;
    /// <summary>Without network nobody respawns the player: the screen gives way to the spectator after this.</summary>
    const float SoloSeconds = 4f;

    // The player's own soldier was just killed (host: WENet.KilledBy; client: message 180).
    public static void SetKiller(string killer, string pid, int side, string weapon)
    {
        WERealism.killer = killer ?? "";
        WERealism.pid = pid ?? "";
        WERealism.side = side;
        WERealism.weapon = weapon ?? "";
        killedAt = Time.unscaledTime;
    }

    public static bool DeadScreen
    {
        get
        {
            if (killedAt < 0f) return false;
            WEBattle d = WEBattle.Instance;
            // Back in a live soldier, or out of the battle: the death is over.
            if (!d || (d.Possessed && d.Possessed.Alive)) { killedAt = -1f; return false; }
            if (!WENet.Active && Time.unscaledTime - killedAt > SoloSeconds) { killedAt = -1f; return false; }
            return true;
        }
    }

    /// <summary>The death screen's line: how the player died.</summary>
    public static string KilledLine
    {
        get
        {
            if (side == 3) return WELang.T("You killed yourself");
            if (side == 0 || killer.Length == 0) return WELang.T("You died");
            string who = killer + (pid.Length > 0 ? "  (" + pid + ")" : "");
            string with = weapon.Length > 0 ? "  ·  " + weapon : "";
            return (side == 2 ? WELang.T("Killed by a team-mate") : WELang.T("Killed by")) + " " + who + with;
        }
    }
}
