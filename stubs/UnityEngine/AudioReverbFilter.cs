// Stand-in for Unity (UnityEngine): AudioReverbFilter, its settings as data.
namespace UnityEngine
{
    public enum AudioReverbPreset { User }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
        public float dryLevel, room, roomHF, roomLF, decayTime, decayHFRatio;
        public float reflectionsLevel, reflectionsDelay, reverbLevel, reverbDelay;
        public float hfReference, lfReference, diffusion, density;
    }
}
