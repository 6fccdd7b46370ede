// Stand-in for Unity (UnityEngine): Mesh geometry data and MeshFilter.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertices = new Vector3[0];

        public Bounds bounds { get; set; }
        public int blendShapeCount { get; }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
            RecalculateBounds();
        }

        /// <summary>
        /// Only checks the indices. Unlike Unity, it keeps no triangles and ignores submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            foreach (int index in triangles)
                if (index < 0 || index >= vertices.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(triangles), "Triangle index out of the vertex range.");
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

        /// <summary>
        /// Empty here, while Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals()
        {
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
