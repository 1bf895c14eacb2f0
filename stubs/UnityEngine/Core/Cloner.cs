// Stand-in for the Unity engine's Instantiate: copies a whole hierarchy with its components, as
// Unity's serializer would, and remaps references that point inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var m = map;
            int scene = parent != null ? parent.gameObject.sceneHandle : SceneManagement.SceneManager.GetActiveScene().handle;
            var root = Build(src, scene, m);
            root.name = src.name + "(Clone)";
            Func<object, object> remap = o => o != null && m.TryGetValue(o, out var r) ? r : o;
            foreach (var kv in m)
                if (kv.Key is Component sc && !(sc is Transform)) ((Component)kv.Value).CopyState(sc, remap);
                else if (kv.Key is Transform st) ((Transform)kv.Value).CopyState(st, remap);

            var rt = root.transform;
            var srt = src.transform;
            if (pos.HasValue)
            {
                rt.SetParentRaw(parent);
                rt.position = pos.Value;
                rt.rotation = rot.Value;
            }
            else if (parent == null)
            {
                rt.position = srt.position;
                rt.rotation = srt.rotation;
            }
            else if (worldStays)
            {
                rt.position = srt.position; rt.rotation = srt.rotation;
                rt.SetParentRaw(null);
                var wp = srt.position; var wr = srt.rotation;
                rt.SetParentRaw(parent);
                rt.rotation = wr; rt.position = wp;
            }
            else rt.SetParentRaw(parent);
            rt.OnTransformChanged();
            if (root.activeInHierarchy) Engine.HierarchyActiveChanged(root, true);
            return root;
        }

        static GameObject Build(GameObject src, int scene, Dictionary<object, object> map)
        {
            var t = (Transform)Activator.CreateInstance(src.transform.GetType(), true);
            var g = new GameObject(src.name, t, scene);
            t.go = g;
            g.SetActiveRaw(src.activeSelf);
            g.layer = src.layer; g.tag = src.tag; g.isStatic = src.isStatic;
            map[src] = g; map[src.transform] = t;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = Engine.NewComponent(c.GetType(), g);
                g.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children)
            {
                var cg = Build(child.go, scene, map);
                cg.transform.SetParentRaw(t);
            }
            return g;
        }

        // ---------- engine components: every field ----------
        internal static void CopyAllFields(object from, object to, Func<object, object> remap)
        {
            for (var k = from.GetType(); k != null && k != typeof(Component) && k != typeof(Object); k = k.BaseType)
            {
                if (k == typeof(Behaviour)) { ((Behaviour)to).enabledRaw = ((Behaviour)from).enabledRaw; break; }
                if (k == typeof(MonoBehaviour)) continue;
                foreach (var f in k.GetFields(Inst))
                {
                    if (f.IsStatic || f.IsLiteral) continue;
                    bool engine = k.Assembly == typeof(Object).Assembly;
                    if (!engine && !Serialized(f)) continue;
                    f.SetValue(to, engine ? Shallow(f.GetValue(from), remap) : Deep(f.GetValue(from), remap, f.FieldType));
                }
            }
        }

        static object Shallow(object v, Func<object, object> remap)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return remap(o);
                case Array a:
                    var na = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < na.Length; i++) na.SetValue(remap(na.GetValue(i)), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(remap(e));
                    return nl;
                default: return v;
            }
        }

        // ---------- game scripts: Unity's serialization rules ----------
        static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized) return false;
            if (f.GetCustomAttribute<SerializeField>() != null) return SerializableType(f.FieldType);
            if (!f.IsPublic || f.GetCustomAttribute<CompilerGeneratedAttribute>() != null) return false;
            return SerializableType(f.FieldType);
        }
        static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable && (t.IsClass || t.IsValueType);
        }
        static object Deep(object v, Func<object, object> remap, Type declared)
        {
            switch (v)
            {
                // A null value stays null here, even for a field whose type is a serializable game
                // class. Unity's Instantiate gives such a field a new instance instead, because
                // its serializer does not keep null for those fields.
                case null: return null;
                case Object o: return remap(o);
                case string _: return v;
                case Array a:
                    var et = a.GetType().GetElementType();
                    var na = Array.CreateInstance(et, a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Deep(a.GetValue(i), remap, et), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    var lt = v.GetType().GetGenericArguments()[0];
                    foreach (var e in l) nl.Add(Deep(e, remap, lt));
                    return nl;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return v;
            // A [Serializable] class or struct of the game: its serialized fields, deep.
            var copy = t.IsValueType ? Activator.CreateInstance(t) : RuntimeHelpers.GetUninitializedObject(t);
            if (!t.IsValueType) { try { copy = Activator.CreateInstance(t, true); } catch (MissingMethodException) { } }
            for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
                foreach (var f in k.GetFields(Inst))
                    if (!f.IsStatic && !f.IsLiteral && Serialized(f)) f.SetValue(copy, Deep(f.GetValue(v), remap, f.FieldType));
            return copy;
        }
    }
}
