// Stand-in for the Unity engine's physics: colliders, rigidbodies, bounds and Physics queries answered from the live colliders' world bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct Bounds
    {
        private Vector3 m_center;
        private Vector3 m_extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_center = center;
            m_extents = size * 0.5f;
        }

        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 extents { get => m_extents; set => m_extents = value; }
        public Vector3 size { get => m_extents * 2f; set => m_extents = value * 0.5f; }
        public Vector3 min { get => m_center - m_extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_center + m_extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_extents = (max - min) * 0.5f;
            m_center = min + m_extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public void Expand(float amount) => m_extents += new Vector3(amount, amount, amount) * 0.5f;

        public bool Intersects(Bounds other)
        {
            Vector3 a0 = min, a1 = max, b0 = other.min, b1 = other.max;
            return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }

        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        // Slab test; distance is where the ray enters (0 when it starts inside).
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = 0f;
            float tMax = float.MaxValue;
            Vector3 lo = min;
            Vector3 hi = max;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i];
                float d = ray.direction[i];
                if (MathF.Abs(d) < 1e-8f)
                {
                    if (o < lo[i] || o > hi[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo[i] - o) / d;
                float t2 = (hi[i] - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = MathF.Max(tMin, t1);
                tMax = MathF.Min(tMax, t2);
                if (tMin > tMax) { distance = 0f; return false; }
            }
            distance = tMin;
            return true;
        }

        public override string ToString() => $"Center: {m_center}, Extents: {m_extents}";
    }

    public struct Ray
    {
        private Vector3 m_origin;
        private Vector3 m_direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_origin = origin;
            m_direction = direction.normalized;
        }

        public Vector3 origin { get => m_origin; set => m_origin = value; }
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Vector3 GetPoint(float distance) => m_origin + m_direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }

        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>();

        // World-space axis-aligned box around the collider.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds WorldBounds()
        {
            Bounds local = LocalBounds();
            Transform t = transform;
            Vector3 c = local.center;
            Vector3 e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(t.TransformPoint(c + corner));
            }
            return b;
        }

        /// <summary>
        /// Hits are tested against the world box rather than the collider's shape, so the corners
        /// of a sphere's or capsule's box report hits that Unity's Collider.Raycast would miss.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!bounds.IntersectRay(ray, out float d) || d > maxDistance) return false;
            hitInfo = Physics.MakeHit(this, ray, d);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// Transforming this box's corners makes the world box grow under rotation and follow
        /// non-uniform scale, while Unity keeps a sphere's bounds a cube sized by its largest scale
        /// axis.
        /// </summary>
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = MathF.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds() => sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
    }

    public class PhysicsMaterial : Object
    {
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity is only stored: no step integrates it or applies gravity, as Unity's simulation
        /// would.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }

    public class Joint : Component
    {
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Object o in Object.LiveObjects.ToArray())
            {
                if (o is not Collider c || !Object.IsAlive(c) || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>
        /// The normal is that of the box face nearest the hit point, not the surface normal of the
        /// collider's shape that Unity returns.
        /// </summary>
        internal static RaycastHit MakeHit(Collider c, Ray ray, float distance)
        {
            Vector3 point = ray.GetPoint(distance);
            Bounds b = c.bounds;
            Vector3 local = point - b.center;
            Vector3 e = b.extents;
            Vector3 normal = -ray.direction;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (e[i] <= 0f) continue;
                float gap = e[i] - MathF.Abs(local[i]);
                if (gap < best)
                {
                    best = gap;
                    normal = Vector3.zero;
                    normal[i] = local[i] >= 0f ? 1f : -1f;
                }
            }
            return new RaycastHit { point = point, normal = normal, distance = distance, collider = c };
        }

        /// <summary>
        /// A ray that starts inside a box hits it at distance 0 here, whereas Unity's raycasts
        /// don't report colliders that contain the origin. A radius inflates each box by that
        /// amount on every side instead of sweeping a sphere.
        /// </summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                Bounds b = c.bounds;
                if (radius > 0f) b.Expand(radius * 2f);
                if (b.IntersectRay(ray, out float d) && d <= maxDistance) hits.Add(MakeHit(c, ray, d));
            }
            // Hits come out nearest first, while Unity's RaycastAll and NonAlloc queries promise
            // no order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).Count > 0;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Cast(start, end - start, 0f, (end - start).magnitude, layerMask, QueryTriggerInteraction.UseGlobal).Count > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Candidates(layerMask, QueryTriggerInteraction.UseGlobal).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
            Fill(OverlapSphere(position, radius, layerMask).ToList(), results);

        /// <summary>
        /// The oriented box is widened to an axis-aligned one and tested against collider boxes, so
        /// when rotated it finds more colliders than Unity's oriented test.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Overlapping(Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask) =>
            Candidates(layerMask, QueryTriggerInteraction.UseGlobal).Any(c => c.bounds.SqrDistance(position) <= radius * radius);

        // Axis-aligned box around an oriented box.
        private static Bounds Box(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var b = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y,
                    (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                b.Encapsulate(center + orientation * corner);
            }
            return b;
        }

        private static List<Collider> Overlapping(Bounds box, int layerMask, QueryTriggerInteraction triggers) =>
            Candidates(layerMask, triggers).Where(c => c.bounds.Intersects(box)).ToList();
    }
}
