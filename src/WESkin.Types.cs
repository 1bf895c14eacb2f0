using UnityEngine;

// The skin's own small types: the two-bone arm solver's state, a bone bound to the body's parts,
// a tape band fitted to the cloth, and the marker on a helmet that has been shot off.
public partial class WESkin : MonoBehaviour
{
    /// <summary>One arm of the skin, solved each frame onto the body's hand (SolveArm).</summary>
    struct ArmIK
    {
        public Transform Arm, Fore, Hand;          // the skin's upper arm, forearm and hand
        public Transform GripHand, GripFore;       // the body's "WE grip" points they follow
        public Transform Clav;                     // the clavicle, pivoted and pushed out of reach
        public float Side;                         // -1 left, +1 right
        public float L1, L2;                       // upper arm and forearm lengths
        public float Grip;                         // 0..1, how closed the hand is on the weapon
        public Vector3 ClavLocal, HandOff;         // clavicle rest position; hand offset from its grip
        public Vector3 ArmLocal, ForeLocal, HandLocal; // rest local positions, put back before solving
        public Quaternion HandRest, HandFrame;     // hand rest rotation; palm frame (forward to the middle finger)
        public Vector3 AL, BL, FAL, FBL;           // bone axes in the bones' own space (arm and forearm)
        public bool Frame, HasFrame;               // the bone axes / the palm frame could be read
        public Transform[] Fing;                   // finger joints that close on the grip
        public Quaternion[] FingRest;
        public Vector3[] FingAxis;
        public float[] FingAng;
    }

    /// <summary>A skin bone following one body part, or a blend of two (Drive).</summary>
    struct Bind
    {
        public Transform Bone, A, B;
        public float T;                            // share of B's rotation
        public Quaternion Rot;                     // the bone's rotation at bind time
        public bool Pin;                           // the bone also follows A's position
        public Vector3 Off;                        // rest gap from the part to the bone
    }

    /// <summary>A tape ring to refit around the outfit's cloth (FitTapesToOutfit), in bone space.</summary>
    class FitTape
    {
        public MeshRenderer R;
        public Transform Bone;
        public Vector3 C, A;                       // centre and axis
        public float W, R0;                        // width and the radius it was made with
    }

    /// <summary>On a helmet copy flying off a soldier: it counts among the helmets in the air
    /// (popsAlive) until it is destroyed.</summary>
    class Gone : MonoBehaviour
    {
        void OnDestroy()
        {
            if (popsAlive > 0) popsAlive--;
        }
    }
}
