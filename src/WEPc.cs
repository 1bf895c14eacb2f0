using UnityEngine;
using DordaLin;

/// <summary>
/// The PC player's keyboard: ALT held frees the cursor over the battle (look stops, clicks
/// go to the interface), the menus that own the mouse, and the drive keys of a vehicle.
/// </summary>
public static class WEPc
{
    static int frame = -1;
    static bool free;

    /// <summary>ALT is held on a PC: the cursor is free and the view no longer follows the mouse.</summary>
    public static bool Free
    {
        get
        {
            if (frame == Time.frameCount) return free;
            frame = Time.frameCount;
            bool want = !Application.isMobilePlatform && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
            if (want != free)
            {
                free = want;
                WEBattle battle = WEBattle.Instance;
                if (free)
                {
                    WECursor.lockState = CursorLockMode.None;
                    WECursor.visible = true;
                }
                // Letting go takes the pointer back while a soldier is possessed.
                else if (battle && battle.Mode == WEBattle.ViewMode.Possessed && !AnyMenu)
                {
                    WECursor.lockState = CursorLockMode.Locked;
                    WECursor.visible = false;
                }
            }
            return free;
        }
    }

    /// <summary>A menu or a battle panel that owns the mouse is open, so a click must not fire.</summary>
    public static bool AnyMenu =>
        WELoadout.Open || WESettings.Open || WEPhone.Open || WEArmory.IsOpen || WEVip.Open || WEHealth.MenuOpen || WEMap.Open
        || WEVehPanel.Open || WESpawnPick.Showing || WEBunker.MenuOpen || WEWelcome.Open;

    /// <summary>Steer (x) and throttle (y) from the movement keys, each -1..1; zero on a phone.</summary>
    public static Vector2 DriveKeys()
    {
        if (Application.isMobilePlatform) return Vector2.zero;
        return new Vector2(WEKeys.MoveAxis(false), WEKeys.MoveAxis(true));
    }
}
