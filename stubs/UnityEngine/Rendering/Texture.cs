// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite and Font (Unity engine):
// textures hold real pixels (bottom row first, as Unity), PNG is decoded and encoded for real, JPG
// encoded for real; render textures hold pixels so Blit and ReadPixels round-trip. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int w, h;
        public virtual int width => w;
        public virtual int height => h;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        // The pixels, w * h, bottom row first; allocated on demand for render textures.
        internal virtual Color32[] Pixels => null;

        // Pixel index for a coordinate outside the texture: repeated or clamped as the wrap mode says.
        internal int Wrap(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            else { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            return y * w + x;
        }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] px;
        TextureFormat fmt;
        bool mips, readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D: width and height must be positive ({width} x {height}).");
            w = width; h = height; fmt = textureFormat; mips = mipChain;
            px = new Color32[w * h];
            if (fmt == TextureFormat.RGB24) for (int i = 0; i < px.Length; i++) px[i].a = 255;
        }

        internal override Color32[] Pixels => px;
        internal override void AfterClone() { px = (Color32[])px.Clone(); }

        public bool ignoreMipmapLimit { get; set; }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < white.px.Length; i++) white.px[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable, so its pixels cannot be read or written.");
        }
        Color32 Store(Color32 c) { if (fmt == TextureFormat.RGB24) c.a = 255; return c; }

        // ---------- pixels ----------
        public void SetPixel(int x, int y, Color color) { CheckReadable(); px[Wrap(x, y)] = Store(color); }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != px.Length) throw new ArgumentException($"Texture2D.SetPixels: the array has {colors?.Length ?? 0} colors, {px.Length} are needed.");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != px.Length) throw new ArgumentException($"Texture2D.SetPixels32: the array has {colors?.Length ?? 0} colors, {px.Length} are needed.");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])px.Clone(); }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only the readable flag changes here. Unity also uploads the pixels to the GPU and, when
        /// updateMipmaps is true, rebuilds the mip levels. This stub instead derives the mips on
        /// each GetRawTextureData call by averaging 2x2 blocks.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }

        // Copies a rectangle (bottom-left origin) of the active render texture, or of the screen when none is active.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            Color32[] src; int sw, sh;
            if (rt != null) { src = rt.Pixels; sw = rt.width; sh = rt.height; }
            else { src = Graphics.ScreenPixels(); sw = Screen.width; sh = Screen.height; }
            int x0 = (int)source.x, y0 = (int)source.y, rw = (int)source.width, rh = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + rw > sw || y0 + rh > sh)
            {
                Debug.LogError($"Trying to read pixel out of bounds (reading {rw}x{rh} at {x0},{y0} from a {sw}x{sh} target)");
                rw = Mathf.Min(rw, sw - Mathf.Max(0, x0)); rh = Mathf.Min(rh, sh - Mathf.Max(0, y0));
                x0 = Mathf.Max(0, x0); y0 = Mathf.Max(0, y0);
            }
            for (int y = 0; y < rh; y++)
            {
                int dy = destY + y;
                if (dy < 0 || dy >= h) continue;
                for (int x = 0; x < rw; x++)
                {
                    int dx = destX + x;
                    if (dx < 0 || dx >= w) continue;
                    px[dy * w + dx] = Store(src[(y0 + y) * sw + x0 + x]);
                }
            }
        }

        // The texture's bytes in its format (RGB24: r g b; RGBA32: r g b a), mip levels after the first.
        public byte[] GetRawTextureData()
        {
            CheckReadable();
            int bpp = fmt == TextureFormat.RGB24 ? 3 : 4;
            var levels = new List<(Color32[] p, int w, int h)> { (px, w, h) };
            if (mips)
                while (levels[levels.Count - 1].w > 1 || levels[levels.Count - 1].h > 1)
                    levels.Add(Half(levels[levels.Count - 1]));
            int total = 0;
            foreach (var l in levels) total += l.w * l.h * bpp;
            var data = new byte[total];
            int o = 0;
            foreach (var l in levels)
                foreach (var c in l.p)
                {
                    data[o++] = c.r; data[o++] = c.g; data[o++] = c.b;
                    if (bpp == 4) data[o++] = c.a;
                }
            return data;
        }
        static (Color32[], int, int) Half((Color32[] p, int w, int h) l)
        {
            int nw = Mathf.Max(1, l.w / 2), nh = Mathf.Max(1, l.h / 2);
            var r = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int sr = 0, sg = 0, sb = 0, sa = 0, n = 0;
                    for (int j = 0; j < 2; j++)
                        for (int i = 0; i < 2; i++)
                        {
                            int sx = Mathf.Min(x * 2 + i, l.w - 1), sy = Mathf.Min(y * 2 + j, l.h - 1);
                            var c = l.p[sy * l.w + sx];
                            sr += c.r; sg += c.g; sb += c.b; sa += c.a; n++;
                        }
                    r[y * nw + x] = new Color32((byte)(sr / n), (byte)(sg / n), (byte)(sb / n), (byte)(sa / n));
                }
            return (r, nw, nh);
        }

        // ---------- image files ----------
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (!Png.Decode(data, out var pixels, out int pw, out int ph)) return false;
            w = pw; h = ph; px = pixels; fmt = TextureFormat.RGBA32;
            if (markNonReadable) readable = false;
            return true;
        }
        public byte[] EncodeToJPG(int quality)
        {
            CheckReadable();
            return Jpeg.Encode(px, w, h, Mathf.Clamp(quality, 1, 100));
        }
    }

    public sealed class RenderTexture : Texture
    {
        Color32[] px;
        internal bool temporary, inPool;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"RenderTexture: width and height must be positive ({width} x {height}).");
            w = width; h = height; this.depth = depth;
            // Default is the platform's usual format, as Unity reports it once resolved.
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            wrapMode = TextureWrapMode.Clamp;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
        }

        internal int depth;
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        internal bool sRGB;

        internal override Color32[] Pixels => px ??= new Color32[w * h];
        internal override void AfterClone() { px = (Color32[])px?.Clone(); }
        internal override void DestroyNow() { Release(); if (active == this) active = null; base.DestroyNow(); }

        public void Release() => px = null;

        public static RenderTexture active { get; set; }

        // ---------- temporaries: released ones are handed out again for the same size and format ----------
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var f = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            bool srgb = readWrite != RenderTextureReadWrite.Linear;
            for (int i = 0; i < pool.Count; i++)
            {
                var p = pool[i];
                if (!p) { pool.RemoveAt(i--); continue; }
                if (p.w == width && p.h == height && p.depth == depthBuffer && p.format == f && p.sRGB == srgb)
                {
                    pool.RemoveAt(i);
                    p.inPool = false;
                    p.antiAliasing = 1; p.filterMode = FilterMode.Bilinear; p.wrapMode = TextureWrapMode.Clamp;
                    return p;
                }
            }
            return new RenderTexture(width, height, depthBuffer, f, readWrite) { temporary = true, name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp || !temp.temporary || temp.inPool) return;
            temp.inPool = true;
            if (active == temp) active = null;
            pool.Add(temp);
            // Unity frees temporaries that stay unused; a small pool is kept here.
            while (pool.Count > 16) { var old = pool[0]; pool.RemoveAt(0); DestroyImmediate(old); }
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// The pivot, pixelsPerUnit, extrude and meshType arguments are dropped here, and only
        /// texture, rect and border are kept. Unity stores pivot and pixelsPerUnit on the sprite
        /// and builds its mesh from meshType and extrude.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, border = border };
        }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }

        // The glyph atlas material ("GUI/Text Shader" with the font texture), made when first asked for.
        Material mat;
        public Material material
        {
            get
            {
                if (mat) return mat;
                mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                mat.mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Font Texture" };
                return mat;
            }
            set => mat = value;
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            // Only the first name is kept, and size is ignored. Unity takes the first font in the
            // list that is installed and uses size as its size.
            string n = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            return new Font(n);
        }
    }
}
