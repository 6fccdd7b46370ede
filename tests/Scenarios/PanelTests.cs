/*
 * Drives scripted game sessions through text scripts, then asserts on `Status` text, log lines and
 * queried members to check the F6 testing panel. The tests cover the panel's layout and buttons
 * before an expedition, input suppression while it is open, spawn placement, automatic test-spawn
 * timing, and what a level change or the menu does. Each test builds its own `Session`, and the
 * script steps run in order. `wait` steps move the session forward, so later assertions depend on
 * the time added by every earlier step.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// Each log line carries this prefix followed by the level number and a full stop, so `Count`
    /// with the prefix alone counts test spawns on every level, while `TestSpawn + "3."` narrows it
    /// to level 3.
    /// </summary>
    private const string TestSpawn = "Test mimic spawned directly in front of the local player on expedition ";

    /// <summary>
    /// Counts log lines that contain the text anywhere, so totals build up over the whole session
    /// rather than per script.
    /// </summary>
    private static int Count(Session session, string text) => session.Log.Count(line => line.Contains(text));

    [Fact]
    public void PanelOpensCentredHoldsGameInputAndClosesByF6EscOrClose()
    {
        var session = new Session();
        // With no level loaded the panel is centred on a 2560x1440 screen, (2560 - 573) / 2 = 993
        // and (1440 - 424) / 2 = 508, and both buttons are disabled.
        session.RunScript("peers 1\nscreen 2560 1440\np1 key F6\nwait 0.1");
        string off = session.Status();
        Assert.Contains("panel: Window \"\" at 993,508 573x424", off);
        Assert.Contains("panel: Label \"FALSE FRIEND  /  TESTING\"", off);
        Assert.Contains("panel: Label \"Enter an expedition level to spawn a mimic.\"", off);
        Assert.Contains("panel: Button \"Spawn In Front\" disabled", off);
        Assert.Contains("panel: Button \"Test Auto Spawn: OFF\" disabled", off);

        // The first F6 closes the panel again; then, inside level 1, Grab and Slot3 are held and
        // the player walks forward, so the panel's effect on live input can be compared.
        session.RunScript("p1 key F6\nwait 0.1\nlevel 1\nwait 0.5\np1 grab on\np1 hold Slot3 on\nwalk p1 0 10 1\nwait 0.2");
        Assert.Contains("input: held Grab Slot3; move 0.00 1.00", session.Status());
        // Each of the three close actions is checked in turn, with the panel reopened before every
        // one.
        foreach (string close in new[] { "p1 key F6", "p1 key Escape", "p1 click Close" })
        {
            session.RunScript("p1 key F6\nwait 0.3");
            string open = session.Status();
            Assert.Contains("panel: Label \"Mimic levels spawn automatically. These controls are optional tests.\"", open);
            Assert.Contains("panel: Button \"Spawn In Front\" enabled", open);
            // While the panel is open, Grab and movement are suppressed but Slot3 stays held.
            Assert.Contains("input: held Slot3; move 0.00 0.00", open);
            Assert.Contains("cursor: None", open);
            session.RunScript(close + "\nwait 0.05");
            string closed = session.Status();
            Assert.DoesNotContain("panel:", closed);
            Assert.Contains("cursor: Locked hidden", closed);
            // Just after closing, input is still suppressed; it returns only within the following
            // 0.3 s of waiting.
            Assert.Contains("input: held Slot3; move 0.00 0.00", closed);
            session.RunScript("wait 0.3");
            Assert.Contains("input: held Grab Slot3; move 0.00 1.00", session.Status());
        }

        var duo = new Session();
        // With two peers, p2 is not the host, and `Peers[1].Command` reads that client's own
        // status.
        duo.RunScript("peers 2\nlevel 1\nwait 0.5\np2 key F6\nwait 0.1");
        string client = duo.Peers[1].Command("status");
        Assert.Contains("panel: Label \"Only the host can use spawning controls.\"", client);
        Assert.Contains("panel: Button \"Spawn In Front\" disabled", client);
        Assert.Contains("panel: Button \"Test Auto Spawn: OFF\" disabled", client);
    }

    [Fact]
    public void SpawnInFrontPlacesTheMimicOneAndAHalfMetresAheadFacingThePlayer()
    {
        var session = new Session();
        // The player stands at x 3, z 4 facing yaw 90, so 1.5 m ahead gives (4.5, 0, 4), and
        // turning back toward the player gives yaw 270.
        session.RunScript("peers 1\nlevel 1\nat p1 3 4 90\nwait 0.5\np1 key F6\nwait 0.1\np1 click Spawn In Front\nwait 0.02");
        // Captures the three position components and the integer yaw of the mimic.
        var pose = Regex.Match(session.Status(), @"mimic: \w+ at \((\S+), (\S+), (\S+)\) yaw (\d+)");
        Assert.True(pose.Success);
        float F(int group) => float.Parse(pose.Groups[group].Value, CultureInfo.InvariantCulture);
        Assert.InRange(F(1), 4.45f, 4.55f);
        Assert.InRange(F(2), -0.05f, 0.05f);
        Assert.InRange(F(3), 3.95f, 4.05f);
        Assert.InRange(F(4), 268f, 272f);
        Assert.Contains(session.Log, line => line.EndsWith(TestSpawn + "1."));

        // Once a mimic exists the spawn button stays disabled, so only one test mimic is active at
        // a time.
        session.RunScript("wait 0.1");
        string status = session.Status();
        Assert.Contains("panel: Label \"Test mimic spawned directly in front of you. Close this panel to play.\"", status);
        Assert.Contains("panel: Button \"Mimic already active\" disabled", status);
    }

    [Fact]
    public void TestAutoSpawnAfterTheSceneDelayThenEveryFifteenSecondsUntilOffButNotOnMimicLevels()
    {
        var session = new Session();
        // A trap where test mimics appear kills each one, so none stays active.
        session.RunScript("peers 1\nlevel 1\nwait 0.8\np1 key F6\nwait 0.1\np1 click Test Auto Spawn: OFF\nhurt 0 1.5 100 kill\nwait 1.8");
        Assert.Contains("panel: Button \"Test Auto Spawn: ON\" enabled", session.Status());
        Assert.Equal(0, Count(session, TestSpawn));
        session.RunScript("wait 0.4");
        Assert.Equal(1, Count(session, TestSpawn));
        // After 14.5 s the trap has killed that mimic, yet no second spawn has happened, because
        // the interval has not yet elapsed.
        session.RunScript("wait 14.5");
        Assert.Equal(1, Count(session, "Mimic killed."));
        Assert.Equal(1, Count(session, TestSpawn));
        // The second spawn comes about 15 s after the first, before the toggle turns auto spawn
        // off; the next 15.5 s then add none.
        session.RunScript("wait 0.6\np1 click Test Auto Spawn: ON\nwait 15.5");
        Assert.Equal(2, Count(session, TestSpawn));
        Assert.Contains("panel: Button \"Test Auto Spawn: OFF\" enabled", session.Status());

        // Level 3 has its own natural mimic, so no test spawn appears even with the flag on.
        session.RunScript("level 3\nwait 0.2\np1 key F6\nwait 0.1\np1 click Test Auto Spawn: OFF\nwait 3.7");
        Assert.Equal("True", session.Query(session.Peers[0], "director.TestAutoSpawn"));
        Assert.Equal(1, Count(session, "Automatic mimic spawned on expedition 3"));
        var natural = Regex.Match(session.Status(), @"mimic: \w+ at \((\S+), \S+, (\S+)\)");
        // Kills the natural mimic at its own x, z. The total becomes 3 (two test kills plus this
        // one), and level 3 still gets no test spawn.
        session.RunScript($"hurt {natural.Groups[1].Value} {natural.Groups[2].Value} 100 kill\nwait 3.5");
        Assert.Equal(3, Count(session, "Mimic killed."));
        Assert.Equal(0, Count(session, TestSpawn + "3."));
    }

    [Fact]
    public void NextLevelRemovesTheMimicAndClosesThePanelTheMenuTurnsAutoSpawnOff()
    {
        var session = new Session();
        session.RunScript("peers 1\nlevel 1\nwait 0.5\np1 key F6\nwait 0.1\np1 click Spawn In Front\nwait 0.1\np1 click Test Auto Spawn: OFF\nwait 0.1");
        Assert.NotEqual("none", session.Query(session.Peers[0], "mimic"));
        // A level change removes the mimic and closes the panel but keeps `TestAutoSpawn` on; only
        // going to the menu clears the flag.
        session.RunScript("level 2\nwait 0.1");
        string next = session.Status();
        Assert.Contains("mimic: none", next);
        Assert.DoesNotContain("panel:", next);
        Assert.Contains("cursor: Locked hidden", next);
        Assert.Equal("True", session.Query(session.Peers[0], "director.TestAutoSpawn"));
        session.RunScript("menu\nwait 0.1");
        Assert.Equal("False", session.Query(session.Peers[0], "director.TestAutoSpawn"));
    }

    [Fact]
    public void SpawnInFrontIgnoresCameraPitchFallsBackToTheBodyAndRefusesADeadPlayer()
    {
        // In the first case the aim is pitched, yet the mimic still lands 1.5 m along flat +z. In
        // the second case the aim is a zero vector, so the body's yaw of 90 places it at +x.
        foreach (var (setup, x, z) in new[] { ("at p1 0 0 0\np1 aim 0 0.2 0.5", 0f, 1.5f), ("at p1 0 0 90\np1 aim 0 0 0", 1.5f, 0f) })
        {
            var session = new Session();
            session.RunScript($"peers 1\nlevel 1\n{setup}\nwait 0.3\np1 key F6\nwait 0.1\np1 click Spawn In Front\nwait 0.02");
            var pose = Regex.Match(session.Status(), @"mimic: \w+ at \((\S+), \S+, (\S+)\)");
            Assert.True(pose.Success);
            Assert.InRange(float.Parse(pose.Groups[1].Value, CultureInfo.InvariantCulture), x - 0.05f, x + 0.05f);
            Assert.InRange(float.Parse(pose.Groups[2].Value, CultureInfo.InvariantCulture), z - 0.05f, z + 0.05f);
        }
        var dead = new Session();
        // After the player is killed, the spawn is refused with a message and no mimic is created.
        dead.RunScript("peers 1\nlevel 1\nwait 0.3\nkill p1\np1 key F6\nwait 0.1\np1 click Spawn In Front\nwait 0.1");
        Assert.Contains("panel: Label \"Your player model is not ready yet. Wait a moment and try again.\"", dead.Status());
        Assert.Equal("none", dead.Query(dead.Peers[0], "mimic"));
    }

    [Fact]
    public void ClosingOverAnOpenMenuPageLeavesTheCursorFree()
    {
        var session = new Session();
        // With the menu open during a level, the panel shows the not-in-expedition text.
        session.RunScript("peers 1\nlevel 1\nwait 0.3\nmenu\nwait 0.1\np1 key F6\nwait 0.1");
        Assert.Contains("panel: Label \"Enter an expedition level to spawn a mimic.\"", session.Status());
        // Closing over the menu leaves the cursor unlocked, unlike the `Locked hidden` state seen
        // after closing in play.
        session.RunScript("p1 key F6\nwait 0.1");
        Assert.Contains("cursor: None hidden", session.Status());
    }
}
