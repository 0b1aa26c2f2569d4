// Stand-in for UnityEngine's Time, Input, Application, Debug, Random and RenderSettings (not the real engine):
// plain state that EngineHost advances per frame and sets from the host's input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static float Now, Delta, UnscaledNow, UnscaledDelta, FixedAccumulator;
        internal static int Frames;
        internal static bool InFixedStep;

        public static float time => Now;
        public static float deltaTime => InFixedStep ? fixedDeltaTime : Delta;
        public static float unscaledDeltaTime => UnscaledDelta;
        /// <summary>
        /// In this stub the value moves only when Advance runs, so it stays the same within a
        /// frame; Unity's follows the real clock during a frame too.
        /// </summary>
        public static float realtimeSinceStartup => UnscaledNow;
        public static int frameCount => Frames;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;

        internal static void Advance(float dt)
        {
            UnscaledDelta = dt;
            UnscaledNow += dt;
            Delta = dt * timeScale;
            Now += Delta;
            FixedAccumulator += Delta;
            Frames++;
        }

        internal static void ResetState()
        {
            Now = Delta = UnscaledNow = UnscaledDelta = FixedAccumulator = 0f;
            Frames = 0;
            InFixedStep = false;
            timeScale = 1f;
            fixedDeltaTime = 1f / 60f;
        }
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> ReleaseNextFrame = new HashSet<KeyCode>();
        internal static string Typed = string.Empty;
        internal static Vector3 MousePosition;
        internal static float Scroll;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Up.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => Down.Count > 0;
        public static string inputString => Typed;
        public static Vector3 mousePosition => MousePosition;

        public static float GetAxis(string axisName)
        {
            // Only the scroll-wheel axis exists here and any other name throws; Unity also answers
            // its Input Manager's default axes, such as Horizontal.
            if (axisName == "Mouse ScrollWheel") return Scroll;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        // A Backspace press also types '\b' that frame, as the engine hands it to inputString.
        internal static void Press(KeyCode key)
        {
            ReleaseNextFrame.Remove(key);
            if (!Held.Add(key)) return;
            Down.Add(key);
            if (key == KeyCode.Backspace) Typed += "\b";
        }

        internal static void Release(KeyCode key)
        {
            ReleaseNextFrame.Remove(key);
            if (Held.Remove(key)) Up.Add(key);
        }

        internal static void NextFrame()
        {
            Down.Clear();
            Up.Clear();
            foreach (KeyCode key in ReleaseNextFrame)
                if (Held.Remove(key)) Up.Add(key);
            ReleaseNextFrame.Clear();
            Typed = string.Empty;
            Scroll = 0f;
        }

        internal static void ResetState()
        {
            Held.Clear();
            Down.Clear();
            Up.Clear();
            ReleaseNextFrame.Clear();
            Typed = string.Empty;
            MousePosition = Vector3.zero;
            Scroll = 0f;
        }
    }

    public static partial class Application
    {
        internal static string Version = "1.0";
        internal static string DataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Game_Data");

        public static string version => Version;
        public static string dataPath => DataPath;
        public static bool runInBackground { get; set; }
    }

    public static partial class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static partial class Random
    {
        /// <summary>
        /// Seeded with 0 here and again by ResetState, so runs repeat; Unity's generator is seeded
        /// differently at each start.
        /// </summary>
        private static System.Random s_random = new System.Random(0);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);

        internal static void ResetState() => s_random = new System.Random(0);
    }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
    }
}
