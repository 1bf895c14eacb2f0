// Stand-in for UnityEngine.Material, MaterialPropertyBlock, Shader and ShaderVariantCollection
// (Unity engine): named property holders. Shader.Find gives one shader per name; the built-in shaders
// the game uses declare Unity's properties and defaults, other shaders declare what their materials set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        enum Kind { Float, Vector, Texture }
        // Property declarations: kind and default value (float, Vector4 or null texture).
        readonly Dictionary<int, (Kind kind, object def)> props = new Dictionary<int, (Kind, object)>();
        readonly List<int> order = new List<int>();
        readonly bool builtin;
        internal int queue = 2000;

        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly List<string> globalKeywords = new List<string>();

        Shader(string name)
        {
            this.name = name;
            hideFlags = HideFlags.DontUnloadUnusedAsset;
            switch (name)
            {
                case "Standard":
                case "Standard (Specular setup)":
                    builtin = true;
                    Col("_Color", Color.white); Tex("_MainTex"); Num("_Cutoff", 0.5f);
                    Num("_Glossiness", 0.5f); Num("_GlossMapScale", 1f); Num("_SmoothnessTextureChannel", 0f);
                    Num("_Metallic", 0f); Tex("_MetallicGlossMap"); Num("_SpecularHighlights", 1f); Num("_GlossyReflections", 1f);
                    Num("_BumpScale", 1f); Tex("_BumpMap"); Num("_Parallax", 0.02f); Tex("_ParallaxMap");
                    Num("_OcclusionStrength", 1f); Tex("_OcclusionMap"); Col("_EmissionColor", Color.black); Tex("_EmissionMap");
                    Tex("_DetailMask"); Tex("_DetailAlbedoMap"); Num("_DetailNormalMapScale", 1f); Tex("_DetailNormalMap");
                    Num("_UVSec", 0f); Num("_Mode", 0f); Num("_SrcBlend", 1f); Num("_DstBlend", 0f); Num("_ZWrite", 1f);
                    break;
                case "Unlit/Color":
                    builtin = true; Col("_Color", Color.white); break;
                case "Unlit/Texture":
                    builtin = true; Tex("_MainTex"); break;
                case "Sprites/Default":
                    builtin = true; queue = 3000;
                    Tex("_MainTex"); Col("_Color", Color.white); Num("PixelSnap", 0f); Col("_RendererColor", Color.white);
                    Col("_Flip", Color.white); Tex("_AlphaTex"); Num("_EnableExternalAlpha", 0f);
                    break;
                case "UI/Default":
                    builtin = true; queue = 3000;
                    Tex("_MainTex"); Col("_Color", Color.white); Num("_StencilComp", 8f); Num("_Stencil", 0f); Num("_StencilOp", 0f);
                    Num("_StencilWriteMask", 255f); Num("_StencilReadMask", 255f); Num("_ColorMask", 15f); Num("_UseUIAlphaClip", 0f);
                    break;
                case "GUI/Text Shader":
                    builtin = true; queue = 3000; Tex("_MainTex"); Col("_Color", Color.white); break;
                case "Particles/Standard Unlit":
                    builtin = true;
                    Tex("_MainTex"); Col("_Color", Color.white); Num("_Cutoff", 0.5f); Num("_BumpScale", 1f); Tex("_BumpMap");
                    Col("_EmissionColor", Color.black); Tex("_EmissionMap"); Num("_Mode", 0f); Num("_ColorMode", 0f);
                    Num("_SrcBlend", 1f); Num("_DstBlend", 0f); Num("_ZWrite", 1f); Num("_Cull", 2f);
                    break;
            }
        }
        void Declare(string n, Kind k, object def) { int id = PropertyToID(n); if (!props.ContainsKey(id)) order.Add(id); props[id] = (k, def); }
        void Num(string n, float v) => Declare(n, Kind.Float, v);
        void Col(string n, Color c) => Declare(n, Kind.Vector, (Vector4)c);
        void Tex(string n) => Declare(n, Kind.Texture, null);

        // A shader whose source is not known here declares the properties its materials are given.
        internal void Learn(int id, bool texture)
        {
            if (builtin || props.ContainsKey(id)) return;
            order.Add(id);
            props[id] = (texture ? Kind.Texture : Kind.Float, null);
        }
        internal bool Has(int id) => props.ContainsKey(id);
        internal float DefaultFloat(int id) => props.TryGetValue(id, out var p) && p.def is float f ? f : 0f;
        internal Vector4 DefaultVector(int id) => props.TryGetValue(id, out var p) && p.def is Vector4 v ? v : Vector4.zero;
        internal IEnumerable<int> TextureProperties => order.Where(id => props[id].kind == Kind.Texture);

        /// <summary>
        /// Any non-null name gives a shader here, created on first use and reused after that; Unity
        /// returns null for a name that matches no shader available to the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader(name);
            return s;
        }
        /// <summary>
        /// This is always true here; in Unity it reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            name ??= "";
            if (ids.TryGetValue(name, out int id)) return id;
            id = idNames.Count + 1;
            ids[name] = id;
            idNames.Add(name);
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : "";

        public static void EnableKeyword(string keyword) { if (!globalKeywords.Contains(keyword)) globalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
    }

    // Property values shared by Material and MaterialPropertyBlock: floats, vectors (colors) and textures by id.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector4> TexST = new Dictionary<int, Vector4>();
        internal bool Empty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0 && TexST.Count == 0;
        internal void Clear() { Floats.Clear(); Vectors.Clear(); Textures.Clear(); TexST.Clear(); }
        internal PropertySheet Copy()
        {
            var c = new PropertySheet();
            c.CopyFrom(this);
            return c;
        }
        internal void CopyFrom(PropertySheet s)
        {
            Clear();
            foreach (var kv in s.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in s.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in s.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in s.TexST) TexST[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        Shader shaderRef;
        internal PropertySheet sheet = new PropertySheet();
        List<string> keywords = new List<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader.");
            shaderRef = shader;
            name = "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderRef = source.shaderRef;
            name = source.name;
            sheet = source.sheet.Copy();
            keywords = new List<string>(source.keywords);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
        }

        internal override void AfterClone()
        {
            sheet = sheet.Copy();
            keywords = new List<string>(keywords);
        }

        public Shader shader { get => shaderRef; set { if (value != null) shaderRef = value; } }
        public int renderQueue
        {
            get => queue >= 0 ? queue : shaderRef != null ? shaderRef.queue : 2000;
            set => queue = value;
        }
        public bool enableInstancing { get; set; }

        static int Id(string n) => Shader.PropertyToID(n);
        void Learn(int id, bool texture) { if (shaderRef != null) shaderRef.Learn(id, texture); }

        public bool HasProperty(string name) => HasProperty(Id(name));
        /// <summary>
        /// For a shader that is not one of the built-in ones declared above, a property counts only
        /// after a material sets it, through Learn; Unity answers from the properties the shader
        /// source declares, whether or not any material has set them.
        /// </summary>
        public bool HasProperty(int nameID) => shaderRef != null && shaderRef.Has(nameID);

        public void SetFloat(string name, float value) => SetFloat(Id(name), value);
        public void SetFloat(int nameID, float value) { sheet.Floats[nameID] = value; Learn(nameID, false); }
        public float GetFloat(string name) => GetFloat(Id(name));
        public float GetFloat(int nameID) => sheet.Floats.TryGetValue(nameID, out var f) ? f : shaderRef != null ? shaderRef.DefaultFloat(nameID) : 0f;
        public void SetInt(string name, int value) => SetFloat(Id(name), value);

        public void SetColor(string name, Color value) => SetVector(Id(name), value);
        public void SetColor(int nameID, Color value) => SetVector(nameID, value);
        void SetVector(int nameID, Vector4 value) { sheet.Vectors[nameID] = value; Learn(nameID, false); }
        Vector4 GetVector(int nameID) => sheet.Vectors.TryGetValue(nameID, out var v) ? v : shaderRef != null ? shaderRef.DefaultVector(nameID) : Vector4.zero;

        public void SetTexture(string name, Texture value) => SetTexture(Id(name), value);
        public void SetTexture(int nameID, Texture value) { sheet.Textures[nameID] = value; Learn(nameID, true); }
        public Texture GetTexture(string name) => GetTexture(Id(name));
        public Texture GetTexture(int nameID) => sheet.Textures.TryGetValue(nameID, out var t) ? t : null;
        public string[] GetTexturePropertyNames()
        {
            var list = shaderRef != null ? shaderRef.TextureProperties.ToList() : new List<int>();
            foreach (var id in sheet.Textures.Keys) if (!list.Contains(id)) list.Add(id);
            return list.Select(Shader.NameOf).ToArray();
        }

        static readonly int MainTex = Shader.PropertyToID("_MainTex"), ColorId = Shader.PropertyToID("_Color");
        public Color color { get => GetVector(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        Vector4 MainST => sheet.TexST.TryGetValue(MainTex, out var st) ? st : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 mainTextureOffset
        {
            get => new Vector2(MainST.z, MainST.w);
            set { var st = MainST; sheet.TexST[MainTex] = new Vector4(st.x, st.y, value.x, value.y); }
        }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set => keywords = value != null ? value.Distinct().ToList() : new List<string>();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();
        public bool isEmpty => sheet.Empty;
        public void Clear() => sheet.Clear();
        public void SetFloat(string name, float value) => sheet.Floats[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => sheet.Vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => sheet.Vectors[Shader.PropertyToID(name)] = value;
    }

    public sealed class ShaderVariantCollection : Object
    {
        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;
            public string[] keywords;
            public ShaderVariant(Shader shader, PassType passType, params string[] keywords)
            {
                this.shader = shader; this.passType = passType; this.keywords = keywords ?? new string[0];
            }
            internal string Key => (shader != null ? shader.GetInstanceID() : 0) + "|" + (int)passType + "|" + string.Join(" ", keywords.OrderBy(k => k, StringComparer.Ordinal));
        }

        readonly Dictionary<string, ShaderVariant> variants = new Dictionary<string, ShaderVariant>();
        public ShaderVariantCollection() { }
        public bool Add(ShaderVariant variant)
        {
            if (variant.shader == null) throw new ArgumentException("ShaderVariant has no shader.");
            return variants.TryAdd(variant.Key, variant);
        }
        /// <summary>
        /// This does nothing in this stub, while Unity compiles every variant in the collection
        /// ahead of use.
        /// </summary>
        public void WarmUp() { }
    }
}
