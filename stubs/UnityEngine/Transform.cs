// Stand-in for UnityEngine's Transform (not the real engine): parent/children and local position/rotation/scale;
// world values compose the parents' translation, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Scales multiply axis by axis, ignoring parent rotations; Unity derives lossyScale from
        /// the world matrix, so under a rotated, unevenly scaled parent the two differ.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = _localRotation * Vector3.Scale(_localScale, point) + _localPosition;
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent != null) point = _parent.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(_localRotation) * (point - _localPosition), _localScale);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
            => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (SetParentCore(p, worldPositionStays)) EngineHost.Refresh(gameObject);
        }

        // Re-links the hierarchy without lifecycle calls; a child takes its new parent's scene.
        internal bool SetParentCore(Transform p, bool worldPositionStays)
        {
            if (p == _parent || p != null && p.IsChildOf(this)) return false;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                _localScale = p == null ? scale : Divide(scale, p.lossyScale);
            }
            if (p != null) gameObject.SetSceneRecursive(p.gameObject.scene);
            return true;
        }

        internal void CopyLocal(Transform from)
        {
            _localPosition = from._localPosition;
            _localRotation = from._localRotation;
            _localScale = from._localScale;
        }

        internal override void DestroyNow() { }
    }
}
