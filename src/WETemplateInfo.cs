using UnityEngine;

/// <summary>
/// Marks a template copy taken from the scene for the trench field: how it sits on the ground
/// and how much room it takes, read back when the copy is placed.
/// </summary>
public class WETemplateInfo : MonoBehaviour
{
    /// <summary>Height of the pivot above the lowest point of the object.</summary>
    public float Foot;
    /// <summary>Half the horizontal diagonal of the object's bounds.</summary>
    public float Radius;
}
