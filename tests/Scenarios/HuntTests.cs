/*
 * Tests of the automatic hunt on a save where expedition 2 spawns mimics and 3 does not. They
 * cover spawn placement, respawn delay, lure and bite timing, skipping a walled-off player,
 * pushing doors and pinning the victim during a bite. Q, F and At read the first peer's queried
 * values as text, floats or x/y/z triples. Until steps frame by frame until a condition holds and
 * returns the session clock.
 */
using System;
using System.Globalization;
using System.Linq;
using Example;
using FalseFriend;
using Xunit;

public class HuntTests
{
    // With this save, level 2 is a mimic level and level 3 is not.
    private const string Start = "peers 1\nsave solo\nlevel 2\n";

    private static string Q(Session s, string what) => s.Query(s.Peers[0], what);

    private static float F(Session s, string what) => float.Parse(Q(s, what), CultureInfo.InvariantCulture);

    private static (float X, float Y, float Z) At(Session s, string what) => (F(s, what + ".x"), F(s, what + ".y"), F(s, what + ".z"));

    private static double Until(Session s, Func<bool> done, float limit)
    {
        // done is checked before each step, so an already-true condition returns at once; the
        // assertion fails once the waited time reaches the limit.
        for (float waited = 0; !done(); waited += Session.Frame)
        {
            Assert.True(waited < limit, "still waiting after " + limit + " s");
            s.Step(Session.Frame);
        }
        return s.Clock;
    }

    [Fact]
    public void MimicLevelSpawnsOneAwayFromThePlayerAndAnotherAfterItDies()
    {
        // Reads the schedule directly so the session's behaviour can be compared with it.
        Assert.True(SpawnSchedule.IsEncounterLevel(2, "solo"));
        Assert.False(SpawnSchedule.IsEncounterLevel(3, "solo"));
        var s = new Session();
        s.RunScript(Start + "until log Automatic mimic spawned");
        Assert.Contains(s.Log, line => line.EndsWith("] Automatic mimic spawned on expedition 2, impersonating actor 0."));
        Assert.Equal("True", Q(s, "visual.HasVisibleModel"));
        var (x, y, z) = At(s, "mimic.transform.position");
        Assert.InRange(y, -0.05f, 0.05f);
        double distance = Math.Sqrt(x * x + z * z);
        Assert.True(distance >= 7, $"spawned {distance:0.00} m from the player");
        // The player stands at the origin looking along +z; the spot is out of that view.
        Assert.True(z / Math.Sqrt(x * x + 0.09 + z * z) <= 0.25, $"spawned in view at ({x}, {z})");

        s.Run(string.Create(CultureInfo.InvariantCulture, $"hurt {x:0.00} {z:0.00} 100 kill"));
        s.Run("until log Mimic killed.");
        Assert.Equal("none", Q(s, "mimic"));
        double killed = s.Clock;
        s.Run("until log Automatic mimic spawned");
        // The replacement arrives 2.9 to 3.3 s after the kill.
        Assert.InRange(s.Clock - killed, 2.9, 3.3);

        s.RunScript("level 3\nwait 4");
        Assert.Equal("none", Q(s, "mimic"));
        // Expedition 3 adds no spawn, so the log holds exactly the two spawns from expedition 2.
        Assert.Equal(2, s.Log.Count(line => line.Contains("Automatic mimic spawned")));
    }

    [Fact]
    public void LuredPlayerIsChasedAndBittenForTwoFifthsOfHealthOncePerCooldown()
    {
        var s = new Session();
        s.RunScript(Start + "until log Automatic mimic spawned\np1 follow 2.5\nuntil mimic Windup 50");
        Assert.Contains(s.Log, line => line.EndsWith("Mimic state: Lure"));
        Assert.Contains(s.Log, line => new[] { "Come this way", "Over here", "Follow me", "I found something", "This way" }
            .Any(lure => line.EndsWith("TTS voice says: " + lure)));
        // It turns only on a player that followed more than 6.5 m and is within 6.5 m.
        var (vx, _, vz) = At(s, "mimic.target.transform.position");
        var (lx, _, lz) = At(s, "mimic.lureStart");
        var (mx, _, mz) = At(s, "mimic.transform.position");
        Assert.True(Math.Sqrt((vx - lx) * (vx - lx) + (vz - lz) * (vz - lz)) > 6.5);
        Assert.True(Math.Sqrt((vx - mx) * (vx - mx) + (vz - mz) * (vz - mz)) < 6.5);

        double windup = s.Clock;
        s.Run("until mimic Chase 3");
        // Windup lasts 1.05 to 1.2 s before the chase.
        Assert.InRange(s.Clock - windup, 1.05, 1.2);
        s.Run("until mimic Attack 10");
        double bite = s.Clock;
        Assert.Equal("100", Q(s, "health"));
        s.Run("until hurt p1 2");
        // The bite lands 0.95 to 1.1 s after Attack begins and takes 40 of 100 health, two fifths.
        Assert.InRange(s.Clock - bite, 0.95, 1.1);
        Assert.Equal("60", Q(s, "health"));
        s.Run("wait 1");
        Assert.Equal("60", Q(s, "health"));
        s.Run("until hurt p1 6");
        // The second bite comes at least 3.38 s after the first began: 2.4 + 1.0, less 0.02 for
        // frame rounding.
        Assert.True(s.Clock - bite >= 2.4 + 1.0 - 0.02, $"second bite {s.Clock - bite:0.00} s after the first began");
        Assert.Equal("20", Q(s, "health"));
    }

    [Fact]
    public void WalledOffPlayerIsSkippedForTenSecondsWhileTheMimicPatrols()
    {
        var s = new Session();
        // Four 4 m walls box in the player at the origin.
        s.RunScript(Start + "wall -2 -2 2 -2\nwall -2 2 2 2\nwall -2 -2 -2 2\nwall 2 -2 2 2\nuntil log Automatic mimic spawned");
        Until(s, () => Q(s, "mimic.target") != "", 2);
        double gaveUp = Until(s, () => Q(s, "mimic.target") == "", 12);
        Assert.Equal("Approach", Q(s, "mimic"));
        // After giving up, the mimic is back in Approach with one player on its blocked list.
        Assert.Equal("1", Q(s, "mimic.blockedTargets.Count"));
        s.Step(0.6f);
        Assert.Equal("True", Q(s, "mimic.idlePatrolling"));
        Assert.Equal("100", Q(s, "health"));
        // It picks the player again 9.9 to 10.7 s after giving up.
        Assert.InRange(Until(s, () => Q(s, "mimic.target") != "", 12) - gaveUp, 9.9, 10.7);
    }

    [Fact]
    public void DoorsTheMimicTouchesArePushed()
    {
        var s = new Session();
        // The door spans x -1 to 1 at z 2.2 to 2.3, centred at (0, 2.25) in front of the player
        // where the mimic spawns.
        s.RunScript("peers 1\nlevel 1\nwait 0.5\ndoor -1 2.2 1 2.3\np1 key F6\nwait 0.2\np1 click Spawn In Front\nwait 0.2\np1 click Close\nwait 2");
        var door = System.Text.RegularExpressions.Regex.Match(s.Status(), @"door at \(([-\d.]+), ([-\d.]+)\)");
        // The summed x and z offsets from the door's starting centre must exceed 0.5 m.
        Assert.True(Math.Abs(float.Parse(door.Groups[1].Value, CultureInfo.InvariantCulture)) + Math.Abs(float.Parse(door.Groups[2].Value, CultureInfo.InvariantCulture) - 2.25f) > 0.5f);
    }

    [Fact]
    public void VictimHeldThroughTheGrabWindowAndJumpsBeforeAndAfter()
    {
        var s = new Session();
        s.RunScript(Start + "until log Automatic mimic spawned\np1 jump\nwait 0.15");
        Assert.True(F(s, "visual.Source.transform.position.y") > 0.3f, "jump before the bite");
        // 0.55 s into Attack falls inside the grab window.
        s.RunScript("wait 1\np1 follow 2.5\nuntil mimic Attack 50\nwait 0.55");
        var (x, _, z) = At(s, "visual.Source.transform.position");
        // Within 0.3 s, neither the jump nor the 5 m walk in +x may move the held player by more
        // than 0.02 m.
        s.RunScript(string.Create(CultureInfo.InvariantCulture, $"p1 jump\nwalk p1 {x + 5} {z} 3\nwait 0.3"));
        var held = At(s, "visual.Source.transform.position");
        Assert.Equal("Attack", Q(s, "mimic"));
        Assert.InRange(held.Y, -0.02f, 0.02f);
        Assert.InRange(held.X - x, -0.02f, 0.02f);
        Assert.InRange(held.Z - z, -0.02f, 0.02f);
        // About 1.45 s into the bite the window has closed, and jumping works again.
        s.RunScript("wait 0.6\np1 jump\nwait 0.15");
        Assert.True(F(s, "visual.Source.transform.position.y") > 0.3f, "jump after the grab window");
    }
}
