/*
 * Host and client tests in which each peer runs its own copy of the mimic logic on a shared
 * Session. Q, F and V read a peer's values by 1-based actor number, V returns the mimic's
 * authoritative position, and Distance compares points on the ground plane only. Until steps frame
 * by frame and returns the frame count, so tests can bound latency in frames as well as seconds.
 * The tests cover client mirroring, voice relay, phrase upload, remote grabs, host migration and
 * packet rejection.
 */
using System;
using System.Globalization;
using System.Linq;
using Example;
using Xunit;

public class MultiplayerTests
{
    private const string Spawn = "\np1 key F6\nwait 0.2\np1 click Spawn In Front\nwait 0.1\np1 click Close\n";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a fresh Session.
    /// </summary>
    private readonly Session s = new();

    private string Q(int actor, string what) => s.Query(s.Peers[actor - 1], what);
    private float F(int actor, string what) => float.Parse(Q(actor, what), CultureInfo.InvariantCulture);
    /// <summary>
    /// Splits on ", " so it relies on the query printing that separator.
    /// </summary>
    private float[] V(int actor) => Q(actor, "mimic.AuthoritativePosition").Trim('(', ')').Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    private static float Distance(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[2] - b[2]) * (a[2] - b[2]));

    // Steps one frame at a time until done() holds; returns the frames it took, or fails after the limit.
    private int Until(Func<bool> done, float seconds, string what)
    {
        // Makes seconds / Frame + 1 checks, returning 0 when the condition already holds.
        for (int frame = 0; frame <= seconds / Session.Frame; frame++)
        {
            if (done()) return frame;
            s.Step(Session.Frame);
        }
        throw new Xunit.Sdk.XunitException("not within " + seconds + " s: " + what);
    }

    [Fact]
    public void ClientMirrorsTheHostsMimicSmoothlyWithStatePosesHealthAndDespawn()
    {
        // p1 stands far off and p2 near the origin. The panel is left open, so the spawn can be
        // timed before Close.
        s.RunScript("peers 2\nsave duo\nlevel 1\nat p1 -15 -15 45\nat p2 5 5\nwait 0.5\np1 key F6\nwait 0.2\np1 click Spawn In Front");
        Until(() => Q(1, "mimic") != "none", 0.5f, "host spawns");
        var spawned = V(1);
        // The client's mimic appears within three frames, no more than 0.3 m from the host's spawn
        // point.
        Assert.InRange(Until(() => Q(2, "mimic") != "none", 0.5f, "client mimic"), 0, 3);
        Assert.InRange(Distance(V(2), spawned), 0, 0.3f);
        Assert.Equal(Q(1, "visual.Source"), Q(2, "visual.Source"));
        s.RunScript("p1 click Close");
        var previous = V(2);
        float longest = 0, travelled = 0;
        // Over 30 frames the client may move at most 0.08 m a frame but 0.3 to 3 m in all, staying
        // within 0.6 m of the host: smooth motion, not jumps.
        for (int frame = 0; frame < 30; frame++)
        {
            s.Step(Session.Frame);
            var now = V(2);
            longest = Math.Max(longest, Distance(now, previous));
            travelled += Distance(now, previous);
            previous = now;
            Assert.InRange(Distance(now, V(1)), 0, 0.6f);
        }
        Assert.InRange(longest, 0, 0.08f);
        Assert.InRange(travelled, 0.3f, 3f);

        s.RunScript("p2 follow 3");
        int apart = 0, longestApart = 0;
        bool jumped = false, bit = false;
        // Samples every three frames for up to 40 s. apart counts consecutive samples whose state
        // differs between host and client, and the longest run must stay under 0.35 s.
        for (float t = 0; t < 40 && !(jumped && bit); t += 3 * Session.Frame)
        {
            s.Step(3 * Session.Frame);
            apart = Q(1, "mimic") == Q(2, "mimic") ? 0 : apart + 1;
            longestApart = Math.Max(longestApart, apart);
            // A nonzero serial matched on both peers, with a jump in progress on the client, shows
            // the host's jump replayed.
            jumped |= Q(1, "mimic.JumpSerial") != "0" && Q(2, "mimic.JumpSerial") == Q(1, "mimic.JumpSerial") && F(2, "visual.jumpProgress") >= 0;
            bit |= Q(2, "mimic") == "Attack" && F(2, "visual.attackProgress") >= 0;
        }
        Assert.True(jumped, "the client's mimic jumps with the host's");
        Assert.True(bit, "the client's mimic takes the attack pose");
        Assert.InRange(longestApart * 3 * Session.Frame, 0, 0.35f);

        var at = V(1);
        s.Run(string.Create(CultureInfo.InvariantCulture, $"hurt {at[0]} {at[2]} 5"));
        Until(() => Q(1, "mimic.Health") != "90", 1, "host mimic hurt");
        // The client's health catches up within 0.3 s, and its health bar is health over 90, for
        // example 85 gives about 0.944.
        Until(() => Q(2, "mimic.Health") == Q(1, "mimic.Health"), 0.3f, "client health follows");
        Assert.Equal(F(2, "mimic.Health") / 90f, F(2, "visual.healthFraction"), 3);
        at = V(1);
        s.Run(string.Create(CultureInfo.InvariantCulture, $"hurt {at[0]} {at[2]} 1 kill"));
        Until(() => Q(1, "mimic") == "none", 1, "host mimic killed");
        // Despawn reaches the client within three frames.
        Assert.InRange(Until(() => Q(2, "mimic") == "none", 0.2f, "client mimic removed"), 0, 3);
    }

    [Fact]
    public void LureSpeechAndAttackVoicePlayTheHostsPhraseOnTheClient()
    {
        s.RunScript("peers 2\nsave duo\nlevel 1\nat p1 -15 -15 45\nat p2 5 5\np1 say speech:2\nwait 3.5" + Spawn + "p2 follow 3");
        int recorded = 0;
        for (float t = 0; t < 40 && Q(2, "mimic.attackVoiceSource.isPlaying") != "True"; t += 3 * Session.Frame)
        {
            bool was = Q(1, "mimic.voiceSource.isPlaying") == "True";
            s.Step(3 * Session.Frame);
            // Counts only the host's false-to-true change of its voice source, then requires the
            // client to start within 0.3 s with the same sample count.
            if (was || Q(1, "mimic.voiceSource.isPlaying") != "True") continue;
            recorded++;
            Until(() => Q(2, "mimic.voiceSource.isPlaying") == "True", 0.3f, "client speaks");
            Assert.Equal(Q(1, "mimic.voiceSource.clip.samples"), Q(2, "mimic.voiceSource.clip.samples"));
        }
        Assert.True(recorded > 0, "a lure spoke the recording");
        Assert.Equal("True", Q(1, "mimic.attackVoiceSource.isPlaying"));
        Assert.Equal(Q(1, "mimic.attackVoiceSource.clip.samples"), Q(2, "mimic.attackVoiceSource.clip.samples"));
        // Dropping the first five characters removes the "pN | " prefix so both peers' speech logs
        // compare directly.
        string Said(string peer) => string.Join("|", s.Log.Where(line => line.StartsWith(peer + " | TTS voice says:")).Select(line => line[5..]));
        Assert.Equal(Said("p1"), Said("p2"));
    }

    [Fact]
    public void ClientPhraseUploadsInPartsAndTheHostSpeaksItRelayingToAClientWithoutIt()
    {
        // p3 sits in the menu and misses the upload while p2 records 2.5 s.
        s.RunScript("peers 3\nsave duo\nlevel 1\np3 menu\np2 say speech:2.5");
        Until(() => Q(1, "director.Network.incoming.Count") == "1", 4, "first part reaches the host");
        Assert.Equal("0", Q(1, "director.Network.phrases.Count"));
        // The first part arrives before any phrase is complete, and assembly takes 20 to 120
        // frames, so the phrase travels in several parts.
        Assert.InRange(Until(() => Q(1, "director.Network.phrases.Count") == "1", 2, "all parts reach the host"), 20, 120);
        // p3 was loading and missed the upload; on an encounter level with only p1 alive the mimic wears p2.
        s.RunScript("p3 level 1\nlevel 2\nkill p2\nkill p3\np1 follow 3\nuntil log Automatic mimic spawned");
        Assert.Equal("2", Q(1, "mimic.SourceActor"));
        Assert.Equal("0", Q(3, "director.Network.phrases.Count"));
        // Names whichever of the two voice sources is playing, or null when neither is.
        string Speaking(int actor) => Q(actor, "mimic.voiceSource.isPlaying") == "True" ? "voiceSource" : Q(actor, "mimic.attackVoiceSource.isPlaying") == "True" ? "attackVoiceSource" : null;
        Until(() => Speaking(1) != null, 20, "the host's mimic speaks p2's phrase");
        string source = Speaking(1);
        // p3 gets the phrase relayed and plays the same source within 1.2 s, ending with one
        // stored phrase.
        Until(() => Speaking(3) == source, 1.2f, "the client without the phrase speaks it too");
        Assert.Equal("1", Q(3, "director.Network.phrases.Count"));
        Assert.Equal(Q(1, $"mimic.{source}.clip.samples"), Q(3, $"mimic.{source}.clip.samples"));
    }

    [Fact]
    public void ClientGrabReachesTheHostWhichMovesTheMimic()
    {
        s.RunScript("peers 2\nsave duo\nlevel 1\nat p1 -10 -10 0\nat p2 -10 -5 180\nwait 0.5" + Spawn + "wait 0.2");
        var aim = V(2);
        s.RunScript(string.Create(CultureInfo.InvariantCulture, $"p2 aim {aim[0]} 1 {aim[2]}\np2 grab on"));
        Until(() => Q(1, "mimic") == "Grabbed", 0.3f, "the host's mimic is grabbed");
        var held = V(1);
        // p2's standing position, which the pull should move the mimic toward.
        float[] player = { -10, 0, -5 };
        s.Step(1);
        Assert.Equal("Grabbed", Q(1, "mimic"));
        // After a second held, the mimic must be more than 0.3 m nearer p2.
        Assert.True(Distance(V(1), player) < Distance(held, player) - 0.3f, "pulled toward the client");
        s.RunScript("p2 grab off");
        // The release must clear the host's held flag within 0.2 s.
        Until(() => Q(1, "mimic.grabInteraction.HostHeld") == "False", 0.2f, "the release reaches the host");
    }

    [Fact]
    public void WhenTheHostLeavesTheClientsMimicTakesOverAndKeepsHunting()
    {
        s.RunScript("peers 2\nsave duo\nlevel 1\nat p2 6 0 180\nwait 0.5" + Spawn + "wait 2");
        Assert.Equal("False", Q(2, "mimic.Authority"));
        s.RunScript("leave p1\nwait 0.1");
        // Once the host leaves, the client gains authority and navigation and logs the schedule
        // itself.
        Assert.Equal("True", Q(2, "mimic.Authority"));
        Assert.Equal("True", Q(2, "mimic.NavigationReady"));
        Assert.Contains(s.Log, line => line.StartsWith("p2 | ") && line.Contains("Expedition 1: mimic absent"));
        var before = V(2);
        s.Step(4);
        // The mimic must cover over 1.5 m in 4 s on its own and pursue actor 2.
        Assert.True(Distance(V(2), before) > 1.5f, "the mimic walks on its own navigation");
        Assert.Equal("2", Q(2, "mimic.PursuitTargetActor"));
        Assert.Contains(Q(2, "mimic"), new[] { "Approach", "Lure", "Windup", "Chase", "Attack" });
    }

    [Fact]
    public void MimicNetworkIgnoresPacketsFromNonMastersOtherLevelsOldSequencesAndMalformed()
    {
        s.RunScript("peers 3\nsave duo\nlevel 1\nwait 0.2");
        var client = s.Peers[1];
        // Builds a state packet in which index 2 is the level, 9 the sequence, 20 a clock time and
        // 22 the health.
        object[] State(int level, int sequence, int health) => new object[] { "FalseFriend/1", 0, level, 1, 3f, 0f, 3f, 90f, 0, sequence, true,
            -1, 0f, 0, -1f, 0, false, -1, -1f, false, s.Clock, 1, health, false };
        // Delivers the packet as if from the given actor, then steps a frame so it is processed.
        void Send(int sender, object[] packet) { client.Deliver("FalseFriend/1", sender, packet); s.Step(Session.Frame); }
        // Clones the packet so the base stays unchanged for later cases.
        object[] With(object[] packet, int index, object value) { var copy = (object[])packet.Clone(); copy[index] = value; return copy; }

        // Actor 3 is not the master, and level 2 is not the current level, so neither packet
        // creates a mimic.
        Send(3, State(1, 10, 80));
        Send(1, State(2, 10, 80));
        // Each is rejected: wrong tag, 99 at index 8, NaN or a double at index 4, health 91, a
        // truncated array, a clock 60 s ahead, or a tag alone.
        foreach (var malformed in new[] { With(State(1, 10, 80), 0, "FalseFriend/0"), With(State(1, 10, 80), 8, 99), With(State(1, 10, 80), 4, float.NaN),
            With(State(1, 10, 80), 4, 3.0), With(State(1, 10, 80), 22, 91), State(1, 10, 80)[..23], With(State(1, 10, 80), 20, s.Clock + 60), new object[] { "FalseFriend/1" } })
            Send(1, malformed);
        Assert.Equal("none", s.Query(client, "mimic"));
        Send(1, State(1, 10, 80));
        Assert.Equal("80", s.Query(client, "mimic.Health"));
        // A lower sequence, the same sequence and a non-master sender all leave health at 80.
        Send(1, State(1, 9, 50));
        Send(1, State(1, 10, 50));
        Send(3, State(1, 11, 50));
        Assert.Equal("80", s.Query(client, "mimic.Health"));
        // Kind 1 packets from a non-master or for level 2 do not remove the mimic, but the
        // master's packet with sequence 11 on level 1 does.
        Send(1, new object[] { "FalseFriend/1", 1, 1, 10 });
        Send(3, new object[] { "FalseFriend/1", 1, 1, 20 });
        Send(1, new object[] { "FalseFriend/1", 1, 2, 20 });
        Assert.Equal("Approach", s.Query(client, "mimic"));
        Send(1, new object[] { "FalseFriend/1", 1, 1, 11 });
        Assert.Equal("none", s.Query(client, "mimic"));

        // Builds a voice packet whose kind, actor and id vary per case, with an 8000-byte payload.
        object[] Voice(int kind, int actor, string id) => new object[] { "FalseFriend/1", kind, 1, actor, id, 0, 1, 16000, 1, new byte[8000] };
        string id = new string('a', 32);
        // Rejected in turn: actor 2 from sender 3, kind 4, an uppercase id, and a changed index 5.
        // Only the plain packet from actor 3 is stored.
        Send(3, Voice(2, 2, id));
        Send(3, Voice(4, 3, id));
        Send(3, Voice(2, 3, id.ToUpperInvariant()));
        Send(3, With(Voice(2, 3, id), 5, 1));
        Assert.Equal("0", s.Query(client, "director.Network.phrases.Count"));
        Send(3, Voice(2, 3, id));
        Assert.Equal("1", s.Query(client, "director.Network.phrases.Count"));
    }
}
