// Stand-in for the Unity engine's physics: colliders as world boxes that rays hit, rigidbodies that
// hold their values (nothing is simulated), a layer collision matrix, and collisions as messages.
using System;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezeRotationY = 32, FreezeRotationZ = 64 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// In this stub a plain Collider is a box of zero size at its transform's position. In
        /// Unity, bounds covers the collider's actual shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds { min = transform.position, max = transform.position };

        /// <summary>
        /// The ray is tested against the world box from bounds, not the collider's shape, so a
        /// rotated box is hit anywhere within its axis-aligned hull. A ray that starts inside the
        /// box counts as a hit at distance 0 with a zero normal. Unity does not detect colliders
        /// that contain the ray's origin.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Bounds b = bounds;
            float near = 0f, far = maxDistance;
            var normal = Vector3.zero;
            for (var axis = 0; axis < 3; axis++)
            {
                float o = Axis(ray.origin, axis), d = Axis(ray.direction, axis), lo = Axis(b.min, axis), hi = Axis(b.max, axis);
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = Vector3.zero; Set(ref normal, axis, d > 0 ? -1 : 1); }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            hit = new RaycastHit { point = ray.origin + ray.direction * near, normal = normal, distance = near, collider = this };
            return true;
        }

        private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        private static void Set(ref Vector3 v, int i, float f) { if (i == 0) v.x = f; else if (i == 1) v.y = f; else v.z = f; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>The world box round the collider's eight corners.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 min = Vector3.one * float.MaxValue, max = -min;
                for (var i = 0; i < 8; i++)
                {
                    var corner = transform.TransformPoint(Vector3.Scale(size, new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f)));
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }
                return new Bounds { min = min, max = max };
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; }
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        /// <summary>A touch of the collider at the given points.</summary>
        public Collision(Collider collider, params Vector3[] points)
        {
            rigidbody = collider.attachedRigidbody;
            transform = collider.transform;
            contacts = points.Select(p => new ContactPoint { point = p }).ToArray();
        }

        public Rigidbody rigidbody { get; }
        public Transform transform { get; }
        public ContactPoint[] contacts { get; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        private static readonly bool[,] ignored = new bool[32, 32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignored[layer1, layer2];
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => ignored[layer1, layer2] = ignored[layer2, layer1] = ignore;

        /// <summary>Every enabled collider on an active object whose world box the ray meets within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            return Resources.FindObjectsOfTypeAll<Collider>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & 1 << c.gameObject.layer) != 0)
                .Select(c => c.Raycast(ray, out var hit, maxDistance) ? hit : (RaycastHit?)null)
                .Where(h => h.HasValue).Select(h => h.Value).ToArray();
        }
    }
}
