/*
 * Reads 16-bit PCM WAV files into interleaved float samples and synthesizes mono test signals.
 * Read walks the RIFF chunks in order, taking format fields from fmt and samples from the first
 * data chunk, which must follow fmt. Speech and Tone fill arrays directly from duration and rate.
 */
using System;
using System.IO;
using System.Text;

namespace Example;

// 16-bit PCM WAV files, and a made-up voice for scripts that have no recording.
public static class Wav
{
    public static (float[] Samples, int Rate, int Channels) Read(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (Tag(reader) != "RIFF") throw new InvalidDataException("not a RIFF file: " + path);
        // Skips the RIFF size field.
        reader.ReadInt32();
        if (Tag(reader) != "WAVE") throw new InvalidDataException("not a WAVE file: " + path);
        int rate = 0, channels = 0, bits = 0;
        // Continues while a full 8-byte chunk header still fits.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string tag = Tag(reader);
            int size = reader.ReadInt32();
            // Chunks are padded to even length: a 5-byte chunk is followed by one pad byte, so
            // next skips 6.
            long next = reader.BaseStream.Position + size + (size & 1);
            if (tag == "fmt ")
            {
                int format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                // Skips byte rate and block align.
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                if (format != 1 || bits != 16 || channels is < 1 or > 2) throw new InvalidDataException("not 16-bit PCM mono or stereo: " + path);
            }
            else if (tag == "data")
            {
                if (rate == 0) throw new InvalidDataException("data before fmt: " + path);
                // Rounds down to whole frames: a 10-byte stereo chunk holds 5 samples, kept as 4
                // (2 frames).
                var samples = new float[size / 2 / channels * channels];
                // Dividing by 32768 maps -32768..32767 onto [-1, 1).
                for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                return (samples, rate, channels);
            }
            reader.BaseStream.Position = next;
        }
        throw new InvalidDataException("no data chunk: " + path);
    }

    // A voiced buzz with four syllables a second: loud enough to pass for speech, silent at both ends.
    public static float[] Speech(float seconds, int rate, int seed = 1)
    {
        var random = new Random(seed);
        var samples = new float[(int)(seconds * rate)];
        float pitch = 110f + 60f * (float)random.NextDouble(), phase = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)rate;
            // Ramps in and out over 50 ms: at t = 0.025 s the gain is 0.5.
            float edge = Math.Min(1f, Math.Min(t, seconds - t) / 0.05f);
            float syllable = 0.55f + 0.45f * MathF.Sin(2f * MathF.PI * 4f * t);
            // Phase is accumulated so the 8% pitch wobble at 1.3 Hz stays continuous.
            phase += 2f * MathF.PI * pitch * (1f + 0.08f * MathF.Sin(2f * MathF.PI * 1.3f * t)) / rate;
            float voice = MathF.Sin(phase) + 0.5f * MathF.Sin(2f * phase) + 0.25f * MathF.Sin(3f * phase);
            // Dividing by 1.75, the summed harmonic peaks (1 + 0.5 + 0.25), caps the voice near
            // 0.3, plus noise within ±0.005.
            samples[i] = 0.3f * edge * syllable * voice / 1.75f + 0.01f * (float)(random.NextDouble() - 0.5);
        }
        return samples;
    }

    // A steady 220 Hz tone of the given peak amplitude (0 gives silence).
    public static float[] Tone(float seconds, int rate, float amplitude)
    {
        var samples = new float[(int)(seconds * rate)];
        for (int i = 0; i < samples.Length; i++) samples[i] = amplitude * MathF.Sin(2f * MathF.PI * 220f * i / rate);
        return samples;
    }

    private static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}
