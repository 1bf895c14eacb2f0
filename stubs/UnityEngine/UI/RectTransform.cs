// Stand-in for UnityEngine.RectTransform (Unity engine): anchors, pivot and size resolved against
// the parent's rect. The anchored position drives localPosition: it is kept when the parent's rect
// changes, and a localPosition set directly moves it.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 size = new Vector2(100f, 100f);
        // The anchored position, valid while localPosition is still the one it was pushed as.
        Vector2 ap;
        Vector3 pushed;
        bool synced;

        public Vector2 anchorMin { get => aMin; set { if (!Eq(value, aMin)) Reshape(value, aMax, piv, size, anchoredPosition); } }
        public Vector2 anchorMax { get => aMax; set { if (!Eq(value, aMax)) Reshape(aMin, value, piv, size, anchoredPosition); } }
        public Vector2 pivot { get => piv; set { if (!Eq(value, piv)) Reshape(aMin, aMax, value, size, anchoredPosition); } }
        public Vector2 sizeDelta { get => size; set { if (!Eq(value, size)) Reshape(aMin, aMax, piv, value, anchoredPosition); } }
        public Vector2 anchoredPosition
        {
            get
            {
                var lp = localPosition;
                if (!synced || !Same(lp, pushed))
                {
                    var r = AnchorRef();
                    ap = new Vector2(lp.x - r.x, lp.y - r.y);
                    pushed = lp;
                    synced = true;
                }
                return ap;
            }
            set => Push(value);
        }
        // The lower-left corner relative to the lower-left anchor, and the upper-right corner
        // relative to the upper-right anchor.
        public Vector2 offsetMin
        {
            get { var p = anchoredPosition; return new Vector2(p.x - size.x * piv.x, p.y - size.y * piv.y); }
            set
            {
                var o = value - offsetMin;
                var p = anchoredPosition;
                Reshape(aMin, aMax, piv, size - o, new Vector2(p.x + o.x * (1f - piv.x), p.y + o.y * (1f - piv.y)));
            }
        }
        public Vector2 offsetMax
        {
            get { var p = anchoredPosition; return new Vector2(p.x + size.x * (1f - piv.x), p.y + size.y * (1f - piv.y)); }
            set
            {
                var o = value - offsetMax;
                var p = anchoredPosition;
                Reshape(aMin, aMax, piv, size + o, new Vector2(p.x + o.x * piv.x, p.y + o.y * piv.y));
            }
        }
        // In local space: the pivot is the origin.
        public Rect rect => RectIn(ParentSize(parentT));

        // ---------- internal ----------
        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        static bool Eq(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        static Vector2 ParentSize(Transform p) => p is RectTransform r ? r.rect.size : Vector2.zero;
        internal bool Stretched => aMin.x != aMax.x || aMin.y != aMax.y;

        internal Rect RectIn(Vector2 parentSize)
        {
            float w = parentSize.x * (aMax.x - aMin.x) + size.x, h = parentSize.y * (aMax.y - aMin.y) + size.y;
            return new Rect(-piv.x * w, -piv.y * h, w, h);
        }

        // Where the pivot sits in the parent's space when the anchored position is zero.
        Vector2 AnchorRef()
        {
            if (!(parentT is RectTransform p)) return Vector2.zero;
            var pr = p.rect;
            return new Vector2(pr.x + pr.width * (aMin.x + (aMax.x - aMin.x) * piv.x),
                               pr.y + pr.height * (aMin.y + (aMax.y - aMin.y) * piv.y));
        }

        void Push(Vector2 v)
        {
            ap = v;
            var r = AnchorRef();
            var lp = localPosition;
            lp.x = r.x + v.x; lp.y = r.y + v.y;
            pushed = lp;
            synced = true;
            if (!Same(lp, localPosition)) localPosition = lp;
        }

        // Children keep their anchored positions when this rect changes; a child's own children
        // move only if its size follows this one (anchors apart).
        static void SyncChildren(Transform t)
        {
            foreach (var c in t.children)
                if (c is RectTransform r) { _ = r.anchoredPosition; if (r.Stretched) SyncChildren(r); }
        }
        static void RestoreChildren(Transform t)
        {
            foreach (var c in t.children)
                if (c is RectTransform r) { r.Push(r.anchoredPosition); if (r.Stretched) RestoreChildren(r); }
        }

        void Reshape(Vector2 nMin, Vector2 nMax, Vector2 nPivot, Vector2 nSize, Vector2 nPos)
        {
            SyncChildren(this);
            var before = rect;
            aMin = nMin; aMax = nMax; piv = nPivot; size = nSize;
            Push(nPos);
            if (rect != before) RestoreChildren(this);
        }

        // Size along one axis, keeping the anchors (used by the layout components).
        internal void SetSize(int axis, float value)
        {
            var ps = ParentSize(parentT);
            var s = size;
            if (axis == 0) s.x = value - ps.x * (aMax.x - aMin.x); else s.y = value - ps.y * (aMax.y - aMin.y);
            sizeDelta = s;
        }
        internal void Set(Vector2 nMin, Vector2 nMax, Vector2 nPivot, Vector2 nSize, Vector2 nPos)
        {
            if (Eq(nMin, aMin) && Eq(nMax, aMax) && Eq(nPivot, piv) && Eq(nSize, size) && Eq(nPos, anchoredPosition)) return;
            Reshape(nMin, nMax, nPivot, nSize, nPos);
        }

        // After SetParent: the anchored position stays (worldPositionStays false), unless the
        // transform was moved to keep its world place; children follow this rect's new size.
        internal override void OnTransformChanged()
        {
            if (synced && Same(localPosition, pushed)) Push(ap);
            else { synced = false; _ = anchoredPosition; }
            RestoreChildren(this);
        }

        internal override void CopyState(Component source, Func<object, object> remap)
        {
            base.CopyState(source, remap);
            var s = (RectTransform)source;
            aMin = s.aMin; aMax = s.aMax; piv = s.piv; size = s.size;
            ap = s.ap; pushed = s.pushed; synced = s.synced;
        }
    }
}
