using UnityEngine;

namespace DordaLin
{
    /// <summary>The setup a battle starts from, chosen at the briefing and read back in the scene.</summary>
    public static class WEMatch
    {
        /// <summary>Bots each side fields in this battle.</summary>
        public static readonly int[] Bots = { 6, 6 };
        /// <summary>
        /// These are static, so the defaults hold until the briefing writes its choice.
        /// </summary>
        public static string Map = "Marnivka";
        public static WEGameMode Mode = WEGameMode.Battle;
    }
}
