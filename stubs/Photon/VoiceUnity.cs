// Stand-in for Photon Voice 2 (Photon.Voice.Unity): Recorder pushing the Unity microphone's 20 ms frames.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public enum MicType { Unity }

        LocalVoice voice;
        AudioClip clip;
        string device;
        int position;

        public bool RecordingEnabled { get; set; } = true;
        public bool TransmitEnabled { get; set; } = true;
        public MicType MicrophoneType { get; set; } = MicType.Unity;
        public DeviceInfo MicrophoneDevice { get; set; }
        public int SamplingRate { get; set; } = 24000;

        void Update()
        {
            string wanted = string.IsNullOrEmpty(MicrophoneDevice.IDString) ?
                (Microphone.devices.Length > 0 ? Microphone.devices[0] : null) : MicrophoneDevice.IDString;
            if (!RecordingEnabled || wanted != device || (clip && !Microphone.IsRecording(device))) StopRecording();
            if (!RecordingEnabled || wanted == null) return;
            if (!clip)
            {
                clip = Microphone.Start(wanted, true, 1, SamplingRate);
                if (!clip) return;
                device = wanted;
                position = 0;
                voice = new LocalVoiceFramed<short>(new VoiceInfo
                    { SamplingRate = SamplingRate, Channels = 1, FrameDurationSamples = SamplingRate / 50 });
            }
            var framed = (LocalVoiceFramed<short>)voice;
            framed.TransmitEnabled = TransmitEnabled;
            int frame = framed.Info.FrameDurationSamples;
            var floats = new float[frame];
            while ((Microphone.GetPosition(device) - position + clip.samples) % clip.samples >= frame)
            {
                clip.GetData(floats, position);
                position = (position + frame) % clip.samples;
                if (!TransmitEnabled) continue;
                var pcm = new short[frame];
                for (int i = 0; i < frame; i++) pcm[i] = (short)(Mathf.Clamp(floats[i], -1f, 1f) * short.MaxValue);
                framed.PushDataAsync(pcm);
            }
        }

        void StopRecording()
        {
            if (clip) Microphone.End(device);
            if (clip) Destroy(clip);
            clip = null;
            voice = null;
            device = null;
        }

        void OnDisable() => StopRecording();
    }
}
