// Stand-in for Unity (UnityEngine): LineRenderer as a list of points with widths.
namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => points.Length;
            set
            {
                Vector3[] next = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(points, next, Mathf.Min(points.Length, next.Length));
                points = next;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            Vector3[] next = (Vector3[])points.Clone();
            // An index outside 0 to positionCount - 1 throws IndexOutOfRangeException here, where
            // Unity logs an out-of-bounds error instead.
            next[index] = position;
            points = next;
        }

        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 first = World(points[0]), min = first, max = first;
                foreach (Vector3 point in points)
                {
                    min = Vector3.Min(min, World(point));
                    max = Vector3.Max(max, World(point));
                }
                float half = Mathf.Max(startWidth, endWidth) * widthMultiplier * .5f;
                var result = new Bounds();
                result.SetMinMax(min - Vector3.one * half, max + Vector3.one * half);
                return result;
            }
        }

        private Vector3 World(Vector3 point) => useWorldSpace ? point : transform.TransformPoint(point);
    }
}
