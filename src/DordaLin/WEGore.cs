namespace DordaLin
{
    /// <summary>
    /// How a blast tears limbs off (WECombat.Sever). A part's strength is 1 at the centre and 0 at
    /// Reach × power^0.8; above Sever it may go, with a chance that grows with the margin times
    /// Chance. With these values and power 1 a hand 0.3 m from a grenade is all but sure to go,
    /// and nothing beyond 1.4 m is torn.
    /// </summary>
    public static class WEGore
    {
        /// <summary>Off, blasts still kill and wound but leave every limb on.</summary>
        public static bool Dismember = true;
        /// <summary>Metres at power 1 where a blast's tearing strength falls to zero.</summary>
        public static float Reach = 2.2f;
        /// <summary>The strength a part must pass before it can be torn.</summary>
        public static float Sever = 0.35f;
        /// <summary>Chance per unit of strength above Sever.</summary>
        public static float Chance = 1.6f;
    }
}
