// Stand-in for Unity (UnityEngine.AI): a navigation mesh made of the walkable floor rectangles the level declares.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            points = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal const float OnMesh = 1f;
        private const float Touch = 0.01f, Climb = 0.5f;

        private struct Floor
        {
            public float X0, Z0, X1, Z1, Y;
            public Vector3 Clamp(Vector3 p) => new Vector3(Mathf.Clamp(p.x, X0, X1), Y, Mathf.Clamp(p.z, Z0, Z1));
        }

        private static readonly List<Floor> floors = new();

        static NavMesh() { SceneManagement.SceneManager.activeSceneChanged += (_, _) => floors.Clear(); }

        // host: declares a walkable rectangle (x, z in the Rect's x, y) at height y; a new scene starts with none.
        public static void AddFloor(Rect xz, float y) => floors.Add(new Floor
        {
            X0 = Mathf.Min(xz.xMin, xz.xMax), X1 = Mathf.Max(xz.xMin, xz.xMax),
            Z0 = Mathf.Min(xz.yMin, xz.yMax), Z1 = Mathf.Max(xz.yMin, xz.yMax), Y = y
        });

        private static bool Linked(Floor a, Floor b) =>
            a.X0 <= b.X1 + Touch && b.X0 <= a.X1 + Touch && a.Z0 <= b.Z1 + Touch && b.Z0 <= a.Z1 + Touch &&
            Mathf.Abs(a.Y - b.Y) <= Climb;

        internal static int Nearest(Vector3 point, float maxDistance, out Vector3 nearest, List<int> among = null)
        {
            int best = -1;
            float bestDistance = maxDistance;
            nearest = point;
            for (int i = 0; i < floors.Count; i++)
            {
                if (among != null && !among.Contains(i)) continue;
                Vector3 p = floors[i].Clamp(point);
                float d = Vector3.Distance(p, point);
                if (d <= bestDistance) { best = i; bestDistance = d; nearest = p; }
            }
            return best;
        }

        /// <summary>
        /// areaMask is ignored and every floor rectangle counts, whereas Unity samples only areas
        /// in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            int floor = Nearest(sourcePosition, maxDistance, out Vector3 nearest);
            hit = new NavMeshHit { position = floor < 0 ? Vector3.one * float.PositiveInfinity : nearest };
            return floor >= 0;
        }

        // A path through the chain of touching rectangles; partial, to the nearest reachable point, when the target
        // lies off the floor connected to the source.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // areaMask is ignored here too, unlike Unity. Corners run straight from the source
            // through one point in each overlap of consecutive linked rectangles, the target
            // clamped into it, then to the target.
            path.ClearCorners();
            int start = Nearest(sourcePosition, OnMesh, out Vector3 from);
            if (start < 0) return false;
            var previous = new Dictionary<int, int> { [start] = -1 };
            var reached = new List<int> { start };
            for (int k = 0; k < reached.Count; k++)
                for (int j = 0; j < floors.Count; j++)
                    if (!previous.ContainsKey(j) && Linked(floors[reached[k]], floors[j]))
                    {
                        previous[j] = reached[k];
                        reached.Add(j);
                    }
            int end = Nearest(targetPosition, float.PositiveInfinity, out Vector3 to, reached);
            var chain = new List<int>();
            for (int f = end; f >= 0; f = previous[f]) chain.Insert(0, f);
            var points = new List<Vector3> { from };
            for (int k = 0; k + 1 < chain.Count; k++)
            {
                Floor a = floors[chain[k]], b = floors[chain[k + 1]];
                var portal = new Floor
                {
                    X0 = Mathf.Max(a.X0, b.X0), X1 = Mathf.Min(a.X1, b.X1), Z0 = Mathf.Max(a.Z0, b.Z0),
                    Z1 = Mathf.Min(a.Z1, b.Z1), Y = (a.Y + b.Y) * 0.5f
                };
                if (portal.X0 > portal.X1) portal.X0 = portal.X1 = (portal.X0 + portal.X1) * 0.5f;
                if (portal.Z0 > portal.Z1) portal.Z0 = portal.Z1 = (portal.Z0 + portal.Z1) * 0.5f;
                Add(points, portal.Clamp(to));
            }
            Add(points, to);
            if (points.Count == 1) points.Add(to);
            path.points = points.ToArray();
            path.status = Vector3.Distance(to, targetPosition) <= OnMesh ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        private static void Add(List<Vector3> points, Vector3 p)
        {
            if ((points[points.Count - 1] - p).sqrMagnitude > 1e-6f) points.Add(p);
        }

        /// <summary>
        /// Each rectangle yields its own four corners and two triangles, and no areas array is
        /// filled, which Unity's triangulation also provides.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation()
        {
            var t = new NavMeshTriangulation
            {
                vertices = new Vector3[floors.Count * 4], indices = new int[floors.Count * 6]
            };
            for (int i = 0; i < floors.Count; i++)
            {
                Floor f = floors[i];
                t.vertices[i * 4] = new Vector3(f.X0, f.Y, f.Z0);
                t.vertices[i * 4 + 1] = new Vector3(f.X0, f.Y, f.Z1);
                t.vertices[i * 4 + 2] = new Vector3(f.X1, f.Y, f.Z1);
                t.vertices[i * 4 + 3] = new Vector3(f.X1, f.Y, f.Z0);
                int[] quad = { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++) t.indices[i * 6 + k] = i * 4 + quad[k];
            }
            return t;
        }
    }
}
