/*
 * Checks start-up and schedule logging. The first test matches the exact load line and uses Query
 * to confirm the named components and patches exist. The second loads expeditions 1 to 8 under two
 * saves and compares each schedule line with SpawnSchedule.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using FalseFriend;
using Xunit;

public class LoadAndScheduleTests
{
    [Fact]
    public void PluginLoadsItsComponentsAndEveryPatch()
    {
        var session = new Session();
        session.RunScript("peers 1\nwait 0.1");
        Assert.Contains(session.Log, line => line.EndsWith("[Info   :False Friend] False Friend 0.2.0 loaded. F6 opens Spawn Now / Auto Spawn controls. Normal encounters every 2–3 expedition levels."));
        string components = session.Query(session.Peers[0], "components");
        foreach (string component in new[] { "Plugin", "VoiceCaptureService", "MimicNetwork", "MimicDirector", "TestingPanel" })
            Assert.Contains(component, components.Split(' '));
        string patches = session.Query(session.Peers[0], "patches");
        foreach (string patch in new[] { "TestingPanelButtonInputPatch", "TestingPanelAxisInputPatch", "TestingPanelMovementInputPatch",
            "VictimGrabJumpInputPatch", "MimicGrabRayPatch", "CombatBridge", "LocalVoiceCapturePatch" })
            Assert.Contains(patch, patches);
    }

    [Fact]
    public void EachExpeditionLogsItsScheduleOnceFromTheSave()
    {
        foreach (string save in new[] { "alpha", "beta" })
        {
            var session = new Session();
            // Each level is loaded in turn with half a second for its schedule line to be logged.
            session.RunScript("peers 1\nsave " + save + string.Concat(Enumerable.Range(1, 8).Select(level => $"\nlevel {level}\nwait 0.5")));
            var logged = session.Log.Select(line => Regex.Match(line, @"Expedition (\d+): mimic (encounters scheduled|absent)\. Next encounter: (\d+)\."))
                .Where(match => match.Success).ToList();
            // Exactly one schedule line per expedition, in order 1 to 8, proves none repeats.
            Assert.Equal(Enumerable.Range(1, 8), logged.Select(match => int.Parse(match.Groups[1].Value)));
            foreach (Match match in logged)
            {
                int level = int.Parse(match.Groups[1].Value);
                Assert.Equal(SpawnSchedule.IsEncounterLevel(level, save), match.Groups[2].Value == "encounters scheduled");
                Assert.Equal(SpawnSchedule.NextEncounterLevel(level, save), int.Parse(match.Groups[3].Value));
            }
            // Expedition 1 never has encounters under either save.
            Assert.Equal("absent", logged[0].Groups[2].Value);
        }
    }
}
