// Stand-in for UnityEngine.Object (Unity engine): Unity's null rules, Destroy at the end of the
// frame, Instantiate of a whole hierarchy, Find by type, DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None, HideInHierarchy, HideInInspector, DontSaveInEditor, NotEditable, DontSaveInBuild, DontUnloadUnusedAsset, DontSave, HideAndDontSave }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId = 1;
        readonly int id = nextId++;
        internal bool destroyed, pendingDestroy;
        string objName = "";

        public string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // What Destroy takes down: overridden by GameObject and Component.
        internal virtual void DestroyNow() { destroyed = true; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { Engine.Later(t, () => Destroy(obj)); return; }
            if (obj.pendingDestroy) return;
            obj.pendingDestroy = true;
            Engine.PendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed either way; Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Alive(obj)) obj.DestroyNow();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object takes its whole root hierarchy along here, where Unity applies
            // DontDestroyOnLoad only to root objects and warns otherwise.
            go.transform.root.gameObject.MoveToScene(SceneManagement.Scene.DontDestroy);
        }

        // ---------- Instantiate ----------
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("Instantiate was given no object (null or destroyed) to copy.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).gameObject;
                var copy = Cloner.CloneHierarchy(src, parent, worldStays, pos, rot, out var map);
                return original is GameObject ? copy : (Object)map[original];
            }
            var clone = original.ShallowCopy();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        // Assets (meshes, materials, textures...) copy their own state.
        internal virtual Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            typeof(Object).GetField("id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(o, nextId++);
            o.AfterClone();
            return o;
        }
        internal virtual void AfterClone() { }

        // ---------- Find ----------
        static IEnumerable<T> Live<T>(bool inactive) where T : Object
        {
            foreach (var go in Engine.AllGameObjects())
            {
                if (!inactive && !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is T t && !c.destroyed) yield return t;
                if (go is T g) yield return g;
            }
        }
        static T[] Sorted<T>(IEnumerable<T> e, FindObjectsSortMode m) where T : Object
            => m == FindObjectsSortMode.InstanceID ? e.OrderBy(o => o.GetInstanceID()).ToArray() : e.ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted(Live<T>(false), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sorted(Live<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live<T>(includeInactive).ToArray();
        public static Object FindObjectOfType(Type type) => Live<Object>(false).FirstOrDefault(type.IsInstanceOfType);
    }
}
