// Stand-in for UnityEngine's physics (not the real engine): colliders and rigidbodies are plain state holders (nothing is
// simulated); raycasts are real ray/box math over the live, enabled colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public partial struct RaycastHit
    {
        private Collider _collider;
        private float _distance;

        internal RaycastHit(Collider collider, float distance) { _collider = collider; _distance = distance; }

        public Collider collider => _collider;
        public float distance => _distance;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit hit in Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction))
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 1e-12f) return hits;
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider.Created.RemoveAll(c => c == null);
            foreach (Collider c in Collider.Created)
            {
                if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy || !c.gameObject.scene.IsValid() || (c.isTrigger && !hitTriggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Intersect(ray, out float distance) && distance <= maxDistance) hits.Add(new RaycastHit(c, distance));
            }
            return hits;
        }

        // Ray against an axis-aligned box (slab test); as in the engine, a ray starting inside the box does not hit it.
        internal static bool IntersectBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Mathf.Abs(d) < 1e-12f) { if (o < lo || o > hi) { distance = 0f; return false; } continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            distance = near;
            return far >= near && near >= 0f;
        }
    }

    public partial class Collider
    {
        internal static readonly List<Collider> Created = new List<Collider>();
        private bool _enabled = true;

        public Collider() { Created.Add(this); }

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;

        // A collider of no particular shape is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal virtual bool Intersect(Ray ray, out float distance)
        {
            Bounds b = bounds;
            return Physics.IntersectBox(ray.origin, ray.direction, b.min, b.max, out distance);
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => Renderer.WorldBounds(transform, new Bounds(center, size));

        // Tested in the box's own space: the local ray is an affine image of the world ray, so its parameter is the world distance.
        internal override bool Intersect(Ray ray, out float distance)
        {
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
            return Physics.IntersectBox(origin, direction, center - size * 0.5f, center + size * 0.5f, out distance);
        }
    }

    public partial class Rigidbody
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;

        /// <summary>
        /// Unlike Unity, where setting Rigidbody.position updates the transform only after the next
        /// physics step, this stub reads and writes the transform directly, so the change shows at
        /// once.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}
