namespace DordaLin
{
    /// <summary>The kind of impact WEAudio.Impact is asked to sound.</summary>
    public enum WEImpactSound
    {
    }
}
