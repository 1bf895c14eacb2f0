namespace DordaLin
{
    /// <summary>The body region a bone belongs to.</summary>
    public enum WEBodyPart
    {
        Pelvis,
        Chest,
        Head,
        UpperArm,
        Forearm,
        Hand,
        Thigh,
        Shin,
        Foot
    }
}
