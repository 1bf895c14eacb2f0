using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// The small parts the arsenal's kits carry besides the guns: the hand grenades' props and
    /// the brass each weapon throws out. Kits are read once; a missing one gives no prop, and the
    /// callers build their plain stand-ins.
    /// </summary>
    public static class WEArsenal
    {
        /// <summary>Resource path of the smoke grenade kit (an RDG-2), beside the RGD-5's.</summary>
        const string SmokeKit = "DordaLin/Grenade/rdg2";

        static readonly Dictionary<string, WEWeaponKit> kits = new Dictionary<string, WEWeaponKit>();
        static Mesh shell;
        static Material brass;

        static WEWeaponKit Kit(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!kits.TryGetValue(path, out WEWeaponKit kit))
            {
                kit = Resources.Load<WEWeaponKit>(path);
                kits[path] = kit;
            }
            return kit;
        }

        /// <summary>The RGD-5 from its kit, pin and ring in when <paramref name="pin"/>; null without the kit.</summary>
        public static Transform Grenade(Transform parent, bool pin) => Prop(Kit(WEWeaponList.GrenadeKit), "RGD-5", parent, pin);

        /// <summary>The smoke grenade from its kit, as Grenade.</summary>
        public static Transform SmokeGrenade(Transform parent, bool pin) => Prop(Kit(SmokeKit), "Smoke grenade", parent, pin);

        static Transform Prop(WEWeaponKit kit, string name, Transform parent, bool pin)
        {
            // A kit without pieces would make WEWeaponModel draw a rifle instead.
            if (!kit || kit.Pieces == null || kit.Pieces.Length == 0) return null;
            var root = new GameObject(name).transform;
            root.SetParent(parent, false);
            WEWeaponModel.Build(root, kit);
            if (root.childCount == 0)
            {
                Object.Destroy(root.gameObject);
                return null;
            }
            // A grenade that has left the hand has left its pin and ring there too.
            if (!pin)
                foreach (Transform piece in root)
                {
                    string n = piece.name.ToLowerInvariant();
                    if (n.Contains("pin") || n.Contains("ring")) piece.gameObject.SetActive(false);
                }
            return root;
        }

        /// <summary>
        /// The weapon's own case: its kit's, else that of the kit named by CaseKit. Scaled by the
        /// definition's CaseScale.
        /// </summary>
        public static bool ShellFor(WEWeaponDef def, out Mesh mesh, out Material mat, out Vector3 scale)
        {
            mesh = null; mat = null; scale = Vector3.one;
            if (def == null) return false;
            WEWeaponKit kit = def.Kit;
            if (!kit || !kit.Case || !kit.CaseMaterial) kit = Kit(string.IsNullOrEmpty(def.CaseKit) ? null : "DordaLin/Weapons/" + def.CaseKit);
            if (!kit || !kit.Case || !kit.CaseMaterial) return false;
            mesh = kit.Case;
            mat = kit.CaseMaterial;
            // Settled cases are drawn with DrawMeshInstanced.
            mat.enableInstancing = true;
            scale = def.CaseScale;
            return true;
        }

        /// <summary>
        /// A plain brass case, built once: Unity's cylinder (2 units along its y, 1 across) cut to
        /// a 5.45 case, 39 mm by 10 mm, and stretched by the definition's CaseScale (z the length).
        /// </summary>
        public static bool DefaultShell(WEWeaponDef def, out Mesh mesh, out Material mat, out Vector3 scale)
        {
            if (!shell) shell = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            if (!brass)
                brass = new Material(Shader.Find("Standard"))
                {
                    name = "WE brass",
                    color = WECasings.Instance ? WECasings.Instance.Brass : new Color(0.78f, 0.57f, 0.24f),
                    enableInstancing = true,
                };
            Vector3 k = def != null ? def.CaseScale : Vector3.one;
            mesh = shell;
            mat = brass;
            scale = new Vector3(0.01f * k.x, 0.0195f * k.z, 0.01f * k.y);
            return mesh;
        }
    }
}
