// Stand-in for Unity (UnityEngine): Mesh geometry data and MeshFilter.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertices = new Vector3[0];
        private Vector3[] normals = new Vector3[0];
        private List<int[]> subMeshes = new() { new int[0] };

        public Bounds bounds { get; set; }
        public int blendShapeCount { get; }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
            RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            subMeshes = new List<int[]>(subMeshes);
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            foreach (int index in triangles)
                if (index < 0 || index >= vertices.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(triangles), "Triangle index out of the vertex range.");
            subMeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var result = new Bounds();
            result.SetMinMax(min, max);
            bounds = result;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            foreach (int[] indices in subMeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = vertices[indices[i]], b = vertices[indices[i + 1]], c = vertices[indices[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[indices[i]] += face;
                    sums[indices[i + 1]] += face;
                    sums[indices[i + 2]] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normals = sums;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
