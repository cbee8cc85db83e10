// Stand-in for the Unity engine (UnityEngine): Transform (hierarchy, position through the parent chain by
// translation and scale; rotation is carried but not applied to children's positions), RectTransform (rect
// from anchors, sizeDelta, pivot and the parent's rect) and Rect.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public virtual Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }

        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Vector3 lossyScale { get { return (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }

        public Vector3 position
        {
            get { return (object)m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 up { get { return rotation * Vector3.up; } }

        /// <summary>
        /// Unlike Unity's TransformPoint, which also applies the rotation, this returns position +
        /// lossyScale × point: position (1,0,0), scale 2 and point (0,3,0) give (1,6,0).
        /// </summary>
        public Vector3 TransformPoint(Vector3 position) { return this.position + Vector3.Scale(lossyScale, position); }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 d = position - this.position, s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : d.x / s.x, s.y == 0f ? 0f : d.y / s.y, s.z == 0f ? 0f : d.z / s.z);
        }

        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            bool wasActive = m_GameObject.activeInHierarchy;
            Attach(parent);
            if (worldPositionStays)
            {
                var ps = (object)parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(ps.x == 0f ? 0f : s.x / ps.x, ps.y == 0f ? 0f : s.y / ps.y, ps.z == 0f ? 0f : s.z / ps.z);
                position = p;
                rotation = r;
            }
            if (wasActive != m_GameObject.activeInHierarchy) m_GameObject.Propagate(!wasActive);
        }

        internal void Attach(Transform parent)
        {
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if ((object)parent != null) parent.m_Children.Add(this);
        }

        /// <summary>AddComponent(typeof(RectTransform)) on a plain GameObject: the transform becomes a RectTransform in place.</summary>
        internal static void MakeRect(GameObject go)
        {
            var old = go.m_Transform;
            var rt = new RectTransform { m_GameObject = go, m_Parent = old.m_Parent, m_LocalPosition = old.m_LocalPosition, m_LocalRotation = old.m_LocalRotation, m_LocalScale = old.m_LocalScale };
            rt.m_Children.AddRange(old.m_Children);
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            if ((object)old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            go.m_Transform = rt;
            go.m_Components[0] = rt;
            old.DestroyBase();
        }

        public int childCount { get { return m_Children.Count; } }

        /// <summary>A child by name, or a descendant by a path of names separated by '/'; inactive ones included.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform found = null;
                foreach (var c in t.m_Children)
                    if (c.name == part) { found = c; break; }
                if ((object)found == null) return null;
                t = found;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; (object)t != null; t = t.m_Parent)
                if ((object)t == (object)parent) return true;
            return false;
        }

        /// <summary>
        /// Unlike Unity, where root transforms have an order among the scene's roots, a transform
        /// without a parent reports 0 here, and SetSiblingIndex leaves it unmoved.
        /// </summary>
        public int GetSiblingIndex() { return (object)m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if ((object)m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        /// <summary>Over a copy of the children, so the loop may reparent or destroy them.</summary>
        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; } }

        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; } }

        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }

        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; } }

        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; } }

        private Rect ParentRect { get { var p = m_Parent as RectTransform; return (object)p == null ? default(Rect) : p.rect; } }

        /// <summary>The rect in local space: its size from the anchors' span of the parent's rect plus sizeDelta, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                var p = ParentRect;
                float w = p.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float h = p.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        /// <summary>The point in the parent's rect that anchoredPosition is measured from (the anchors interpolated by the pivot).</summary>
        private Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                return new Vector2(p.x + p.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                                   p.y + p.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { var r = AnchorReference; return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z); }
            set { var r = AnchorReference; m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y); m_LocalPosition.z = value.z; }
        }

        /// <summary>The lower left edge relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set { var max = offsetMax; m_SizeDelta = max - value; m_AnchoredPosition = value + Vector2.Scale(m_SizeDelta, m_Pivot); }
        }

        /// <summary>The upper right edge relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set { var min = offsetMin; m_SizeDelta = value - min; m_AnchoredPosition = min + Vector2.Scale(m_SizeDelta, m_Pivot); }
        }

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public struct Rect
    {
        private float m_XMin, m_YMin, m_Width, m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public float x { get { return m_XMin; } set { m_XMin = value; } }

        public float y { get { return m_YMin; } set { m_YMin = value; } }

        public float width { get { return m_Width; } set { m_Width = value; } }

        public float height { get { return m_Height; } set { m_Height = value; } }

        /// <summary>
        /// Read-only in this stub. Unity's Rect also lets xMin, yMin, xMax and yMax be set, which
        /// moves that edge while the opposite one stays.
        /// </summary>
        public float xMin { get { return m_XMin; } }

        public float yMin { get { return m_YMin; } }

        public float xMax { get { return m_XMin + m_Width; } }

        public float yMax { get { return m_YMin + m_Height; } }

        public override string ToString() { return "(x:" + x.ToString("F2") + ", y:" + y.ToString("F2") + ", width:" + width.ToString("F2") + ", height:" + height.ToString("F2") + ")"; }
    }
}
