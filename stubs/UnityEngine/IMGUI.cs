// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIUtility; not the real engine) plus GUIHost, the stand-in's own
// driver: a button handles the current Event (mouse down/up) and, during Repaint, controls record what they draw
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
        private static int _nextControlId;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // Called by GUIHost before each OnGUI pass: the per-pass state starts over, as for every OnGUI call.
        internal static void BeginPass()
        {
            color = Color.white;
            enabled = true;
            _nextControlId = 0;
        }

        // The rect is recorded with a positive size.
        private static void Record(string kind, string text, Rect rect)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint)
                GUIHost.Record(new GUIDrawRecord(kind, text ?? string.Empty, new Rect(rect.xMin, rect.yMin, rect.xMax - rect.xMin, rect.yMax - rect.yMin)));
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
                if (position.Contains(e.mousePosition)) return true;
            }
            return false;
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), GUIStyle.none);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content?.text, position);

        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, GUIStyle.none);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", content?.text, position);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ++_nextControlId;
            Record("Button", content?.text, position);
            return Clicked(id, position);
        }
    }

    public static partial class GUIUtility
    {
        public static int hotControl { get; set; }
    }

    public static class GUIHost
    {
        private static List<GUIDrawRecord> _drawing = new List<GUIDrawRecord>();
        private static Vector2 _lastMouse;
        private static bool _mouseKnown;

        public static IReadOnlyList<GUIDrawRecord> Drawn { get; private set; } = new List<GUIDrawRecord>();

        internal static void Record(GUIDrawRecord record) => _drawing.Add(record);

        // Builds this frame's events from Input (mouse down, drag, up, key down, typed characters, then Repaint) and
        // calls onGui once per event with Event.current set. Drawn then holds what the Repaint pass drew.
        public static void RunOnGUI(Action onGui)
        {
            Vector3 raw = Input.mousePosition;
            Vector2 mouse = new Vector2(raw.x, Screen.height - raw.y);
            Vector2 delta = _mouseKnown ? mouse - _lastMouse : Vector2.zero;
            var events = new List<Event>();
            Event Make(EventType type, int button)
            {
                Event e = new Event { type = type, button = button };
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
