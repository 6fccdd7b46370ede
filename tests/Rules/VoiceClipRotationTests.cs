/*
 * Checks VoiceClipRotation.Choose over 20 cycles of five picks from five phrases of actor 1 and
 * one of actor 2: each cycle gives every actor-1 phrase once, only actor 1's phrases are chosen,
 * and none repeats across a cycle boundary. An actor with no phrases, or a null list, gives null.
 */
using System.Collections.Generic;
using System.Linq;
using FalseFriend;
using Xunit;

public class VoiceClipRotationTests
{
    static VoicePhrase Phrase(int actor, int index) =>
        new VoicePhrase(index.ToString("x32"), actor, 16000, 1, new short[8000]);

    [Fact]
    public void EachClipOnceACycleNeverTwiceInARow()
    {
        var rotation = new VoiceClipRotation(7);
        List<VoicePhrase> phrases = Enumerable.Range(0, 5).Select(i => Phrase(1, i)).ToList();
        phrases.Add(Phrase(2, 9));
        string last = null;
        for (int cycle = 0; cycle < 20; cycle++)
        {
            var seen = new HashSet<string>();
            for (int i = 0; i < 5; i++)
            {
                VoicePhrase chosen = rotation.Choose(1, phrases);
                Assert.Equal(1, chosen.ActorNumber);
                // last carries over between cycles, so the first pick of a cycle is also checked
                // against the last of the previous one.
                Assert.NotEqual(last, chosen.Id);
                Assert.True(seen.Add(chosen.Id));
                last = chosen.Id;
            }
        }
    }

    [Fact]
    public void NoPhrasesOfThatActorGivesNone()
    {
        var rotation = new VoiceClipRotation(1);
        Assert.Null(rotation.Choose(1, new[] { Phrase(2, 1) }));
        Assert.Null(rotation.Choose(1, null));
    }
}
