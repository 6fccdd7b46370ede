// Stand-in for Unity (UnityEngine): LODGroup and LOD as data.
namespace UnityEngine
{
    public enum LODFadeMode { None }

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

        public LOD[] GetLODs() => Copy(lods);

        public void SetLODs(LOD[] scriptingLODs) => lods = Copy(scriptingLODs);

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
