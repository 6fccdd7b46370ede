// Stand-in for Unity (UnityEngine): keyboard input that the host presses.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None, Escape, F6 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new();

        static Input() => Engine.FrameEnded += pressed.Clear;

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        // host: the key goes down in the next frame (and only that frame).
        public static void HostPress(KeyCode key) => pressed.Add(key);
    }
}
