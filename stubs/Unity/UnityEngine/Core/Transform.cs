// Stand-in for Unity's Transform (engine host): local position/rotation/scale, parenting and world-space conversions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 lp = Vector3.zero, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent is null ? lp : m_Parent.TransformPoint(lp);
            set => lp = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent is null ? lr : m_Parent.rotation * lr;
            set => lr = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Scales are multiplied axis by axis and rotation is ignored, so with a rotated parent and
        /// non-uniform scale the result differs from Unity's lossyScale, which takes rotation into
        /// account.
        /// </summary>
        public Vector3 lossyScale => m_Parent is null ? ls : Vector3.Scale(m_Parent.lossyScale, ls);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var r = lr * Vector3.Scale(ls, p) + lp;
            return m_Parent is null ? r : m_Parent.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(lr) * ((m_Parent is null ? p : m_Parent.InverseTransformPoint(p)) - lp);
            return Vector3.Scale(l, Inv(ls));
        }
        static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Rotate(Quaternion.AngleAxis(angle, axis), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Rotate(Quaternion.Euler(eulers), relativeTo);
        void Rotate(Quaternion q, Space relativeTo)
        {
            if (relativeTo == Space.Self) lr = lr * q;
            else rotation = q * rotation;
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_Children.Find(c => c.m_Go.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            for (var t = p; t is not null; t = t.m_Parent) if (ReferenceEquals(t, this)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            var sc = m_Go.SceneOf();
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            if (p is null) m_Go.sceneData = sc;
            else p.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                ls = p is null ? ws : Vector3.Scale(ws, Inv(p.lossyScale));
            }
            // Only Awake, OnEnable and OnDisable follow here; OnTransformParentChanged and
            // OnTransformChildrenChanged, which Unity sends, are not sent.
            Runtime.RefreshTree(m_Go);
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }
}
