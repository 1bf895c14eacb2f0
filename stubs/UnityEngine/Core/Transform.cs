// Stand-in for UnityEngine.Transform (Unity engine): parenting with real local and world matrices.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        Matrix4x4 l2w;
        bool dirty = true;

        void Changed()
        {
            if (dirty) return;
            dirty = true;
            foreach (var c in children) c.Changed();
        }
        internal virtual void OnTransformChanged() { }

        // A transform that replaces this one (AddComponent<RectTransform>) takes its place.
        internal void TakeOver(Transform old)
        {
            lp = old.lp; lr = old.lr; ls = old.ls;
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentT = this;
            old.children.Clear();
            Changed();
        }

        public Vector3 localPosition { get => lp; set { lp = value; Changed(); } }
        public Quaternion localRotation { get => lr; set { lr = Norm(value); Changed(); } }
        static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-12f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        public Vector3 localScale { get => ls; set { ls = value; Changed(); } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (dirty)
                {
                    var local = Matrix4x4.TRS(lp, lr, ls);
                    l2w = parentT != null ? parentT.localToWorldMatrix * local : local;
                    dirty = false;
                }
                return l2w;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get { var m = localToWorldMatrix; return new Vector3(m.m03, m.m13, m.m23); }
            set => localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                // Scales are multiplied axis by axis, ignoring rotation; Unity derives lossyScale
                // from the world matrix, so the two differ under a rotated, non-uniformly scaled
                // parent.
                var p = parentT != null ? parentT.lossyScale : Vector3.one;
                return new Vector3(p.x * ls.x, p.y * ls.y, p.z * ls.z);
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; Changed(); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---------- hierarchy ----------
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        // Transforms in this transform's whole hierarchy (its root and everything under it).
        public int hierarchyCount => Count(root);
        static int Count(Transform t) { int n = 1; foreach (var c in t.children) n += Count(c); return n; }
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }
        /// <summary>
        /// A root reports 0 here, while in Unity a root's index is its place among its scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // Roots cannot be reordered here, while Unity moves a root within its scene's root
            // list.
            if (parentT == null) return;
            var l = parentT.children; l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform found = null;
                foreach (var c in t.children) if (c.go.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            if (p != null && p.IsChildOf(this)) return;
            Vector3 wp = default; Quaternion wr = default; Vector3 ws = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            bool wasActive = go.activeInHierarchy;
            SetParentRaw(p);
            if (p != null && go.sceneHandle != p.go.sceneHandle) go.MoveToScene(p.go.sceneHandle);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Changed();
            OnTransformChanged();
            bool isActive = go.activeInHierarchy;
            if (wasActive != isActive) Engine.HierarchyActiveChanged(go, isActive);
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-9f ? a : a / b;

        internal void SetParentRaw(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            Changed();
        }

        internal override void CopyState(Component source, Func<object, object> remap)
        {
            var s = (Transform)source;
            lp = s.lp; lr = s.lr; ls = s.ls; dirty = true;
        }

        /// <summary>
        /// Destroying a Transform here takes its GameObject with it, whereas Unity refuses to
        /// destroy a Transform, logs an error and leaves the object in place.
        /// </summary>
        internal override void DestroyNow()
        {
            // A transform goes only with its GameObject.
            if (go != null && !go.destroyed && !go.destroying && go.tr == this) { go.DestroyNow(); return; }
            base.DestroyNow();
        }
    }
}
