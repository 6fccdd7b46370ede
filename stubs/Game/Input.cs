// Stand-in for R.E.P.O. (game assembly): the game's input layer, cursor, menus and aim.
using System.Collections.Generic;
using UnityEngine;

public enum InputKey { Jump, Grab, Esc, Slot3, TalkOnPTT }

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;
    private readonly HashSet<InputKey> held = new HashSet<InputKey>(), down = new HashSet<InputKey>(),
        up = new HashSet<InputKey>(), tapped = new HashSet<InputKey>();
    private readonly List<InputKey> disableExceptions = new List<InputKey>();
    private float disableTimer;
    private Vector2 movement;
    private float scroll;

    private void Awake() => Engine.FrameEnded += EndFrame;

    private void OnDestroy() => Engine.FrameEnded -= EndFrame;

    private bool Blocked(InputKey key) => disableTimer > 0f && !disableExceptions.Contains(key);

    public bool KeyDown(InputKey key) => !Blocked(key) && down.Contains(key);

    public bool KeyHold(InputKey key) => !Blocked(key) && held.Contains(key);

    public bool KeyUp(InputKey key) => !Blocked(key) && up.Contains(key);

    public float GetMovementX() => disableTimer > 0f ? 0f : movement.x;

    public float GetMovementY() => disableTimer > 0f ? 0f : movement.y;

    public Vector2 GetMovement() => new Vector2(GetMovementX(), GetMovementY());

    /// <summary>
    /// Mouse movement always reads zero in this stub, where the game returns the player's mouse
    /// input; GameHost.Aim turns the avatar and its vision transform directly instead.
    /// </summary>
    public float GetMouseX() => 0f;

    public float GetMouseY() => 0f;

    public float GetScrollY() => disableTimer > 0f ? 0f : scroll;

    public float KeyPullAndPush() => GetScrollY();

    /// <summary>
    /// Always false in this stub, so no key acts as a toggle, unlike the game, which answers from
    /// the player's toggle settings.
    /// </summary>
    public bool InputToggleGet(InputKey key) => false;

    public void DisableControlsExcept(float time, List<InputKey> exceptions)
    {
        disableTimer = Mathf.Max(disableTimer, time);
        disableExceptions.Clear();
        disableExceptions.AddRange(exceptions);
    }

    // host: the key goes down in the next frame and up after it.
    public void HostPress(InputKey key)
    {
        if (held.Add(key)) down.Add(key);
        tapped.Add(key);
    }

    // host: hold the key (true) or let it go (false) from the next frame on.
    public void HostHold(InputKey key, bool hold)
    {
        if (hold) { if (held.Add(key)) down.Add(key); }
        else if (held.Remove(key)) up.Add(key);
    }

    // host: the movement stick (x sideways, y forward, in world x/z) and the scroll wheel for the next frame.
    public void HostMove(Vector2 stick) => movement = stick;

    public void HostScroll(float wheel) => scroll = wheel;

    private void Update()
    {
        if (disableTimer > 0f) disableTimer -= Time.deltaTime;
    }

    private void EndFrame()
    {
        down.Clear();
        up.Clear();
        foreach (InputKey key in tapped)
            if (held.Remove(key)) up.Add(key);
        tapped.Clear();
        scroll = 0f;
    }
}

public partial class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    private float unlockTimer;

    public void Unlock(float time) => unlockTimer = Mathf.Max(unlockTimer, time);

    private void Update()
    {
        if (unlockTimer > 0f) { unlockTimer -= Time.deltaTime; return; }
        if (!SemiFunc.RunIsLevel()) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public partial class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    /// <summary>
    /// The body is empty in this stub; in the game this call shows the menu cursor.
    /// </summary>
    public void Show() { }
}

public partial class MenuPage : MonoBehaviour
{
}

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    private MenuPage currentMenuPage;

    // host: the page the menu shows (null: no menu open).
    public void HostOpenPage(MenuPage page) => currentMenuPage = page;
}

public partial class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
}

public partial class Aim : MonoBehaviour
{
    public enum State { Default, Grabbable, Grab }

    public static Aim instance;
    public State currentState;
    private int stateFrame = -1;

    public void SetState(State state)
    {
        currentState = state;
        stateFrame = Time.frameCount;
    }

    private void LateUpdate()
    {
        if (stateFrame != Time.frameCount) currentState = State.Default;
    }
}
