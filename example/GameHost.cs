/*
 * Runs a MelonLoader mod without the real loader or game. Start prepares the user-data folder, the
 * build scenes and the scene hooks, builds the game's assets, finds and creates the mod from the
 * assembly that carries MelonInfo, applies its Harmony patches, initializes it and loads the main
 * menu. Each input method wraps one or more calls to Frame, which applies the input and then runs
 * the engine's and the mod's update, late update and GUI passes in a fixed order. Execute turns
 * one text command into these calls, and Screen reports the scene, the drawn GUI and the game
 * objects as text. Mod is only set inside Start, so every other member needs Start to have run
 * first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using Il2Cpp;
using Il2CppHighlightPlus;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    // MelonLoader's part: finds the mod through its [assembly: MelonInfo], creates it, applies its
    // Harmony patches and calls its callbacks every frame; the commands drive input and the game.
    public sealed class GameHost
    {
        private readonly string _userData;
        private readonly GamePart _game = new();
        /// <summary>
        /// Stays false until the first unload, which is the engine's startup scene; from then on
        /// every unload is passed to the mod.
        /// </summary>
        private bool _startupSceneUnloaded;

        public GameHost(string userData)
        {
            _userData = userData;
        }

        public MelonMod Mod { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(_userData);
            EngineHost.Reset();
            // Set before the mod is created, so the mod's settings and replay files go under the
            // given folder.
            MelonEnvironment.UserDataDirectory = _userData;
            // The build list is GamePart.Scenes, the same names later passed to
            // SceneManager.LoadScene.
            EngineHost.SetBuildScenes(GamePart.Scenes);
            EngineHost.SceneContentLoading += _game.BuildScene;
            // The lambda reads Mod when the event fires, so it works even though Mod is only
            // assigned further down; these hooks must be registered before the LoadScene at the
            // end of Start.
            SceneManager.sceneLoaded += (scene, mode) => Mod.OnSceneWasLoaded(scene.buildIndex, scene.name);
            SceneManager.sceneUnloaded += scene =>
            {
                // The untitled scene the engine starts in is not one of the game's.
                if (_startupSceneUnloaded) Mod.OnSceneWasUnloaded(scene.buildIndex, scene.name);
                _startupSceneUnloaded = true;
            };
            // Assets are built before the mod is created, so prefabs, NetworkManager and the
            // cosmetics catalogue already exist when OnInitializeMelon and the first scene load
            // run.
            _game.CreateAssets();

            Assembly assembly = FindMelonAssembly();
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            // SystemType names the mod class, which Activator needs to have a public parameterless
            // constructor.
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // A later start in the same process (the tests) replaces the earlier start's patches.
            var harmony = new Harmony(info.Name);
            // UnpatchAll with this id removes only the patches owned by that Harmony id, not those
            // of other ids.
            harmony.UnpatchAll(info.Name);
            harmony.PatchAll(assembly);
            InstallExplorerStandIn();
            Mod.OnInitializeMelon();
            // The single frame after the load request gives the mod its first update and GUI pass
            // with the main menu requested.
            SceneManager.LoadScene("MainMenu");
            Frames(1);
        }

        /// <summary>
        /// Read once when the type is initialized, so each call of InstallExplorerStandIn puts its
        /// folder in front of the original PATH instead of stacking entries.
        /// </summary>
        private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

        // "Open replay folder" starts the Windows file explorer; off Windows a stand-in script, first on
        // PATH, lists the folder it is asked to open (also into explorer.log beside it).
        private void InstallExplorerStandIn()
        {
            if (OperatingSystem.IsWindows()) return;
            string folder = Path.Combine(_userData, "stand-ins");
            // Named explorer.exe so that a process started under that name resolves to this script
            // through PATH.
            string script = Path.Combine(folder, "explorer.exe");
            Directory.CreateDirectory(folder);
            File.WriteAllText(script, "#!/bin/sh\n# Stand-in for the Windows file explorer: lists the folder it is asked to open.\nls -1 \"$1\" | tee \"$(dirname \"$0\")/explorer.log\"\n");
            // Owner read, write and execute; without the execute bit the system could not run the
            // script.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepended so this folder is searched before every other PATH entry.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + SystemPath);
        }

        /// <summary>
        /// Returns the first DLL in the host's base directory that carries MelonInfo; the order is
        /// whatever Directory.GetFiles yields.
        /// </summary>
        private static Assembly FindMelonAssembly()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    // Native DLLs make GetAssemblyName throw BadImageFormatException and are
                    // skipped; any other exception propagates out of Start.
                    Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                    if (assembly.GetCustomAttribute<MelonInfoAttribute>() != null) return assembly;
                }
                catch (BadImageFormatException)
                {
                }
            }
            throw new InvalidOperationException("No mod with [assembly: MelonInfo] beside the host.");
        }

        public void Frame()
        {
            Frame(() => { });
        }

        // One frame at a fixed 1/60 s; input is applied after the engine moves last frame's states on.
        private void Frame(Action input)
        {
            EngineHost.BeginFrame();
            input();
            EngineHost.RunFixedUpdate();
            EngineHost.RunUpdate();
            // The mod's OnUpdate comes after the engine's fixed and regular updates, so it sees
            // game state already moved on for this frame.
            Mod.OnUpdate();
            EngineHost.RunLateUpdate();
            Mod.OnLateUpdate();
            // The mod's OnGUI runs inside GUIHost, whose Drawn records are what Screen later
            // lists.
            GUIHost.RunOnGUI(Mod.OnGUI);
            EngineHost.EndFrame();
            // The game's frames take real time, in which the mod's background saves and reads run.
            Thread.Sleep(1);
        }

        /// <summary>
        /// A count of zero or less runs no frame.
        /// </summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        // Keys pressed together for one frame (a modifier with a key).
        public void Key(params KeyCode[] keys) => Frame(() => { foreach (KeyCode key in keys) EngineHost.TapKey(key); });

        /// <summary>
        /// Example: 0.5 s rounds to 30 frames, so a press frame, 29 plain frames and a release
        /// frame run, 31 in all; 0 s gives a press frame followed directly by a release frame.
        /// </summary>
        public void Hold(KeyCode key, float seconds)
        {
            Frame(() => EngineHost.PressKey(key));
            Frames(Math.Max(0, (int)Math.Round(seconds * 60f) - 1));
            Frame(() => EngineHost.ReleaseKey(key));
        }

        /// <summary>
        /// The whole string is typed in a single frame.
        /// </summary>
        public void Text(string text) => Frame(() => EngineHost.TypeText(text));

        // GUI points have their origin top-left; the mouse position has it bottom-left.
        private static Vector2 ToScreen(float x, float y) => new(x, UnityEngine.Screen.height - y);

        /// <summary>
        /// Two frames: press at the point, then release at the same point. Example: y 100 on a
        /// 1080-pixel-high screen becomes mouse y 980.
        /// </summary>
        public void Click(float x, float y)
        {
            Frame(() =>
            {
                EngineHost.SetMousePosition(ToScreen(x, y));
                EngineHost.SetMouseButton(0, true);
            });
            Frame(() => EngineHost.SetMouseButton(0, false));
        }

        /// <summary>
        /// Three frames: press at the start point, move with the button held, release at the end
        /// point.
        /// </summary>
        public void Drag(float x1, float y1, float x2, float y2)
        {
            Frame(() =>
            {
                EngineHost.SetMousePosition(ToScreen(x1, y1));
                EngineHost.SetMouseButton(0, true);
            });
            Frame(() => EngineHost.SetMousePosition(ToScreen(x2, y2)));
            Frame(() => EngineHost.SetMouseButton(0, false));
        }

        public void Scroll(float delta) => Frame(() => EngineHost.SetMouseScroll(delta));

        /// <summary>
        /// A different map is loaded first, and one frame lets BuildScene fill it before StartMatch
        /// looks for the map's MapInitializer and singletons.
        /// </summary>
        public void Match(string map, float seconds)
        {
            if (SceneManager.GetActiveScene().name != map)
            {
                SceneManager.LoadScene(map);
                Frame();
            }
            _game.StartMatch(seconds);
        }

        // "Exit to main menu" in the game's pause menu.
        public void Exit()
        {
            // Only map scenes get an ExitMatchHelper (BuildScene returns early for MainMenu), so
            // exit in the main menu throws and Program prints the message after "?".
            ExitMatchHelper helper = UnityEngine.Object.FindObjectOfType<ExitMatchHelper>();
            if (helper == null) throw new ArgumentException("no exit in this scene");
            helper.ExitToMainMenu();
            Frame();
        }

        /// <summary>
        /// Builds a text snapshot: scene name, each GUI draw record, then the camera, renderer
        /// count, enabled UI labels, beetles, balls, goals and the free camera.
        /// </summary>
        public string Screen()
        {
            var text = new StringBuilder();
            text.AppendLine("scene: " + SceneManager.GetActiveScene().name);
            foreach (GUIDrawRecord drawn in GUIHost.Drawn)
                text.AppendLine("  " + drawn.Kind + " \"" + drawn.Text + "\" at " + Format(drawn.Rect));
            PauseMenu pause = UnityEngine.Object.FindObjectOfType<PauseMenu>();
            if (pause != null && pause.IsOpen) text.AppendLine("pause menu: open");
            Camera camera = Camera.main;
            if (camera != null) text.AppendLine("camera: " + Format(camera.transform.position) + ", " + camera.clearFlags + " " + camera.backgroundColor);
            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            // Counts enabled renderers against all renderers found, e.g. "renderers: 7 of 9 on".
            text.AppendLine("renderers: " + renderers.Count(r => r.enabled) + " of " + renderers.Length + " on");
            foreach (var label in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>())
                if (label.enabled) text.AppendLine("text " + label.name + ": \"" + label.text + "\" " + label.color);
            foreach (var beetle in UnityEngine.Object.FindObjectsOfType<BeetleActor>())
                text.AppendLine("beetle " + beetle.name + ": " + Format(beetle.transform.position) + Cosmetics(beetle));
            foreach (var ball in UnityEngine.Object.FindObjectsOfType<DungBall>())
                text.AppendLine("ball " + ball.name + ": " + Format(ball.transform.position) + ", size " + ball.Size + (ball.MeshRenderer != null && !ball.MeshRenderer.enabled ? ", hidden" : ", shown"));
            foreach (var goal in UnityEngine.Object.FindObjectsOfType<Goal>())
                text.AppendLine("goal " + goal.name + ": net " + goal.net.material.color + (goal.effect != null && goal.effect.IsPlaying ? ", goal effect playing" : string.Empty));
            SpectatorActor spectator = UnityEngine.Object.FindObjectOfType<SpectatorActor>();
            if (spectator != null)
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "free camera: locked on {0}, locked zoom {1:0.00}, move speed {2:0.00}",
                    spectator._lockedTarget?.transform?.name ?? "nothing", spectator.LockedZoom, spectator.moveSpeed));
            return text.ToString();
        }

        // What the beetle wears, and its outline when on.
        private static string Cosmetics(BeetleActor beetle)
        {
            // Joins ids with "+", e.g. "hat_top+hat_crown", and writes "none" for an empty list.
            string Ids(System.Collections.Generic.IEnumerable<string> ids) => ids.Any() ? string.Join("+", ids) : "none";
            var text = new StringBuilder();
            if (beetle.skinController != null) text.Append(", skin " + Ids(beetle.skinController.Equipped.Select(c => c.Id)));
            // The true argument includes inactive children, so hats on an inactive child still
            // show.
            BeetleHatController hats = beetle.GetComponentInChildren<BeetleHatController>(true);
            if (hats != null) text.Append(", hats " + Ids(hats._equippedIds));
            NetworkedBeetleWingTrailsController trails = beetle.GetComponentInChildren<NetworkedBeetleWingTrailsController>(true);
            if (trails != null) text.Append(", wing trail " + Ids(trails.Equipped.Select(c => c.Id)));
            if (beetle.EquippedGoalEffectController != null) text.Append(", goal effect " + (beetle.EquippedGoalEffectController.SelectedGoalEffect?.Id ?? "none"));
            HighlightEffect outline = beetle.EffectsController != null ? beetle.EffectsController._highlightEffect : null;
            // The outline is reported only when its component is enabled and actually highlighted.
            if (outline != null && outline.enabled && outline.highlighted) text.Append(", outline " + outline.outlineColor);
            return text.ToString();
        }

        /// <summary>
        /// Rects are rounded to whole numbers and vectors to two decimals, with the invariant
        /// culture so the separator is always ".".
        /// </summary>
        private static string Format(Rect r) => string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0},{2:0},{3:0})", r.x, r.y, r.width, r.height);
        private static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        public void Quit() => Mod.OnApplicationQuit();

        // Runs one command line; false after quit.
        public bool Execute(string line)
        {
            // Runs of spaces collapse, so a blank or all-space line does nothing and keeps the
            // loop going.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // A missing or non-numeric word throws ArgumentException naming the command and the
            // word's index; numbers use the invariant culture, so "0.5" and not "0,5".
            float Number(int index) => index < words.Length && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? value : throw new ArgumentException("'" + words[0] + "' needs a number as word " + index);
            // KeyCode names match case-insensitively; Enum.TryParse also accepts a numeric value.
            KeyCode Parse(string name) => Enum.TryParse(name, true, out KeyCode key) ? key : throw new ArgumentException("'" + words[0] + "' needs a KeyCode name");
            KeyCode Key(int index) => Parse(index < words.Length ? words[index] : string.Empty);
            switch (words[0])
            {
                // The frame count is truncated: "frames 2.9" runs 2 frames.
                case "frames": Frames((int)Number(1)); break;
                // "key LeftControl+S" presses both keys in the same frame; a missing word reaches
                // Parse as an empty string and throws.
                case "key": this.Key((words.Length > 1 ? words[1] : string.Empty).Split('+').Select(Parse).ToArray()); break;
                case "hold": Hold(Key(1), Number(2)); break;
                // Takes the raw line after "text" and one separating character, keeping inner
                // spaces: "text hello  world" types "hello  world".
                case "text": Text(line.Substring(line.IndexOf("text", StringComparison.Ordinal) + 5)); break;
                case "click": Click(Number(1), Number(2)); break;
                case "scroll": Scroll(Number(1)); break;
                case "drag": Drag(Number(1), Number(2), Number(3), Number(4)); break;
                case "match": Match(words.Length > 1 ? words[1] : throw new ArgumentException("'match' needs a map"), Number(2)); break;
                case "exit": Exit(); break;
                case "screen": Console.Write(Screen()); break;
                // Returning false tells Program to stop reading commands after OnApplicationQuit.
                case "quit": Quit(); return false;
                default: throw new ArgumentException("unknown command '" + words[0] + "'");
            }
            return true;
        }
    }
}
