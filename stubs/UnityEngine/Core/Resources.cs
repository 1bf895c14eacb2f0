// Stand-in for UnityEngine.Resources (Unity engine): reads Assets/Resources/<path>.* in the
// repository. A text file gives a TextAsset, a PNG a blank texture of its size; anything absent
// gives null, as Unity does when an asset is missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }

    public static class Resources
    {
        static readonly string[] TextExt = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static string Root => Path.Combine(Application.ProjectFolder, "Assets", "Resources");

        static IEnumerable<string> FilesFor(string path)
        {
            string full = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            string stem = Path.GetFileName(full);
            return Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta")).OrderBy(f => f);
        }

        static Object FromFile(string file, Type type)
        {
            if (cache.TryGetValue(file + "|" + type.FullName, out var hit) && hit) return hit;
            Object o = null;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (TextExt.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset))) o = new TextAsset(File.ReadAllBytes(file));
            else if (ext == ".png" && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Texture)))
            {
                var (w, h) = PngSize(File.ReadAllBytes(file));
                o = new Texture2D(w, h);
            }
            if (o != null) { o.name = Path.GetFileNameWithoutExtension(file); cache[file + "|" + type.FullName] = o; }
            return o;
        }

        static (int, int) PngSize(byte[] b)
        {
            if (b.Length < 24) return (2, 2);
            int Be(int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
            return (Be(16), Be(20));
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (var f in FilesFor(path))
            {
                var o = FromFile(f, systemTypeInstance);
                if (o != null) return o;
            }
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => FromFile(f, typeof(T))).OfType<T>().ToArray();
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var r = new ResourceRequest { loaded = Load<T>(path) };
            r.Complete();
            return r;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Builtin(path, typeof(T));
        static Object Builtin(string path, Type t)
        {
            if (t == typeof(Font)) return new Font(Path.GetFileNameWithoutExtension(path));
            if (t == typeof(Mesh))
                foreach (PrimitiveType p in Enum.GetValues(typeof(PrimitiveType)))
                    if (path.StartsWith(p.ToString())) return Primitives.MeshOf(p);
            return null;
        }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
