// Stand-in for the Unity engine: Transform, a real hierarchy of local position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        /// <summary>
        /// parent can only be read here and is changed through SetParent. Unity also lets it be
        /// assigned, which acts as SetParent with worldPositionStays true.
        /// </summary>
        public Transform parent => _parent;
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, where Unity
        /// throws UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 up => rotation * new Vector3(0, 1, 0);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        /// <summary>
        /// With worldPositionStays the world position, rotation and (approximately, as Unity) scale
        /// are kept; otherwise the local values are. Activation messages follow a change of
        /// activeInHierarchy.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = LossyScale();
            Quaternion rot = rotation;
            bool wasActive = go.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? new Vector3(1, 1, 1) : p.LossyScale();
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (go.inScene && wasActive != go.activeInHierarchy) go.Propagate(!wasActive);
        }

        /// <summary>
        /// Unity exposes this as the public lossyScale property; here it is private.
        /// </summary>
        Vector3 LossyScale()
        {
            var s = localScale;
            if (_parent == null) return s;
            var ps = _parent.LossyScale();
            return new Vector3(s.x * ps.x, s.y * ps.y, s.z * ps.z);
        }

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.x != 0 || d.y != 0 || d.z != 0) rotation = Quaternion.LookRotation(d);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            var r = localRotation * new Vector3(v.x * localScale.x, v.y * localScale.y, v.z * localScale.z);
            return _parent == null ? r : _parent.TransformVector(r);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        internal Matrix4x4 LocalToWorld() => Matrix4x4.FromColumns(TransformVector(new Vector3(1, 0, 0)),
            TransformVector(new Vector3(0, 1, 0)), TransformVector(new Vector3(0, 0, 1)), position);

        internal Matrix4x4 WorldToLocal()
        {
            var o = InverseTransformPoint(new Vector3(0, 0, 0));
            return Matrix4x4.FromColumns(InverseTransformPoint(new Vector3(1, 0, 0)) - o,
                InverseTransformPoint(new Vector3(0, 1, 0)) - o, InverseTransformPoint(new Vector3(0, 0, 1)) - o, o);
        }
    }
}
