// Stand-in for Unity (UnityEngine): Microphone, recording what the host says into a device, in simulated time.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Microphone
    {
        sealed class Speech { public float[] Samples; public int Rate; public float Start; }

        sealed class Recording { public AudioClip Clip; public bool Loop; public float Start; public long Written; }

        static readonly Dictionary<string, List<Speech>> speech = new();
        static readonly Dictionary<string, Recording> recordings = new();

        // host: the device list; the example may replace it.
        public static string[] devices { get; set; } = { "Stand-in Microphone" };

        // host: speech that plays into the device from now on (after what it is still saying), at any rate.
        public static void HostSay(string device, float[] samples, int sampleRate, int channels = 1)
        {
            device = Name(device);
            Advance(device);
            if (!speech.TryGetValue(device, out var queue)) speech[device] = queue = new List<Speech>();
            var mono = new float[samples.Length / channels];
            for (int i = 0; i < mono.Length; i++)
            {
                for (int c = 0; c < channels; c++) mono[i] += samples[i * channels + c];
                mono[i] /= channels;
            }
            float start = Time.unscaledTime;
            queue.RemoveAll(s => s.Start + s.Samples.Length / (float)s.Rate < start);
            if (queue.Count > 0)
            {
                Speech last = queue[^1];
                start = Mathf.Max(start, last.Start + last.Samples.Length / (float)last.Rate);
            }
            queue.Add(new Speech { Samples = mono, Rate = sampleRate, Start = start });
        }

        /// <summary>
        /// Unlike Unity, which captures real input, the clip is filled only from HostSay speech.
        /// That happens only when IsRecording or GetPosition advance it by unscaled time.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Name(deviceName);
            if (lengthSec <= 0 || frequency <= 0 || System.Array.IndexOf(devices, device) < 0) return null;
            var clip = AudioClip.Create(device, lengthSec * frequency, 1, frequency, false);
            recordings[device] = new Recording { Clip = clip, Loop = loop, Start = Time.unscaledTime };
            return clip;
        }

        public static void End(string deviceName) => recordings.Remove(Name(deviceName));

        public static bool IsRecording(string deviceName) => Advance(Name(deviceName)) != null;

        public static int GetPosition(string deviceName)
        {
            Recording recording = Advance(Name(deviceName));
            return recording == null ? 0 : (int)(recording.Written % recording.Clip.samples);
        }

        /// <summary>
        /// Always reports 0 and 0, which in Unity means the device accepts any frequency. Unity
        /// reports the device's real range where it has one.
        /// </summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        static string Name(string device) => string.IsNullOrEmpty(device) && devices.Length > 0 ? devices[0] : device ?? "";

        static Recording Advance(string device)
        {
            if (!recordings.TryGetValue(device, out Recording recording)) return null;
            AudioClip clip = recording.Clip;
            if (!clip || System.Array.IndexOf(devices, device) < 0)
            {
                recordings.Remove(device);
                return null;
            }
            long target = (long)((Time.unscaledTime - recording.Start) * clip.frequency);
            if (!recording.Loop) target = System.Math.Min(target, clip.samples);
            long from = System.Math.Max(recording.Written, target - clip.samples);
            speech.TryGetValue(device, out var queue);
            for (long n = from; n < target; n++)
                clip.Write(n, SpeechAt(queue, recording.Start, (double)n / clip.frequency));
            recording.Written = target;
            if (!recording.Loop && target >= clip.samples) recordings.Remove(device);
            return recording;
        }

        static float SpeechAt(List<Speech> queue, float start, double offset)
        {
            if (queue == null) return 0f;
            foreach (Speech s in queue)
            {
                double at = ((double)start - s.Start + offset) * s.Rate;
                int i = (int)System.Math.Floor(at);
                if (i < 0 || i >= s.Samples.Length) continue;
                float next = i + 1 < s.Samples.Length ? s.Samples[i + 1] : s.Samples[i];
                return s.Samples[i] + (next - s.Samples[i]) * (float)(at - i);
            }
            return 0f;
        }
    }
}
