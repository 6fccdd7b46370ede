/*
 * Scenario tests that drive a scripted Session to check how the mimic copies a player's look and
 * when it switches to another player's. The first test spawns a mimic through the F6 panel and
 * samples status text every two frames until one bite ends. It then checks the leg, jaw and teeth
 * poses against speed, speech and state before hurting the mimic. Rooms builds a four-peer level
 * of walled rooms and kills the worn player. Worn reads which look each remaining peer sees. The
 * later tests move players between rooms and step time to see whether that look holds or changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

public class DisguiseTests
{
    /// <summary>
    /// Format string where {0} is the peer number: open the panel with F6, spawn the mimic in front
    /// of that peer, then close the panel, with short waits so each click lands.
    /// </summary>
    private const string Spawn = "\nwait 0.5\np{0} key F6\nwait 0.2\np{0} click Spawn In Front\nwait 0.2\np{0} click Close";

    [Fact]
    public void TheMimicWearsItsOwnCopyThatMovesSpeaksBitesAndBleeds()
    {
        // A peer marked nomodel leaves nothing visible to copy, so the spawn is refused with a log
        // line and no mimic exists.
        var refused = new Session();
        refused.RunScript("peers 1\nlevel 1\nnomodel p1" + string.Format(Spawn, 1));
        Assert.Contains(refused.Log, line => line.Contains("Disguise has no visible model; refusing to spawn an invisible enemy."));
        Assert.Equal("none", refused.Query(refused.Peers[0], "mimic"));

        var session = new Session();
        // p1 records 2.5 s of speech before the spawn so the mimic has something to say, then
        // follows it so it moves.
        session.RunScript("peers 1\nlevel 1\nwait 1\np1 say speech:2.5\nwait 4" + string.Format(Spawn, 1) + "\np1 follow 1.5");
        var p1 = session.Peers[0];
        Assert.Contains("wears p1 health 90 renderers 12 teeth hidden", session.Status());
        // The backreference \1 makes the owned count equal the total count, so every copied part
        // belongs to the copy.
        Assert.Matches(@"copy: owned (\d+)/\1 body 0\.90 0\.30 0\.20 health -0\.50 ", session.Status());
        session.Run("colour p1 0.1 0.2 0.3");
        session.Step(0.6f);
        Assert.Contains("body 0.10 0.20 0.30", session.Status());

        var frames = new List<(string State, float X, float Z, float Jaw, float Leg, bool Speaking, bool Teeth, bool Jumping, float Speed)>();
        // Steps two frames a sample, for at most 2700 samples. Stops on the first sample where the
        // last frame was Attack but the queried state has moved on, so the list ends just after
        // one bite.
        for (int i = 0; i < 90 * 30 && !(frames.Count > 0 && frames[^1].State == "Attack" && session.Query(p1, "mimic") != "Attack"); i++)
        {
            session.Step(2 * Session.Frame);
            string status = session.Status();
            var at = Regex.Match(status, @"mimic: (\w+) at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            var pose = Regex.Match(status, @"jaw ([-\d.]+) leg ([-\d.]+)");
            frames.Add((at.Groups[1].Value, F(at.Groups[2].Value), F(at.Groups[3].Value), F(pose.Groups[1].Value), F(pose.Groups[2].Value),
                Regex.IsMatch(status, @"Source: plays"), status.Contains("teeth showing"),
                F(session.Query(p1, "mimic.JumpElapsed")) >= 0f, F(session.Query(p1, "visual.planarSpeed"))));
        }
        // Still needs the current sample and the six before it all under 0.08 speed, with no jump
        // in progress, so a brief slowdown mid-stride does not count as standing.
        bool Still(int i) => i >= 6 && !frames[i].Jumping && Enumerable.Range(i - 6, 7).All(j => frames[j].Speed < 0.08f);
        bool Moving(int i) => frames[i].Speed > 0.5f;
        // Attack frames are left out because the bite pose, not walking or talking, drives them.
        var calm = Enumerable.Range(0, frames.Count).Where(i => frames[i].State != "Attack").ToList();
        Assert.Contains(calm, i => Moving(i) && Math.Abs(frames[i].Leg) > 10f);
        Assert.Contains(calm, Still);
        Assert.All(calm.Where(Still), i => Assert.InRange(frames[i].Leg, -0.5f, 0.5f));
        Assert.Contains(calm, i => frames[i].Speaking && frames[i].Jaw < -5f);
        // A closed jaw is required only after eleven silent samples in a row, giving the mouth
        // time to close after speech ends.
        Assert.All(calm.Where(i => i >= 10 && Enumerable.Range(i - 10, 11).All(j => !frames[j].Speaking)), i => Assert.InRange(frames[i].Jaw, -0.5f, 0.5f));
        Assert.Contains(frames, frame => frame.Teeth);
        Assert.All(frames.Where(frame => frame.Teeth), frame => Assert.Equal("Attack", frame.State));

        var last = frames[^1];
        // string.Create with InvariantCulture keeps a dot as the decimal separator in the
        // coordinates on any machine culture.
        session.Run(string.Create(CultureInfo.InvariantCulture, $"hurt {last.X} {last.Z} 30 stun 1"));
        session.Step(0.3f);
        // 30 damage takes the copied health from 90 to 60, and the copy's health tint changes from
        // its spawn value.
        Assert.Contains(" health 60 ", session.Status());
        Assert.Contains("health 0.33 0.47 0.70 0.23", session.Status());
    }

    // Four peers, p1 leaves: p2 hosts p2, p3, p4 in walled rooms A, B, C; p2's test mimic wears p2, then p2 dies.
    private static Session Rooms(string p3, string p4, string extra = "", string walls = "wall -20 -4 -4 -4\nwall -20 4 20 4")
    {
        // With the default walls, A's north side and C's south side are closed. Passing walls as
        // an empty string leaves both open, so A and C see each other.
        var session = new Session();
        session.RunScript($"peers 4\nlevel 1\nleave p1\nroom A -20 -20 -4 -4\nroom B 4 -20 20 -4\nroom C -20 4 20 20\n{extra}\n" +
            $"wall -4 -20 -4 -4\nwall 4 -20 4 -4\nwall 4 -4 20 -4\n{walls}\nat p2 -12 -12 0\nat p3 {p3} 0\nat p4 {p4} 0" + string.Format(Spawn, 2) + "\nkill p2");
        return session;
    }

    /// <summary>
    /// Yields one entry per peer still present: the worn player id from that peer's status, or an
    /// empty string when it has no mimic.
    /// </summary>
    private static string[] Worn(Session session) =>
        session.Peers.Where(peer => !peer.Left).Select(peer => Regex.Match(session.Query(peer, "mimic") == "none" ? "" : peer.Command("status"), @"wears (p\d)").Groups[1].Value).ToArray();

    [Fact]
    public void AfterTheWornPlayerDiesUnwatchedTheMimicTakesAnotherLivingLookOnEveryPeer()
    {
        // p3 at (-8, -12) shares room A with the mimic, and p4 stands in room C.
        var session = Rooms("-8 -12", "0 12");
        session.Step(4f);
        Assert.Equal(new[] { "p2", "p2", "p2" }, Worn(session));
        // Moving p3 into room B leaves nobody in A or in sight of it.
        session.Run("at p3 12 -12 0");
        session.Step(1.9f);
        Assert.Equal(new[] { "p2", "p2", "p2" }, Worn(session));
        // The look holds through 1.9 s unwatched and has changed by 3.3 s.
        session.Step(1.4f);
        string[] worn = Worn(session);
        // The new look must belong to a living player, and every peer must agree on it.
        Assert.Contains(worn[0], new[] { "p3", "p4" });
        Assert.All(worn, look => Assert.Equal(worn[0], look));
        string colour = worn[0] == "p3" ? "body 0.30 0.80 0.30" : "body 0.90 0.80 0.20";
        Assert.All(session.Peers.Where(peer => !peer.Left), peer => Assert.Contains(colour, peer.Command("status")));
    }

    [Fact]
    public void ASharedRoomANearbyPlayerOrASightLineEachAloneHoldsTheLook()
    {
        // Each setup keeps exactly one condition: a Hall room around everything so p3 shares a
        // room, room D placing p3 near A, or open walls giving p4 a sight line from C.
        foreach (var session in new[]
        {
            Rooms("12 -12", "0 12", extra: "room Hall -20 -20 20 20"),
            Rooms("-2 -10", "0 12", extra: "room D -3.9 -20 -0.1 -4"),
            Rooms("12 -12", "-12 19", walls: ""),
        })
        {
            session.Step(4f);
            Assert.Equal(new[] { "p2", "p2", "p2" }, Worn(session));
            var at = Regex.Match(session.Status(), @"mimic: \w+ at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            // The mimic must also still be inside room A, so the look is held in place rather than
            // kept by walking away.
            Assert.True(F(at.Groups[1].Value) < -4f && F(at.Groups[2].Value) < -4f, "the mimic left room A: " + at.Value);
        }
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
