// Stand-in for Unity (UnityEngine.Rendering): renderer setting enums.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public enum LightProbeUsage { BlendProbes }

    public enum ReflectionProbeUsage { BlendProbes }
}
