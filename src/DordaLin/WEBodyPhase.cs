namespace DordaLin
{
    /// <summary>What the body is doing with its balance.</summary>
    public enum WEBodyPhase
    {
        Walking,
        Staggering,
        Falling,
        Collapsing,
        OnGround,
        Tucking,
        Kneeling,
        Standing,
        Dead
    }
}
