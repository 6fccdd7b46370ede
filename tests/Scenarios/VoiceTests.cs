/*
 * Checks that speech is captured into in-memory phrase records and how the mimic uses them.
 * Capture is gated by mute, push-to-talk and the selected microphone. The spawned mimic lures with
 * captured phrases or a synthesized line, and bites with an attack voice that is muted by distance
 * or game state. `Phrases` parses the `phrases` query into integer arrays, and `Mimic` reads
 * member paths of peer 0's mimic as text. Returning to the menu clears the phrases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using Xunit;

public class VoiceTests
{
    /// <summary>
    /// Opens the panel, spawns a mimic in front, then closes the panel, with 0.2 s between steps;
    /// it is appended after each setup script.
    /// </summary>
    const string Spawn = "\np1 key F6\nwait 0.2\np1 click Spawn In Front\nwait 0.2\np1 click Close\nwait 0.2";
    /// <summary>
    /// Every robot-voice line logged or named on its clip must be one of these.
    /// </summary>
    static readonly string[] Lures = { "Come this way", "Over here", "Follow me", "I found something", "This way" };

    // The local capture's phrases as (actor, rate, channels, samples), oldest first.
    internal static List<int[]> Phrases(Session session, int peer = 0) =>
        session.Query(session.Peers[peer], "phrases").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(phrase => phrase.Split(':').Select(int.Parse).ToArray()).ToList();

    /// <summary>
    /// Takes a dotted member path such as `voiceSource.isPlaying` and returns its value as text.
    /// </summary>
    static string Mimic(Session session, string member) => session.Query(session.Peers[0], "mimic." + member);

    [Fact]
    public void AnUtteranceBecomesOnePhraseInMemory()
    {
        var session = new Session();
        // Snapshots every file's last write time so the check after speaking can show that capture
        // writes nothing to disk.
        var files = Directory.GetFiles(session.BaseDirectory, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.GetLastWriteTimeUtc);
        session.RunScript("peers 2\nlevel 1\nwait 0.5\np1 say speech:1.5\nwait 2.5");
        var phrase = Assert.Single(Phrases(session));
        // The phrase records actor 1, a rate of 16000 and one channel; 28000 samples, for example,
        // is 1.75 s, inside the allowed 1.5 to 2 s.
        Assert.Equal(new[] { 1, 16000, 1 }, phrase[..3]);
        Assert.InRange(phrase[3] / 16000f, 1.5f, 2f);
        Assert.Contains(session.Log, line => line.StartsWith("p1 | [FalseFriend] Voice phrase captured for actor 1 ("));
        // A 0.15 s utterance produces no phrase, so the count stays at one.
        session.RunScript("p1 say speech:0.15\nwait 3");
        Assert.Single(Phrases(session));
        Assert.Equal(files, Directory.GetFiles(session.BaseDirectory, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.GetLastWriteTimeUtc));
    }

    [Fact]
    public void CaptureIsGatedByMutePushToTalkAndTheSelectedDevice()
    {
        var session = new Session();
        session.RunScript("peers 1\nlevel 1\nwait 2.3");
        const string Say = "\np1 say tone:0.8:0.3\nwait 1.5";
        // Settings build on each other and the expected counts are running totals. Mute and
        // push-to-talk without the key both give 0. Holding the key gives 1. No device or
        // `Headset` keeps 1, and only the last device name adds a second phrase.
        foreach (var (setting, expected) in new[] {
            ("p1 mute on", 0), ("p1 mute off\np1 pushtotalk on", 0),
            ("p1 hold TalkOnPTT on", 1), ("p1 hold TalkOnPTT off\np1 pushtotalk off\np1 mic none", 1),
            ("p1 mic Headset", 1), ("p1 mic Stand-in Microphone", 2) })
        {
            session.RunScript(setting + Say);
            Assert.True(Phrases(session).Count == expected, setting);
        }
        // Letting go of push-to-talk ends the phrase at once, before its trailing silence.
        session.RunScript("p1 pushtotalk on\np1 hold TalkOnPTT on\np1 say tone:0.8:0.3\nwait 0.9\np1 hold TalkOnPTT off\nwait 0.05");
        // The third phrase is already counted 0.05 s after the key is released.
        Assert.Equal(3, Phrases(session).Count);
    }

    [Fact]
    public void TheMimicLuresWithTheWornPlayersPhrasesOrTheRobotVoiceAndBitesWithAPhrase()
    {
        var robotOnly = new Session();
        // The mimic is spawned before any speech exists, so it can only lure with the robot voice;
        // `until log` keeps running until that log line appears.
        robotOnly.RunScript("peers 1\nlevel 1\nwait 0.5" + Spawn + "\nuntil log TTS voice says:");
        string said = robotOnly.Log.Last(line => line.Contains("TTS voice says: ")).Split("says: ")[1];
        Assert.Contains(said, Lures);
        Assert.Equal("False Friend Robotic Voice", Mimic(robotOnly, "robotVoiceObject.name"));
        Assert.Equal("TTS: " + said, Mimic(robotOnly, "robotSource.clip.name"));

        var session = new Session();
        // The three speech lengths are distinct, as the check below asserts, so each played clip
        // can be matched to its phrase by sample count.
        session.RunScript("peers 1\nlevel 1\nwait 2.3\np1 say speech:0.8\np1 say tone:0.6:0\np1 say speech:1.3\np1 say tone:0.6:0\np1 say speech:1.8\nwait 6");
        var lengths = Phrases(session).Select(p => p[3]).ToList();
        Assert.Equal(3, lengths.Distinct().Count());
        var chosen = new List<int>();
        int recorded = 0, robot = 0;
        float attackVoiceAt = -1f;
        // Moves on to further levels until recorded lures, robot lures and the attack voice have
        // each been seen.
        foreach (int level in new[] { 1, 2, 4 }) // levels without natural encounters
        {
            if (recorded > 0 && robot > 0 && attackVoiceAt >= 0) break;
            session.RunScript((level > 1 ? $"level {level}\nwait 0.5" : "") + Spawn);
            int seen = session.Log.Count;
            bool lure = false, attack = false;
            // Allows up to 3600 frames per level and stops early once all three kinds have been
            // observed.
            for (int frame = 0; frame < 3600 && (recorded == 0 || robot == 0 || attackVoiceAt < 0); frame++)
            {
                session.Step(Session.Frame);
                bool lurePlays = Mimic(session, "voiceSource.isPlaying") == "True", attackPlays = Mimic(session, "attackVoiceSource.isPlaying") == "True";
                // Counts only the frame where playback starts, so a clip playing across many
                // frames is counted once.
                if (!lure && lurePlays)
                {
                    recorded++;
                    chosen.Add(int.Parse(Mimic(session, "voiceSource.clip.samples")));
                }
                lure = lurePlays;
                if (!attack && attackPlays)
                {
                    chosen.Add(int.Parse(Mimic(session, "attackVoiceSource.clip.samples")));
                    Assert.Equal("Mimic Reverberating Attack Voice", Mimic(session, "attackVoiceSource.name"));
                    Assert.Equal("False", Mimic(session, "attackVoiceSource.mute"));
                    // Keeps the attack time of the first bite only; it must fall in [0.5, 0.55).
                    if (attackVoiceAt < 0) attackVoiceAt = float.Parse(Mimic(session, "AttackElapsed"), CultureInfo.InvariantCulture);
                }
                attack = attackPlays;
            }
            // Counts only the robot lines logged since this level's spawn.
            foreach (string line in session.Log.Skip(seen).Where(line => line.Contains("TTS voice says: ")))
            {
                robot++;
                Assert.Contains(line.Split("says: ")[1], Lures);
            }
        }
        Assert.True(recorded > 0 && robot > 0, $"recorded {recorded}, robot {robot}");
        Assert.True(attackVoiceAt is >= 0.5f and < 0.55f && chosen.All(lengths.Contains), $"{attackVoiceAt} {string.Join(',', chosen)} of {string.Join(',', lengths)}");
        // No phrase repeats back to back, and each full group of three (indices 0-2, 3-5 and so
        // on) uses all three phrases; for example, a, b, a fails at index 2.
        for (int i = 0; i < chosen.Count; i++)
        {
            if (i > 0) Assert.NotEqual(chosen[i - 1], chosen[i]);
            if (i % 3 == 2) Assert.Equal(3, chosen.Skip(i - 2).Take(3).Distinct().Count());
        }

        // Muted beyond the voices' 20 m range and outside an expedition.
        float x = float.Parse(Mimic(session, "transform.position.x"), CultureInfo.InvariantCulture);
        float z = float.Parse(Mimic(session, "transform.position.z"), CultureInfo.InvariantCulture);
        // The far position is 18 m the other way on both axes, putting the player at least 25.5 m
        // away; the near position is 1.5 m along x. The invariant culture keeps the decimal point
        // as '.'.
        FormattableString far = $"at p1 {(x > 0 ? -18 : 18)} {(z > 0 ? -18 : 18)}", near = $"at p1 {x + 1.5f} {z}";
        foreach (var (script, muted) in new[] { (far.ToString(CultureInfo.InvariantCulture), "True"),
            (near.ToString(CultureInfo.InvariantCulture), "False"), ("p1 state Outro", "True") })
        {
            session.RunScript(script + "\nwait 0.05");
            // All three audio sources share the same mute state, and the Outro state mutes them
            // even though the player stands near.
            Assert.All(new[] { "voiceSource", "attackVoiceSource", "robotSource" }, source => Assert.Equal(muted, Mimic(session, source + ".mute")));
        }
    }

    [Fact]
    public void GoingBackToTheMenuClearsTheCapturedPhrases()
    {
        var session = new Session();
        session.RunScript("peers 1\nlevel 1\nwait 2.3\np1 say speech:1\nwait 1.5");
        Assert.Single(Phrases(session));
        Assert.Equal("1", session.Query(session.Peers[0], "director.Network.phrases.Count"));
        // Going to the menu empties both the local capture list and the director's network copy of
        // it.
        session.RunScript("menu\nwait 0.1");
        Assert.Empty(Phrases(session));
        Assert.Equal("0", session.Query(session.Peers[0], "director.Network.phrases.Count"));
    }
}
