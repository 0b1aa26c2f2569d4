// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIUtility; not the real engine) plus GUIHost, the stand-in's own
// driver: controls handle the current Event (mouse down/drag/up, key down) and, during Repaint, record what they draw
// (kind, text, rect in screen GUI coordinates, top-left origin) instead of rendering.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUIDrawRecord
    {
        public GUIDrawRecord(string kind, string text, Rect rect) { Kind = kind; Text = text; Rect = rect; }

        public string Kind { get; }
        public string Text { get; }
        public Rect Rect { get; }

        public override string ToString() => Kind + " \"" + Text + "\" " + Rect;
    }

    public static partial class GUI
    {
        private static readonly Stack<Vector2> _groups = new Stack<Vector2>();
        private static Vector2 _groupOffset;
        private static Matrix4x4 _matrix = Matrix4x4.identity;
        private static int _nextControlId;
        private static string _nextControlName;
        private static string _pendingFocusName;
        private static readonly Dictionary<int, string> _controlNames = new Dictionary<int, string>();
        private static readonly Dictionary<string, int> _controlIdsByName = new Dictionary<string, int>();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get => _matrix; set => _matrix = value; }

        // Called by GUIHost before each OnGUI pass: the per-pass state starts over, as for every OnGUI call.
        internal static void BeginPass()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            changed = false;
            depth = 0;
            _matrix = Matrix4x4.identity;
            _groups.Clear();
            _groupOffset = Vector2.zero;
            _nextControlId = 0;
            _nextControlName = null;
            _controlNames.Clear();
            _controlIdsByName.Clear();
        }

        internal static void ResetState()
        {
            BeginPass();
            _pendingFocusName = null;
        }

        internal static Vector2 LocalToScreen(Vector2 p) => (Vector2)_matrix.MultiplyPoint3x4(p + _groupOffset);
        internal static Vector2 ScreenToLocal(Vector2 p) => (_matrix == Matrix4x4.identity ? p : (Vector2)_matrix.inverse.MultiplyPoint3x4(p)) - _groupOffset;

        private static Rect ToScreen(Rect r)
        {
            Vector2 a = LocalToScreen(new Vector2(r.xMin, r.yMin)), b = LocalToScreen(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        private static int NewControlId()
        {
            int id = ++_nextControlId;
            if (_nextControlName != null)
            {
                _controlNames[id] = _nextControlName;
                _controlIdsByName[_nextControlName] = id;
                if (_pendingFocusName == _nextControlName) { GUIUtility.keyboardControl = id; _pendingFocusName = null; }
                _nextControlName = null;
            }
            return id;
        }

        private static void Record(string kind, string text, Rect rect)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) GUIHost.Record(new GUIDrawRecord(kind, text ?? string.Empty, ToScreen(rect)));
        }

        private static bool IsMouse(EventType type, Rect rect)
        {
            Event e = Event.current;
            return e != null && e.type == type && rect.Contains(e.mousePosition);
        }

        // A click: mouse down inside takes the hot control, mouse up releases it and clicks when still inside.
        private static bool Clicked(int id, Rect position)
        {
            Event e = Event.current;
            if (e == null || !enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                if (position.Contains(e.mousePosition)) { changed = true; return true; }
            }
            return false;
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), GUIStyle.none);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, GUIStyle.none);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content?.text, position);

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), GUIStyle.none);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, GUIStyle.none);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", content?.text, position);

        public static void DrawTexture(Rect position, Texture image) => Record("Texture", image != null ? image.name : string.Empty, position);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), GUIStyle.none);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, GUIStyle.none);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NewControlId();
            Record("Button", content?.text, position);
            return Clicked(id, position);
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), GUIStyle.none);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, GUIStyle.none);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = NewControlId();
            Record("Toggle", (value ? "[x] " : "[ ] ") + content?.text, position);
            return Clicked(id, position) ? !value : value;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, GUIStyle.none);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, GUIStyle.none);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NewControlId();
            text ??= string.Empty;
            Event e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
                {
                    GUIUtility.keyboardControl = id;
                    e.Use();
                }
                else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
                {
                    if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; e.Use(); }
                    else if (e.character >= ' ' && e.character != (char)127 && (maxLength < 0 || text.Length < maxLength)) { text += e.character; changed = true; e.Use(); }
                }
            }
            Record("TextField", text, position);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = NewControlId();
            Event e = Event.current;
            if (e != null && enabled)
            {
                bool grab = e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition);
                if (grab) GUIUtility.hotControl = id;
                if (grab || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
                {
                    float t = position.width > 0f ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
                    value = leftValue + (rightValue - leftValue) * t;
                    changed = true;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
                {
                    GUIUtility.hotControl = 0;
                    e.Use();
                }
            }
            Record("HorizontalSlider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), position);
            return value;
        }

        public static void BeginGroup(Rect position)
        {
            _groups.Push(_groupOffset);
            _groupOffset += position.position;
        }

        public static void EndGroup() { _groupOffset = _groups.Pop(); }

        public static void SetNextControlName(string name) { _nextControlName = name; }

        public static string GetNameOfFocusedControl() => _controlNames.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : string.Empty;

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; _pendingFocusName = null; }
            else if (_controlIdsByName.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
            else _pendingFocusName = name;
        }
    }

    public static partial class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.ScreenToLocal(screenPoint);
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.LocalToScreen(guiPoint);
    }

    public static class GUIHost
    {
        private static List<GUIDrawRecord> _drawing = new List<GUIDrawRecord>();
        private static Vector2 _lastMouse;
        private static bool _mouseKnown;

        public static IReadOnlyList<GUIDrawRecord> Drawn { get; private set; } = new List<GUIDrawRecord>();

        internal static void Record(GUIDrawRecord record) => _drawing.Add(record);

        public static void Reset()
        {
            Drawn = new List<GUIDrawRecord>();
            _drawing = new List<GUIDrawRecord>();
            _mouseKnown = false;
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            Event.current = null;
            GUI.ResetState();
        }

        // Builds this frame's events from Input (mouse down, drag, up, key down, typed characters, then Repaint) and
        // calls onGui once per event with Event.current set. Drawn then holds what the Repaint pass drew.
        public static void RunOnGUI(Action onGui)
        {
            Vector3 raw = Input.mousePosition;
            Vector2 mouse = new Vector2(raw.x, Screen.height - raw.y);
            Vector2 delta = _mouseKnown ? mouse - _lastMouse : Vector2.zero;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            var events = new List<Event>();
            Event Make(EventType type, int button)
            {
                Event e = new Event { type = type, button = button, delta = delta, shift = shift, alt = alt, control = control };
                e.SetScreenMousePosition(mouse);
                return e;
            }

            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b)) events.Add(Make(EventType.MouseDown, b));
            if (_mouseKnown && delta != Vector2.zero)
                for (int b = 0; b < 3; b++)
                    if (Input.GetMouseButton(b) && !Input.GetMouseButtonDown(b)) { events.Add(Make(EventType.MouseDrag, b)); break; }
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonUp(b)) events.Add(Make(EventType.MouseUp, b));
            foreach (KeyCode key in KeyCodes)
            {
                if (!Input.GetKeyDown(key)) continue;
                Event e = Make(EventType.KeyDown, 0);
                e.keyCode = key;
                events.Add(e);
            }
            foreach (char c in Input.inputString ?? string.Empty)
            {
                if (c == '\b') continue;
                Event e = Make(EventType.KeyDown, 0);
                e.character = c == '\r' ? '\n' : c;
                events.Add(e);
            }
            events.Add(Make(EventType.Repaint, 0));
            _lastMouse = mouse;
            _mouseKnown = true;

            try
            {
                foreach (Event e in events)
                {
                    GUI.BeginPass();
                    Event.current = e;
                    if (e.type == EventType.Repaint) _drawing = new List<GUIDrawRecord>();
                    onGui();
                    if (e.type == EventType.Repaint) Drawn = _drawing;
                }
            }
            finally
            {
                Event.current = null;
            }
        }

        private static KeyCode[] _keyCodes;

        // Keyboard keys only: mouse buttons and joystick buttons give no key events.
        private static KeyCode[] KeyCodes => _keyCodes ??= new HashSet<KeyCode>(Enum.GetValues<KeyCode>()).Where(k =>
        {
            string n = k.ToString();
            return k != KeyCode.None && !n.StartsWith("Mouse") && !n.StartsWith("Joystick");
        }).ToArray();
    }
}
