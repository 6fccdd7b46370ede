// Stand-in for Unity (UnityEngine): Renderer, MeshRenderer, SkinnedMeshRenderer as data holders.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private MaterialPropertyBlock block;
        private Dictionary<int, MaterialPropertyBlock> indexBlocks = new();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                Material[] next = shared.Length == 0 ? new Material[1] : (Material[])shared.Clone();
                next[0] = value;
                shared = next;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public virtual Bounds localBounds { get; set; }

        public virtual Bounds bounds => WorldBox(localBounds, transform.localToWorldMatrix);

        internal static Bounds WorldBox(Bounds local, Matrix4x4 toWorld)
        {
            Vector3 first = toWorld.MultiplyPoint3x4(local.min), min = first, max = first;
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                Vector3 world = toWorld.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }
            var result = new Bounds();
            result.SetMinMax(min, max);
            return result;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(indexBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored) ? stored : null);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = Stored(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock stored = Stored(properties);
            indexBlocks = new Dictionary<int, MaterialPropertyBlock>(indexBlocks);
            if (stored == null) indexBlocks.Remove(materialIndex);
            else indexBlocks[materialIndex] = stored;
        }

        private static MaterialPropertyBlock Stored(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) return null;
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            return copy;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                // While a MeshFilter with a mesh is found, the mesh bounds are returned and any
                // value set on localBounds is ignored; in Unity a value set on localBounds
                // overrides the mesh bounds until ResetLocalBounds is called.
                return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.localBounds;
            }
            set => base.localBounds = value;
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Mesh meshValue;
        private float[] weights = new float[0];

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        public Mesh sharedMesh
        {
            get => meshValue;
            set
            {
                if (value != meshValue && value) base.localBounds = value.bounds;
                meshValue = value;
                int count = value ? value.blendShapeCount : 0;
                if (weights.Length != count) System.Array.Resize(ref weights, count);
            }
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Length ? weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || index >= weights.Length) return;
            weights = (float[])weights.Clone();
            weights[index] = value;
        }
    }
}
