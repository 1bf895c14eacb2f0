// Stand-in for UnityEngine.GameObject (Unity engine): active state, layer, tag, components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        bool activeSelfFlag = true;
        internal int sceneHandle;
        internal bool destroying;
        // A prefab asset: in no scene, never active in the hierarchy, copied by Instantiate.
        internal bool asset;
        int layerValue;
        string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            Engine.Register(this);
            var t = components.FirstOrDefault(c => typeof(Transform).IsAssignableFrom(c)) ?? typeof(Transform);
            tr = (Transform)Engine.NewComponent(t, this);
            this.components.Add(tr);
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        // Used by Instantiate: an object with its transform, to be filled.
        internal GameObject(string name, Transform transformCopy, int scene)
        {
            this.name = name;
            sceneHandle = scene;
            Engine.Register(this);
            tr = transformCopy;
            components.Add(tr);
        }

        public Transform transform => tr;
        /// <summary>
        /// Any int is stored as the layer here. Unity accepts only 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get => layerValue; set => layerValue = value; }
        /// <summary>
        /// Any string is stored as the tag and compared as is. Unity rejects setting a tag that is
        /// not defined in the project.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value; }
        public bool CompareTag(string t) => tagValue == t;
        public bool isStatic { get; set; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (var t = tr; t != null; t = t.parentT) if (!t.go.activeSelfFlag || t.go.asset) return false;
                return true;
            }
        }

        internal void MoveToScene(int handle)
        {
            sceneHandle = handle;
            foreach (Transform c in tr.children) c.go.MoveToScene(handle);
        }

        internal void SetActiveRaw(bool value) => activeSelfFlag = value;

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActiveChanged(this, now);
        }

        /// <summary>
        /// Only an exact name match is found here. Unity's Find also accepts a path through the
        /// hierarchy with '/' separators.
        /// </summary>
        public static GameObject Find(string name)
            => Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type) => Engine.CreatePrimitive(type);

        // ---------- components ----------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(tr)) return null;
                var nt = (Transform)Engine.NewComponent(type, this);
                nt.TakeOver(tr);
                components[components.IndexOf(tr)] = nt;
                tr.destroyed = true;
                tr = nt;
                return nt;
            }
            // Only the first type a RequireComponent names is added here. Unity also adds the
            // second and third types it can name.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = Engine.NewComponent(type, this);
            components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => ChildComponents<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => ChildComponents<T>(false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ChildComponents<T>(includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal IEnumerable<T> ChildComponents<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray()) if (!c.destroyed && c is T t) yield return t;
            foreach (var child in tr.children.ToArray())
                if (includeInactive || child.go.activeSelfFlag)
                    foreach (var t in child.go.ChildComponents<T>(includeInactive)) yield return t;
        }

        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            if (activeInHierarchy) Engine.HierarchyActiveChanged(this, false);
            destroying = true;
            foreach (var child in tr.children.ToArray()) child.go.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            tr.SetParentRaw(null);
            destroyed = true;
            Engine.Unregister(this);
        }
    }
}
