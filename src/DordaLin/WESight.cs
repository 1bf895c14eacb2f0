namespace DordaLin
{
    /// <summary>The sight a weapon is built with. Iron is the default; a Scope survives only on a
    /// kit that has an optic.</summary>
    public enum WESight
    {
        Iron,
        Reflex,
        Scope,
    }
}
