// Stand-in for GameObject.CreatePrimitive and the built-in meshes (Unity engine): the object gets
// the primitive's shared mesh, a renderer with the default material and its collider.
namespace UnityEngine
{
    internal static class Primitives
    {
        static Material defaultMaterial;
        static Material DefaultMaterial => defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        internal static Mesh MeshOf(PrimitiveType t) => PrimitiveMeshes.Get(t);

        internal static GameObject Create(PrimitiveType t)
        {
            var g = new GameObject(t.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = MeshOf(t);
            g.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            switch (t)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = MeshOf(t); break;
            }
            return g;
        }
    }
}
