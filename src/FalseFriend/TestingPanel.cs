/*
 * Shows an F6 testing window that reports the mimic director's status and offers a spawn button
 * and an auto-spawn toggle. While the window is open, each Update disables game controls other
 * than Esc and Slot3 and frees the cursor. Three Harmony prefixes on InputManager also zero its
 * key and axis reads, checking the static BlocksGameInput. After the window closes, that blocking
 * lasts another 0.15 s. Styles and their textures are built on the first draw and destroyed with
 * the component.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FalseFriend;

/// <summary>
/// Runs this Update before scripts with the default execution order.
/// </summary>
[DefaultExecutionOrder(-10_000)]
public sealed class TestingPanel : MonoBehaviour
{
    /// <summary>
    /// Shared with the static input patches; cleared on destroy only if it still points at this
    /// component.
    /// </summary>
    private static TestingPanel? instance;
    /// <summary>
    /// If the field cannot be found, Close treats the pause menu as not showing.
    /// </summary>
    private static readonly FieldInfo? CurrentMenuPage = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
    /// <summary>
    /// Must list the same keys that Allows accepts, so the per-frame disable and the key prefix let
    /// the same controls through.
    /// </summary>
    private static readonly List<InputKey> AllowedControls = new() { InputKey.Esc, InputKey.Slot3 };
    private bool open;
    private float inputGuardUntil;
    private CursorLockMode previousLock;
    private bool previousCursorVisible;
    /// <summary>
    /// Reset on scene change, so the window is recentred the next time it is drawn.
    /// </summary>
    private bool centered;
    /// <summary>
    /// Position and size in virtual units, before the GUI scale is applied.
    /// </summary>
    private Rect window = new(24f, 100f, 430f, 318f);
    private GUIStyle? panelStyle;
    private GUIStyle? titleStyle;
    private GUIStyle? bodyStyle;
    private GUIStyle? smallStyle;
    private GUIStyle? buttonStyle;
    private Texture2D? panelTexture;
    private Texture2D? buttonTexture;
    private Texture2D? hoverTexture;
    private Texture2D? activeTexture;

    /// <summary>
    /// The Unity bool check on instance also fails for a destroyed component. Input stays blocked
    /// while the window is open or until inputGuardUntil passes.
    /// </summary>
    internal static bool BlocksGameInput => instance && instance.isActiveAndEnabled &&
        (instance.open || Time.unscaledTime < instance.inputGuardUntil);
    internal static bool Allows(InputKey key) => key == InputKey.Esc || key == InputKey.Slot3;

    private void Awake()
    {
        instance = this;
        SceneManager.activeSceneChanged += SceneChanged;
    }

    private void Update()
    {
        // F6 only opens the window when no text input is active, so typing F6 elsewhere does not
        // trigger it; closing with F6 always works.
        if (Input.GetKeyDown(KeyCode.F6) && (open || SemiFunc.NoTextInputsActive()))
        {
            if (open) Close(); else Open();
        }
        else if (open && Input.GetKeyDown(KeyCode.Escape)) Close();
        if (!open) return;
        // The 0.2 s lockouts are renewed every open frame, so they expire on their own shortly
        // after closing.
        if (InputManager.instance) InputManager.instance.DisableControlsExcept(.2f, AllowedControls);
        if (PlayerController.instance) PlayerController.instance.InputDisable(.2f);
        if (CursorManager.instance) CursorManager.instance.Unlock(.2f);
    }

    private void LateUpdate()
    {
        if (!open) return;
        // Runs after the Update of other scripts, which may have relocked the cursor. The OS
        // cursor is hidden whenever the game's menu cursor exists, and that cursor is shown
        // instead.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = !MenuCursor.instance;
        if (MenuCursor.instance) MenuCursor.instance.Show();
    }

    private void Open()
    {
        previousLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        open = true;
    }

    private void Close()
    {
        // Close is reached from OnDisable, scene change, OnDestroy and the UI. Without this check,
        // a repeat call would restore stale cursor state and extend the guard.
        if (!open) return;
        open = false;
        // Closing at time 10.00 keeps the prefixes blocking until 10.15.
        inputGuardUntil = Time.unscaledTime + .15f;
        // If a pause menu page is showing, the cursor stays unlocked with the OS cursor hidden,
        // instead of going back to the saved gameplay state.
        bool pauseMenu = MenuManager.instance && CurrentMenuPage is not null
            && CurrentMenuPage.GetValue(MenuManager.instance) is MenuPage page && page;
        Cursor.lockState = pauseMenu ? CursorLockMode.None : previousLock;
        Cursor.visible = !pauseMenu && previousCursorVisible;
    }

    private void SceneChanged(Scene previous, Scene next)
    {
        Close();
        centered = false;
    }

    private void OnDisable() => Close();

    private void OnDestroy()
    {
        SceneManager.activeSceneChanged -= SceneChanged;
        Close();
        if (instance == this) instance = null;
        if (panelTexture) Destroy(panelTexture);
        if (buttonTexture) Destroy(buttonTexture);
        if (hoverTexture) Destroy(hoverTexture);
        if (activeTexture) Destroy(activeTexture);
    }

    private void OnGUI()
    {
        if (!open) return;
        EnsureStyles();
        // At 1440p the scale is 1.33. At 720p the raw 0.67 is clamped to 0.85, and at 2160p the
        // raw 2.0 is clamped to 1.65.
        float scale = Mathf.Clamp(Screen.height / 1080f, .85f, 1.65f);
        float virtualWidth = Screen.width / scale;
        float virtualHeight = Screen.height / scale;
        if (!centered)
        {
            window.x = (virtualWidth - window.width) * .5f;
            window.y = (virtualHeight - window.height) * .5f;
            centered = true;
        }
        // Keeps an 8-unit margin. Mathf.Max stops the upper bound dropping below 8 when the screen
        // is smaller than the window.
        window.x = Mathf.Clamp(window.x, 8f, Mathf.Max(8f, virtualWidth - window.width - 8f));
        window.y = Mathf.Clamp(window.y, 8f, Mathf.Max(8f, virtualHeight - window.height - 8f));

        Matrix4x4 previousMatrix = GUI.matrix;
        int previousDepth = GUI.depth;
        // Scales drawing so the window uses virtual units. The old matrix and depth are restored
        // afterwards so other OnGUI code is unaffected.
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
        GUI.depth = -10_000;
        // GUI.Window returns the rect after any drag, which keeps the moved position.
        window = GUI.Window(GetInstanceID(), window, DrawWindow, GUIContent.none, panelStyle);
        GUI.matrix = previousMatrix;
        GUI.depth = previousDepth;
    }

    private void DrawWindow(int id)
    {
        GUI.Label(new Rect(20f, 14f, 390f, 30f), "FALSE FRIEND  /  TESTING", titleStyle);
        MimicDirector? director = Plugin.Director;
        bool ready = director && GameBridge.Authority && GameBridge.InExpedition;
        string status = director ? director.TestStatus : "Mimic systems are starting…";
        GUI.Label(new Rect(20f, 53f, 390f, 56f), status, bodyStyle);

        bool wasEnabled = GUI.enabled;
        // The null-forgiving accesses are only reached when ready is true or a button is enabled,
        // and both need a director.
        GUI.enabled = ready && !director!.HasActiveMimic;
        if (GUI.Button(new Rect(20f, 117f, 390f, 42f), director && director.HasActiveMimic
            ? "Mimic already active" : "Spawn In Front", buttonStyle)) director.RequestTestSpawn();
        GUI.enabled = ready;
        bool auto = director && director.TestAutoSpawn;
        if (GUI.Button(new Rect(20f, 170f, 390f, 42f), auto ? "Test Auto Spawn: ON" : "Test Auto Spawn: OFF", buttonStyle))
            director!.SetTestAutoSpawn(!auto);
        GUI.enabled = wasEnabled;

        GUI.Label(new Rect(20f, 220f, 390f, 32f), "Mimic levels spawn automatically.\nButtons use in-front placement for testing.", smallStyle);
        if (GUI.Button(new Rect(20f, 258f, 124f, 38f), "Close", buttonStyle)) Close();
        GUI.Label(new Rect(156f, 258f, 254f, 40f), "F6 or Esc closes\nWorld continues running", smallStyle);
        // Only the top 43-unit strip, where the title sits, drags the window.
        GUI.DragWindow(new Rect(0f, 0f, window.width, 43f));
    }

    private void EnsureStyles()
    {
        // Built once, inside OnGUI, because GUI.skin is only available during GUI calls.
        if (panelStyle is not null) return;
        panelTexture = Solid(new Color(.055f, .065f, .075f, .98f));
        buttonTexture = Solid(new Color(.16f, .19f, .21f, 1f));
        hoverTexture = Solid(new Color(.25f, .30f, .32f, 1f));
        activeTexture = Solid(new Color(.34f, .28f, .14f, 1f));
        panelStyle = new GUIStyle(GUI.skin.window);
        panelStyle.normal.background = panelTexture;
        panelStyle.onNormal.background = panelTexture;
        panelStyle.border = new RectOffset();
        titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 19,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
        };
        titleStyle.normal.textColor = new Color(1f, .77f, .35f);
        bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
        bodyStyle.normal.textColor = new Color(.90f, .93f, .94f);
        smallStyle = new GUIStyle(bodyStyle) { fontSize = 13 };
        smallStyle.normal.textColor = new Color(.65f, .71f, .73f);
        buttonStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
        };
        buttonStyle.normal.background = buttonTexture;
        buttonStyle.hover.background = hoverTexture;
        buttonStyle.active.background = activeTexture;
        buttonStyle.normal.textColor = Color.white;
        buttonStyle.hover.textColor = Color.white;
        buttonStyle.active.textColor = Color.white;
    }

    private static Texture2D Solid(Color color)
    {
        // HideAndDontSave textures are not unloaded automatically, so OnDestroy destroys them.
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        texture.SetPixel(0, 0, color);
        // No mipmaps; the CPU-side pixel copy is released after upload.
        texture.Apply(false, true);
        return texture;
    }
}

/// <summary>
/// Prefix returning false skips the original method and makes the key read report false.
/// </summary>
[HarmonyPatch]
internal static class TestingPanelButtonInputPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyDown));
        yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyHold));
        yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyUp));
    }

    /// <summary>
    /// The parameter name key must match the patched methods' parameter for Harmony to bind it.
    /// </summary>
    static bool Prefix(InputKey key, ref bool __result)
    {
        if (!TestingPanel.BlocksGameInput || TestingPanel.Allows(key)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// Each target must return float to match the ref float __result in the prefix.
/// </summary>
[HarmonyPatch]
internal static class TestingPanelAxisInputPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { nameof(InputManager.GetMovementX), nameof(InputManager.GetMovementY),
            nameof(InputManager.GetMouseX), nameof(InputManager.GetMouseY), nameof(InputManager.GetScrollY),
            nameof(InputManager.KeyPullAndPush) })
            yield return AccessTools.Method(typeof(InputManager), name);
    }

    static bool Prefix(ref float __result)
    {
        if (!TestingPanel.BlocksGameInput) return true;
        __result = 0f;
        return false;
    }
}

/// <summary>
/// While blocked, the movement vector reads as zero.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.GetMovement))]
internal static class TestingPanelMovementInputPatch
{
    static bool Prefix(ref Vector2 __result)
    {
        if (!TestingPanel.BlocksGameInput) return true;
        __result = Vector2.zero;
        return false;
    }
}
