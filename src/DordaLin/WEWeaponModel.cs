using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Builds the weapon's visible meshes under a root: the pieces of a weapon kit, or
    /// plain metal and wood blocks when no rifle kit is loaded.
    /// </summary>
    public static class WEWeaponModel
    {
        static WEWeaponKit fallback;
        /// <summary>
        /// This makes a failed search happen once rather than on every access. After it, Kit keeps
        /// returning null.
        /// </summary>
        static bool looked;

        /// <summary>The kit the bare weapons draw: the first loaded rifle kit with a receiver.</summary>
        public static WEWeaponKit Kit
        {
            // The search takes the first rifle in All order whose kit has a receiver, so
            // reordering All can change which kit bare weapons draw.
            get
            {
                if (fallback || looked) return fallback;
                looked = true;
                foreach (WEWeaponDef d in WEWeaponList.All)
                    if (d != null && d.Class == WEWeaponClass.Rifle && d.Kit && d.Kit.Receiver) { fallback = d.Kit; break; }
                return fallback;
            }
        }

        /// <summary>Builds the meshes of the kit; falls back to the default model.</summary>
        public static void Build(Transform root, WEWeaponKit kit)
        {
            // With no kit or no piece list, the default model is built. That path still tries the
            // shared rifle kit before falling back to blocks.
            if (!kit || kit.Pieces == null) { Build(root, null, null); return; }
            foreach (WEWeaponKit.Piece piece in kit.Pieces)
            {
                // Null or meshless pieces are skipped, so a partly filled kit still draws its
                // remaining pieces.
                if (piece == null || !piece.Mesh) continue;
                GameObject go = new GameObject(piece.Name);
                // Passing false keeps the piece's Position relative to root rather than to world
                // space.
                go.transform.SetParent(root, false);
                go.transform.localPosition = piece.Position;
                go.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = piece.Materials;
            }
        }

        /// <summary>
        /// Blocks are built only when no rifle kit was found at all. The materials passed in are
        /// ignored whenever the shared kit exists.
        /// </summary>
        public static void Build(Transform root, Material metal, Material wood)
        {
            WEWeaponKit kit = Kit;
            if (kit) { Build(root, kit); return; }
            // A new material is created on each call when none is given. The Standard shader must
            // therefore be available in the build for Shader.Find to return it.
            if (!metal) metal = new Material(Shader.Find("Standard")) { color = new Color(0.09f, 0.09f, 0.1f) };
            if (!wood) wood = new Material(Shader.Find("Standard")) { color = new Color(0.25f, 0.17f, 0.1f) };
            // Upgrade skips a root whose child is named "Receiver", so this name must not change.
            Block(root, "Receiver", new Vector3(0f, 0.05f, 0.12f), new Vector3(0.045f, 0.06f, 0.30f), metal);
            Block(root, "Barrel", new Vector3(0f, 0.065f, 0.47f), new Vector3(0.018f, 0.018f, 0.40f), metal);
            Block(root, "Stock", new Vector3(0f, 0.03f, -0.16f), new Vector3(0.04f, 0.08f, 0.26f), wood);
            Block(root, "Grip", new Vector3(0f, -0.03f, 0f), new Vector3(0.03f, 0.09f, 0.035f), wood);
            Block(root, "Magazine", new Vector3(0f, -0.02f, 0.13f), new Vector3(0.028f, 0.13f, 0.06f), metal);
            Block(root, "Bolt", new Vector3(0.026f, 0.062f, 0.14f), new Vector3(0.008f, 0.016f, 0.07f), metal);
        }

        static void Block(Transform root, string name, Vector3 at, Vector3 size, Material m)
        {
            // Each block is created from Unity's unit cube.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // Destroy is deferred to the end of the frame, so the cube's collider still exists
            // until then.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            // Because the cube is one unit on each side, the scale equals the block's size in
            // metres.
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = m;
        }

        /// <summary>Builds the meshes under the root unless a receiver is already there, or when forced.</summary>
        public static void Upgrade(Transform root, bool force = false)
        {
            // Find only searches direct children. A "Receiver" nested deeper does not stop the
            // rebuild, and a forced rebuild adds meshes alongside any already there.
            if (!root || (!force && root.Find("Receiver"))) return;
            Build(root, null, null);
        }
    }
}
