using UnityEngine;

// Measurements stored on a model prefab, used to fit it onto a vehicle.
public class WEModelInfo : MonoBehaviour
{
    public Vector3 WheelCentroid;   // centroid of the four wheels, model units
    public float WheelSpanZ;        // z distance between the two wheel pairs
    public float WheelRadius;
    public Vector3 Size;            // bbox extents (x width, y height, z length)
    public float Top;
}
