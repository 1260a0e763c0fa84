// Stand-in for Unity (UnityEngine physics: Collider and its kinds, CharacterController, Rigidbody, Physics, Ray,
// RaycastHit): no simulation runs; colliders and bodies keep their settings and every query answers as an empty scene.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }

    public struct RaycastHit
    {
        private Collider _collider;

        public Collider collider => _collider;
        public Transform transform => _collider != null ? _collider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Colliders without a shape of their own (mesh, character) are a point at their transform.
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // No physics shapes are built, so a ray meets nothing.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        // World bounds of a local box: the eight corners taken through the transform.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            if (transform == null) return new Bounds(center, size);
            Vector3 e = size * 0.5f;
            var result = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(transform.TransformPoint(center + corner));
            }
            return result;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        public override Bounds bounds => WorldBox(center, size);

        // Clamp in the box's own space, so a rotated box gives its true surface point.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (transform == null) return new Bounds(center, size).ClosestPoint(position);
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 e = size * 0.5f;
            var clamped = new Vector3(
                Mathf.Clamp(local.x, center.x - Math.Abs(e.x), center.x + Math.Abs(e.x)),
                Mathf.Clamp(local.y, center.y - Math.Abs(e.y), center.y + Math.Abs(e.y)),
                Mathf.Clamp(local.z, center.z - Math.Abs(e.z), center.z + Math.Abs(e.z)));
            return transform.TransformPoint(clamped);
        }
    }

    public class SphereCollider : Collider { }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                float d = radius * 2f, h = Math.Max(height, d);
                var size = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
                return WorldBox(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class CharacterController : Collider
    {
        public bool detectCollisions { get; set; } = true;
        public float height { get; set; } = 2f;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
    }

    // Every query answers as an empty scene: no hit, no overlap.
    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~4;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask,
            QueryTriggerInteraction queryTriggerInteraction) => false;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;
    }
}
