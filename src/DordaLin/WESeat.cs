namespace DordaLin
{
    /// <summary>The role of a seat in a vehicle.</summary>
    public enum WESeat
    {
    }
}
