/*
 * Grab and damage tests on a session loaded at an expedition that spawns a mimic at once. Helpers
 * read the mimic's authoritative position and health through Query, and Face places a player at an
 * offset from it, aiming at its middle. PullSpeed scrolls each holder's pull point in and times
 * the mimic's travel over 0.3 s. The tests cover holding, the tether beam, release stun and losing
 * sight. They also cover a two-holder pull, hurt colliders on a cooldown, and impact damage from
 * thrown props.
 */
using System;
using System.Globalization;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class GrabCombatTests
{
    // Expedition 2 of save "combat" is a mimic level: a mimic spawns at once.
    private const string MimicLevel = "save combat\nlevel 2\nwait 0.5";

    private static Vector3 Parse(string text)
    {
        // Expects text like "(x, y, z)". Brackets are trimmed, the rest is split on commas, and
        // float.Parse accepts the space after each comma.
        var n = text.Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(n[0], n[1], n[2]);
    }

    private static Vector3 Mimic(Session s) => Parse(s.Query(s.Peers[0], "mimic.AuthoritativePosition"));

    private static int Health(Session s) => int.Parse(s.Query(s.Peers[0], "mimic.Health"));

    /// <summary>
    /// Formats the interpolated command invariantly so floats always print with a dot.
    /// </summary>
    private static void Run(Session s, FormattableString command) => s.Run(FormattableString.Invariant(command));

    // Stands the player `back` metres south of the mimic (and `side` east), aiming at its middle.
    private static Vector3 Face(Session s, string player, float back, float side = 0f)
    {
        var m = Mimic(s);
        Run(s, $"at {player} {m.x + side} {m.z - back} 0");
        Run(s, $"{player} aim {m.x} 1 {m.z}");
        // One frame lets the new position and aim apply before the caller acts.
        s.Step(Session.Frame);
        return m;
    }

    // Metres a second the held mimic moves once the pull point is scrolled 1 m nearer.
    private static float PullSpeed(Session s, params string[] holders)
    {
        // Half a second lets the pull settle first. Five scroll notches follow, one frame apart
        // and sent by every holder, and the speed is the distance moved over the next 0.3 s.
        s.Step(0.5f);
        for (int notch = 0; notch < 5; notch++)
        {
            foreach (string holder in holders) s.Run(holder + " scroll -1");
            s.Step(Session.Frame);
        }
        var from = Mimic(s);
        s.Step(0.3f);
        return Vector3.Distance(from, Mimic(s)) / 0.3f;
    }

    [Fact]
    public void HoldingGrabOnTheMimicPullsItWithATetherAndLettingGoStunsIt()
    {
        var s = new Session();
        s.RunScript("peers 1\n" + MimicLevel);
        var p = s.Peers[0];
        var m = Face(s, "p1", 3f);
        Assert.Equal("Grabbable False", s.Query(p, "grab"));

        s.Run("p1 grab on");
        s.Step(0.1f);
        Assert.Equal("Grabbed", s.Query(p, "mimic"));
        Assert.Equal("Grab False", s.Query(p, "grab"));
        Assert.Equal("True", s.Query(p, "mimic.grabInteraction.beam.enabled"));
        // The beam's near end must sit within 0.5 m in front of the player at m.z - 3, and its far
        // end within 0.5 m short of the mimic.
        var (near, far) = (Parse(s.Query(p, "mimic.grabInteraction.beam.bounds.min")), Parse(s.Query(p, "mimic.grabInteraction.beam.bounds.max")));
        Assert.InRange(near.z, m.z - 3f, m.z - 2.5f);
        Assert.InRange(far.z, Mimic(s).z - 0.5f, Mimic(s).z);

        // One holder pulls at 1.95 to 2.5 m/s, and the pull distance settles at 1.5 m after
        // scrolling.
        Assert.InRange(PullSpeed(s, "p1"), 1.95f, 2.5f);
        Assert.Equal(1.5f, float.Parse(s.Query(p, "mimic.grabInteraction.pullDistance"), CultureInfo.InvariantCulture), 3);
        s.Step(0.5f);
        // Half a second later, the mimic's z less 0.35 lies 1.35 to 1.6 m from the player's z.
        Assert.InRange(Mimic(s).z - 0.35f - (m.z - 3f), 1.35f, 1.6f);

        s.Run("p1 grab off");
        s.Step(0.1f);
        // Releasing stuns the mimic, and the stun is over within another 1.2 s.
        Assert.Equal("Stunned", s.Query(p, "mimic"));
        Assert.Equal("False", s.Query(p, "mimic.grabInteraction.beam.enabled"));
        s.Step(1.2f);
        Assert.NotEqual("Stunned", s.Query(p, "mimic"));
    }

    [Fact]
    public void GrabEndsOnLostSightPassesOtherObjectsToTheGameAndPullsFasterWithTwoHolders()
    {
        var s = new Session();
        s.RunScript("peers 1\n" + MimicLevel);
        var p = s.Peers[0];
        var m = Face(s, "p1", 3f);
        s.Run("p1 grab on");
        s.Step(0.3f);
        Assert.Equal("Grabbed", s.Query(p, "mimic"));
        // A wall from m.z - 1.4 to m.z - 1.2 sits between the player at m.z - 3 and the mimic,
        // cutting sight and ending the grab.
        Run(s, $"wall {m.x - 2} {m.z - 1.4} {m.x + 2} {m.z - 1.2}");
        s.Step(0.1f);
        Assert.Equal("Stunned", s.Query(p, "mimic"));
        Assert.Equal("False", s.Query(p, "mimic.grabInteraction.beam.enabled"));
        // With the mimic no longer held, aiming at a thrown object makes the grab query report the
        // game's own grab as available.
        Run(s, $"throw {m.x} 0.2 {m.z - 2} 0 0 0 1");
        Run(s, $"p1 aim {m.x} 0.2 {m.z - 2}");
        s.Step(0.1f);
        Assert.Equal("Grab True", s.Query(p, "grab"));

        var duo = new Session();
        duo.RunScript("peers 2\n" + MimicLevel);
        // The two players stand side by side 0.8 m apart, 3 m behind the mimic.
        Face(duo, "p2", 3f, 0.4f);
        Face(duo, "p1", 3f, -0.4f);
        duo.Run("p1 grab on");
        duo.Run("p2 grab on");
        duo.Step(0.1f);
        Assert.Equal("Grabbed", duo.Query(duo.Peers[0], "mimic"));
        Assert.Equal("2", duo.Query(duo.Peers[0], "mimic.grabInteraction.holders.Count"));
        // Two holders pull at 2.6 to 3.2 m/s, above the single-holder range.
        Assert.InRange(PullSpeed(duo, "p1", "p2"), 2.6f, 3.2f);
    }

    [Fact]
    public void HurtCollidersDamageTheMimicOnTheirCooldownUntilItDiesAndAnotherComes()
    {
        var s = new Session();
        s.RunScript("peers 1\n" + MimicLevel);
        var p = s.Peers[0];
        var m = Mimic(s);
        // Health goes 90 to 70 with a stun, stays 70 at 0.4 s, and is 50 by 0.6 s, so the collider
        // strikes again only after its cooldown.
        Run(s, $"hurt {m.x} {m.z} 20");
        s.Step(0.1f);
        Assert.Equal((70, "Stunned"), (Health(s), s.Query(p, "mimic")));
        s.Step(0.3f);
        Assert.Equal(70, Health(s));
        s.Step(0.2f);
        Assert.Equal(50, Health(s));
        // Damage continues until death, and the replacement spawns at the full 90.
        s.RunScript("until log Mimic killed.");
        Assert.Equal("none", s.Query(p, "mimic"));
        s.RunScript("until log Automatic mimic spawned");
        Assert.Equal(90, Health(s));
    }

    [Fact]
    public void ThrownPropsDamageByImpactAboveTheThresholdAndStunOrKillFlagsApply()
    {
        var s = new Session();
        s.RunScript("peers 1\n" + MimicLevel);
        var p = s.Peers[0];
        var m = Mimic(s);
        // Zero damage with stun 4 holds the mimic still so each throw hits a known spot.
        Run(s, $"hurt {m.x} {m.z} 0 stun 4");
        s.Step(0.1f);
        Assert.Equal((90, "Stunned"), (Health(s), s.Query(p, "mimic")));
        m = Mimic(s);
        // Health traces 90, 90, 50, 42, then 22 to 24. The first throw stays under the impact
        // threshold, and each later one deals its own amount.
        Run(s, $"throw {m.x - 0.8} 0.8 {m.z} 2 0 0 100");
        s.Step(0.7f);
        Assert.Equal(90, Health(s));
        Run(s, $"throw {m.x + 0.8} 0.8 {m.z} -6 0 0 25");
        s.Step(0.7f);
        Assert.Equal(50, Health(s));
        Run(s, $"throw {m.x} 0.8 {m.z - 0.8} 0 0 3 0.25");
        s.Step(0.7f);
        Assert.Equal(42, Health(s));
        Run(s, $"throw {m.x} 0.8 {m.z + 0.8} 0 0 -5 4");
        s.Step(0.7f);
        Assert.InRange(Health(s), 22, 24);
        Assert.Equal("Stunned", s.Query(p, "mimic"));
        // The kill flag removes the mimic whatever health it has left.
        Run(s, $"hurt {m.x} {m.z} 1 kill");
        s.Step(0.1f);
        Assert.Equal("none", s.Query(p, "mimic"));
        Assert.Contains(s.Log, line => line.EndsWith("Mimic killed."));
    }
}
