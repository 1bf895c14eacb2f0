// PLACEHOLDER until the rendering part of the stand-in lands (deleted then).
namespace UnityEngine
{
    internal static class RenderRunner { internal static void Frame() { } }
    internal static class Primitives
    {
        internal static GameObject Create(PrimitiveType t) => new GameObject(t.ToString());
        internal static Mesh MeshOf(PrimitiveType t) => new Mesh();
    }
    public class Texture : Object { public virtual int width { get; set; } public virtual int height { get; set; } }
    public class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }
    public class Font : Object { public Font(string name) { this.name = name; } }
    public class Mesh : Object { public Vector3[] vertices { get; set; } = new Vector3[0]; public int[] triangles { get; set; } = new int[0]; public Bounds bounds { get; set; } }
    public class Sprite : Object { public Texture2D texture { get; set; } public Rect rect { get; set; } }
    public class Material : Object { public Color color { get; set; } = Color.white; }
    public class Shader : Object { }
    public class Camera : Behaviour { public static Camera main => null; }
}
