// Stand-in for Unity (UnityEngine): AudioClip, sample data held in memory.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new System.ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            for (int i = 0; i < data.Length && i < this.data.Length; i++)
                this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            for (int i = 0; i < data.Length; i++)
                data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }

        internal float Sample(long frame, int channel) => data[frame * channels + channel];
        internal void Write(long frame, float value) => data[frame % samples * channels] = value;
    }
}
