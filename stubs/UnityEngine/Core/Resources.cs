// Stand-in for UnityEngine.Resources (Unity engine): reads Assets/Resources/<path>.* in the
// repository. A text file gives a TextAsset, a PNG a blank texture of its size, a .wav a clip,
// a .asset a ScriptableObject of the asked type, a .prefab a GameObject asset; anything absent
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
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation { }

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
                // Only the size is read from the PNG header; the texture's pixels are left blank,
                // where Unity loads the image.
                o = new Texture2D(w, h);
            }
            else if (ext == ".wav" && type.IsAssignableFrom(typeof(AudioClip))) o = Wav(file);
            else if (ext == ".prefab" && type.IsAssignableFrom(typeof(GameObject))) o = Prefabs.Load(file);
            else if (ext == ".asset" && typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) o = Asset(file, type);
            if (o != null) { o.name = Path.GetFileNameWithoutExtension(file); cache[file + "|" + type.FullName] = o; }
            return o;
        }

        // A PCM .wav (8 or 16 bit) as a clip holding its samples.
        static AudioClip Wav(string file)
        {
            var b = File.ReadAllBytes(file);
            int channels = 1, rate = 44100, bits = 16, i = 12;
            while (i + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, i, 4);
                int size = BitConverter.ToInt32(b, i + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, i + 10); rate = BitConverter.ToInt32(b, i + 12); bits = BitConverter.ToInt16(b, i + 22); }
                else if (id == "data")
                {
                    int bytes = bits / 8, count = Math.Min(size, b.Length - i - 8) / bytes;
                    var data = new float[count];
                    for (int k = 0; k < count; k++)
                    {
                        int at = i + 8 + k * bytes;
                        data[k] = bytes == 1 ? (b[at] - 128) / 128f : BitConverter.ToInt16(b, at) / 32768f;
                    }
                    var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), Math.Max(1, count / channels), channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                i += 8 + size + (size & 1);
            }
            return null;
        }

        // A ScriptableObject asset in Unity's text form: the top-level fields of its one object
        // (numbers, strings, and {x: , y: , z: } vectors and colours); references stay empty.
        static Object Asset(string file, Type type)
        {
            var so = ScriptableObject.CreateInstance(type);
            foreach (var raw in File.ReadAllLines(file))
            {
                if (!raw.StartsWith("  ") || raw.StartsWith("   ")) continue;
                int colon = raw.IndexOf(':');
                if (colon < 0) continue;
                string key = raw.Substring(2, colon - 2).Trim(), value = raw.Substring(colon + 1).Trim();
                var f = type.GetField(key, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (f == null || value.Length == 0) continue;
                var v = Value(f.FieldType, value);
                if (v != null) f.SetValue(so, v);
            }
            return so;
        }
        static object Value(Type t, string v)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            float F(string k)
            {
                foreach (var part in v.Trim('{', '}').Split(','))
                {
                    var kv = part.Split(':');
                    if (kv.Length == 2 && kv[0].Trim() == k) return float.Parse(kv[1].Trim(), inv);
                }
                return 0f;
            }
            if (t == typeof(float)) return float.Parse(v, inv);
            if (t == typeof(int)) return int.Parse(v, inv);
            if (t == typeof(bool)) return v != "0" && v != "false";
            if (t == typeof(string)) return v.Trim('"', '\'');
            if (t == typeof(Vector3)) return new Vector3(F("x"), F("y"), F("z"));
            if (t == typeof(Vector2)) return new Vector2(F("x"), F("y"));
            if (t == typeof(Color)) return new Color(F("r"), F("g"), F("b"), F("a"));
            if (t.IsEnum) return Enum.ToObject(t, int.Parse(v, inv));
            return null;
        }

        static (int, int) PngSize(byte[] b)
        {
            if (b.Length < 24) return (2, 2);
            int Be(int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
            return (Be(16), Be(20));
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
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
        /// <summary>
        /// Loads at once and discards the result: the request is already complete and carries no
        /// asset, where Unity's request hands the loaded object back through its asset property.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            Load<T>(path);
            var r = new ResourceRequest();
            r.Complete();
            return r;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Builtin(path, typeof(T));
        /// <summary>
        /// Only fonts and primitive meshes are known here; any other type gives null.
        /// </summary>
        static Object Builtin(string path, Type t)
        {
            if (t == typeof(Font)) return new Font(Path.GetFileNameWithoutExtension(path));
            if (t == typeof(Mesh))
                foreach (PrimitiveType p in Enum.GetValues(typeof(PrimitiveType)))
                    if (path.StartsWith(p.ToString())) return Primitives.MeshOf(p);
            return null;
        }
        /// <summary>
        /// Does nothing; Unity unloads the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
    }
}
