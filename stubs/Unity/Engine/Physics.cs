// Stand-in for Unity (UnityEngine physics: Collider and its kinds, CharacterController, Rigidbody, Physics, Ray,
// RaycastHit): no simulation runs (bodies keep their settings); the queries answer from the shapes of the enabled
// colliders on active objects in the scene (box, sphere, capsule; any other collider as its bounds), by plain geometry.
using System;
using System.Collections.Generic;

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

        public Collider collider
        {
            get => _collider;
            internal set => _collider = value;
        }

        public Transform transform => _collider != null ? _collider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        // Every collider made, so the queries can walk the scene's shapes.
        internal static readonly List<Collider> s_All = new List<Collider>();

        public Collider()
        {
            s_All.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Colliders without a shape of their own (character) are a point at their transform.
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // The collider alone, whatever its layer: a ray that starts inside it does not hit it.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray.origin, ray.direction, maxDistance, 0f, out float distance, out Vector3 normal) || distance <= 0f)
                return false;
            hitInfo = Physics.Hit(this, ray.origin + ray.direction * distance, normal, distance);
            return true;
        }

        internal bool InScene => !m_Destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;

        // A ray (direction of length 1) against the shape grown by radius: the distance along it and the surface
        // normal there. An origin inside the grown shape gives distance 0.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            Bounds b = bounds;
            if (b.size == Vector3.zero)
            {
                distance = 0f;
                normal = Vector3.zero;
                return false;
            }

            return Physics.CastBox(b.center, b.extents + Vector3.one * radius, Quaternion.identity, origin, direction, maxDistance,
                out distance, out normal);
        }

        // The walkable top of the shape nearest a point (a baked navmesh covers the tops of static boxes).
        internal virtual bool TopNearest(Vector3 position, out Vector3 point)
        {
            Bounds b = bounds;
            point = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(position.z, b.min.z, b.max.z));
            return b.size.x > 0f && b.size.z > 0f;
        }

        // World bounds of a local box through the collider's transform.
        internal Bounds WorldBox(Vector3 center, Vector3 size) =>
            transform != null ? transform.TransformBox(center, size) : new Bounds(center, size);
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

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 e = Vector3.Scale(size * 0.5f, scale);
            e = new Vector3(Math.Abs(e.x) + radius, Math.Abs(e.y) + radius, Math.Abs(e.z) + radius);
            return Physics.CastBox(transform.TransformPoint(center), e, transform.rotation, origin, direction, maxDistance,
                out distance, out normal);
        }

        // The face whose normal points most upward, when it is floor (normal.y at least 0.65).
        internal override bool TopNearest(Vector3 position, out Vector3 point)
        {
            Quaternion rotation = transform.rotation;
            Vector3[] axes = { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            int up = 0;
            for (int i = 1; i < 3; i++)
                if (Math.Abs(axes[i].y) > Math.Abs(axes[up].y))
                    up = i;
            point = Vector3.zero;
            if (Math.Abs(axes[up].y) < 0.65f)
                return false;

            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 e = size * 0.5f;
            float[] l = { local.x, local.y, local.z }, h = { Math.Abs(e.x), Math.Abs(e.y), Math.Abs(e.z) };
            for (int i = 0; i < 3; i++)
                l[i] = i == up ? (axes[up].y > 0f ? h[i] : -h[i]) : Mathf.Clamp(l[i], -h[i], h[i]);
            point = transform.TransformPoint(center + new Vector3(l[0], l[1], l[2]));
            return true;
        }
    }

    // Unity's sphere collider with its default shape: radius 0.5 about the transform, grown by its largest scale.
    public class SphereCollider : Collider
    {
        private float Radius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return 0.5f * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.position, Vector3.one * (Radius * 2f));

        public override Vector3 ClosestPoint(Vector3 position) => Physics.ClosestOnSegment(transform.position, transform.position, Radius, position);

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal) =>
            Physics.CastCapsule(transform.position, transform.position, Radius + radius, origin, direction, maxDistance, out distance, out normal);

        internal override bool TopNearest(Vector3 position, out Vector3 point)
        {
            point = Vector3.zero;
            return false;
        }
    }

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

        // The segment between the centres of the two end caps, and the radius, in world space.
        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 s = transform.lossyScale;
            float along = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float across = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z))
                : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * across;
            float half = Math.Max(0f, height * 0.5f * along - r);
            Vector3 c = transform.TransformPoint(center), dir = transform.rotation * axis;
            a = c - dir * half;
            b = c + dir * half;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Physics.ClosestOnSegment(a, b, r, position);
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Physics.CastCapsule(a, b, r + radius, origin, direction, maxDistance, out distance, out normal);
        }

        internal override bool TopNearest(Vector3 position, out Vector3 point)
        {
            point = Vector3.zero;
            return false;
        }
    }

    // A mesh collider is taken as its mesh's bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                Bounds local = sharedMesh.bounds;
                return WorldBox(local.center, local.size);
            }
        }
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

    // The queries walk the colliders in the scene: enabled, on an active object, on a layer in the mask; triggers
    // count unless the query ignores them (Unity's default is that queries hit triggers).
    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~4;

        // Unity has no end to an infinite ray; here it ends far beyond any scene.
        private const float FarAway = 100000f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        // The nearest hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Linecast(start, end, out _, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Quaternion inverse = Quaternion.Inverse(orientation);
            return Overlap(center, p =>
            {
                Vector3 local = inverse * (p - center);
                return center + orientation * new Vector3(Mathf.Clamp(local.x, -halfExtents.x, halfExtents.x),
                    Mathf.Clamp(local.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(local.z, -halfExtents.z, halfExtents.z));
            }, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(position, p => ClosestOnSegment(position, position, radius, p), layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        // ---- the scene's shapes ----

        internal static List<Collider> InScene(int layerMask, QueryTriggerInteraction triggers)
        {
            Collider.s_All.RemoveAll(c => c.m_Destroyed);
            var found = new List<Collider>();
            foreach (Collider c in Collider.s_All)
                if (c.InScene && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    found.Add(c);
            return found;
        }

        internal static RaycastHit Hit(Collider collider, Vector3 point, Vector3 normal, float distance) =>
            new RaycastHit { collider = collider, point = point, normal = normal, distance = distance };

        // Hits by distance. A ray starts outside what it hits; a sphere already touching a shape hits it at
        // distance 0 with a zero point, as Unity reports it.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask,
            QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude <= 0f || float.IsNaN(maxDistance))
                return hits;
            direction = direction.normalized;
            maxDistance = Math.Min(maxDistance, FarAway);
            foreach (Collider c in InScene(layerMask, triggers))
            {
                if (!c.Cast(origin, direction, maxDistance, radius, out float distance, out Vector3 normal))
                    continue;
                if (distance <= 0f)
                {
                    if (radius > 0f)
                        hits.Add(Hit(c, Vector3.zero, -direction, 0f));
                    continue;
                }

                hits.Add(Hit(c, origin + direction * distance - normal * radius, normal, distance));
            }

            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Two convex shapes meet when projecting back and forth between them closes the gap (each projection
        // step moves to the nearest point of one shape, which converges on the nearest pair).
        private static Collider[] Overlap(Vector3 start, Func<Vector3, Vector3> closestInQuery, int layerMask,
            QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (Collider c in InScene(layerMask, triggers))
            {
                Vector3 p = start;
                for (int i = 0; i < 64; i++)
                {
                    Vector3 q = c.ClosestPoint(p);
                    Vector3 next = closestInQuery(q);
                    if ((next - q).sqrMagnitude < 1e-8f)
                    {
                        found.Add(c);
                        break;
                    }

                    if ((next - p).sqrMagnitude < 1e-12f)
                        break;
                    p = next;
                }
            }

            return found.ToArray();
        }

        private static int Fill<T>(IList<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++)
                results[i] = found[i];
            return count;
        }

        // ---- geometry ----

        // A ray against an oriented box (centre, half extents, rotation): slabs in the box's own axes.
        internal static bool CastBox(Vector3 center, Vector3 extents, Quaternion rotation, Vector3 origin, Vector3 direction,
            float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 o = inverse * (origin - center), d = inverse * direction;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, ee = { extents.x, extents.y, extents.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f)
                {
                    if (Math.Abs(oo[i]) > ee[i])
                        return false;
                    continue;
                }

                float t1 = (-ee[i] - oo[i]) / dd[i], t2 = (ee[i] - oo[i]) / dd[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    axis = i;
                    side = dd[i] > 0f ? -1f : 1f;
                }

                exit = Math.Min(exit, far);
            }

            if (enter > exit || exit < 0f || enter > maxDistance)
                return false;
            if (enter <= 0f || axis < 0)
                return true;
            distance = enter;
            normal = rotation * new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
            return true;
        }

        // A ray against a capsule (the points within r of segment a-b; a sphere when a = b).
        internal static bool CastCapsule(Vector3 a, Vector3 b, float r, Vector3 origin, Vector3 direction, float maxDistance,
            out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if ((ClosestOnSegment(a, b, 0f, origin) - origin).sqrMagnitude <= r * r)
                return true;

            // March to the surface: each step is the distance to the capsule, which never overshoots it.
            float t = 0f;
            for (int i = 0; i < 256 && t <= maxDistance; i++)
            {
                Vector3 p = origin + direction * t;
                Vector3 axisPoint = ClosestOnSegment(a, b, 0f, p);
                float gap = (p - axisPoint).magnitude - r;
                if (gap < 1e-4f)
                {
                    distance = t;
                    normal = (p - axisPoint).normalized;
                    return true;
                }

                t += gap;
            }

            return false;
        }

        // The point of a capsule (segment a-b grown by r) nearest a position; a position inside is itself.
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, float r, Vector3 position)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axisPoint = a + ab * t, away = position - axisPoint;
            return away.magnitude <= r ? position : axisPoint + away.normalized * r;
        }
    }
}
