using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DordaLin
{
    // An assembly kit: every part of a weapon, with its measured points.
    public sealed class WEWeaponKit : ScriptableObject
    {
        public Piece[] Pieces;

        public bool Measured;
        public Vector3 Muzzle, Support;
        public Vector3 EjectionPort;
        // The sight geometry: the front post's centre and the rear aperture's centre.
        public Vector3 FrontSight, RearSight;
        public Vector3 LensFront, LensRear;
        public float LensRadius;

        /// <summary>
        /// The first piece is the receiver; a null or empty Pieces array gives null.
        /// </summary>
        public Mesh Receiver => Pieces is { Length: > 0 } ? Pieces[0].Mesh : null;
        /// <summary>
        /// Any lens radius above zero counts as an optic.
        /// </summary>
        public bool HasOptic => LensRadius > 0f;
        public Mesh Case;
        public Material CaseMaterial;
        public Mesh Round;
        public Material[] RoundMaterials;
        public Vector3 RoundPosition;

        public float BoltTravel = 0.09f;

        [Serializable]
        public sealed class Piece
        {
            public string Name;
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 Position;
        }
    }
}
