// Stand-in for UnityEngine.Joint and ConfigurableJoint with their drives and limits (Unity engine).
// Joints keep their settings; the step does not solve them.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class Joint : Component
    {
        Vector3 connected;
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        // With autoConfigureConnectedAnchor, the anchor's place in the connected body's space
        // (or in the world when there is none).
        public Vector3 connectedAnchor
        {
            get
            {
                if (!autoConfigureConnectedAnchor) return connected;
                var p = transform.TransformPoint(anchor);
                return connectedBody != null ? connectedBody.transform.InverseTransformPoint(p) : p;
            }
            set => connected = value;
        }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get; set; }
    }
}
