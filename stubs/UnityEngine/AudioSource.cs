// Stand-in for Unity (UnityEngine): AudioSource playing its clip in simulated (unscaled) time.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Custom }

    public enum AudioSourceCurveType { CustomRolloff }

    public class AudioSource : Behaviour
    {
        AudioClip playingClip;
        bool playing;
        float startedAt;
        AnimationCurve[] curves = new AnimationCurve[4];

        public AudioClip clip;
        public bool loop, mute, playOnAwake = true, bypassReverbZones;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public float dopplerLevel = 1f, reverbZoneMix = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public AudioMixerGroup outputAudioMixerGroup;

        public void Play()
        {
            playingClip = clip;
            playing = clip != null;
            startedAt = Time.unscaledTime;
        }

        public void Stop() => playing = false;

        long Frame => (long)((Time.unscaledTime - startedAt) * Mathf.Abs(pitch) * playingClip.frequency);

        public bool isPlaying => playing && clip != null && clip == playingClip && isActiveAndEnabled &&
            (loop || Frame < clip.samples);

        public void GetOutputData(float[] samples, int channel)
        {
            System.Array.Clear(samples);
            if (!isPlaying || mute) return;
            long end = Frame;
            channel = Mathf.Clamp(channel, 0, clip.channels - 1);
            for (int i = 0; i < samples.Length; i++)
            {
                long frame = end - samples.Length + i;
                if (loop) frame %= clip.samples;
                if (frame >= 0) samples[i] = clip.Sample(frame, channel) * volume;
            }
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves[(int)type] ?? new AnimationCurve();

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            var copy = (AnimationCurve[])curves.Clone();
            copy[(int)type] = curve;
            curves = copy;
        }
    }
}
