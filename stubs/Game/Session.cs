// Stand-in for R.E.P.O. (game assembly): the run, the level and the session managers.
using System.Collections.Generic;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;

    public static bool Multiplayer() => instance && instance.gameMode == 1;
}

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    internal bool levelIsExpedition;
}

public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Outro }

    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState = gameState.Load;
}

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
}

public partial class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
}

public partial class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public partial class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    private void Update()
    {
        CurrentRooms.Clear();
        int layer = LayerMask.NameToLayer("RoomVolume");
        if (layer < 0) return;
        foreach (Collider hit in Physics.OverlapSphere(transform.position + Vector3.up * 1.1f, 0.3f, 1 << layer,
                     QueryTriggerInteraction.Collide))
        {
            RoomVolume room = hit ? hit.GetComponentInParent<RoomVolume>() : null;
            if (room && !CurrentRooms.Contains(room)) CurrentRooms.Add(room);
        }
    }
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    private string saveFileCurrent = "";
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();

    // host: the save the run plays.
    public void HostLoadSave(string save) => saveFileCurrent = save ?? "";

    public int GetPlayerMaxHealth(string playerName) =>
        playerUpgradeHealth.TryGetValue(playerName, out int upgrades) ? upgrades * 20 : 0;
}

public partial class DataDirector : MonoBehaviour
{
    public enum Setting { PlayerList, PushToTalk, PlayerVoiceGain }

    public static DataDirector instance;
    private bool toggleMute;
    private readonly Dictionary<Setting, int> settings = new Dictionary<Setting, int>
    {
        [Setting.PlayerList] = 100, [Setting.PushToTalk] = 0, [Setting.PlayerVoiceGain] = 100,
    };

    public int SettingValueFetch(Setting setting) => settings.TryGetValue(setting, out int value) ? value : 0;

    public void SettingValueSet(Setting setting, int value) => settings[setting] = value;

    // host: the mute toggle of the game's settings.
    public void HostMute(bool muted) => toggleMute = muted;
}

public partial class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    private string micDeviceCurrent = "";

    // host: the microphone the player picked in the settings.
    public void HostSelectMicrophone(string device) => micDeviceCurrent = device ?? "";

    public string MicrophoneDevice => micDeviceCurrent;
}

public static partial class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelIsExpedition;

    public static bool MenuLevel() => !RunManager.instance || !RunManager.instance.levelIsExpedition;

    public static bool RunIsRecording() => false;

    public static List<LevelPoint> LevelPointsGetAll() => new List<LevelPoint>(Object.FindObjectsOfType<LevelPoint>());

    public static string PlayerGetSteamID(PlayerAvatar player) => player ? player.steamID : null;

    public static bool InputDown(InputKey key) => InputManager.instance && InputManager.instance.KeyDown(key);

    public static bool InputHold(InputKey key) => InputManager.instance && InputManager.instance.KeyHold(key);

    /// <summary>
    /// Always true in this stub, so keys are never held back for typing; the game gives false while
    /// a text field takes input.
    /// </summary>
    public static bool NoTextInputsActive() => true;
}
