namespace DordaLin
{
    /// <summary>
    /// How hard a body fights in its last seconds (tune slot 6, "STRUGGLE"): 0 goes limp at
    /// once, 1 is the normal death struggle, 2 twice as long and strong. WERagdoll reads it.
    /// </summary>
    public static class WEStruggle
    {
        public static float Power { get; set; } = 1f;
    }
}
