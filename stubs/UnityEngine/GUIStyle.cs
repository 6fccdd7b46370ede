// Stand-in for Unity (UnityEngine): IMGUI styles, skin and content as data.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        internal RectOffset Copy() => new(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;

        internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new(), onNormal = new();
        public RectOffset border = new(), padding = new(), margin = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            onNormal = other.onNormal.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = Styled(TextAnchor.UpperCenter, new RectOffset(8, 8, 18, 8));
        public GUIStyle label = Styled(TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3));
        public GUIStyle button = Styled(TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3));

        private static GUIStyle Styled(TextAnchor alignment, RectOffset padding)
        {
            var style = new GUIStyle { alignment = alignment, padding = padding };
            style.normal.textColor = Color.white;
            return style;
        }
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent() : this("") { }
        public GUIContent(string text) => this.text = text ?? "";

        public static readonly GUIContent none = new();
    }
}
