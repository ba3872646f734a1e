// Stand-in for UnityEngine.Transform: a parent/child hierarchy with local position, rotation and
// scale composed through the parents.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(localRotation) * ((m_parent == null ? point : m_parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == m_parent) return;
            var pos = position;
            var rot = rotation;
            Hierarchy.ChangeActivation(gameObject, () =>
            {
                m_parent?.m_children.Remove(this);
                m_parent = parent;
                parent?.m_children.Add(this);
            });
            // With worldPositionStays only world position and rotation are restored here, while
            // Unity also adjusts localScale to keep the world scale.
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t?.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.m_parent)
                if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }
}
