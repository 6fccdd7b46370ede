using System.Linq;
using Example;
using Xunit;

// VoiceCaptureService's segmenter, through the solo microphone (16 kHz, one frame per 60 Hz update) with generated tones.
public class CaptureSegmenterTests
{
    /// <summary>
    /// Frame is one 60 Hz update. AssertLength allows up to two of them as slack.
    /// </summary>
    const float PreRoll = 0.12f, KeptSilence = 0.15f, Frame = 1f / 60f;

    static Session Listening()
    {
        var session = new Session();
        session.RunScript("peers 1\nlevel 1\nwait 2.3");
        return session;
    }

    // Says tones ("SECONDS:AMPLITUDE", amplitude 0 is silence) back to back, then waits out the trailing silence.
    static float[] Say(Session session, params string[] tones)
    {
        int before = VoiceTests.Phrases(session).Count;
        // Waits the summed tone time plus 0.6 s, so trailing silence outlasts the third of a
        // second that ends a phrase.
        session.RunScript(string.Concat(tones.Select(tone => "p1 say tone:" + tone + "\n")) + "wait " + (tones.Sum(t => float.Parse(t.Split(':')[0])) + 0.6f));
        // The sample count at 16 kHz, in seconds: 16000 samples is 1 s.
        return VoiceTests.Phrases(session).Skip(before).Select(phrase => phrase[3] / 16000f).ToArray();
    }

    // The pre-roll holds at most 0.12 s, and only what was heard since the previous phrase ended.
    static void AssertLength(float spoken, float actual, float preRoll = PreRoll) =>
        Assert.InRange(actual, preRoll + spoken + KeptSilence - 0.01f, preRoll + spoken + KeptSilence + 2 * Frame + 0.01f);

    [Fact]
    public void OnlyFramesAboveTheEnergyThresholdCountAsSpeech()
    {
        var session = Listening();
        // A tone's RMS is its amplitude / √2, so 0.012 gives 0.0085.
        Assert.Empty(Say(session, "0.8:0.012")); // RMS 0.0085, below 0.010
        AssertLength(0.8f, Assert.Single(Say(session, "0.8:0.017"))); // RMS 0.012
    }

    [Fact]
    public void APhraseNeedsAFifthOfASecondOfSpeech()
    {
        var session = Listening();
        Assert.Empty(Say(session, "0.15:0.3"));
        // Only 0.12 s of speech in total, under 0.2 s.
        Assert.Empty(Say(session, "0.06:0.3", "0.3:0", "0.06:0.3")); // half a second long, but little speech
        // 0.26 s of speech passes, and a 0.3 s gap is too short to split it, so 0.13 + 0.3 + 0.13
        // = 0.56 s is one phrase.
        AssertLength(0.56f, Assert.Single(Say(session, "0.13:0.3", "0.3:0", "0.13:0.3")));
    }

    [Fact]
    public void SilenceEndsAPhraseAfterAThirdOfASecondKeepingPreRollAndTrailingSilence()
    {
        var session = Listening();
        AssertLength(1.6f, Assert.Single(Say(session, "1:0.3", "0.3:0", "0.3:0.3")));
        float[] two = Say(session, "0.6:0.3", "0.4:0", "0.6:0.3");
        Assert.Equal(2, two.Length);
        AssertLength(0.6f, two[0]);
        // The first phrase ended 0.35 s into the 0.4 s gap, leaving only 0.05 s of pre-roll.
        AssertLength(0.6f, two[1], 0.4f - 0.35f);
    }

    [Fact]
    public void APhraseStopsAtFourSecondsAndTheRestStartsAnother()
    {
        var session = Listening();
        float[] phrases = Say(session, "5:0.3");
        Assert.Equal(2, phrases.Length);
        // The cap is exactly 4 s: 0.12 s of pre-roll plus 3.88 s of speech.
        Assert.Equal(4f, phrases[0]);
        // The remaining 1.12 s of speech starts a phrase with no pre-roll.
        AssertLength(5f - (4f - PreRoll), phrases[1], 0f);
    }
}
