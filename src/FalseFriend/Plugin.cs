/*
 * Sets the mod up when its plugin object loads and picks which levels hold an encounter. Awake
 * adds the capture, network, director and testing-panel components to the plugin's own object,
 * wires the director and network to each other, applies every Harmony patch in the assembly, and
 * only then starts capture. SpawnSchedule turns a save identity into a repeatable series of 2- or
 * 3-level gaps that marks the encounter levels.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace FalseFriend;

[BepInPlugin(Guid, "False Friend", Version)]
[BepInDependency("REPOLib")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.telsavia.falsefriend";
    public const string Version = "0.2.0";
    internal static ManualLogSource Log = null!;
    internal static MimicDirector? Director;
    private Harmony? harmony;

    private void Awake()
    {
        Log = Logger;
        try
        {
            var capture = gameObject.AddComponent<VoiceCaptureService>();
            var network = gameObject.AddComponent<MimicNetwork>();
            Director = gameObject.AddComponent<MimicDirector>();
            // Both components exist before either is initialized, so each can be given a reference
            // to the other. The static Director field is what the testing panel reads.
            Director.Initialize(capture, network);
            network.Initialize(Director, capture);
            gameObject.AddComponent<TestingPanel>();
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            capture.StartCapture();
            Logger.LogInfo("False Friend 0.2.0 loaded. F6 opens Spawn Now / Auto Spawn controls. Normal encounters every 2–3 expedition levels.");
        }
        catch (Exception e)
        {
            Logger.LogError("False Friend could not initialize: " + e);
            // On any setup exception the plugin component disables itself; components added before
            // the failure stay attached.
            enabled = false;
        }
    }

    private void OnDestroy()
    {
        // Removes only patches registered under this plugin's Guid.
        harmony?.UnpatchSelf();
        Director = null;
    }
}

public static class SpawnSchedule
{
    public static bool IsEncounterLevel(int levelOrdinal, string? saveIdentity)
    {
        // Levels 1 and below never qualify, because the first gap is already at least 2.
        if (levelOrdinal <= 1) return false;
        ulong state = Seed(saveIdentity);
        // The whole schedule is replayed from the seed on every call, so the cost grows with the
        // level number. For example, gaps 3, 2, 3 mark levels 3, 5 and 8: level 5 returns true and
        // level 4 returns false.
        long cursor = NextGap(ref state);
        while (cursor < levelOrdinal) cursor += NextGap(ref state);
        return cursor == levelOrdinal;
    }

    public static int NextEncounterLevel(int currentLevelOrdinal, string? saveIdentity)
    {
        // Returns 0 when no later level fits in an int; cursor is a long, so the last step cannot
        // overflow.
        if (currentLevelOrdinal == int.MaxValue) return 0;
        ulong state = Seed(saveIdentity);
        long cursor = NextGap(ref state);
        while (cursor <= currentLevelOrdinal) cursor += NextGap(ref state);
        return cursor <= int.MaxValue ? (int)cursor : 0;
    }

    private static ulong Seed(string? saveIdentity)
    {
        // FNV-1a style hash; each char feeds its low byte, then its high byte, so the full 16 bits
        // affect the seed.
        ulong hash = 14695981039346656037UL;
        if (!string.IsNullOrEmpty(saveIdentity))
            foreach (char value in saveIdentity)
            {
                hash = (hash ^ (byte)value) * 1099511628211UL;
                hash = (hash ^ (byte)(value >> 8)) * 1099511628211UL;
            }
        return hash ^ 0x46616C7365467269UL;
    }

    private static int NextGap(ref ulong state)
    {
        unchecked {
            // SplitMix64-style step: advance the state, then mix it. Only the top bit is used,
            // which adds 0 or 1 to the base gap of 2.
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            // Upper range inclusive: "2 or 3 levels" between encounters.
            return 2 + (int)(z >> 63);
        }
    }
}
