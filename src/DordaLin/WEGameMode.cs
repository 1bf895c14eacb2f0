namespace DordaLin
{
    /// <summary>The kind of battle played.</summary>
    public enum WEGameMode
    {
        Battle,
        Capture,
        Conquest,
        Solo
    }
}
