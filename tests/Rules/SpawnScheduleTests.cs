/*
 * Checks SpawnSchedule over levels 0 to 200 for several saves, including an empty and a null one.
 * Encounter levels never include 0 or 1, the first is 2 or 3, and each later one comes 2 or 3
 * levels after the previous. The same save always gives the same levels and another save a
 * different list, and NextEncounterLevel returns the first encounter level above the one given.
 */
using System.Collections.Generic;
using System.Linq;
using FalseFriend;
using Xunit;

public class SpawnScheduleTests
{
    /// <summary>
    /// Lists every level from 0 to upTo that the schedule marks as an encounter for the save.
    /// </summary>
    static List<int> Encounters(string save, int upTo) =>
        Enumerable.Range(0, upTo + 1).Where(level => SpawnSchedule.IsEncounterLevel(level, save)).ToList();

    [Fact]
    public void NeverLevelOneAndGapsOfTwoOrThree()
    {
        foreach (string save in new[] { "alpha", "", null, "REPO_SAVE_2026" })
        {
            List<int> levels = Encounters(save, 200);
            Assert.DoesNotContain(1, levels);
            Assert.DoesNotContain(0, levels);
            Assert.InRange(levels[0], 2, 3);
            for (int i = 1; i < levels.Count; i++) Assert.InRange(levels[i] - levels[i - 1], 2, 3);
        }
    }

    [Fact]
    public void SameSaveRepeatsAndAnotherSaveDiffers()
    {
        Assert.Equal(Encounters("alpha", 100), Encounters("alpha", 100));
        Assert.NotEqual(Encounters("alpha", 100), Encounters("beta", 100));
    }

    [Fact]
    public void NextEncounterAgreesWithIsEncounterLevel()
    {
        for (int level = 0; level < 60; level++)
        {
            int next = SpawnSchedule.NextEncounterLevel(level, "alpha");
            Assert.True(next > level);
            Assert.True(SpawnSchedule.IsEncounterLevel(next, "alpha"));
            for (int between = level + 1; between < next; between++)
                Assert.False(SpawnSchedule.IsEncounterLevel(between, "alpha"));
        }
        // From int.MaxValue there is no higher level, and the answer is 0.
        Assert.Equal(0, SpawnSchedule.NextEncounterLevel(int.MaxValue, "alpha"));
    }
}
