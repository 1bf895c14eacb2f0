namespace DordaLin
{
    /// <summary>The reticle drawn in a weapon's own scope; None for weapons without one.</summary>
    public enum Reticle
    {
        None,
        Razor,
    }
}
