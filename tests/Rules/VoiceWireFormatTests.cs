/*
 * Checks VoiceWireFormat end to end: a phrase is encoded to PCM bytes, cut into packets of at most
 * 8192 bytes, read back chunk by chunk and assembled. Kind 2 is accepted only from the phrase's
 * own actor and kind 4 only from the master, and both round-trip the samples unchanged. Chunks
 * with a part outside the total, a rate of 96000, an id that is not lowercase 32-digit hex, or a
 * total of 17 parts are refused. Assembly fails unless each slot holds its own part from one
 * actor.
 */
using System;
using System.Collections.Generic;
using FalseFriend;
using Xunit;

public class VoiceWireFormatTests
{
    const string Id = "0123456789abcdef0123456789abcdef";

    static VoicePhrase Phrase(int actor = 2, int frames = 20000)
    {
        var samples = new short[frames];
        // A sine wave with a small sawtooth subtracted, giving varied samples well inside the
        // 16-bit range.
        for (int i = 0; i < frames; i++) samples[i] = (short)(Math.Sin(i * 0.05) * 12000 - (i % 7));
        return new VoicePhrase(Id, actor, 16000, 1, samples);
    }

    // Cuts the encoded phrase into packets the way MimicNetwork.Transmit does.
    static List<object[]> Packets(VoicePhrase phrase, int kind)
    {
        Assert.True(VoiceWireFormat.TryEncodePcm(phrase, out byte[] pcm));
        // Ceiling division: a partly filled last packet still counts, so 8193 bytes give 2
        // packets.
        int total = (pcm.Length + 8192 - 1) / 8192;
        var packets = new List<object[]>();
        for (int part = 0; part < total; part++)
        {
            var bytes = new byte[Math.Min(8192, pcm.Length - part * 8192)];
            Array.Copy(pcm, part * 8192, bytes, 0, bytes.Length);
            // Packet layout: protocol, kind, level 3, actor, id, part, total, sample rate,
            // channels, then the bytes.
            packets.Add(new object[] { "FalseFriend/1", kind, 3, phrase.ActorNumber, phrase.Id, part, total,
                phrase.SampleRate, phrase.Channels, bytes });
        }
        return packets;
    }

    static VoiceWireChunk[] Read(List<object[]> packets, int sender, int master)
    {
        var chunks = new VoiceWireChunk[packets.Count];
        for (int i = 0; i < packets.Count; i++)
        {
            Assert.True(VoiceWireFormat.TryReadChunk(packets[i], sender, master, out VoiceWireChunk chunk));
            // Each chunk goes into the slot its own Part names, so the order the packets come in
            // does not matter.
            chunks[chunk.Part] = chunk;
        }
        return chunks;
    }

    [Fact]
    public void UploadAndRelayRoundTripTheSamples()
    {
        VoicePhrase phrase = Phrase();
        List<object[]> upload = Packets(phrase, 2);
        // Five packets means the 20000 samples encode to more than 4 × 8192 = 32768 and at most
        // 40960 bytes.
        Assert.Equal(5, upload.Count);
        Assert.True(VoiceWireFormat.TryAssemble(Read(upload, 2, 1), out VoicePhrase uploaded));
        Assert.Equal(phrase.Samples, uploaded.Samples);
        Assert.Equal((Id, 2, 16000, 1), (uploaded.Id, uploaded.ActorNumber, uploaded.SampleRate, uploaded.Channels));
        // The relay uses kind 4 sent by actor 1, which is also the master.
        Assert.True(VoiceWireFormat.TryAssemble(Read(Packets(phrase, 4), 1, 1), out VoicePhrase relayed));
        Assert.Equal(phrase.Samples, relayed.Samples);
    }

    [Fact]
    public void RefusesWrongSenderAndMalformedChunks()
    {
        object[] upload = Packets(Phrase(), 2)[0];
        // The upload belongs to actor 2, so sender 3 is refused; kind 4 from actor 2 is refused
        // since 1 is the master.
        Assert.False(VoiceWireFormat.TryReadChunk(upload, 3, 1, out _));
        Assert.False(VoiceWireFormat.TryReadChunk(Packets(Phrase(), 4)[0], 2, 1, out _));
        // Part 5 is refused because the total is 5, so parts run 0 to 4.
        object[] badPart = (object[])upload.Clone(); badPart[5] = 5;
        object[] badRate = (object[])upload.Clone(); badRate[7] = 96000;
        // The same id in uppercase is refused, so ids must be lowercase.
        object[] badId = (object[])upload.Clone(); badId[4] = Id.ToUpperInvariant();
        // A total of 17 parts is refused, while this phrase's 5 are accepted.
        object[] tooLong = (object[])upload.Clone(); tooLong[6] = 17;
        foreach (object[] packet in new[] { badPart, badRate, badId, tooLong })
            Assert.False(VoiceWireFormat.TryReadChunk(packet, 2, 1, out _));
        Assert.True(VoiceWireFormat.IsCanonicalId(Guid.NewGuid().ToString("N")));
        // The hyphenated default Guid format fails; only the 32-digit "N" form passes.
        Assert.False(VoiceWireFormat.IsCanonicalId(Guid.NewGuid().ToString()));
    }

    [Fact]
    public void AssemblyNeedsEveryPartOnceInOrder()
    {
        VoiceWireChunk[] chunks = Read(Packets(Phrase(), 2), 2, 1);
        var missing = (VoiceWireChunk[])chunks.Clone(); missing[2] = null;
        // Repeating part 1 in slot 2 fails although the count is right, so each slot must hold its
        // own part.
        var repeated = (VoiceWireChunk[])chunks.Clone(); repeated[2] = chunks[1];
        var otherActor = (VoiceWireChunk[])chunks.Clone();
        // A chunk with the same id and part but from actor 3 breaks assembly, so every chunk must
        // share the actor.
        otherActor[4] = Read(Packets(Phrase(actor: 3), 2), 3, 1)[4];
        foreach (VoiceWireChunk[] broken in new[] { missing, repeated, otherActor })
            Assert.False(VoiceWireFormat.TryAssemble(broken, out _));
    }
}
