// Stand-in for Unity (UnityEngine): keyboard input that the host presses.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Mouse0, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new(), held = new(), released = new(), tapped = new(), hostHeld = new();

        static Input() => Engine.FrameEnded += EndFrame;

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => released.Contains(key);

        // host: the key goes down in the next frame and up after it.
        public static void HostPress(KeyCode key)
        {
            if (held.Add(key)) pressed.Add(key);
            tapped.Add(key);
        }

        // host: hold the key down (true) or let it go (false) from the next frame on.
        public static void HostHold(KeyCode key, bool down)
        {
            if (down)
            {
                hostHeld.Add(key);
                if (held.Add(key)) pressed.Add(key);
            }
            else if (hostHeld.Remove(key) && !tapped.Contains(key) && held.Remove(key)) released.Add(key);
        }

        private static void EndFrame()
        {
            pressed.Clear();
            released.Clear();
            foreach (KeyCode key in tapped)
                if (!hostHeld.Contains(key) && held.Remove(key)) released.Add(key);
            tapped.Clear();
        }
    }
}
