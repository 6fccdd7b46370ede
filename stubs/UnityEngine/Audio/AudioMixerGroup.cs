// Stand-in for Unity (UnityEngine.Audio): AudioMixerGroup, a named output as data.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
