/*
 * Runs a MelonLoader mod that records matches into replay files and plays them back, driven by the
 * loader's update, late update, GUI and scene callbacks. OnUpdate works as a priority chain:
 * background save and star-migration reporting run every frame, then the launch hint, the lobby
 * exit and a pending rebind can each take the whole frame, and after them come the browser, a
 * queued replay, active playback, loading, and last recording or the search for a match to record.
 * Recording starts once a match controller is ready, and ends on a scheduled finish, a controller
 * that has gone, or its map unloading. The replay is then written by a background task that a
 * later frame reports on. Key bindings, the sample rate and green-screen options live in
 * MelonPreferences and are saved on each change, and -1 in the time and frame fields means "not
 * set".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2Cpp;

namespace BeetleballReplayMod
{
    public sealed class BeetleballReplayMod : MelonMod
    {
        /// <summary>
        /// Preset playback speeds in ascending order. ChangePlaybackSpeed steps through them by
        /// index, so their order matters.
        /// </summary>
        private static readonly float[] PlaybackSpeeds = { 0.25f, 0.5f, 1f, 2f, 4f };
        /// <summary>
        /// Action ids, one for each AddBinding call in OnInitializeMelon. Each id is also the key
        /// into _bindings and, with "Key" appended, the preference entry name.
        /// </summary>
        internal static readonly string[] BindingIds =
        {
            "ReplayMenu",
            "Pause",
            "ToggleUI",
            "FreeCamera",
            "GreenScreen",
            "FocusPrevious",
            "FocusNext",
            "FocusOffset",
            "SoftBallLock",
            "GoldBallsOnly",
            "BallHardLock",
            "OtherMenu",
            "SeekBack",
            "SeekForward",
            "SpeedDown",
            "SpeedUp",
            "ExitReplay"
        };
        /// <summary>
        /// Display labels parallel to BindingIds: the label at index i belongs to the id at the
        /// same index. Both arrays hold 17 entries in the same order.
        /// </summary>
        internal static readonly string[] BindingLabels =
        {
            "Replay menu",
            "Pause / play",
            "Cycle replay UI",
            "Free camera / hold look",
            "Green screen",
            "Previous focus",
            "Next focus",
            "Focus camera offset",
            "Soft camera lock",
            "Gold balls only",
            "Hard camera lock",
            "More replay controls",
            "Seek -5 seconds",
            "Seek +5 seconds",
            "Speed down",
            "Speed up",
            "Exit replay"
        };
        /// <summary>
        /// Background replay writes not yet reported. ReportCompletedSaves drains it, and
        /// OnApplicationQuit waits on whatever is left.
        /// </summary>
        private readonly List<SaveJob> _saveJobs = new List<SaveJob>();
        /// <summary>
        /// Maps each action id to its persisted key entry. It is filled only by AddBinding, so
        /// GetBinding returns KeyCode.None for an unknown id.
        /// </summary>
        private readonly Dictionary<string, MelonPreferences_Entry<KeyCode>> _bindings = new Dictionary<string, MelonPreferences_Entry<KeyCode>>();
        /// <summary>
        /// Runs legacy star migration off the main thread. The result is the number of replay files
        /// updated, and it is cleared after being reported once.
        /// </summary>
        private Task<int> _starMigrationTask;
        private bool _starMigrationReported;
        private ReplayRecorder _recorder;
        private ReplayPlayback _playback;
        private ReplayBrowserUI _browser;
        private ReplayControlsUI _controls;
        private MelonPreferences_Category _preferences;
        private MelonPreferences_Entry<int> _sampleRate;
        private MelonPreferences_Entry<bool> _keepGoalScenery;
        private MelonPreferences_Entry<int> _launchHintCount;
        private string _replayFolder;
        /// <summary>
        /// Replay chosen for loading. OnUpdate consumes it on the next frame and hands it to
        /// StartPlayback.
        /// </summary>
        private string _queuedReplayPath;
        /// <summary>
        /// Replay waiting for the current lobby or match to be left. While it is set, OnUpdate does
        /// nothing but drive the transition.
        /// </summary>
        private string _lobbyReplayPath;
        /// <summary>
        /// Scene to return to when one replay is swapped for another from inside playback. Without
        /// it the new playback would take the replay map as its return scene.
        /// </summary>
        private string _queuedReturnScene;
        /// <summary>
        /// Map scene whose recording just ended. No new recording starts there until a different
        /// scene loads or a new match is announced, so a finished match is not recorded twice.
        /// </summary>
        private string _recordingSuppressedScene;
        /// <summary>
        /// Action waiting for a key press to rebind, or null. While it is set, HandleRebindInput
        /// takes over input.
        /// </summary>
        private string _rebindAction;
        /// <summary>
        /// Real time at which the current recording is scheduled to stop, or -1 when no finish is
        /// scheduled.
        /// </summary>
        private float _finishRecordingAt = -1f;
        /// <summary>
        /// Real time at which the recorded controller was first seen missing, or -1 while it is
        /// present.
        /// </summary>
        private float _missingControllerSince = -1f;
        /// <summary>
        /// Earliest real time for the next costly scene scan for a match controller while nothing
        /// is recording.
        /// </summary>
        private float _nextMatchControllerProbeAt;
        private float _lobbyReplayCountdownAt = -1f;
        private float _sessionLeaveRequestedAt = -1f;
        /// <summary>
        /// Real time when Backspace went down for a bookmark hold, or -1 when no hold is in
        /// progress.
        /// </summary>
        private float _bookmarkHoldStartedAt = -1f;
        /// <summary>
        /// Earliest real time for a deferred garbage collection, or -1 when none is requested.
        /// </summary>
        private float _memoryCleanupRequestedAt = -1f;
        private float _lastSceneLoadedAt;
        private int _lastSceneLoadedFrame;
        /// <summary>
        /// First frame at which the pending controller may start recording, or -1.
        /// NotifyMatchInitialized sets it two frames ahead.
        /// </summary>
        private int _pendingRecordingEarliestFrame = -1;
        /// <summary>
        /// Frame in which the native pause menu was last toggled. ShouldAllowNativePauseMenuToggle
        /// uses it to allow at most one toggle per frame during playback.
        /// </summary>
        private int _nativePauseToggledFrame = -1;
        /// <summary>
        /// Replay UI layout index from 0 to 3. The ToggleUI key cycles it, and the control bar is
        /// drawn only in mode 0.
        /// </summary>
        private int _replayUiMode;
        /// <summary>
        /// True between a FreeCamera key press and its release while recorded free look is running,
        /// so a press can be told apart from a hold.
        /// </summary>
        private bool _freeCameraKeyHeld;
        private float _freeCameraKeyPressedAt;
        private GUIStyle _countdownStyle;
        private float _bookmarkToastUntil;
        private float _bookmarkToastStartedAt;
        /// <summary>
        /// Controller announced by NotifyMatchInitialized. It is waiting for the frame delay and
        /// for readiness before recording starts.
        /// </summary>
        private MatchStateController _pendingRecordingController;
        /// <summary>
        /// Controller being recorded. MonitorRecordingEnd watches it to detect that the match has
        /// gone.
        /// </summary>
        private MatchStateController _recordingController;
        private FMODSoundPlayer _bookmarkConfirmationSound;
        private FMODSoundPlayer _replayLoadSound;
        private bool _bookmarkSoundWarningLogged;
        private PauseMenu _nativePauseMenu;
        private float _launchHintUntil;
        /// <summary>
        /// True for the first five launches only, from the launch counter read at startup. It
        /// enables the "press P to rebind" line.
        /// </summary>
        private bool _showLaunchRebindHint;
        /// <summary>
        /// True while the launch hint's P-key rebind of ReplayMenu is waiting for a key, which
        /// keeps the prompt drawn at full opacity.
        /// </summary>
        private bool _launchRebindPrompt;
        private int _launchRebindStartedFrame = -1;

        public static BeetleballReplayMod Instance { get; private set; }
        internal ReplayRecorder Recorder => _recorder;
        internal ReplayPlayback Playback => _playback;
        internal bool IsPlaybackActiveOrLoading => _playback != null && (_playback.IsActive || _playback.IsLoading);
        /// <summary>
        /// Falls back to true when preferences have not been created yet, matching the entry's
        /// default.
        /// </summary>
        internal bool KeepGoalScenery => _keepGoalScenery == null || _keepGoalScenery.Value;
        /// <summary>
        /// Falls back to 30 Hz when preferences have not been created yet, matching the entry's
        /// default.
        /// </summary>
        internal int RecordingSampleRate => _sampleRate == null ? 30 : _sampleRate.Value;
        internal string RebindingAction => _rebindAction;

        /// <summary>
        /// Sets the singleton, creates and migrates the preferences, starts the legacy star
        /// migration in the background, and builds the recorder, playback and UI objects.
        /// Preferences come first because the recorder needs the clamped sample rate.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;
            _preferences = MelonPreferences.CreateCategory("BeetleballReplayMod");
            AddBinding("ReplayMenu", KeyCode.F8);
            AddBinding("Pause", KeyCode.R);
            AddBinding("ToggleUI", KeyCode.H);
            AddBinding("FreeCamera", KeyCode.F);
            AddBinding("GreenScreen", KeyCode.G);
            AddBinding("FocusPrevious", KeyCode.O);
            AddBinding("FocusNext", KeyCode.P);
            AddBinding("FocusOffset", KeyCode.U);
            AddBinding("SoftBallLock", KeyCode.B);
            AddBinding("GoldBallsOnly", KeyCode.J);
            AddBinding("BallHardLock", KeyCode.N);
            AddBinding("OtherMenu", KeyCode.M);
            AddBinding("SeekBack", KeyCode.LeftArrow);
            AddBinding("SeekForward", KeyCode.RightArrow);
            AddBinding("SpeedDown", KeyCode.Comma);
            AddBinding("SpeedUp", KeyCode.Period);
            AddBinding("ExitReplay", KeyCode.Escape);
            // A new install also starts at version 1, so every migration step runs once; with
            // default keys the steps leave them unchanged. Each step raises the version so it
            // never runs again.
            MelonPreferences_Entry<int> settingsVersion = _preferences.CreateEntry("SettingsVersion", 1);
            if (settingsVersion.Value < 2)
            {
                // Steps below version 2 move the speed keys off the arrow keys, but only where the
                // user still has the arrow key. SeekBack and SeekForward keep the left and right
                // arrows.
                if (_bindings["SpeedDown"].Value == KeyCode.DownArrow) _bindings["SpeedDown"].Value = KeyCode.Comma;
                if (_bindings["SpeedUp"].Value == KeyCode.UpArrow) _bindings["SpeedUp"].Value = KeyCode.Period;
                settingsVersion.Value = 2;
            }
            if (settingsVersion.Value < 3)
            {
                // The version 3 step frees B from GoldBallsOnly if it held it, then gives B to
                // SoftBallLock whatever SoftBallLock was bound to before.
                if (_bindings["GoldBallsOnly"].Value == KeyCode.B) _bindings["GoldBallsOnly"].Value = KeyCode.None;
                _bindings["SoftBallLock"].Value = KeyCode.B;
                settingsVersion.Value = 3;
            }
            if (settingsVersion.Value < 4)
            {
                // The version 4 step gives GoldBallsOnly the J key only if the version 3 step left
                // it unbound, so a user's own choice is kept.
                if (_bindings["GoldBallsOnly"].Value == KeyCode.None) _bindings["GoldBallsOnly"].Value = KeyCode.J;
                settingsVersion.Value = 4;
            }
            _sampleRate = _preferences.CreateEntry("RecordingSampleRate", 30);
            _keepGoalScenery = _preferences.CreateEntry("GreenScreenKeepGoalScenery", true);
            _launchHintCount = _preferences.CreateEntry("LaunchHintCount", 0);
            // Holds the stored rate between 10 and 60 Hz, so an edited value such as 5 becomes 10
            // and one of 120 becomes 60.
            _sampleRate.Value = Mathf.Clamp(_sampleRate.Value, 10, 60);
            // The hint shows on launches where the stored count is still below 5. The count is
            // then raised and capped so repeated launches cannot overflow it.
            _showLaunchRebindHint = _launchHintCount.Value < 5;
            _launchHintCount.Value = Mathf.Clamp(_launchHintCount.Value + 1, 0, 1000000);
            // The launch hint stays up for 10 seconds of real time, and DrawLaunchHint fades it
            // out over the last 2 of them.
            _launchHintUntil = Time.realtimeSinceStartup + 10f;
            _preferences.SaveToFile(false);

            _replayFolder = Path.Combine(MelonEnvironment.UserDataDirectory, "BeetleballReplays");
            Directory.CreateDirectory(_replayFolder);
            // Migration runs on a thread-pool task so startup does not wait on disk work.
            // ReportCompletedStarMigration checks the task from OnUpdate.
            _starMigrationTask = Task.Run(() => ReplayBookmarkStore.MigrateLegacyFiles(_replayFolder));
            _recorder = new ReplayRecorder(_sampleRate.Value);
            _playback = new ReplayPlayback();
            _browser = new ReplayBrowserUI(_replayFolder);
            _controls = new ReplayControlsUI(_playback);
            // Keeps the game updating while the window is unfocused, so recording and playback
            // continue.
            Application.runInBackground = true;
            LoggerInstance.Msg("Beetleball Replay Mod 1.9.5 loaded.");
            LoggerInstance.Msg("Replay folder: " + _replayFolder);
            LoggerInstance.Msg("Press " + GetBinding("ReplayMenu") + " in the menu to browse replays.");
        }

        /// <summary>
        /// The order of the checks sets priority. Each early return stops every later step for that
        /// frame, so a lobby transition or a pending rebind blocks browser, playback and recording
        /// input alike.
        /// </summary>
        public override void OnUpdate()
        {
            ReportCompletedSaves();
            ReportCompletedStarMigration();
            RunMemoryCleanupIfSafe();

            // On the frame P starts the launch rebind this returns early, so HandleRebindInput
            // does not take that same P press as the new binding.
            if (HandleLaunchHintInput())
            {
                ForceCursorVisible();
                return;
            }

            if (!string.IsNullOrEmpty(_lobbyReplayPath))
            {
                UpdateLobbyReplayTransition();
                return;
            }

            if (HandleRebindInput())
            {
                ForceCursorVisible();
                return;
            }

            // The browser handles its input first. When it is visible and reports that it took
            // input, playback key handling is skipped further down.
            bool browserVisible = _browser.Visible && _browser.HandleInput();
            if (!string.IsNullOrEmpty(_queuedReplayPath))
            {
                // The path is cleared before StartPlayback, so a load that fails is not tried
                // again on every frame.
                string replayToLoad = _queuedReplayPath;
                _queuedReplayPath = null;
                StartPlayback(replayToLoad);
                return;
            }

            if (_playback.IsActive)
            {
                // Playback owns the frame: bookmark holds, keys, tick and cursor state are handled
                // here, and recording logic is not reached.
                UpdateBookmarkHold();
                if (!browserVisible) HandlePlaybackInput();
                _playback.Tick();
                _playback.SetUIMode(_replayUiMode);
                // Any overlay, the native pause menu or a pending rebind counts as a menu. The
                // cursor is then freed, and otherwise it is locked and hidden for camera control.
                bool menuOpen = _browser.Visible || _controls.OffsetMenuVisible || _controls.OtherMenuVisible || IsNativePauseMenuOpen() || !string.IsNullOrEmpty(_rebindAction);
                _playback.SetMenuOpen(menuOpen);
                if (menuOpen) ForceCursorVisible();
                else ForceCursorHidden();
                return;
            }

            if (_playback.IsLoading)
            {
                // TickLoading returns a non-null exception once loading fails. The browser is then
                // reopened so another replay can be chosen.
                Exception error = _playback.TickLoading();
                if (error != null)
                {
                    LoggerInstance.Error("Could not load replay: " + error);
                    if (!_browser.Visible) _browser.Toggle();
                }
                return;
            }

            if (_recorder.IsRecording)
            {
                UpdateBookmarkHold();
                _recorder.Tick();
                MonitorRecordingEnd();
            }
            else
            {
                // While idle, a controller comes either from NotifyMatchInitialized or from a
                // scene scan that runs at most every half second and never in the lobby or the
                // main menu.
                string scene = SceneManager.GetActiveScene().name;
                bool frameReady = _pendingRecordingEarliestFrame < 0 || Time.frameCount >= _pendingRecordingEarliestFrame;
                MatchStateController controller = _pendingRecordingController;
                if (controller == null && !SafeIsLobby() && !IsMainMenuScene(scene) && Time.realtimeSinceStartup >= _nextMatchControllerProbeAt)
                {
                    _nextMatchControllerProbeAt = Time.realtimeSinceStartup + 0.5f;
                    controller = FindActiveMatchController();
                }
                if (controller != null && frameReady)
                {
                    // Recording starts only when the controller is ready and this scene is not the
                    // one just recorded. A controller that is no longer active drops the pending
                    // request, so the next probe can find a new one.
                    if (IsControllerReadyForRecording(controller) && !string.Equals(_recordingSuppressedScene, scene, StringComparison.Ordinal))
                        StartRecording(controller);
                    else if (!IsControllerActive(controller))
                    {
                        _pendingRecordingController = null;
                        _pendingRecordingEarliestFrame = -1;
                    }
                }
            }

            // The ReplayMenu key is checked only when the browser did not already take the input
            // this frame.
            if (!browserVisible && Input.GetKeyDown(GetBinding("ReplayMenu"))) _browser.Toggle();
            if (_browser.Visible) ForceCursorVisible();
        }

        /// <summary>
        /// Playback gets a late tick after the game's own updates have run.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (_playback.IsActive) _playback.LateTick();
        }

        /// <summary>
        /// IMGUI entry point. A loading replay covers the screen with nothing else drawn, playback
        /// draws its controls and browser, and otherwise the browser, lobby countdown and recording
        /// indicator are drawn.
        /// </summary>
        public override void OnGUI()
        {
            DrawLaunchHint();
            if (_playback.IsLoading)
            {
                DrawReplayLoadingOverlay();
                return;
            }
            if (_playback.IsActive)
            {
                if (_replayUiMode == 0) _controls.Draw();
                if (_controls.OffsetMenuVisible) _controls.DrawFocusOffsetMenu();
                if (_controls.OtherMenuVisible) _controls.DrawOtherMenu();
                // Picking a replay during playback ends the current one without returning to its
                // scene. Its return scene is carried over, so the new replay still returns to
                // where the first began.
                string replayPath = _browser.Draw();
                if (!string.IsNullOrEmpty(replayPath))
                {
                    PlayReplayLoadSound();
                    _queuedReturnScene = _playback.ReturnScene;
                    _browser.Hide();
                    _playback.Exit(false);
                    _queuedReplayPath = replayPath;
                }
                DrawBookmarkToast();
                return;
            }
            string requestedReplayPath = _browser.Draw();
            if (!string.IsNullOrEmpty(requestedReplayPath))
            {
                PlayReplayLoadSound();
                _browser.Hide();
                // From inside a lobby or match the session is left first and loading waits for the
                // main menu. From the main menu the replay is queued directly.
                if (HasActiveGameSession()) BeginLobbyReplayTransition(requestedReplayPath);
                else _queuedReplayPath = requestedReplayPath;
            }

            DrawLobbyReplayCountdown();

            if (_recorder.IsRecording)
            {
                Color previous = GUI.color;
                GUI.color = new Color(1f, 0.22f, 0.18f, 1f);
                GUI.Label(new Rect(18f, 18f, 260f, 24f), "REPLAY RECORDING");
                GUI.color = previous;
                DrawBookmarkToast();
            }
        }

        /// <summary>
        /// Records when the scene loaded so memory cleanup can wait for it to settle, and pushes
        /// any pending cleanup to at least 5 seconds after this load. Sounds are looked up again
        /// because their sources live in scene objects.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _lastSceneLoadedAt = Time.realtimeSinceStartup;
            _lastSceneLoadedFrame = Time.frameCount;
            if (_memoryCleanupRequestedAt >= 0f)
                _memoryCleanupRequestedAt = Mathf.Max(_memoryCleanupRequestedAt, _lastSceneLoadedAt + 5f);
            _nextMatchControllerProbeAt = Time.realtimeSinceStartup + 0.25f;
            TryCacheBookmarkConfirmationSound();
            TryCacheReplayLoadSound();
            // Reaching the main menu during a lobby transition starts the 3-second countdown at
            // once.
            if (!string.IsNullOrEmpty(_lobbyReplayPath) && IsMainMenuScene(sceneName)) _lobbyReplayCountdownAt = Time.realtimeSinceStartup;
            // When playback reports that it took the scene, the suppressed scene is kept.
            // Otherwise the suppression ends as soon as a scene with another name loads.
            if (_playback != null && _playback.OnSceneLoaded(sceneName))
                LoggerInstance.Msg("Replay map loaded: " + sceneName);
            else if (!string.Equals(_recordingSuppressedScene, sceneName, StringComparison.Ordinal))
                _recordingSuppressedScene = null;
            EffectInventory.WriteOnce(_replayFolder);
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Stops and saves a recording when the scene it was recording unloads, without waiting
            // for the match-end or missing-controller checks.
            if (_recorder != null && _recorder.IsRecording
                && _recorder.Data != null && string.Equals(_recorder.Data.MapScene, sceneName, StringComparison.Ordinal))
                StopRecordingAndSave(synchronous: false);
        }

        public override void OnApplicationQuit()
        {
            // On quit the recording is saved on the calling thread, because a background task
            // might not finish before the process ends.
            if (_recorder != null && _recorder.IsRecording) StopRecordingAndSave(synchronous: true);
            // Saves still compressing in the background are finished before the game exits.
            foreach (SaveJob job in _saveJobs) try { job.Task.Wait(); } catch (AggregateException) { }
        }

        /// <summary>
        /// Announces a freshly started match. Recording is held back two frames and the scene probe
        /// is delayed, so the controller can finish setting up before IsControllerReadyForRecording
        /// checks it.
        /// </summary>
        internal void NotifyMatchInitialized(MatchStateController controller)
        {
            if (!IsPlaybackActiveOrLoading && controller != null)
            {
                _recordingSuppressedScene = null;
                _pendingRecordingController = controller;
                _pendingRecordingEarliestFrame = Time.frameCount + 2;
                _nextMatchControllerProbeAt = Time.realtimeSinceStartup + 0.5f;
            }
        }

        /// <summary>
        /// Schedules the recording to stop after the match's end delay, at least 0.25 seconds away.
        /// Max keeps the later of two schedules: now 100 with delay 3 gives 103, and a later call
        /// with delay 0.1 still leaves 103.
        /// </summary>
        internal void NotifyMatchEnding(float delaySeconds)
        {
            if (_recorder.IsRecording)
                _finishRecordingAt = Mathf.Max(_finishRecordingAt, Time.realtimeSinceStartup + Mathf.Max(0.25f, delaySeconds));
        }

        /// <summary>
        /// Snaps to the nearest preset and, unless a custom speed is active, moves one preset in
        /// the given direction within the array's bounds. At 1x with +1, index 2 becomes 3 for 2x,
        /// and at 4x with +1 it stays 4x. A custom 1.3x only snaps to 1x, the nearest preset.
        /// </summary>
        internal void ChangePlaybackSpeed(int direction)
        {
            if (!_playback.IsActive) return;
            int nearest = 0;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < PlaybackSpeeds.Length; i++)
            {
                float distance = Mathf.Abs(PlaybackSpeeds[i] - _playback.Speed);
                if (distance < nearestDistance) { nearestDistance = distance; nearest = i; }
            }
            if (!_playback.CustomSpeedActive) nearest = Mathf.Clamp(nearest + direction, 0, PlaybackSpeeds.Length - 1);
            _playback.SetPresetSpeed(PlaybackSpeeds[nearest]);
        }

        /// <summary>
        /// Unknown ids yield KeyCode.None, so a lookup of a missing action never matches a key
        /// press.
        /// </summary>
        internal KeyCode GetBinding(string id)
        {
            MelonPreferences_Entry<KeyCode> entry;
            return _bindings.TryGetValue(id, out entry) ? entry.Value : KeyCode.None;
        }

        /// <summary>
        /// Calling this again with the action already waiting cancels the rebind. Ids without a
        /// binding are ignored.
        /// </summary>
        internal void BeginRebind(string id)
        {
            if (_bindings.ContainsKey(id))
                _rebindAction = _rebindAction == id ? null : id;
        }

        internal void SetRecordingSampleRate(int rate)
        {
            // Out-of-range requests are clamped, so 5 is stored as 10 and 90 as 60.
            rate = Mathf.Clamp(rate, 10, 60);
            _sampleRate.Value = rate;
            _preferences.SaveToFile(false);
            // A recorder in use keeps its rate. The new rate applies from the next recorder, which
            // is built only when idle: here, or when the recording stops.
            if (!_recorder.IsRecording)
                _recorder = new ReplayRecorder(rate);
        }

        internal void ToggleKeepGoalScenery()
        {
            _keepGoalScenery.Value = !_keepGoalScenery.Value;
            _preferences.SaveToFile(false);
        }

        /// <summary>
        /// Creates the folder first so the file explorer never opens a path that does not exist.
        /// Failures are only logged.
        /// </summary>
        internal void OpenReplayFolder()
        {
            try
            {
                Directory.CreateDirectory(_replayFolder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _replayFolder + "\"") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Could not open the replay folder: " + e.Message);
            }
        }

        /// <summary>
        /// Cancels a held look and resets the UI to the full control bar before showing the native
        /// pause menu.
        /// </summary>
        internal void RequestExitConfirmation()
        {
            if (_playback.IsActive) { CancelHeldRecordedLook(); _replayUiMode = 0; OpenNativePauseMenu(); }
        }

        /// <summary>
        /// Does nothing if a recording or a playback is already running. The pending and timer
        /// state is reset so leftovers from an earlier match cannot stop the new recording early.
        /// </summary>
        private void StartRecording(MatchStateController controller)
        {
            if (controller == null || _recorder.IsRecording || IsPlaybackActiveOrLoading) return;
            _pendingRecordingController = null;
            _pendingRecordingEarliestFrame = -1;
            _finishRecordingAt = -1f;
            _missingControllerSince = -1f;
            _bookmarkHoldStartedAt = -1f;
            _browser.Hide();
            _recorder.Start(controller);
            _recordingController = controller;
            LoggerInstance.Msg("Replay recording started at " + _sampleRate.Value + " Hz.");
        }

        /// <summary>
        /// Stricter than IsControllerActive: besides an active object, the map initializer, active
        /// map and match timer must exist and the map's scene must be loaded. Any exception from
        /// the game objects counts as not ready.
        /// </summary>
        private static bool IsControllerReadyForRecording(MatchStateController controller)
        {
            if (controller == null || SafeIsLobby()) return false;
            try
            {
                if (controller.gameObject == null || !controller.gameObject.activeInHierarchy) return false;
                if (controller.MapInitializer == null || controller.ActiveMap == null || controller.MatchSecondsRemaining == null)
                    return false;
                Scene scene = controller.MapInitializer.gameObject.scene;
                return scene.IsValid() && scene.isLoaded;
            }
            catch { return false; }
        }

        /// <summary>
        /// A recording stops at its scheduled finish time, or once the lobby is entered or the
        /// controller stays inactive for more than 0.75 seconds. A brief absence resets the timer
        /// when the controller comes back.
        /// </summary>
        private void MonitorRecordingEnd()
        {
            if (_finishRecordingAt > 0f && Time.realtimeSinceStartup >= _finishRecordingAt)
            {
                StopRecordingAndSave(synchronous: false);
                return;
            }
            if (SafeIsLobby() || !IsControllerActive(_recordingController))
            {
                if (_missingControllerSince < 0f) _missingControllerSince = Time.realtimeSinceStartup;
                if (Time.realtimeSinceStartup - _missingControllerSince > 0.75f) StopRecordingAndSave(synchronous: false);
            }
            else _missingControllerSince = -1f;
        }

        /// <summary>
        /// The recorder is finished and its state cleared before the length check, so even a
        /// discarded replay ends recording and suppresses its scene.
        /// </summary>
        private void StopRecordingAndSave(bool synchronous)
        {
            string sceneName = _recorder != null && _recorder.Data != null ? _recorder.Data.MapScene : string.Empty;
            ReplayData data = _recorder.Finish();
            // A rate change made during recording takes effect here, with a new recorder built for
            // the next match.
            if (data != null && data.SampleRate != _sampleRate.Value) _recorder = new ReplayRecorder(_sampleRate.Value);
            if (!string.IsNullOrEmpty(sceneName)) _recordingSuppressedScene = sceneName;
            _finishRecordingAt = -1f;
            _missingControllerSince = -1f;
            _recordingController = null;
            _bookmarkHoldStartedAt = -1f;
            // Replays with fewer than 2 frames or under 1 second are dropped and nothing is
            // written.
            if (data == null || data.Frames.Count < 2 || data.Duration < 1f)
            {
                LoggerInstance.Warning("Replay was too short and was not saved.");
                return;
            }
            string path = BuildReplayPath(data);
            if (synchronous)
            {
                // The synchronous path writes on the calling thread and does not release the frame
                // data.
                try { ReplayFileCodec.Write(path, data); ReplayBookmarkStore.Write(path, data); LoggerInstance.Msg("Replay saved: " + path); }
                catch (Exception e) { LoggerInstance.Error("Could not save replay: " + e); }
            }
            else
            {
                var job = new SaveJob { Path = path };
                // The background task writes the replay and its bookmarks, then empties the frame
                // and entity lists even if writing failed. A failure surfaces through the task and
                // is logged by ReportCompletedSaves.
                job.Task = Task.Run(() =>
                {
                    try { ReplayFileCodec.Write(path, data); ReplayBookmarkStore.Write(path, data); }
                    finally { ReleaseReplayStorage(data); }
                });
                _saveJobs.Add(job);
                LoggerInstance.Msg("Match finished; compressing replay in the background.");
            }
        }

        /// <summary>
        /// Builds a name from an optional STARRED prefix, the local start time as
        /// yyyy-MM-dd_HH-mm-ss, the map id (or the scene name when the id is empty) with invalid
        /// file-name characters turned into '_', and the final scores. A 3–2 blue win on map
        /// "Arena" ends in "_Arena_B3-R2.bbr". If that file exists, "_2", "_3" and so on are
        /// appended until a free name is found.
        /// </summary>
        private string BuildReplayPath(ReplayData data)
        {
            string mapName = string.IsNullOrEmpty(data.MapId) ? data.MapScene : data.MapId;
            foreach (char invalid in Path.GetInvalidFileNameChars()) mapName = mapName.Replace(invalid, '_');
            string baseName = (data.Starred ? "STARRED " : string.Empty) + new DateTime(data.StartedUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss")
                + "_" + mapName + "_B" + data.FinalBlueScore + "-R" + data.FinalRedScore;
            string path = Path.Combine(_replayFolder, baseName + ".bbr");
            int duplicate = 2;
            while (File.Exists(path)) path = Path.Combine(_replayFolder, baseName + "_" + duplicate++ + ".bbr");
            return path;
        }

        /// <summary>
        /// Each finished job is reported once on the main thread. On success the browser is
        /// refreshed and a deferred collection is requested, and reported jobs are removed after
        /// the loop so the indices stay valid while it runs.
        /// </summary>
        private void ReportCompletedSaves()
        {
            for (int i = 0; i < _saveJobs.Count; i++)
            {
                SaveJob job = _saveJobs[i];
                if (job.Reported || !job.Task.IsCompleted) continue;
                job.Reported = true;
                if (job.Task.IsFaulted) LoggerInstance.Error("Could not save replay: " + job.Task.Exception?.ToString());
                else { LoggerInstance.Msg("Replay saved: " + job.Path); _browser.Refresh(); RequestMemoryCleanup(); }
            }
            _saveJobs.RemoveAll(j => j.Reported);
        }

        /// <summary>
        /// Requests a collection at least 5 seconds from now. Max keeps any later request that
        /// already exists.
        /// </summary>
        internal void RequestMemoryCleanup()
        {
            _memoryCleanupRequestedAt = Mathf.Max(_memoryCleanupRequestedAt, Time.realtimeSinceStartup + 5f);
        }

        /// <summary>
        /// Collects only when the requested time has passed, nothing is recording, playing or
        /// loading, at least 5 seconds and 120 frames have passed since the last scene load, and no
        /// save task is still running. The request is cleared before collecting, so a failure is
        /// not retried every frame.
        /// </summary>
        private void RunMemoryCleanupIfSafe()
        {
            if (_memoryCleanupRequestedAt < 0f || Time.realtimeSinceStartup < _memoryCleanupRequestedAt) return;
            if (_recorder != null && _recorder.IsRecording) return;
            if (_playback != null && (_playback.IsActive || _playback.IsLoading)) return;
            if (Time.realtimeSinceStartup - _lastSceneLoadedAt < 5f || Time.frameCount - _lastSceneLoadedFrame < 120) return;
            for (int i = 0; i < _saveJobs.Count; i++)
                if (_saveJobs[i] != null && _saveJobs[i].Task != null && !_saveJobs[i].Task.IsCompleted) return;
            _memoryCleanupRequestedAt = -1f;
            try
            {
                // Requests a non-blocking, non-compacting full collection in optimized mode, so
                // the runtime may defer it and avoid a frame hitch.
                GC.Collect(2, GCCollectionMode.Optimized, false, false);
                LoggerInstance.Msg("Queued completed replay buffers for background collection.");
            }
            catch (Exception error) { LoggerInstance.Warning("Replay memory cleanup was unavailable: " + error.Message); }
        }

        /// <summary>
        /// Empties every nested list of the finished replay so the frame data it held can be
        /// collected even while something still holds the ReplayData object.
        /// </summary>
        private static void ReleaseReplayStorage(ReplayData data)
        {
            if (data == null) return;
            for (int i = 0; i < data.Frames.Count; i++)
            {
                ReplayFrame frame = data.Frames[i];
                if (frame == null) continue;
                for (int entityIndex = 0; entityIndex < frame.Entities.Count; entityIndex++)
                {
                    ReplayEntityState entity = frame.Entities[entityIndex];
                    if (entity == null) continue;
                    entity.Animations.Clear();
                    entity.AnimatorParameters.Clear();
                }
                frame.Entities.Clear();
            }
            data.Frames.Clear();
            data.Entities.Clear();
            data.Events.Clear();
        }

        /// <summary>
        /// Reports the migration result once. A count above zero means files changed, so the
        /// browser list is refreshed.
        /// </summary>
        private void ReportCompletedStarMigration()
        {
            if (_starMigrationReported || _starMigrationTask == null || !_starMigrationTask.IsCompleted) return;
            _starMigrationReported = true;
            if (_starMigrationTask.IsFaulted) LoggerInstance.Warning("Could not migrate legacy replay stars: " + _starMigrationTask.Exception.GetBaseException().Message);
            else if (_starMigrationTask.Result > 0) { LoggerInstance.Msg("Embedded legacy star sidecars into " + _starMigrationTask.Result + " replay file(s)."); _browser.Refresh(); }
            _starMigrationTask = null;
        }

        /// <summary>
        /// Fills the screen with a near-opaque dark box and shows the playback status. The style is
        /// created once and reused.
        /// </summary>
        private void DrawReplayLoadingOverlay()
        {
            Color previous = GUI.color;
            GUI.color = new Color(0.025f, 0.035f, 0.05f, 0.94f);
            GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), GUIContent.none);
            GUI.color = previous;
            if (_countdownStyle == null) _countdownStyle = ReplayBrowserUI.NewTextStyle(30, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter);
            string message = string.IsNullOrEmpty(_playback.LoadingStatus) ? "Loading replay..." : _playback.LoadingStatus;
            // The dot count cycles 1, 2, 3 every half second: at 0.4 s it is 1, at 1.2 s it is 3.
            // Messages already ending in "..." get no extra dots.
            int dots = 1 + (int)((Time.realtimeSinceStartup * 2f) % 3f);
            if (!message.EndsWith("...", StringComparison.Ordinal)) message += new string('.', dots);
            GUI.Label(new Rect(20f, Screen.height * 0.5f - 34f, Screen.width - 40f, 68f), message, _countdownStyle);
        }

        /// <summary>
        /// Stops any recording and asks the game to leave the session, first through the match
        /// controller and then through the exit helper. If neither exists, the warning is logged
        /// and UpdateLobbyReplayTransition falls back to a forced shutdown after 4 seconds.
        /// </summary>
        private void BeginLobbyReplayTransition(string path)
        {
            _lobbyReplayPath = path;
            _lobbyReplayCountdownAt = -1f;
            _sessionLeaveRequestedAt = Time.realtimeSinceStartup;
            _browser.Hide();
            if (_recorder != null && _recorder.IsRecording) StopRecordingAndSave(synchronous: false);
            try
            {
                MatchStateController activeMatch = FindActiveMatchController();
                if (activeMatch != null)
                {
                    MatchStateController.LeaveLobby();
                    LoggerInstance.Msg("Leaving the current lobby/match through MatchStateController.LeaveLobby before loading the replay.");
                    return;
                }
                ExitMatchHelper exitHelper = FindActiveExitMatchHelper();
                if (exitHelper != null)
                {
                    exitHelper.ExitToMainMenu();
                    LoggerInstance.Msg("Leaving the current match through ExitMatchHelper.ExitToMainMenu before loading the replay.");
                    return;
                }
                throw new InvalidOperationException("No native lobby or match exit controller was available.");
            }
            catch (Exception error)
            {
                LoggerInstance.Warning("Native session exit was unavailable; waiting briefly before the safe network shutdown fallback: " + error.Message);
            }
        }

        /// <summary>
        /// The countdown starts once the main menu is active and the lobby is left. Without that
        /// after 4 seconds, the network is shut down and the menu is loaded directly. Three seconds
        /// into the countdown the replay is queued and all transition state is cleared.
        /// </summary>
        private void UpdateLobbyReplayTransition()
        {
            if (_lobbyReplayCountdownAt < 0f)
            {
                if (IsMainMenuScene(SceneManager.GetActiveScene().name) && !SafeIsLobby())
                {
                    _lobbyReplayCountdownAt = Time.realtimeSinceStartup;
                    return;
                }
                if (_sessionLeaveRequestedAt > 0f && Time.realtimeSinceStartup - _sessionLeaveRequestedAt >= 4f)
                    ForceReturnToMainMenu();
                return;
            }
            if (Time.realtimeSinceStartup - _lobbyReplayCountdownAt < 3f) return;
            _queuedReplayPath = _lobbyReplayPath;
            _lobbyReplayPath = null;
            _lobbyReplayCountdownAt = -1f;
            _sessionLeaveRequestedAt = -1f;
        }

        private void DrawLobbyReplayCountdown()
        {
            if (string.IsNullOrEmpty(_lobbyReplayPath) || _lobbyReplayCountdownAt < 0f) return;
            if (_countdownStyle == null) _countdownStyle = ReplayBrowserUI.NewTextStyle(30, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter);
            // Shows the whole seconds left, held between 1 and 3: 0.4 s elapsed shows 3, and 2.1 s
            // elapsed shows 1.
            int seconds = Mathf.Clamp(Mathf.CeilToInt(3f - (Time.realtimeSinceStartup - _lobbyReplayCountdownAt)), 1, 3);
            GUI.Label(new Rect(0f, 24f, Screen.width, 52f), "Replay loading in " + seconds + "...", _countdownStyle);
        }

        /// <summary>
        /// Matches "MainMenu" exactly, or any name containing both "main" and "menu" in any case,
        /// such as "Main_Menu".
        /// </summary>
        private static bool IsMainMenuScene(string sceneName)
        {
            return !string.IsNullOrEmpty(sceneName) && (sceneName.Equals("MainMenu", StringComparison.OrdinalIgnoreCase)
                || (sceneName.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0 && sceneName.IndexOf("menu", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// A session counts as active in the lobby, or when an active match controller exists
        /// outside a main-menu scene.
        /// </summary>
        private static bool HasActiveGameSession()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (IsMainMenuScene(scene)) return false;
            if (SafeIsLobby()) return true;
            return !IsMainMenuScene(scene) && FindActiveMatchController() != null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, so objects outside a
        /// valid scene are skipped. The first active helper wins, otherwise the first scene-bound
        /// one, and any exception yields null.
        /// </summary>
        private static ExitMatchHelper FindActiveExitMatchHelper()
        {
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<ExitMatchHelper>());
                ExitMatchHelper fallback = null;
                for (int i = 0; i < all.Count; i++)
                {
                    ExitMatchHelper helper = all[i] != null ? all[i].TryCast<ExitMatchHelper>() : null;
                    if (helper == null || helper.gameObject == null) continue;
                    if (!helper.gameObject.scene.IsValid()) continue;
                    if (fallback == null) fallback = helper;
                    if (helper.gameObject.activeInHierarchy) return helper;
                }
                return fallback;
            }
            catch { return null; }
        }

        /// <summary>
        /// Used when the native exit did not reach the menu. A running network session is shut down
        /// first, then the main menu is loaded unless it is already active.
        /// </summary>
        private static void ForceReturnToMainMenu()
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager != null && networkManager.IsListening) networkManager.Shutdown(false);
            }
            catch { }
            if (!IsMainMenuScene(SceneManager.GetActiveScene().name)) SceneManager.LoadScene("MainMenu", LoadSceneMode.Single);
        }

        /// <summary>
        /// The return scene is the one carried over from a previous replay, if any, otherwise the
        /// active scene. A failure to begin reopens the browser.
        /// </summary>
        private void StartPlayback(string path)
        {
            try
            {
                string returnScene = !string.IsNullOrEmpty(_queuedReturnScene) ? _queuedReturnScene : SceneManager.GetActiveScene().name;
                _queuedReturnScene = null;
                _playback.Begin(path, returnScene);
                _replayUiMode = 0;
                LoggerInstance.Msg("Loading replay: " + Path.GetFileName(path));
            }
            catch (Exception error)
            {
                LoggerInstance.Error("Could not load replay: " + error);
                _browser.Toggle();
            }
        }


        /// <summary>
        /// Input is handled in strict priority: ReplayMenu, then the other-controls menu, the
        /// focus-offset menu, the browser and the native pause menu. Each of these returns once it
        /// has handled the frame, so the camera and seek keys below act only when no menu is open.
        /// </summary>
        private void HandlePlaybackInput()
        {
            if (Input.GetKeyDown(GetBinding("ReplayMenu")))
            {
                CancelHeldRecordedLook();
                _controls.CloseFocusOffsetMenu();
                _controls.CloseOtherMenu();
                _browser.Toggle();
                _playback.SetMenuOpen(_browser.Visible);
                return;
            }
            if (!_browser.Visible && Input.GetKeyDown(GetBinding("OtherMenu")))
            {
                CancelHeldRecordedLook();
                _controls.ToggleOtherMenu();
                return;
            }
            if (_controls.OffsetMenuVisible)
            {
                // The same FocusOffset key that opened the offset menu closes it, as does
                // ExitReplay.
                if (Input.GetKeyDown(GetBinding("FocusOffset")) || Input.GetKeyDown(GetBinding("ExitReplay"))) _controls.CloseFocusOffsetMenu();
                else _controls.HandleFocusOffsetInput();
                return;
            }
            if (_controls.OtherMenuVisible)
            {
                if (Input.GetKeyDown(GetBinding("ExitReplay")))
                {
                    // ExitReplay first cancels text editing and closes the menu only on a later
                    // press.
                    if (_controls.IsTextEditing) _controls.CancelOtherTextEditing();
                    else _controls.CloseOtherMenu();
                }
                else _controls.HandleOtherMenuInput();
                return;
            }
            if (_browser.Visible)
            {
                if (Input.GetKeyDown(GetBinding("ExitReplay")))
                {
                    _browser.Hide();
                    _playback.SetMenuOpen(false);
                }
                return;
            }
            if (IsNativePauseMenuOpen()) return;
            // An ExitReplay press with no menu open stops all further key handling for this frame.
            if (Input.GetKeyDown(GetBinding("ExitReplay"))) return;

            if (Input.GetKeyDown(GetBinding("FocusOffset"))) { _controls.ToggleFocusOffsetMenu(); return; }
            if (Input.GetKeyDown(GetBinding("GoldBallsOnly"))) _playback.ToggleGoldBallsOnly();
            if (Input.GetKeyDown(GetBinding("SoftBallLock"))) _playback.ToggleSoftBallLock();
            if (Input.GetKeyDown(GetBinding("BallHardLock"))) _playback.ToggleBallHardLock();
            // Cycles the UI mode 0, 1, 2, 3 and back to 0.
            if (Input.GetKeyDown(GetBinding("ToggleUI"))) _replayUiMode = (_replayUiMode + 1) % 4;
            if (Input.GetKeyDown(GetBinding("Pause"))) _playback.TogglePause();

            // Alt steps one frame, Shift jumps to the previous or next marker, and otherwise the
            // seek keys move 5 seconds. Alt wins when both modifiers are held.
            bool stepScrub = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool markerScrub = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(GetBinding("SeekBack"))) { if (stepScrub) _playback.StepFrame(-1); else if (markerScrub) _playback.SeekToMarker(-1); else _playback.Seek(_playback.CurrentTime - 5f); }
            if (Input.GetKeyDown(GetBinding("SeekForward"))) { if (stepScrub) _playback.StepFrame(1); else if (markerScrub) _playback.SeekToMarker(1); else _playback.Seek(_playback.CurrentTime + 5f); }
            if (Input.GetKeyDown(GetBinding("SpeedUp"))) ChangePlaybackSpeed(1);
            if (Input.GetKeyDown(GetBinding("SpeedDown"))) ChangePlaybackSpeed(-1);
            KeyCode freeCameraKey = GetBinding("FreeCamera");
            if (_playback.FreeCamera)
            {
                if (Input.GetKeyDown(freeCameraKey))
                {
                    _freeCameraKeyHeld = false;
                    _playback.ToggleFreeCamera();
                }
            }
            else
            {
                // Pressing the key starts recorded free look at once. On release, a hold shorter
                // than 0.18 seconds counts as a tap and switches to the free camera, and a longer
                // hold only ends the look.
                if (Input.GetKeyDown(freeCameraKey)) { _freeCameraKeyHeld = true; _freeCameraKeyPressedAt = Time.realtimeSinceStartup; _playback.BeginRecordedFreeLook(); }
                if (_freeCameraKeyHeld && Input.GetKeyUp(freeCameraKey))
                {
                    float heldFor = Time.realtimeSinceStartup - _freeCameraKeyPressedAt;
                    _freeCameraKeyHeld = false;
                    _playback.EndRecordedFreeLook();
                    if (heldFor < 0.18f) _playback.ToggleFreeCamera();
                }
            }
            if (Input.GetKeyDown(GetBinding("GreenScreen"))) _playback.ToggleGreenScreen();
            if (Input.GetKeyDown(GetBinding("FocusPrevious"))) _playback.CycleFocus(-1);
            if (Input.GetKeyDown(GetBinding("FocusNext"))) _playback.CycleFocus(1);
        }

        /// <summary>
        /// Ends recorded free look if the key was held, so opening a menu mid-hold does not leave
        /// the look running.
        /// </summary>
        private void CancelHeldRecordedLook()
        {
            if (!_freeCameraKeyHeld) return;
            _freeCameraKeyHeld = false;
            _playback.EndRecordedFreeLook();
        }

        /// <summary>
        /// Holding Backspace for 0.5 seconds adds a bookmark while recording or stars the file
        /// during playback. The hold resets whenever text is being edited or typed into, and the
        /// start time is set only on the key-down frame, so a Backspace already down when the check
        /// began never fires. After firing the timer resets, so a longer hold does not repeat.
        /// </summary>
        private void UpdateBookmarkHold()
        {
            if (_controls != null && _controls.IsTextEditing)
            {
                _bookmarkHoldStartedAt = -1f;
                return;
            }
            if (!Input.GetKey(KeyCode.Backspace)) { _bookmarkHoldStartedAt = -1f; return; }
            if (IsAnyTextInputFocused()) { _bookmarkHoldStartedAt = -1f; return; }
            if (Input.GetKeyDown(KeyCode.Backspace)) _bookmarkHoldStartedAt = Time.realtimeSinceStartup;
            if (_bookmarkHoldStartedAt < 0f || Time.realtimeSinceStartup - _bookmarkHoldStartedAt < 0.5f) return;
            _bookmarkHoldStartedAt = -1f;
            bool success = _recorder != null && _recorder.IsRecording ? _recorder.AddBookmark()
                : _playback != null && _playback.IsActive && _playback.StarReplayFile();
            if (success)
            {
                _bookmarkToastStartedAt = Time.realtimeSinceStartup;
                _bookmarkToastUntil = Time.realtimeSinceStartup + 1.4f;
                PlayBookmarkConfirmationSound();
                LoggerInstance.Msg(_recorder != null && _recorder.IsRecording ? "Replay bookmark saved after holding Backspace for 0.5 seconds." : "Replay file starred after holding Backspace for 0.5 seconds.");
            }
        }

        internal void NotifyNativePauseMenuToggled()
        {
            _nativePauseToggledFrame = Time.frameCount;
        }

        /// <summary>
        /// Outside playback every toggle is allowed. During playback only the first toggle request
        /// in a frame is allowed and later ones get false, including after OpenNativePauseMenu has
        /// recorded its own toggle.
        /// </summary>
        internal bool ShouldAllowNativePauseMenuToggle()
        {
            if (_playback == null || !_playback.IsActive) return true;
            if (_nativePauseToggledFrame == Time.frameCount) return false;
            _nativePauseToggledFrame = Time.frameCount;
            return true;
        }

        private void OpenNativePauseMenu()
        {
            try
            {
                PauseMenu pauseMenu = FindNativePauseMenu();
                if (pauseMenu == null)
                {
                    LoggerInstance.Warning("The native Beetleball pause menu was not found.");
                    return;
                }
                // The menu is toggled only when its panel is hidden, so this never closes a menu
                // that is already open.
                if (!IsPauseMenuPanelVisible(pauseMenu)) pauseMenu.ToggleMenu();
                _nativePauseToggledFrame = Time.frameCount;
                ForceCursorVisible();
            }
            catch (Exception error)
            {
                LoggerInstance.Warning("Could not open the native Beetleball pause menu: " + error.Message);
            }
        }

        /// <summary>
        /// Reuses the cached menu while it is still in a valid scene. Otherwise it scans all
        /// objects, preferring an active menu and else the first scene-bound one, and caches the
        /// result even when it is null.
        /// </summary>
        private PauseMenu FindNativePauseMenu()
        {
            try
            {
                if (_nativePauseMenu != null && _nativePauseMenu.gameObject != null && _nativePauseMenu.gameObject.scene.IsValid())
                    return _nativePauseMenu;
                Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PauseMenu>());
                PauseMenu fallback = null;
                for (int i = 0; i < all.Count; i++)
                {
                    PauseMenu candidate = all[i] != null ? all[i].TryCast<PauseMenu>() : null;
                    if (candidate == null || candidate.gameObject == null || !candidate.gameObject.scene.IsValid()) continue;
                    if (fallback == null) fallback = candidate;
                    if (candidate.gameObject.activeInHierarchy) { _nativePauseMenu = candidate; return candidate; }
                }
                _nativePauseMenu = fallback;
                return _nativePauseMenu;
            }
            catch { return null; }
        }

        private static bool IsPauseMenuPanelVisible(PauseMenu pauseMenu)
        {
            try { return pauseMenu != null && pauseMenu.panelRoot != null && pauseMenu.panelRoot.gameObject.activeInHierarchy; }
            catch { return false; }
        }

        private bool IsNativePauseMenuOpen() { return IsPauseMenuPanelVisible(FindNativePauseMenu()); }

        /// <summary>
        /// The warning is logged once until a sound is found again, and
        /// TryCacheBookmarkConfirmationSound resets that flag.
        /// </summary>
        private void PlayBookmarkConfirmationSound()
        {
            try
            {
                TryCacheBookmarkConfirmationSound();
                if (_bookmarkConfirmationSound != null)
                {
                    _bookmarkConfirmationSound.PlayEventNoParams();
                    return;
                }
            }
            catch { }
            if (!_bookmarkSoundWarningLogged)
            {
                _bookmarkSoundWarningLogged = true;
                LoggerInstance.Warning("The native purchase confirmation sound was not loaded in this scene.");
            }
        }

        private void PlayReplayLoadSound()
        {
            try
            {
                TryCacheReplayLoadSound();
                if (_replayLoadSound != null) _replayLoadSound.PlayEventNoParams();
            }
            catch (Exception error) { LoggerInstance.Warning("Could not play the Tiger replay-load sound: " + error.Message); }
        }

        /// <summary>
        /// Takes the sound from the effect spawner's entry if present, otherwise scans all effect
        /// assets for one whose name contains the effect name. Errors leave the cache empty, so a
        /// later scene can try again.
        /// </summary>
        private void TryCacheReplayLoadSound()
        {
            if (_replayLoadSound != null) return;
            try
            {
                NetworkEffectSpawner spawner = NetworkEffectSpawner.Instance;
                NetworkEffectSO effect = null;
                if (spawner != null && spawner.effects != null) effect = spawner.effects[EffectType.Tiger_ConsumeBallShotAura];
                if (effect != null && effect.sound != null) { _replayLoadSound = effect.sound; return; }
                Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<NetworkEffectSO>());
                for (int i = 0; i < all.Count; i++)
                {
                    NetworkEffectSO candidate = all[i] != null ? all[i].TryCast<NetworkEffectSO>() : null;
                    if (candidate == null || candidate.sound == null) continue;
                    if (candidate.name.IndexOf("Tiger_ConsumeBallShotAura", StringComparison.OrdinalIgnoreCase) >= 0)
                    { _replayLoadSound = candidate.sound; return; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Plays over 1.4 seconds. The first 24% slides the star in from x = -86 to 20, it holds
        /// until 72%, and the last 28% slides it back while alpha fades linearly, so at progress
        /// 0.86 the alpha is 0.5. Two larger translucent labels behind the star draw its glow.
        /// </summary>
        private void DrawBookmarkToast()
        {
            float now = Time.realtimeSinceStartup;
            if (now >= _bookmarkToastUntil || _bookmarkToastStartedAt <= 0f) return;
            float duration = Mathf.Max(0.01f, _bookmarkToastUntil - _bookmarkToastStartedAt);
            float progress = Mathf.Clamp01((now - _bookmarkToastStartedAt) / duration);
            const float start = -86f, peak = 20f;
            const float appearEnd = 0.24f, disappearBegin = 0.72f;
            float horizontalProgress;
            float alpha = 1f;
            if (progress < appearEnd)
            {
                horizontalProgress = CubicBezierEase(progress / appearEnd, 0.22f, 1f, 0.36f, 1f);
            }
            else if (progress > disappearBegin)
            {
                float normalized = (progress - disappearBegin) / (1f - disappearBegin);
                horizontalProgress = 1f - CubicBezierEase(normalized, 0.64f, 0f, 0.78f, 0f);
                alpha = 1f - normalized;
            }
            else
            {
                horizontalProgress = 1f;
            }
            float x = Mathf.Lerp(start, peak, horizontalProgress);
            GUIStyle glow = ReplayBrowserUI.NewTextStyle(54, new Color(1f, 0.72f, 0.02f, 0.2f * alpha), FontStyle.Normal, TextAnchor.MiddleCenter);
            GUIStyle star = ReplayBrowserUI.NewTextStyle(44, new Color(1f, 0.84f, 0.08f, alpha), FontStyle.Normal, TextAnchor.MiddleCenter);
            GUI.Label(new Rect(x - 9f, 31f, 82f, 82f), "★", glow);
            GUI.Label(new Rect(x - 5f, 35f, 74f, 74f), "★", glow);
            GUI.Label(new Rect(x, 40f, 64f, 64f), "★", star);
        }

        /// <summary>
        /// Finds by 5 Newton steps the curve parameter whose x equals t for a cubic Bézier from
        /// (0,0) to (1,1) with the given control points, then returns y at that parameter.
        /// Iteration stops early when the slope is near zero to avoid dividing by it.
        /// </summary>
        private static float CubicBezierEase(float t, float x1, float y1, float x2, float y2)
        {
            t = Mathf.Clamp01(t);
            float u = t;
            for (int i = 0; i < 5; i++)
            {
                float inverse = 1f - u;
                float value = 3f * inverse * inverse * u * x1 + 3f * inverse * u * u * x2 + u * u * u;
                float derivative = 3f * inverse * inverse * x1 + 6f * inverse * u * (x2 - x1) + 3f * u * u * (1f - x2);
                if (Mathf.Abs(derivative) < 0.0001f) break;
                u = Mathf.Clamp01(u - (value - t) / derivative);
            }
            float remaining = 1f - u;
            return 3f * remaining * remaining * u * y1 + 3f * remaining * u * u * y2 + u * u * u;
        }

        /// <summary>
        /// Looks first for a shop button's purchase sound, then an item purchase button's success
        /// sound. Finding one re-enables the missing-sound warning.
        /// </summary>
        private void TryCacheBookmarkConfirmationSound()
        {
            if (_bookmarkConfirmationSound != null) return;
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> buttons = Resources.FindObjectsOfTypeAll(Il2CppType.Of<ShopButton>());
                for (int i = 0; i < buttons.Count; i++)
                {
                    ShopButton button = buttons[i] != null ? buttons[i].TryCast<ShopButton>() : null;
                    if (button != null && button.purchaseSound != null)
                    {
                        _bookmarkConfirmationSound = button.purchaseSound;
                        _bookmarkSoundWarningLogged = false;
                        return;
                    }
                }
                Il2CppReferenceArray<UnityEngine.Object> purchaseButtons = Resources.FindObjectsOfTypeAll(Il2CppType.Of<ItemPurchaseButton>());
                for (int i = 0; i < purchaseButtons.Count; i++)
                {
                    ItemPurchaseButton button = purchaseButtons[i] != null ? purchaseButtons[i].TryCast<ItemPurchaseButton>() : null;
                    if (button != null && button.purchaseSuccessSound != null)
                    {
                        _bookmarkConfirmationSound = button.purchaseSuccessSound;
                        _bookmarkSoundWarningLogged = false;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scans every TMP input field for one that is active and focused, so a Backspace used for
        /// typing does not start a bookmark.
        /// </summary>
        private static bool IsAnyTextInputFocused()
        {
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<TMP_InputField>());
                for (int i = 0; i < all.Count; i++)
                {
                    TMP_InputField field = all[i] != null ? all[i].TryCast<TMP_InputField>() : null;
                    if (field != null && field.gameObject != null && field.gameObject.activeInHierarchy
                        && field.isFocused) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The preference entry is named id plus "Key", and a stored value overrides the default.
        /// </summary>
        private void AddBinding(string id, KeyCode defaultKey)
        {
            _bindings[id] = _preferences.CreateEntry(id + "Key", defaultKey);
        }

        /// <summary>
        /// While a rebind waits, every frame is claimed even without a key press. The first pressed
        /// key in KeyCode enum order, other than None and Mouse0, becomes the binding, so the left
        /// mouse button can never be bound. After the launch prompt's rebind the hint stays up 5
        /// more seconds to show the new key.
        /// </summary>
        private bool HandleRebindInput()
        {
            if (string.IsNullOrEmpty(_rebindAction)) return false;
            if (!Input.anyKeyDown) return true;
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key == KeyCode.Mouse0) continue;
                if (Input.GetKeyDown(key))
                {
                    _bindings[_rebindAction].Value = key;
                    _preferences.SaveToFile(false);
                    _rebindAction = null;
                    if (_launchRebindPrompt)
                    {
                        _launchRebindPrompt = false;
                        _launchHintUntil = Time.realtimeSinceStartup + 5f;
                    }
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Pressing P within the launch window starts rebinding ReplayMenu and extends the hint to
        /// 30 seconds. Returning true only on that first frame keeps the P press from becoming the
        /// new binding. Later frames return false, so HandleRebindInput takes over.
        /// </summary>
        private bool HandleLaunchHintInput()
        {
            if (!_showLaunchRebindHint || _playback == null || _playback.IsActive || _playback.IsLoading) return false;
            if (_launchRebindPrompt) return Time.frameCount == _launchRebindStartedFrame;
            if (Time.realtimeSinceStartup >= _launchHintUntil || !Input.GetKeyDown(KeyCode.P)) return false;
            _rebindAction = "ReplayMenu";
            _launchRebindPrompt = true;
            _launchRebindStartedFrame = Time.frameCount;
            _launchHintUntil = Time.realtimeSinceStartup + 30f;
            return true;
        }

        private void DrawLaunchHint()
        {
            float remaining = _launchHintUntil - Time.realtimeSinceStartup;
            if (remaining <= 0f && !_launchRebindPrompt) return;
            // Outside the rebind prompt the text fades over its last 2 seconds: 1 second left
            // gives an alpha of 0.5.
            float alpha = _launchRebindPrompt ? 1f : Mathf.Clamp01(remaining / 2f);
            GUIStyle style = ReplayBrowserUI.NewTextStyle(23, new Color(1f, 1f, 1f, alpha), FontStyle.Normal, TextAnchor.MiddleCenter);
            GUIStyle detail = ReplayBrowserUI.NewTextStyle(15, new Color(1f, 0.84f, 0.18f, alpha), FontStyle.Normal, TextAnchor.MiddleCenter);
            string replayKey = GetBinding("ReplayMenu").ToString();
            GUI.Label(new Rect(0f, 18f, Screen.width, 31f), _launchRebindPrompt
                ? "Press a key to bind to the replay mod menu." : "Press " + replayKey + " for Replay Mod Menu", style);
            if (_showLaunchRebindHint && !_launchRebindPrompt)
                GUI.Label(new Rect(0f, 48f, Screen.width, 25f), "If you can't press " + replayKey + ", press P now to rebind this.", detail);
        }

        private static void ForceCursorVisible()
        {
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        private static void ForceCursorHidden()
        {
            UnityEngine.Cursor.lockState = CursorLockMode.Locked;
            UnityEngine.Cursor.visible = false;
        }

        /// <summary>
        /// Any exception from reading the lobby flag is treated as not being in the lobby.
        /// </summary>
        private static bool SafeIsLobby()
        {
            try { return MatchStateController.IsInLobby; } catch { return false; }
        }

        /// <summary>
        /// Active means the controller's object is active and its scene is valid and loaded. Errors
        /// count as inactive.
        /// </summary>
        private static bool IsControllerActive(MatchStateController controller)
        {
            try
            {
                if (controller == null || controller.gameObject == null || !controller.gameObject.activeInHierarchy) return false;
                var scene = controller.gameObject.scene;
                return scene.IsValid() && scene.isLoaded;
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the controller's static instance when it is active, otherwise scans all loaded
        /// controllers for an active one. Returns null if neither works.
        /// </summary>
        private static MatchStateController FindActiveMatchController()
        {
            try
            {
                MatchStateController instance = MatchStateController.Instance;
                if (instance != null && instance.gameObject != null && instance.gameObject.activeInHierarchy) return instance;
            }
            catch { }
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<MatchStateController>());
                for (int i = 0; i < all.Count; i++)
                {
                    MatchStateController controller = all[i] != null ? all[i].TryCast<MatchStateController>() : null;
                    if (controller != null && controller.gameObject != null && controller.gameObject.activeInHierarchy) return controller;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Pairs a background write with its target path. Reported marks it as logged so
        /// ReportCompletedSaves can remove it.
        /// </summary>
        private sealed class SaveJob
        {
            public string Path;
            public Task Task;
            public bool Reported;
        }
    }
}
