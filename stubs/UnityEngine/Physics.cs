// Stand-in for Unity (UnityEngine): scene queries against every enabled collider's world box.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these three layer names exist here, while Unity reads layer names from the
        /// project's settings.
        /// </summary>
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default"; Names[9] = "Enemy"; Names[10] = "RoomVolume";
        }

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide ||
                query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            Collider.All.RemoveAll(c => !c);
            foreach (Collider c in Collider.All.ToArray())
                if (c && c.enabled && c.gameObject.activeInHierarchy && (!c.isTrigger || triggers) && (layerMask & (1 << c.gameObject.layer)) != 0)
                    yield return c;
        }

        // Sweeps a box of the given extents (zero for a ray). Shapes that start inside a collider
        // report it at distance 0 unless skipInside.
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 extents, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction query, bool skipInside, Rigidbody self = null, bool round = false)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            direction = direction.normalized;
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (self != null && c.attachedRigidbody == self) continue;
                Box box = c.WorldBox();
                Box grown = box.Grow(extents);
                float enter;
                Vector3 normal;
                bool struck = round && c.Round(box)
                    ? grown.Cylinder(origin, direction, box.Extents.x + extents.x, out enter, out normal)
                    : grown.Ray(origin, direction, out enter, out normal);
                if (!struck || enter > maxDistance) continue;
                if (enter < 0f)
                {
                    if (skipInside) continue;
                    // For a shape that starts out overlapping, Unity sets point to the zero
                    // vector. Here it is the point of the box nearest to the origin.
                    hits.Add(new RaycastHit { hitCollider = c, point = box.Clamp(origin), normal = -direction });
                    continue;
                }
                Vector3 center = origin + direction * enter;
                hits.Add(new RaycastHit { hitCollider = c, distance = enter, normal = normal, point = box.Clamp(center) });
            }
            return hits;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Mathf.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        private static Box CapsuleBox(Vector3 point0, Vector3 point1, float radius) =>
            new Box((point0 + point1) * 0.5f, Collider.Abs(point1 - point0) * 0.5f + Vector3.one * radius);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, true, null, true).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, true, null, true), results);

        /// <summary>
        /// The sphere is swept as a box with half-size radius, so it can hit colliders near the box
        /// corners that a real sphere would miss.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, Vector3.one * radius, direction, maxDistance, layerMask, queryTriggerInteraction, false, null, true).ToArray();

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Box shape = CapsuleBox(point1, point2, radius);
            return Fill(Cast(shape.Center, shape.Extents, direction, maxDistance, layerMask, queryTriggerInteraction, false,
                null, Upright(point1, point2)), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.WorldBox().Clamp(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        private static bool Upright(Vector3 a, Vector3 b) => Mathf.Abs(a.x - b.x) < 1e-4f && Mathf.Abs(a.z - b.z) < 1e-4f;

        // Overlap depth and the direction that separates a from b; round pairs meet as upright cylinders.
        internal static bool Separation(Box a, bool aRound, Box b, bool bRound, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero;
            depth = 0f;
            if (!a.Overlaps(b)) return false;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (aRound && bRound && i != 1) continue;
                float d = Mathf.Min(Box.Get(a.Hi, i) - Box.Get(b.Lo, i), Box.Get(b.Hi, i) - Box.Get(a.Lo, i));
                if (axis < 0 || d < depth) { axis = i; depth = d; }
            }
            direction = Box.Set(Vector3.zero, axis, Box.Get(a.Center, axis) >= Box.Get(b.Center, axis) ? 1f : -1f);
            if (!aRound || !bRound) return true;
            Vector3 away = a.Center - b.Center;
            away.y = 0f;
            float radial = a.Extents.x + b.Extents.x - away.magnitude;
            if (radial <= 0f) return false;
            if (radial < depth)
            {
                depth = radial;
                direction = away.sqrMagnitude > 1e-10f ? away.normalized : Vector3.right;
            }
            return true;
        }

        private static List<Collider> OverlapBox(Box shape, bool round, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
            {
                Box box = c.WorldBox();
                if (Separation(shape, round, box, c.Round(box), out _, out _)) found.Add(c);
            }
            return found;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(CapsuleBox(point0, point1, radius), Upright(point0, point1), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(CapsuleBox(point0, point1, radius), Upright(point0, point1), layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// Measures overlap along the world axes between boxes, or between upright cylinders for
        /// round pairs, rather than Unity's exact collider shapes. Rotated or sloped shapes
        /// therefore give approximate results.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Box a = colliderA.WorldBox(positionA, rotationA), b = colliderB.WorldBox(positionB, rotationB);
            return Separation(a, colliderA.Round(a), b, colliderB.Round(b), out direction, out distance);
        }
    }
}
