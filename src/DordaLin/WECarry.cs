namespace DordaLin
{
    /// <summary>How the rifle is held. The default is the relaxed low ready.</summary>
    public enum WECarry
    {
        LowReady,
        HighReady,
        Aim,
        Hip,
        Sprint,
        Loose,
        FirstPerson
    }
}
