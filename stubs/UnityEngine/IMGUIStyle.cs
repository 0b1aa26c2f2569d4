// Stand-in for UnityEngine's IMGUI styles, content and events (GUIStyle, GUIStyleState, RectOffset, GUIContent, Event;
// not the real engine): plain holders of what is set.
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        /// <summary>
        /// Each access builds a new style here, so changes made to it are not shared, while Unity
        /// returns one shared instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
    }

    public partial class GUIContent
    {
        public string text { get; set; } = string.Empty;

        public GUIContent(string text) { this.text = text; }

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

        // In screen GUI space (top-left origin).
        public Vector2 mousePosition => _mousePosition;

        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        internal void SetScreenMousePosition(Vector2 position) { _mousePosition = position; }

        /// <summary>
        /// This marks any event as used; Unity logs an error when Use is called on a Repaint or
        /// Layout event.
        /// </summary>
        public void Use() { type = EventType.Used; }

        public override string ToString() => type + " " + _mousePosition + (isKey ? " " + keyCode + " '" + character + "'" : string.Empty);
    }
}
