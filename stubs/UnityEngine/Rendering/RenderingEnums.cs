// Stand-in for the rendering enums of the Unity engine (UnityEngine and UnityEngine.Rendering), with Unity's values.
namespace UnityEngine
{
    /// <summary>
    /// In Unity RGB24 is 3 and RGBA32 is 4; here they are 0 and 1, so int casts differ.
    /// </summary>
    public enum TextureFormat { RGB24, RGBA32 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    /// <summary>
    /// Unity numbers these from 1, with Skybox as 1.
    /// </summary>
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum FogMode { Linear, Exponential, ExponentialSquared }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum TextAlignment { Left, Center, Right }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum AmbientMode { Skybox, Trilight, Flat, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum PassType { Normal, Vertex, VertexLM, ForwardBase, ForwardAdd, ShadowCaster }
}
