/*
 * Runs one peer's game world from script commands and trades its state with other peers' worlds.
 * Players stores the local actor and queues hurts dealt to other players, but only while Step
 * advances the Engine. Run maps a split command line, by its first word, onto GameHost calls and
 * game singletons. PoseOf and Pose copy position, yaw and health between worlds, and Hurts hands
 * over the queued hurts and clears them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example;

// The world commands of one peer, through the game stand-in's GameHost.
internal static class Game
{
    private static int local;
    private static bool stepping;
    private static readonly List<(int Player, int Damage)> hurts = new();

    public static void Players(int count, int actor)
    {
        local = actor;
        GameHost.SetPlayers(count, actor - 1);
        // Queues a hurt only while Step runs and only for another peer's player, so any PlayerHurt
        // raised outside a step, or to the local player, is never reported back.
        GameHost.PlayerHurt += (player, damage) => { if (stepping && player != local) hurts.Add((player, damage)); };
    }

    public static void Step(float deltaTime)
    {
        stepping = true;
        // finally clears the flag even when Engine.Step throws, so hurts outside a step stay
        // unqueued.
        try { Engine.Step(deltaTime); }
        finally { stepping = false; }
    }

    /// <summary>
    /// False means the first word is no game command; a known word with a missing argument or a bad
    /// number throws instead.
    /// </summary>
    public static bool Run(string[] w)
    {
        switch (w[0])
        {
            case "screen": Screen.SetResolution(I(w, 1), I(w, 2), true); break;
            // Joins the remaining words so a save name may contain spaces; a bare save passes the
            // empty name.
            case "save": GameHost.StartRun(w.Length > 1 ? string.Join(' ', w.Skip(1)) : ""); break;
            case "level":
                if (!RunManager.instance) GameHost.StartRun("");
                GameHost.LoadLevel(I(w, 1));
                break;
            case "menu":
                if (!RunManager.instance) GameHost.StartRun("");
                GameHost.LoadMenu();
                break;
            case "at": GameHost.At(I(w, 1), F(w, 2), F(w, 3), w.Length > 4 ? F(w, 4) : 0f); break;
            case "walk": GameHost.Walk(I(w, 1), F(w, 2), F(w, 3), F(w, 4)); break;
            case "wall": GameHost.Wall(F(w, 1), F(w, 2), F(w, 3), F(w, 4)); break;
            case "door": GameHost.Door(F(w, 1), F(w, 2), F(w, 3), F(w, 4)); break;
            case "room": GameHost.Room(w[1], F(w, 2), F(w, 3), F(w, 4), F(w, 5)); break;
            case "colour": GameHost.Colour(I(w, 1), new Color(F(w, 2), F(w, 3), F(w, 4))); break;
            case "nomodel": GameHost.NoModel(I(w, 1)); break;
            case "kill": GameHost.Kill(I(w, 1)); break;
            case "damage": GameHost.Damage(I(w, 1), I(w, 2)); break;
            case "hurt":
                // stun > 0 skips the -1 that IndexOf gives when the word is absent, and the word
                // after stun is the stun time; kill is a flag anywhere. For example "hurt 1 2 30
                // stun 1.5 kill" passes 1, 2, 30, 1.5 and true.
                int stun = System.Array.IndexOf(w, "stun");
                GameHost.Hurt(F(w, 1), F(w, 2), I(w, 3), stun > 0 ? F(w, stun + 1) : 0f, w.Contains("kill"));
                break;
            case "throw": GameHost.Throw(F(w, 1), F(w, 2), F(w, 3), F(w, 4), F(w, 5), F(w, 6), F(w, 7)); break;
            case "aim": GameHost.Aim(local, F(w, 1), F(w, 2), F(w, 3)); break;
            case "grab": GameHost.Grab(local, w[1] == "on"); break;
            case "scroll": if (InputManager.instance) InputManager.instance.HostScroll(F(w, 1)); break;
            case "jump": GameHost.Jump(local); break;
            case "follow": GameHost.Follow(local, F(w, 1)); break;
            case "mute": DataDirector.instance.HostMute(w[1] == "on"); break;
            case "pushtotalk": DataDirector.instance.SettingValueSet(DataDirector.Setting.PushToTalk, w[1] == "on" ? 1 : 0); break;
            case "hold": InputManager.instance.HostHold(System.Enum.Parse<InputKey>(w[1], true), w[2] == "on"); break;
            case "mic": SessionManager.instance.HostSelectMicrophone(w[1] == "none" ? "" : string.Join(' ', w.Skip(1))); break;
            case "state": GameDirector.instance.currentState = System.Enum.Parse<GameDirector.gameState>(w[1], true); break;
            default: return false;
        }
        return true;
    }

    public static bool Key(string name)
    {
        if (!System.Enum.TryParse(name, true, out InputKey key) || !InputManager.instance) return false;
        InputManager.instance.HostPress(key);
        return true;
    }

    public static void Say(float[] samples, int rate, int channels) => GameHost.Say(local, samples, rate, channels);

    /// <summary>
    /// The second test is Unity's object check, so a destroyed avatar gives 0 like a missing one.
    /// </summary>
    public static int Health(int player) => GameHost.Player(player) is { } avatar && avatar ? avatar.playerHealth.health : 0;

    public static string Name(object avatar) => avatar is PlayerAvatar player && player ? player.playerName : "none";

    public static string Status() => GameHost.Status() + "\n";

    // "x y z yaw health" of the local player, for the other worlds.
    public static string PoseOf(int player)
    {
        var avatar = GameHost.Player(player);
        if (!avatar) return "";
        var p = avatar.transform.position;
        // Invariant culture writes a dot for decimals so F on the receiving side parses it, e.g.
        // "1.5 0 -2 90 100".
        return string.Create(CultureInfo.InvariantCulture, $"{p.x} {p.y} {p.z} {avatar.transform.eulerAngles.y} {avatar.playerHealth.health}");
    }

    public static void Pose(int player, float x, float y, float z, float yaw, float health)
    {
        var avatar = GameHost.Player(player);
        if (!avatar) return;
        // y is not passed on; At takes only x, z and yaw.
        GameHost.At(player, x, z, yaw);
        // Health only goes down: with 100 here and 72.6 received, (int) truncates to 72 and 28
        // damage is dealt; a higher received value is ignored.
        if (health < avatar.playerHealth.health) GameHost.Damage(player, avatar.playerHealth.health - (int)health);
    }

    // Damage this world did to other peers' players since the last call, as "player:damage ...".
    public static string Hurts()
    {
        // Gives e.g. "2:10 3:5", or an empty string when nothing was queued; clearing reports each
        // hurt once.
        string text = string.Join(' ', hurts.Select(h => h.Player + ":" + h.Damage));
        hurts.Clear();
        return text;
    }

    public static void Left(int player)
    {
        var avatar = GameHost.Player(player);
        if (!avatar) return;
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(avatar);
        Object.Destroy(avatar.gameObject);
    }

    private static int I(string[] w, int i) => int.Parse(w[i], CultureInfo.InvariantCulture);
    private static float F(string[] w, int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
}
