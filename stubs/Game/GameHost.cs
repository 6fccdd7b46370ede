// Stand-in for R.E.P.O. (game assembly): the host's handle on the game world (run, level, players, actions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

// host: every member of this class is the host's.
public static partial class GameHost
{
    public const string MimicName = "False Friend — Mimic";
    private static GameObject managers, level, voicePrefab;
    private static readonly List<PlayerAvatar> players = new List<PlayerAvatar>();
    private static int playerCount = 1, localIndex;
    private static bool multiplayer;

    public static event Action<int, int> PlayerHurt;
    public static PlayerAvatar Player(int p) => p >= 1 && p <= players.Count ? players[p - 1] : null;
    public static int LocalPlayer => localIndex + 1;

    public static void StartRun(string save)
    {
        if (managers) Object.DestroyImmediate(managers);
        if (voicePrefab) Object.DestroyImmediate(voicePrefab.GetComponent<PlayerVoiceChat>().TTSprefab);
        if (voicePrefab) Object.DestroyImmediate(voicePrefab);
        managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        GameManager.instance = managers.AddComponent<GameManager>();
        GameManager.instance.gameMode = multiplayer ? 1 : 0;
        RunManager.instance = managers.AddComponent<RunManager>();
        GameDirector.instance = managers.AddComponent<GameDirector>();
        StatsManager.instance = managers.AddComponent<StatsManager>();
        StatsManager.instance.HostLoadSave(save);
        DataDirector.instance = managers.AddComponent<DataDirector>();
        SessionManager.instance = managers.AddComponent<SessionManager>();
        SessionManager.instance.HostSelectMicrophone(Microphone.devices.Length > 0 ? Microphone.devices[0] : "");
        InputManager.instance = managers.AddComponent<InputManager>();
        CursorManager.instance = managers.AddComponent<CursorManager>();
        MenuManager.instance = managers.AddComponent<MenuManager>();
        MenuCursor.instance = managers.AddComponent<MenuCursor>();
        global::Aim.instance = managers.AddComponent<global::Aim>();
        AudioManager.instance = managers.AddComponent<AudioManager>();
        AudioManager.instance.MicrophoneSoundGroup = MixerGroup("Microphone");
        AudioManager.instance.TTSSoundGroup = MixerGroup("TTS");
        BuildPrefabs();
        Debug.Log($"Run started with save '{save}'.");
    }

    public static void SetPlayers(int count, int local)
    {
        playerCount = count;
        localIndex = local;
        multiplayer = count > 1;
    }

    public static void LoadLevel(int ordinal)
    {
        Engine.LoadScene();
        players.Clear();
        RunManager.instance.levelsCompleted = ordinal - 1;
        RunManager.instance.levelIsExpedition = true;
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        GameDirector.instance.PlayerList.Clear();
        MenuManager.instance.HostOpenPage(null);

        level = new GameObject("Level " + ordinal);
        Box(level, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), false);
        NavMesh.AddFloor(new Rect(-20f, -20f, 40f, 40f), 0f);
        Vector3[] points = { new Vector3(-12f, 0f, -12f), new Vector3(12f, 0f, -12f), new Vector3(-12f, 0f, 12f),
            new Vector3(12f, 0f, 12f), new Vector3(0f, 0f, 16f), new Vector3(0f, 0f, -17f) };
        for (int i = 0; i < points.Length; i++)
        {
            GameObject point = Child(level, "Level Point " + (i + 1), points[i]);
            point.AddComponent<LevelPoint>().Truck = i == points.Length - 1;
        }
        LevelGenerator.Instance = level.AddComponent<LevelGenerator>();

        for (int i = 0; i < playerCount; i++)
            players.Add(SpawnAvatar(i, new Vector3((i - (playerCount - 1) * 0.5f) * 2f, 0f, 0f)));
        GameDirector.instance.PlayerList.AddRange(players);
        LevelGenerator.Instance.Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
    }

    public static void LoadMenu()
    {
        Engine.LoadScene();
        players.Clear();
        level = null;
        RunManager.instance.levelIsExpedition = false;
        GameDirector.instance.PlayerList.Clear();
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        PlayerAvatar.instance = null;
        PlayerController.instance = null;
        PlayerVoiceChat.instance = null;
        PhysGrabber.instance = null;
        CameraAim.Instance = null;
        AudioListenerFollow.instance = null;
        var page = new GameObject("Main Menu Page").AddComponent<MenuPage>();
        MenuManager.instance.HostOpenPage(page);
    }

    public static void Wall(float x1, float z1, float x2, float z2)
    {
        Box(level, "Wall", new Vector3((x1 + x2) * 0.5f, 1.5f, (z1 + z2) * 0.5f),
            new Vector3(Mathf.Max(0.2f, Mathf.Abs(x2 - x1)), 3f, Mathf.Max(0.2f, Mathf.Abs(z2 - z1))), false);
    }

    public static void Room(string name, float x1, float z1, float x2, float z2)
    {
        GameObject room = Box(level, name, new Vector3((x1 + x2) * 0.5f, 2f, (z1 + z2) * 0.5f),
            new Vector3(Mathf.Abs(x2 - x1), 4f, Mathf.Abs(z2 - z1)), true);
        room.layer = LayerMask.NameToLayer("RoomVolume");
        room.AddComponent<RoomVolume>();
    }

    public static void Door(float x1, float z1, float x2, float z2)
    {
        GameObject door = Box(level, "Door", new Vector3((x1 + x2) * 0.5f, 1.05f, (z1 + z2) * 0.5f),
            new Vector3(Mathf.Max(0.1f, Mathf.Abs(x2 - x1)), 2.1f, Mathf.Max(0.1f, Mathf.Abs(z2 - z1))), false);
        Rigidbody body = door.AddComponent<Rigidbody>();
        body.mass = 5f;
        body.useGravity = false;
        door.AddComponent<PhysGrabObject>();
        door.AddComponent<PhysGrabHinge>();
    }

    public static void At(int p, float x, float z, float yaw)
    {
        PlayerAvatar avatar = Player(p);
        if (!avatar) return;
        avatar.GetComponent<HostPlayerMover>().Stop();
        Vector3 position = new Vector3(x, avatar.transform.position.y, z);
        avatar.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        Rigidbody body = avatar.GetComponent<Rigidbody>();
        if (body) { body.position = position; body.velocity = Vector3.zero; }
    }

    public static void Walk(int p, float x, float z, float speed)
    {
        PlayerAvatar avatar = Player(p);
        if (avatar) avatar.GetComponent<HostPlayerMover>().WalkTo(new Vector3(x, 0f, z), speed);
    }

    public static void Follow(int p, float speed)
    {
        PlayerAvatar avatar = Player(p);
        if (avatar) avatar.GetComponent<HostPlayerMover>().FollowMimic(speed);
    }

    public static void Jump(int p)
    {
        if (p == LocalPlayer && InputManager.instance) InputManager.instance.HostPress(InputKey.Jump);
    }

    public static void Grab(int p, bool hold)
    {
        if (p == LocalPlayer && InputManager.instance) InputManager.instance.HostHold(InputKey.Grab, hold);
    }

    public static void Kill(int p)
    {
        PlayerAvatar avatar = Player(p);
        if (avatar && !avatar.Dead) avatar.playerHealth.Hurt(avatar.playerHealth.health, -1);
    }

    // host: the same damage another peer's world reported through PlayerHurt.
    public static void Damage(int p, int damage)
    {
        PlayerAvatar avatar = Player(p);
        if (avatar) avatar.playerHealth.Hurt(damage, -1);
    }

    public static void Aim(int p, float x, float y, float z)
    {
        PlayerAvatar avatar = Player(p);
        if (!avatar) return;
        Transform vision = avatar.PlayerVisionTarget.VisionTransform;
        Vector3 flat = new Vector3(x - avatar.transform.position.x, 0f, z - avatar.transform.position.z);
        if (flat.sqrMagnitude > 1e-6f) avatar.transform.rotation = Quaternion.LookRotation(flat);
        Vector3 look = new Vector3(x, y, z) - vision.position;
        if (look.sqrMagnitude > 1e-6f) vision.rotation = Quaternion.LookRotation(look);
    }

    public static bool Click(string buttonText)
    {
        for (int i = GUI.Drawn.Count - 1; i >= 0; i--)
        {
            GUIDrawn drawn = GUI.Drawn[i];
            if (drawn.Kind != "Button" || drawn.Text != buttonText) continue;
            GUI.HostClick(drawn.Rect.center);
            return true;
        }
        return false;
    }

    public static void Say(int p, float[] samples, int rate, int channels)
    {
        if (p != LocalPlayer || !SessionManager.instance) return;
        Microphone.HostSay(SessionManager.instance.MicrophoneDevice, samples, rate, channels);
    }

    public static void Hurt(float x, float z, int damage, float stunSeconds, bool kill)
    {
        GameObject box = Box(level, "Hurt Collider", new Vector3(x, 1f, z), new Vector3(1.5f, 2f, 1.5f), true);
        HurtCollider hurt = box.AddComponent<HurtCollider>();
        hurt.enemyLogic = true;
        hurt.enemyDamage = damage;
        hurt.enemyStun = stunSeconds > 0f;
        hurt.enemyStunTime = stunSeconds;
        hurt.enemyKill = kill;
    }

    public static void Throw(float x, float y, float z, float vx, float vy, float vz, float mass)
    {
        GameObject prop = Box(level, "Prop", new Vector3(x, y, z), Vector3.one * 0.4f, false);
        Rigidbody body = prop.AddComponent<Rigidbody>();
        body.mass = mass;
        body.velocity = new Vector3(vx, vy, vz);
        prop.AddComponent<PhysGrabObject>();
    }

    public static string Status()
    {
        var text = new StringBuilder();
        foreach (PlayerAvatar avatar in players)
        {
            if (!avatar) continue;
            Vector3 position = avatar.transform.position;
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}{1} at ({2:0.00}, {3:0.00}, {4:0.00}) health {5}{6}",
                avatar.playerName, avatar.isLocal ? " (local)" : "", position.x, position.y, position.z,
                avatar.playerHealth.health, avatar.Dead ? " dead" : ""));
        }
        foreach (PhysGrabHinge door in Object.FindObjectsOfType<PhysGrabHinge>())
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "door at ({0:0.00}, {1:0.00}) yaw {2:0}",
                door.transform.position.x, door.transform.position.z, door.transform.eulerAngles.y));
        return text.ToString().TrimEnd();
    }

    internal static void OnHurt(PlayerAvatar avatar, int damage) => PlayerHurt?.Invoke(players.IndexOf(avatar) + 1, damage);

    // True when a step of the player's body runs into a static collider.
    internal static bool Blocked(Component body, Vector3 step)
    {
        float distance = step.magnitude + 0.35f;
        Vector3 direction = step.normalized;
        foreach (float height in new[] { 0.4f, 1.4f })
            foreach (RaycastHit hit in Physics.RaycastAll(body.transform.position + Vector3.up * height, direction, distance,
                         ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider && !hit.collider.attachedRigidbody && !hit.collider.transform.IsChildOf(body.transform))
                    return true;
        return false;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static GameObject Box(GameObject parent, string name, Vector3 center, Vector3 size, bool trigger)
    {
        GameObject go = Child(parent, name, center);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    private static AudioMixerGroup MixerGroup(string name) => new AudioMixerGroup { name = name };
}
