using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>A defended spot a squad holds - a doorway, a wall end, the edge of the wood -
    /// authored as an empty transform its man faces, and with <see cref="Low"/> a low wall
    /// the man crouches behind.</summary>
    public sealed class WECover : MonoBehaviour
    {
        /// <summary>Every enabled spot in the world.</summary>
        public static readonly List<WECover> All = new List<WECover>();

        public Vector3 Position => transform.position;

        /// <summary>The facing - a spot with no horizontal direction faces the world's +z.</summary>
        public Vector3 Facing
        {
            get
            {
                var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                return forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.forward;
            }
        }

        /// <summary>Low defenders crouch behind it.</summary>
        public bool Low = true;

        /// <summary>Left or right of the facing - a spot covers only what it faces.</summary>
        public float Arc = 65f;

        /// <summary>The brain standing at it.</summary>
        [System.NonSerialized]
        public WEBrain Occupant;

        private void OnEnable()
        {
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        /// <summary>Is the threat at least two metres off and within the spot's arc?</summary>
        public bool Protects(Vector3 threat)
        {
            var to = Vector3.ProjectOnPlane(threat - Position, Vector3.up);
            // Horizontal only: the threat must be at least 2 m away (4 is 2 squared). It must also
            // lie within Arc degrees either side of the facing, so 130° in total at 65.
            return to.sqrMagnitude >= 4f && Vector3.Angle(Facing, to) < Arc;
        }

        private void OnDisable()
        {
            All.Remove(this);
            // A disabled spot releases whoever held it.
            Occupant = null;
        }
    }
}
