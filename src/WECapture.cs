using System;

/// <summary>
/// Capture runs, started with the "-wecapture" launch flag: the game is recorded or checked
/// without an editor, so a batch-mode player still builds what is seen, and the skins write
/// their posing notes (hands on the weapon, helmet placement) to the log.
/// </summary>
public static class WECapture
{
    static int on = -1;

    /// <summary>The command line is read once.</summary>
    public static bool On
    {
        get
        {
            if (on < 0) on = Array.IndexOf(Environment.GetCommandLineArgs(), "-wecapture") >= 0 ? 1 : 0;
            return on == 1;
        }
    }
}
