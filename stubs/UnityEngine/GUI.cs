// Stand-in for Unity (UnityEngine): IMGUI that records what it draws and answers host clicks.
using System.Collections.Generic;

namespace UnityEngine
{
    // host: one control drawn by the last OnGUI pass; Rect is in screen pixels.
    public sealed record GUIDrawn(string Kind, Rect Rect, string Text, bool Enabled);

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin skinValue;
        private static Vector2 origin;
        private static Vector2? pendingClick, click;

        // host: what the last OnGUI pass drew, in drawing order.
        public static readonly List<GUIDrawn> Drawn = new();

        static GUI()
        {
            Engine.BeforeGUI += () =>
            {
                Drawn.Clear();
                click = pendingClick;
                pendingClick = null;
            };
            Engine.AfterGUI += () => click = null;
        }

        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }

        public static GUISkin skin
        {
            get => skinValue ??= new GUISkin();
            set => skinValue = value;
        }

        // host: a click at this screen point; the enabled button under it returns true once in the next OnGUI pass.
        public static void HostClick(Vector2 screenPoint) => pendingClick = screenPoint;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record("Window", clientRect, content?.text);
            Vector2 outer = origin;
            origin = outer + clientRect.position;
            try { func(id); }
            finally { origin = outer; }
            return clientRect;
        }

        public static void DragWindow(Rect position) { }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Rect screen = Record("Button", position, text);
            if (!enabled || click is not Vector2 point || !screen.Contains(point)) return false;
            click = null;
            return true;
        }

        private static Rect Record(string kind, Rect position, string text)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(origin.x + position.xMin, origin.y + position.yMin, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(origin.x + position.xMax, origin.y + position.yMax, 0f));
            var screen = new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            Drawn.Add(new GUIDrawn(kind, screen, text ?? "", enabled));
            return screen;
        }
    }
}
