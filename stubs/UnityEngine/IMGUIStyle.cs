// Stand-in for UnityEngine's IMGUI styles, content and events (GUIStyle, GUIStyleState, RectOffset, GUIContent, Event;
// not the real engine): plain holders; text size is a plain estimate from the font size and the text length.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        public GUIStyleState() { }
        internal GUIStyleState(GUIStyleState other) { background = other.background; textColor = other.textColor; }
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => Rect.MinMaxRect(rect.xMin - left, rect.yMin - top, rect.xMax + right, rect.yMax + bottom);
        public Rect Remove(Rect rect) => Rect.MinMaxRect(rect.xMin + left, rect.yMin + top, rect.xMax - right, rect.yMax - bottom);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public partial class GUIStyle
    {
        private const int DefaultFontSize = 13;

        public string name { get; set; } = string.Empty;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            focused = new GUIStyleState(other.focused);
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            border = other.border.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none => new GUIStyle();

        private float Size => fontSize > 0 ? fontSize : DefaultFontSize;
        private float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        private float LineHeight => MathF.Ceiling(Size * 1.2f);

        // Estimate: every character is 0.55 em wide, every line 1.2 em high, plus the padding.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float w = fixedWidth > 0f ? fixedWidth : MathF.Ceiling(longest * CharWidth) + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string[] lines = (content?.text ?? string.Empty).Split('\n');
            int count = 0;
            float inner = MathF.Max(1f, width - padding.horizontal);
            foreach (string line in lines)
                count += wordWrap ? Math.Max(1, (int)MathF.Ceiling(line.Length * CharWidth / inner)) : 1;
            return count * LineHeight + padding.vertical;
        }
    }

    public partial class GUIContent
    {
        public string text { get; set; } = string.Empty;
        public Texture image { get; set; }
        public string tooltip { get; set; } = string.Empty;

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

        public static GUIContent none => new GUIContent(string.Empty);
    }

    public partial class Event
    {
        private Vector2 _mousePosition;

        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool alt { get; set; }
        public bool control { get; set; }
        public Vector2 delta { get; set; }

        // Stored in screen GUI space (top-left origin); read in the space of the current GUI.matrix and groups.
        public Vector2 mousePosition { get => GUIUtility.ScreenToGUIPoint(_mousePosition); set => _mousePosition = GUIUtility.GUIToScreenPoint(value); }

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag || type == EventType.ScrollWheel;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        internal void SetScreenMousePosition(Vector2 position) { _mousePosition = position; }

        public void Use() { type = EventType.Used; }

        public override string ToString() => type + " " + _mousePosition + (isKey ? " " + keyCode + " '" + character + "'" : string.Empty);
    }
}
