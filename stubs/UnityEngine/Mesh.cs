// Stand-in for Unity (UnityEngine): Mesh geometry data and MeshFilter.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private List<int[]> subMeshes = new() { new int[0] };
        private List<string> blendShapes = new();

        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => vertexArray.Length;
        public int subMeshCount => subMeshes.Count;
        public int blendShapeCount => blendShapes.Count;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                vertexArray = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in subMeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set => subMeshes = new List<int[]> { (int[])value.Clone() };
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            subMeshes = new List<int[]>(subMeshes);
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            foreach (int index in triangles)
                if (index < 0 || index >= vertexArray.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(triangles), "Triangle index out of the vertex range.");
            subMeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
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
            var sums = new Vector3[vertexArray.Length];
            foreach (int[] indices in subMeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = vertexArray[indices[i]], b = vertexArray[indices[i + 1]], c = vertexArray[indices[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[indices[i]] += face;
                    sums[indices[i + 1]] += face;
                    sums[indices[i + 2]] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices,
            Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!blendShapes.Contains(shapeName)) blendShapes = new List<string>(blendShapes) { shapeName };
        }

        internal Mesh Copy(string copyName)
        {
            var copy = new Mesh { name = copyName, normalArray = normalArray, uvArray = uvArray, bounds = bounds };
            copy.vertexArray = vertexArray;
            copy.subMeshes = new List<int[]>(subMeshes);
            copy.blendShapes = blendShapes;
            return copy;
        }

        public string GetBlendShapeName(int shapeIndex) => blendShapes[shapeIndex];
    }

    public sealed class MeshFilter : Component
    {
        private Mesh meshValue;
        private bool ownsMesh;

        public Mesh sharedMesh
        {
            get => meshValue;
            set
            {
                meshValue = value;
                ownsMesh = false;
            }
        }

        public Mesh mesh
        {
            get
            {
                if (meshValue && !ownsMesh)
                {
                    meshValue = meshValue.Copy(meshValue.name + " Instance");
                    ownsMesh = true;
                }
                return meshValue;
            }
            set => sharedMesh = value;
        }
    }
}
