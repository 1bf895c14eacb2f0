using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// One command frame for a soldier, from the local player, a client or a bot brain: what it
    /// moves, aims and presses this step. Key presses are edges; the *At fields are Time.time
    /// stamps of the last press, so a press is seen once however the frames fall.
    /// </summary>
    public struct WEInput
    {
        /// <summary>Move direction on the ground, world space (length up to about 1.42).</summary>
        public Vector3 Move;
        /// <summary>World point the soldier aims at.</summary>
        public Vector3 AimPoint;
        public bool Run;
        public bool Crouch;
        public bool Aim;
        public bool Fire;
        public bool FirstPerson;
        public bool Reload;
        public bool PickUp;
        /// <summary>Drag a wounded man.</summary>
        public bool Drag;
        public bool Throw;
        public bool Jump;
        public bool Brake;
        public bool Surrender;
        /// <summary>-1 left .. 1 right.</summary>
        public float Lean;
        /// <summary>Vehicle throttle, -1..1.</summary>
        public float Throttle;
        /// <summary>Vehicle steering, -1..1.</summary>
        public float Steer;
        /// <summary>0 = no change, 1..3 = weapon slot.</summary>
        public int Weapon;
        /// <summary>Seat asked for in a vehicle.</summary>
        public int SeatTo;
        /// <summary>Time.time of the last use key.</summary>
        public float UseAt;
        public float SeatAt;
        public float BandageAt;
        public float InjectAt;
        public float MedicAt;
        /// <summary>Time.time of the last rest-weapon key.</summary>
        public float RestAt;
    }
}
