/*
 * Runs at most one mimic at a time. On the host, each expedition scene gets one encounter
 * decision, and every frame feeds expedition time and the current mimic into an EncounterCadence
 * that says when to try a spawn. A spawn picks a disguise, looks for a navmesh point away from
 * living players and out of their sight, then builds the MimicActor through CreateActor. Scene
 * changes and RemoveActor tear the mimic down, and while one exists its state is sent through
 * MimicNetwork every 0.1 s.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace FalseFriend;

// A natural encounter is decided once on the host after the expedition has loaded.
public sealed class MimicDirector : MonoBehaviour
{
    internal VoiceCaptureService Voice;
    internal MimicNetwork Network;
    /// <summary>
    /// The single live mimic; every spawn path does nothing while it is set. Unity's bool
    /// conversion makes a destroyed actor read as absent.
    /// </summary>
    internal MimicActor Active;
    /// <summary>
    /// Starts at -1 so the first expedition frame in Update sees a mismatch and runs the
    /// SceneChanged reset.
    /// </summary>
    private int sceneHandle = -1;
    /// <summary>
    /// Reset only by SceneChanged, so the encounter decision runs once per scene.
    /// </summary>
    private bool considered;
    /// <summary>
    /// Never drops below any incarnation this director has created or received.
    /// </summary>
    private int nextIncarnation;
    /// <summary>
    /// Scaled seconds since the last scene reset, counted only on the host; the cadence's clock.
    /// </summary>
    private float expeditionTime;
    private float stateAt;
    private bool wasInSession;
    private readonly EncounterCadence naturalCadence = new();
    private readonly NaturalSpawnLocator naturalLocator = new();
    private float nextTestSpawn;
    private string testStatus = "Mimic levels spawn automatically. Optional controls are for testing.";
    /// <summary>
    /// Scratch list shared by TrySpawn and ChooseReplacement; each call clears it first.
    /// </summary>
    private readonly List<PlayerAvatar> candidates = new();
    public bool TestAutoSpawn { get; private set; } = false;
    public bool HasActiveMimic => Active;

    public string TestStatus => GameBridge.InExpedition
        ? (GameBridge.Authority ? testStatus : "Only the host can use spawning controls.")
        : "Enter an expedition level to spawn a mimic.";

    public void Initialize(VoiceCaptureService voice, MimicNetwork network)
    {
        Voice = voice;
        Network = network;
        // Paired with the unsubscribe in OnDestroy.
        SceneManager.activeSceneChanged += SceneChanged;
    }

    private void OnDestroy() => SceneManager.activeSceneChanged -= SceneChanged;

    private void SceneChanged(Scene previous, Scene next)
    {
        // Scene changes only dispose world objects and per-scene tracking; they never choose a new victim.
        if (Active) Destroy(Active.gameObject);
        Active = null;
        considered = false;
        naturalCadence.Clear();
        naturalLocator.Reset();
        expeditionTime = 0f;
        // Holds off test auto spawn for 3 s after a scene load.
        nextTestSpawn = Time.unscaledTime + 3f;
        testStatus = "Mimic levels spawn automatically. These controls are optional tests.";
        sceneHandle = next.handle;
    }

    private void Update()
    {
        bool sessionAlive = RunManager.instance && !SemiFunc.MenuLevel();
        // Fires once on the transition out of a live session: it clears captured voice and
        // switches off test auto spawn.
        if (wasInSession && !sessionAlive)
        {
            Voice.ClearSession();
            TestAutoSpawn = false;
        }
        wasInSession = sessionAlive;
        if (!GameBridge.InExpedition) return;
        int currentScene = SceneManager.GetActiveScene().handle;
        // Covers the first expedition frame and any scene change the event did not report;
        // SceneChanged ignores its previous argument.
        if (currentScene != sceneHandle) SceneChanged(default, SceneManager.GetActiveScene());
        // Clients stop here; only the host counts time and spawns.
        if (!GameBridge.Authority) return;
        expeditionTime += Time.deltaTime;
        if (!considered)
        {
            considered = true;
            bool natural = SpawnSchedule.IsEncounterLevel(GameBridge.Level, GameBridge.SaveIdentity);
            naturalCadence.Begin(natural, 0f, 0f);
            Plugin.Log.LogInfo($"Expedition {GameBridge.Level}: mimic {(natural ? "encounters scheduled" : "absent")}. Next encounter: {SpawnSchedule.NextEncounterLevel(GameBridge.Level, GameBridge.SaveIdentity)}.");
        }
        // The extra value is 3 only on the first frame after the cadence saw a mimic and none
        // exists now.
        naturalCadence.Observe(Active, expeditionTime, naturalCadence.WasActive && !Active ? 3f : 0f);
        if (naturalCadence.ShouldAttempt(expeditionTime, Active))
        {
            bool spawned = false;
            // An exception is logged and counted as a failed attempt, so the cadence still
            // schedules a retry.
            try { spawned = TrySpawn(); }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("Automatic mimic spawn is not ready (" + error.GetType().Name + "); retrying.");
            }
            if (!spawned) naturalCadence.FailedAttempt(expeditionTime);
        }
        // Test auto spawn runs only on levels where natural encounters are off. It waits 15 s
        // after a spawn and 3 s after a failure.
        if (TestAutoSpawn && !naturalCadence.Enabled && !Active && Time.unscaledTime >= nextTestSpawn)
        {
            bool started = RequestTestSpawn();
            nextTestSpawn = Time.unscaledTime + (started ? 15f : 3f);
        }
        // Throttles sync to one non-initial state message per 0.1 s of unscaled time.
        if (Active && Time.unscaledTime >= stateAt) { stateAt = Time.unscaledTime + .1f; Network.SendState(Active, false); }
    }

    public bool RequestTestSpawn()
    {
        if (!GameBridge.InExpedition || !GameBridge.Authority) return false;
        if (Active) { testStatus = "A mimic is already active. Only one can spawn at a time."; return false; }
        bool started = TrySpawnInFront();
        if (started)
        {
            nextTestSpawn = Time.unscaledTime + 15f;
            testStatus = "Test mimic spawned directly in front of you. Close this panel to play.";
        }
        else testStatus = "Your player model is not ready yet. Wait a moment and try again.";
        return started;
    }

    public void SetTestAutoSpawn(bool enabled)
    {
        if (enabled && (!GameBridge.InExpedition || !GameBridge.Authority)) return;
        TestAutoSpawn = enabled;
        // Keeps a pending delay, such as the 3 s after a scene load. If the time is already past,
        // the spawn becomes due on the next frame.
        if (enabled) nextTestSpawn = Mathf.Max(nextTestSpawn, Time.unscaledTime);
        testStatus = enabled
            ? "Test Auto Spawn is on for other levels. Mimic levels always spawn naturally."
            : "Testing Auto Spawn is off. Natural mimic levels still spawn automatically.";
    }

    private bool TrySpawnInFront()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (!GameBridge.Alive(local)) return false;
        Vector3 origin = local.playerTransform ? local.playerTransform.position : local.transform.position;
        Vector3 forward = CameraAim.Instance ? CameraAim.Instance.transform.forward : local.transform.forward;
        // Keep the mimic upright and at a readable distance, independent of vertical camera angle.
        forward.y = 0f;
        // A camera looking straight down flattens to almost zero; fall back to the avatar's
        // facing, then to world forward.
        if (forward.sqrMagnitude < 0.0001f) { forward = local.transform.forward; forward.y = 0f; }
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
        forward.Normalize();
        // The spot is 1.5 m ahead. Its height snaps to the navmesh only if the navmesh lies within
        // 0.6 m; otherwise the player's height is kept.
        Vector3 position = origin + forward * 1.5f;
        if (NavMesh.SamplePosition(position, out NavMeshHit navMeshHit, 0.6f, NavMesh.AllAreas))
            position.y = navMeshHit.position.y;
        int actor = GameBridge.Actor(local);
        // The yaw of -forward turns the mimic to face the player.
        CreateActor(actor, position, Quaternion.LookRotation(-forward).eulerAngles.y,
            authority: true, directTestSpawn: true);
        // CreateActor leaves Active null when building fails.
        if (!Active) return false;
        Network.SendState(Active, true);
        Plugin.Log.LogInfo($"Test mimic spawned directly in front of the local player on expedition {GameBridge.Level}.");
        return true;
    }

    private bool TrySpawn()
    {
        List<PlayerAvatar> living = new();
        foreach (var avatar in GameBridge.Players) if (GameBridge.Alive(avatar)) living.Add(avatar);
        if (living.Count == 0) return false;

        // A disguise only needs visuals with at least one renderer, inactive ones included; dead
        // players qualify.
        candidates.Clear();
        foreach (var avatar in GameBridge.Players)
            if (avatar && avatar.playerAvatarVisuals && avatar.playerAvatarVisuals.meshParent &&
                avatar.playerAvatarVisuals.meshParent.GetComponentsInChildren<Renderer>(true).Length > 0)
                candidates.Add(avatar);
        if (candidates.Count == 0) return false;

        // Prefer disguises that at least one other living player can watch.
        List<PlayerAvatar> watched = new();
        // Example: if A is alive and B is dead outside a solo lobby, only B has a watcher (A), so
        // B is the only disguise kept.
        foreach (var candidate in candidates)
            foreach (var watcher in living)
                if (GameBridge.SoloLobby || GameBridge.Actor(watcher) != GameBridge.Actor(candidate))
                { watched.Add(candidate); break; }
        if (watched.Count > 0) { candidates.Clear(); candidates.AddRange(watched); }
        // The random start also sets the order for the fallback loop below.
        int start = Random.Range(0, candidates.Count);
        PlayerAvatar target = candidates[start];
        // The spawn is placed relative to living players other than the disguise; if the disguise
        // is the only living player, all living players are used.
        List<PlayerAvatar> avoid = new();
        foreach (var watcher in living)
            if (GameBridge.SoloLobby || GameBridge.Actor(watcher) != GameBridge.Actor(target))
                avoid.Add(watcher);
        if (avoid.Count == 0) avoid.AddRange(living);

        Vector3 spawn = Vector3.zero;
        bool found = false;
        int offset = Random.Range(0, avoid.Count);
        // The 48 tries are shared across players at up to 12 each, so at most four players get a
        // full search.
        int budget = 48;
        for (int i = 0; i < avoid.Count && !found && budget > 0; i++)
            found = TryPreferredPosition(avoid[(offset + i) % avoid.Count], living, ref budget, out spawn);
        if (!found) found = naturalLocator.TryFind(living, out spawn);
        if (!found)
        {
            Plugin.Log.LogDebug("Natural mimic waiting for a clear navigable spawn point; retrying automatically.");
            return false;
        }
        // Tries each disguise in turn from start, wrapping round, at the same spawn point until
        // one initializes.
        for (int i = 0; i < candidates.Count; i++)
        {
            target = candidates[(start + i) % candidates.Count];
            CreateActor(GameBridge.Actor(target), spawn, target.transform.eulerAngles.y, true);
            if (!Active) continue;
            Network.SendState(Active, true);
            Plugin.Log.LogInfo($"Automatic mimic spawned on expedition {GameBridge.Level}, impersonating actor {GameBridge.Actor(target)}.");
            return true;
        }
        return false;
    }

    private static bool TryPreferredPosition(PlayerAvatar target, List<PlayerAvatar> living,
        ref int budget, out Vector3 position)
    {
        position = Vector3.zero;
        Vector3 targetPosition = GameBridge.Position(target);
        // The anchor player must stand within 3 m of the navmesh, or this player is skipped.
        if (!NavMesh.SamplePosition(targetPosition, out NavMeshHit targetHit, 3f, NavMesh.AllAreas)) return false;
        var path = new NavMeshPath();
        for (int i = 0; i < 12 && budget > 0; i++)
        {
            budget--;
            // A random direction on a flat ring 9 to 18 m from the player.
            Vector2 flat = Random.insideUnitCircle.normalized * Random.Range(9f, 18f);
            if (!NavMesh.SamplePosition(targetPosition + new Vector3(flat.x, 0f, flat.y),
                    out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
            if (!SpawnClear(hit.position)) continue;
            // The point must have a complete navmesh path to the anchor player.
            if (!NavMesh.CalculatePath(hit.position, targetHit.position, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete) continue;
            bool unseen = true;
            foreach (var other in living)
            {
                // Reject points within 7 m of any living player.
                if (Vector3.Distance(hit.position, GameBridge.Position(other)) < 7f) { unseen = false; break; }
                // A point counts as seen when it lies within about 75.5° of a player's view (dot
                // above 0.25) and a point 1 m above it is visible from 1.3 m eye height. The local
                // player's view uses the main camera.
                Vector3 eye = GameBridge.Position(other) + Vector3.up * 1.3f;
                Vector3 view = other.transform.forward;
                if (other == PlayerAvatar.instance && Camera.main) view = Camera.main.transform.forward;
                if (Vector3.Dot(view,
                        ((hit.position + Vector3.up) - eye).normalized) > .25f &&
                    GameBridge.Visible(eye, hit.position + Vector3.up)) { unseen = false; break; }
            }
            if (!unseen) continue;
            position = hit.position;
            return true;
        }
        return false;
    }

    internal void CreateActor(int actor, Vector3 position, float yaw, bool authority,
        bool directTestSpawn = false, int incarnation = 0)
    {
        if (Active) return;
        PlayerAvatar source = GameBridge.FindActor(actor);
        if (!source) return;
        var go = new GameObject("False Friend — Mimic");
        go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        Active = go.AddComponent<MimicActor>();
        // The host issues new numbers; other callers pass the number they received, and the
        // counter is raised to match.
        Active.Incarnation = authority ? ++nextIncarnation : incarnation;
        nextIncarnation = Mathf.Max(nextIncarnation, Active.Incarnation);
        bool ready = false;
        try { ready = Active.Initialize(this, source, authority, directTestSpawn); }
        catch (System.Exception error)
        {
            Plugin.Log.LogWarning($"Mimic disguise for actor {actor} could not initialize ({error.GetType().Name}).");
        }
        if (!ready)
        {
            // Deactivated first because Destroy takes effect only at the end of the frame.
            go.SetActive(false);
            Destroy(go);
            Active = null;
            return;
        }
        // Reached only when the mimic is ready, so the cadence records it as active.
        naturalCadence.Observe(true, expeditionTime, 0f);
    }

    /// <summary>
    /// Picks a random player other than previousActor who has a mesh parent and at least one other
    /// living player present. Renderers are not checked. It returns null if nobody qualifies.
    /// </summary>
    internal PlayerAvatar ChooseReplacement(int previousActor)
    {
        candidates.Clear();
        foreach (var avatar in GameBridge.Players)
            if (avatar && GameBridge.Actor(avatar) != previousActor && avatar.playerAvatarVisuals &&
                avatar.playerAvatarVisuals.meshParent)
            {
                bool watcher = false;
                foreach (var other in GameBridge.Players)
                    if (GameBridge.Alive(other) && (GameBridge.SoloLobby ||
                        GameBridge.Actor(other) != GameBridge.Actor(avatar))) { watcher = true; break; }
                if (watcher) candidates.Add(avatar);
            }
        if (candidates.Count == 0) return null;
        return candidates[Random.Range(0, candidates.Count)];
    }

    private static bool SpawnClear(Vector3 foot)
    {
        // The capsule covers 0.38 to 1.22 m above the foot with a 0.33 m radius, on all layers,
        // ignoring triggers. Mimic colliders and anything topping out within 8 cm above the foot,
        // such as the floor, do not block.
        Collider[] hits = Physics.OverlapCapsule(foot + Vector3.up * 0.38f,
            foot + Vector3.up * 1.22f, 0.33f, ~0, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
            if (hit && !hit.GetComponentInParent<MimicActor>() && hit.bounds.max.y > foot.y + 0.08f) return false;
        return true;
    }

    internal void RemoveActor(bool notify)
    {
        if (Active) Destroy(Active.gameObject);
        Active = null;
        // Only the host updates the cadence, passing 3 when it had seen a mimic.
        if (GameBridge.Authority) naturalCadence.Observe(false, expeditionTime, naturalCadence.WasActive ? 3f : 0f);
        if (notify) Network.SendDespawn();
    }
}
