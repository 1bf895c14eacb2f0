using UnityEngine;
using DordaLin;

// Shared first-person head offset.
public static class WEView
{
    /// <summary>
    /// Static and writable, so a change reaches every reader at once.
    /// </summary>
    public static float EyeUp = -0.035f;
    public static float EyeForward = 0.13f;
}
