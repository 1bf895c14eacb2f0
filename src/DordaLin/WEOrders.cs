using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// What the brain tells the body for one step. Inactive orders leave the body to itself.
    /// </summary>
    public struct WEOrders
    {
        public bool Active;
        public bool Move;
        public Vector3 MoveTo;
        /// <summary>Walking speed asked for, m/s.</summary>
        public float Speed;
        public bool Face;
        public Vector3 FaceTo;
        /// <summary>Keep facing while moving sideways or back.</summary>
        public bool Strafe;
        public bool HandsUp;
        public bool TwoHands;
        public bool Reach;
        public Vector3 ReachTo;
        /// <summary>0 standing .. 1 fully crouched.</summary>
        public float Crouch;
        /// <summary>0 upright .. 1 bent over.</summary>
        public float Hunch;
        public float Lean;
        public WECarry Carry;
    }
}
