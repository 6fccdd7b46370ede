// Stand-in for Unity (UnityEngine): LODGroup and LOD as data.
namespace UnityEngine
{
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public int lodCount => lods.Length;

        public LOD[] GetLODs() => Copy(lods);

        public void SetLODs(LOD[] scriptingLODs) => lods = Copy(scriptingLODs);

        public void RecalculateBounds()
        {
            bool any = false;
            Bounds world = default;
            foreach (LOD lod in lods)
                foreach (Renderer renderer in lod.renderers ?? new Renderer[0])
                {
                    if (!renderer) continue;
                    if (any) world.Encapsulate(renderer.bounds);
                    else world = renderer.bounds;
                    any = true;
                }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(world.center);
            Vector3 scale = transform.lossyScale;
            float largestScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            size = Mathf.Max(world.size.x, Mathf.Max(world.size.y, world.size.z)) / Mathf.Max(largestScale, 1e-6f);
        }

        private static LOD[] Copy(LOD[] source)
        {
            var copy = new LOD[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                copy[i] = source[i];
                copy[i].renderers = source[i].renderers == null ? new Renderer[0] : (Renderer[])source[i].renderers.Clone();
            }
            return copy;
        }
    }
}
