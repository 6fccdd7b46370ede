// Stand-in for Photon Voice 2 (Photon.Voice): voice info and the local outgoing voice.
using System.Runtime.CompilerServices;

namespace Photon.Voice
{
    public struct VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
        public int FrameDurationSamples { get; set; }
    }

    public struct DeviceInfo
    {
        public string IDString { get; }
    }

    public class LocalVoice
    {
        public LocalVoice(VoiceInfo info) => Info = info;
        public VoiceInfo Info { get; }
        public bool TransmitEnabled { get; set; } = true;
    }

    public class LocalVoiceFramed<T> : LocalVoice
    {
        public LocalVoiceFramed(VoiceInfo info) : base(info) { }

        /// <summary>
        /// Empty body: pushed frames go nowhere here, while Photon Voice queues them for encoding
        /// and sending.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushDataAsync(T[] buf)
        {
        }
    }
}
