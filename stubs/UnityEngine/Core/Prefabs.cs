// Stand-in for prefab assets (Unity engine): reads a prefab saved in Unity's text form (its
// GameObjects, Transforms and mesh filters) into an asset GameObject that is in no scene and runs nothing;
// Instantiate makes live copies of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    internal static class Prefabs
    {
        sealed class Doc { public int Class; public string Id; public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(); }

        internal static GameObject Load(string file)
        {
            var docs = new List<Doc>();
            Doc cur = null;
            foreach (var line in File.ReadAllLines(file))
            {
                if (line.StartsWith("--- !u!"))
                {
                    var p = line.Substring(7).Split(' ');
                    cur = new Doc { Class = int.Parse(p[0]), Id = p.Length > 1 ? p[1].TrimStart('&') : "" };
                    docs.Add(cur);
                }
                else if (cur != null && line.StartsWith("  ") && !line.StartsWith("   ") && line.Contains(":"))
                {
                    int c = line.IndexOf(':');
                    cur.Fields[line.Substring(2, c - 2).Trim()] = line.Substring(c + 1).Trim();
                }
            }
            var objects = new Dictionary<string, GameObject>();
            var transforms = new Dictionary<string, (Transform t, string father)>();
            foreach (var d in docs)
                if (d.Class == 1)
                {
                    var g = new GameObject(d.Fields.TryGetValue("m_Name", out var n) ? n : "GameObject") { asset = true };
                    Engine.Unregister(g);
                    if (d.Fields.TryGetValue("m_Layer", out var layer)) g.layer = int.Parse(layer);
                    if (d.Fields.TryGetValue("m_IsActive", out var act)) g.SetActiveRaw(act != "0");
                    objects[d.Id] = g;
                }
            GameObject root = null;
            foreach (var d in docs)
            {
                if (!objects.TryGetValue(Ref(d, "m_GameObject"), out var g)) continue;
                // A mesh filter is added without its mesh, since the reference is not read, and
                // documents of any other class than these three are skipped, so the prefab's other
                // components are missing where Unity's prefab keeps them.
                if (d.Class == 33) { g.AddComponent<MeshFilter>(); continue; }
                if (d.Class != 4) continue;
                var t = g.transform;
                t.localPosition = V3(d, "m_LocalPosition", Vector3.zero);
                var q = V4(d, "m_LocalRotation");
                t.localRotation = new Quaternion(q.x, q.y, q.z, q.w);
                t.localScale = V3(d, "m_LocalScale", Vector3.one);
                transforms[d.Id] = (t, Ref(d, "m_Father"));
            }
            foreach (var (t, father) in transforms.Values)
                if (transforms.TryGetValue(father, out var p)) t.SetParentRaw(p.t);
                else root = t.gameObject;
            return root;
        }

        static string Ref(Doc d, string key)
        {
            if (!d.Fields.TryGetValue(key, out var v)) return "";
            int i = v.IndexOf("fileID:");
            if (i < 0) return "";
            var s = v.Substring(i + 7).Trim().TrimEnd('}').Split(',')[0].Trim();
            return s;
        }
        static float Part(string v, string k, float dflt)
        {
            foreach (var part in v.Trim('{', '}').Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && kv[0].Trim() == k) return float.Parse(kv[1].Trim(), CultureInfo.InvariantCulture);
            }
            return dflt;
        }
        static Vector3 V3(Doc d, string key, Vector3 dflt)
            => d.Fields.TryGetValue(key, out var v) ? new Vector3(Part(v, "x", dflt.x), Part(v, "y", dflt.y), Part(v, "z", dflt.z)) : dflt;
        static Vector4 V4(Doc d, string key)
            => d.Fields.TryGetValue(key, out var v) ? new Vector4(Part(v, "x", 0f), Part(v, "y", 0f), Part(v, "z", 0f), Part(v, "w", 1f)) : new Vector4(0f, 0f, 0f, 1f);
    }
}
