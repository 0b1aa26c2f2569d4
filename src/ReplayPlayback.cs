/*
 * Plays back a loaded replay file inside the live game scene. Begin reads the file on a worker
 * thread. TickLoading polls that read and, once it finishes, resets the per-replay options and
 * loads the map scene. OnSceneLoaded then builds the entities, camera and UI and applies time
 * zero. After that the host is expected to call Tick and then LateTick every frame: Tick advances
 * the replay clock and fires events, and LateTick poses the entities and the camera for the new
 * time. Most public commands do nothing unless IsActive, which holds only after the scene load has
 * finished.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppSteamworks;
using MelonLoader;

namespace BeetleballReplayMod
{
    internal sealed partial class ReplayPlayback
    {
        private bool _earlyGoalDetectionFaultReported;
        private UnityEngine.GameObject _cyborgThrusterVisualPrefab;

        /// <summary>
        /// The loaded replay. It is set by TickLoading before the map scene exists, so a non-null
        /// value alone does not mean playback is running. CancelFailedNativeLoadingScreen clears it
        /// again.
        /// </summary>
        private ReplayData _data;
        /// <summary>
        /// Background read started by Begin. TickLoading takes its result only once IsCompleted is
        /// true, and it nulls the field whether the read succeeded or failed.
        /// </summary>
        private Task<ReplayData> _loadTask;
        /// <summary>
        /// Index into _data.Frames. Seek sets it through FindFrameIndex and CurrentFrame clamps it
        /// before use.
        /// </summary>
        private int _frameIndex;
        /// <summary>
        /// Index into _data.Events, which CompleteLoadedReplay sorts by time. Seek recomputes it
        /// with FindFirstEventAfter.
        /// </summary>
        private int _eventIndex;
        /// <summary>
        /// True from Begin until OnSceneLoaded finishes or loading fails. The native loading
        /// screen's completion predicate reads this field.
        /// </summary>
        private bool _sceneLoading;
        /// <summary>
        /// Converted IL2CPP delegate handed to the native loading screen. It is kept in a field
        /// while that screen polls it, and cleared once loading completes or fails.
        /// </summary>
        private Il2CppSystem.Func<bool> _loadingCompletePredicate;

        private Camera _camera;
        private GameObject _cameraObject;
        private bool _ownsCamera;
        private PlayerCamera _nativePlayerCamera;
        private SpectatorActor _spectatorActor;
        private GameObject _spectatorRoot;
        private NetworkActor _previousLocalActor;
        private bool _recordedFreeLook;
        private bool _reportedNativeSpectatorMovement;
        /// <summary>
        /// UI mode passed to _nativeUI.Tick. SetUIMode keeps it in the range 0 to 3.
        /// </summary>
        private int _uiMode;
        /// <summary>
        /// Read by ShouldSuppressCameraPanning so the replay camera ignores panning while a replay
        /// menu is open.
        /// </summary>
        private bool _menuOpen;
        private Transform _originalListenerTransform;
        private bool _originalThirdPerson;
        private float _originalCameraDistance;
        private bool _cameraDefaultsCaptured;
        /// <summary>
        /// Offset applied to the focus camera. SetFocusCameraOffset clamps each axis to between -10
        /// and 10.
        /// </summary>
        private Vector3 _focusCameraOffset;
        private bool _focusOffsetSmoothing;
        private Vector3 _focusAnchorVelocity;
        private bool _focusAnchorInitialized;
        private GameObject _focusCameraAnchor;
        private float _focusCameraAnchorHeight;
        private bool _goldBallsOnly;
        private bool _hideInactiveGoldBalls;
        private bool _ballHardLock;
        private bool _softBallLock;
        private bool _disableAutomaticBallFocus;
        private bool _ballsOnlyFocus;
        private bool _playerNameColoursSwapped;
        private bool _goalColoursSwapped;
        private bool _showNametagClassIcons;
        private bool _experimentalEarlyGoalDetection;
        private bool _hideGoalsInGreenScreen;
        private bool _removeFovStretching;
        private bool _replayFovOverridden;
        private bool _scrollWheelControlsCameraSpeed;
        private bool _cameraPathRunning;
        private float _cameraPathStartTime;
        private Vector3 _cameraPathStartPosition;
        private Vector3 _cameraPathEndPosition;
        /// <summary>
        /// Look smoothing amount, kept between 0 and 1 by SetCameraLookSmoothing.
        /// </summary>
        private float _cameraLookSmoothing;
        private ReplayInterpolationSmoothing _interpolationSmoothing;
        private Quaternion _smoothedCameraLook;
        private bool _smoothedCameraLookInitialized;
        private ReplayCameraMode _smoothedCameraMode;
        private bool _focusAnchorFrozenAfterGoal;
        private Vector3 _frozenFocusedBallPosition;
        private int _recordedViewerTeam;
        private int _peakLiveEntityCount;
        private int _liveEntityGeneration;
        private bool _reportedGlideLoopStart;
        private bool _reportedGlideLoopFailure;
        private RapidCosmeticSet _rapidCosmetics;
        private bool _rapidCosmeticsEnabled;
        private bool _rapidCosmeticsRandom;
        private bool _rapidCosmeticsIncludeNoHat;
        private float _nextRapidCosmeticRealtime;

        /// <summary>
        /// False while the scene is still loading even though _data is already set, so commands
        /// guarded by IsActive are ignored until OnSceneLoaded completes.
        /// </summary>
        public bool IsActive => _data != null && !_sceneLoading;
        public bool IsLoading => _sceneLoading;
        public string LoadingStatus => _loadingStatus;
        public bool IsPaused { get; private set; }
        /// <summary>
        /// True for both Free and Focus modes. SetMenuOpen uses it to decide whether the spectator
        /// actor's input must be switched off.
        /// </summary>
        public bool FreeCamera => CameraMode == ReplayCameraMode.Free || CameraMode == ReplayCameraMode.Focus;
        public ReplayCameraMode CameraMode { get; private set; } = ReplayCameraMode.Recorded;
        public float CurrentTime { get; private set; }
        public bool CustomSpeedActive { get; private set; }
        public ReplayData Data => _data;
        /// <summary>
        /// The index is clamped rather than trusted. For example, _frameIndex 120 with 100 frames
        /// yields frame 99. The result is null when nothing is loaded or the replay has no frames.
        /// </summary>
        public ReplayFrame CurrentFrame => _data == null || _data.Frames.Count == 0 ? null : _data.Frames[Mathf.Clamp(_frameIndex, 0, _data.Frames.Count - 1)];
        public Camera Camera => _camera;
        public bool GreenScreen => _chroma.Enabled;
        public bool RecordedFreeLook => _recordedFreeLook;
        public bool GoldBallsOnly => _goldBallsOnly;
        public bool HideInactiveGoldBalls => _hideInactiveGoldBalls;
        public float InactiveGoldBallSeconds => _inactiveGoldBallSeconds;
        public bool BallHardLock => _ballHardLock;
        public bool SoftBallLock => _softBallLock;
        public float SoftBallLockSmoothing => _softBallLockSmoothing;
        public bool DisableAutomaticBallFocus => _disableAutomaticBallFocus;
        public bool BallsOnlyFocus => _ballsOnlyFocus;
        public bool PlayerNameColoursSwapped => _playerNameColoursSwapped;
        public bool GoalColoursSwapped => _goalColoursSwapped;
        public bool GoalSplashEnabled => _goalSplashEnabled;
        public bool HideOwnNameInRecordedCamera => _hideOwnNameInRecordedCamera;
        public bool ShowNametagClassIcons => _showNametagClassIcons;
        public bool ShowPlayerTeamOutlines => _showPlayerTeamOutlines;
        public bool AnimateEarthBoringBallTransit => _animateEarthBoringBallTransit;
        public bool ExperimentalEarlyGoalDetection => _experimentalEarlyGoalDetection;
        public bool FocusOffsetSmoothing => _focusOffsetSmoothing;
        public bool HideGoalsInGreenScreen => _hideGoalsInGreenScreen;
        public bool RemoveFovStretching => _removeFovStretching;
        public float ReplayFov => _replayFov;
        public float CameraMovementSpeed => _cameraMovementSpeed;
        public bool ScrollWheelControlsCameraSpeed => _scrollWheelControlsCameraSpeed;
        public bool CameraPathRunning => _cameraPathRunning;
        public float CameraPathStartTime => _cameraPathStartTime;
        public float CameraPathEndTime => _cameraPathEndTime;
        public Vector3 CameraPathStartPosition => _cameraPathStartPosition;
        public Vector3 CameraPathEndPosition => _cameraPathEndPosition;
        public float CameraLookSmoothing => _cameraLookSmoothing;
        public ReplayInterpolationSmoothing InterpolationSmoothing => _interpolationSmoothing;
        public ReplayMapCompatibility MapCompatibility => ReplayBuildCompatibility.Check(_data);
        public bool IsSuddenDeathNow
        {
            get
            {
                var frame = CurrentFrame;
                // Sudden death is reported either when the frame carries the flag or once the
                // clock has reached _suddenDeathStartTime, so either source alone is enough.
                return frame != null && (frame.SuddenDeath || CurrentTime >= _suddenDeathStartTime);
            }
        }
        public string ReturnScene => _returnScene;
        public Vector3 FocusCameraOffset => _focusCameraOffset;
        /// <summary>
        /// Requires Focus mode and a focus index inside _focusEntityIds. Otherwise there is no
        /// focused target to offset from.
        /// </summary>
        public bool CanOffsetFocusedCamera => IsActive && CameraMode == ReplayCameraMode.Focus && _focusIndex >= 0 && _focusIndex < _focusEntityIds.Count;
        public string FocusName
        {
            get
            {
                // Returns an empty string when there is no valid focus or the focused id has no
                // spawned entity. Otherwise the player name is preferred and the descriptor Name
                // is used when that is empty.
                if (_focusIndex < 0 || _focusIndex >= _focusEntityIds.Count) return string.Empty;
                if (!_entities.TryGetValue(_focusEntityIds[_focusIndex], out var entity)) return string.Empty;
                return string.IsNullOrEmpty(entity.Descriptor.PlayerName) ? entity.Descriptor.Name : entity.Descriptor.PlayerName;
            }
        }

        internal GameObject GetEntityRoot(int replayId)
        {
            // Returns null for ids that have no spawned entity.
            return _entities.TryGetValue(replayId, out var entity) ? entity.Root : null;
        }

        internal bool IsRecordedLocalEntity(ReplayEntityDescriptor descriptor)
        {
            // Only beetles can be the local entity. The recorded IsLocalPlayer flag wins, and
            // otherwise the descriptor's Steam ID is matched against the running client.
            if (descriptor == null || descriptor.Kind != ReplayEntityKind.Beetle) return false;
            if (descriptor.IsLocalPlayer) return true;
            try
            {
                ulong localSteamId = (ulong)SteamClient.SteamId;
                // A zero Steam ID never matches. Any exception from querying Steam is treated as
                // not local.
                return localSteamId != 0 && descriptor.SteamId == localSteamId;
            }
            catch { return false; }
        }

        internal int GetDisplayTeam(int team)
        {
            // With name colours swapped, teams 1 and 2 trade places. For example, 1 becomes 2. Any
            // other value, such as 0, is returned unchanged.
            if (!_playerNameColoursSwapped) return team;
            if (team == 1) return 2;
            if (team == 2) return 1;
            return team;
        }

        internal bool TryGetCurrentState(int replayId, out ReplayEntityState state)
        {
            state = null;
            var frame = CurrentFrame;
            if (frame == null) return false;
            // Linear scan of the current frame's entity states. It returns false with a null state
            // when the id is absent from this frame.
            for (int i = 0; i < frame.Entities.Count; i++)
            {
                if (frame.Entities[i].ReplayId != replayId) continue;
                state = frame.Entities[i];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses which beetle's live state the HUD shows. Free mode shows nothing. Focus mode
        /// uses the focused beetle or the holder of the focused ball. Recorded mode falls back to
        /// the recording player.
        /// </summary>
        internal bool TryGetHudTarget(out ReplayEntityDescriptor descriptor, out ReplayEntityState state)
        {
            descriptor = null;
            state = null;
            if (_data == null) return false;

            int hudTargetId = -1;
            // hudTargetId stays -1 until a target is found. -1 never matches a descriptor, so the
            // method then returns false.
            if (CameraMode == ReplayCameraMode.Free) return false;

            if (CameraMode == ReplayCameraMode.Focus && _focusIndex >= 0 && _focusIndex < _focusEntityIds.Count)
            {
                int focused = _focusEntityIds[_focusIndex];
                var focusedDescriptor = FindDescriptor(focused);
                if (focusedDescriptor != null && focusedDescriptor.Kind == ReplayEntityKind.Beetle) hudTargetId = focused;
                else if (focusedDescriptor != null && focusedDescriptor.Kind == ReplayEntityKind.Ball)
                {
                    // A focused ball can also be a dropped ball with no holder.
                    // Do not fall through to another player in that case: the HUD
                    // must follow the player actually holding the ball.
                    hudTargetId = FindBallHolder(focused);
                }
            }

            // This fallback runs only in Recorded mode. A Focus target that failed, such as a
            // loose ball, therefore leaves the HUD empty instead of showing the local player.
            if (hudTargetId < 0 && CameraMode == ReplayCameraMode.Recorded)
            {
                ulong localSteamId = 0;
                try { localSteamId = (ulong)SteamClient.SteamId; } catch { }
                // The first beetle seen becomes a provisional target, and any later local beetle
                // replaces it. The loop stops at the first local beetle that has a state in the
                // current frame. If no local beetle is present, the provisional first beetle
                // remains.
                for (int i = 0; i < _data.Entities.Count; i++)
                {
                    if (_data.Entities[i].Kind != ReplayEntityKind.Beetle) continue;
                    if (_data.Entities[i].IsLocalPlayer || (localSteamId != 0 && _data.Entities[i].SteamId == localSteamId))
                    {
                        hudTargetId = _data.Entities[i].ReplayId;
                        if (TryGetCurrentState(hudTargetId, out _)) break;
                    }
                    if (hudTargetId < 0) hudTargetId = _data.Entities[i].ReplayId;
                }
            }

            // Resolves the chosen id to its descriptor. Success needs both a descriptor and a
            // state in the current frame.
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                if (_data.Entities[i].ReplayId != hudTargetId) continue;
                descriptor = _data.Entities[i];
                break;
            }
            return descriptor != null && TryGetCurrentState(hudTargetId, out state);
        }

        internal bool IsPotatoHudTarget(ReplayEntityDescriptor descriptor)
        {
            if (descriptor == null) return false;
            // When a spawned root exists, the BeetleClass_Potato component check decides the
            // answer, including inactive children. The name test is reached only if there is no
            // root or the component lookup throws.
            if (_entities.TryGetValue(descriptor.ReplayId, out var entity) && entity.Root != null)
            {
                try { return entity.Root.GetComponentInChildren<BeetleClass_Potato>(true) != null; }
                catch { }
            }
            // Fallback name test, which is case-insensitive. For example, "Big Potato" matches.
            return !string.IsNullOrEmpty(descriptor.Name) && descriptor.Name.IndexOf("potato", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private ReplayEntityDescriptor FindDescriptor(int replayId)
        {
            // The indexed dictionary is tried first. The linear scan of _data.Entities covers ids
            // missing from that index.
            if (_descriptorsByReplayId.TryGetValue(replayId, out var indexed)) return indexed;
            if (_data == null) return null;
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                if (_data.Entities[i].ReplayId == replayId) return _data.Entities[i];
            }
            return null;
        }

        /// <summary>
        /// Returns the team of the first beetle flagged IsLocalPlayer. The result is 0 when there
        /// is no such beetle or it never had a non-zero team. CompleteLoadedReplay swaps both
        /// colour schemes when this returns 2.
        /// </summary>
        private int FindRecordedViewerTeam()
        {
            if (_data == null) return 0;
            int localId = -1;
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                if (_data.Entities[i].Kind == ReplayEntityKind.Beetle && _data.Entities[i].IsLocalPlayer)
                {
                    localId = _data.Entities[i].ReplayId;
                    break;
                }
            }
            if (localId < 0) return 0;

            // Use the first non-zero team recorded for the local player in
            // any frame, so a player who joined later still gets a team.
            for (int f = 0; f < _data.Frames.Count; f++)
            {
                var frame = _data.Frames[f];
                for (int i = 0; i < frame.Entities.Count; i++)
                {
                    var state = frame.Entities[i];
                    if (state.ReplayId == localId && state.Team != 0) return state.Team;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the replay id of the beetle holding the given ball, or -1. It returns -1 when
        /// the ball has no state in the current frame or no holder is found.
        /// </summary>
        private int FindBallHolder(int ballReplayId)
        {
            if (!TryGetCurrentState(ballReplayId, out var ball)) return -1;
            // Prefer the recorded ability target. Distance remains only a
            // fallback for old recordings or when that target is not present.
            if (_data != null && _data.FormatVersion >= 5 &&
                ball.AbilityTargetReplayId >= 0 && TryGetCurrentState(ball.AbilityTargetReplayId, out _))
            {
                return ball.AbilityTargetReplayId;
            }
            int best = -1;
            float bestDistance = float.MaxValue;
            if (_data == null) return -1;
            // Among beetles flagged HasBall in the current frame, the nearest one to the ball
            // wins.
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                var entity = _data.Entities[i];
                if (entity.Kind != ReplayEntityKind.Beetle) continue;
                if (!TryGetCurrentState(entity.ReplayId, out var beetle)) continue;
                if ((beetle.Flags & ReplayEntityFlags.HasBall) == 0) continue;
                float distance = (beetle.Position - ball.Position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = entity.ReplayId;
                }
            }
            // The comparison uses squared distances, with a limit of 8 units (64 squared). A
            // flagged beetle 7 units away (49) is accepted. One 9 units away (81) is rejected and
            // the result is -1.
            return bestDistance <= 8.0f * 8.0f ? best : -1;
        }

        /// <summary>
        /// Ignored while a replay is already loaded or loading. A missing file throws before any
        /// state changes. _sceneLoading is set before the native loading screen starts, so that
        /// screen's predicate reports not finished.
        /// </summary>
        public void Begin(string path, string returnScene)
        {
            if (_data != null || _sceneLoading) return;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("The replay file could not be found.", path);
            _sceneLoading = true;
            _sourcePath = path;
            _returnScene = returnScene;
            _loadingStatus = "Reading replay data...";
            StartNativeLoadingScreen();
            // The file is decoded off the main thread. If scheduling itself throws, the loading
            // screen and state are torn down and the exception is rethrown to the caller.
            try { _loadTask = Task.Run(() => ReplayFileCodec.Read(path)); }
            catch { CancelFailedNativeLoadingScreen(); throw; }
        }

        /// <summary>
        /// Call this repeatedly while IsLoading is true. It returns null while waiting or on
        /// success. Any exception from the read or from CompleteLoadedReplay is returned rather
        /// than thrown, after all loading state has been reset.
        /// </summary>
        public Exception TickLoading()
        {
            if (!_sceneLoading || _loadTask == null || !_loadTask.IsCompleted) return null;
            try
            {
                // GetResult rethrows the task's original exception rather than an
                // AggregateException, so the message returned to the caller is the codec's own.
                _data = _loadTask.GetAwaiter().GetResult();
                _loadTask = null;
                _loadingStatus = "Preparing replay...";
                CompleteLoadedReplay();
                return null;
            }
            catch (Exception exception)
            {
                _loadTask = null;
                CancelFailedNativeLoadingScreen();
                return exception;
            }
        }

        /// <summary>
        /// Runs on the main thread once the file is decoded. It validates the data, adds missing
        /// goal events, resets every per-replay option to its default, precomputes timelines, and
        /// finally starts loading the map scene. Any throw here reaches TickLoading's catch block.
        /// </summary>
        private void CompleteLoadedReplay()
        {
            // Stored bookmarks for this file are merged into the data before validation and before
            // the event sort below.
            ReplayBookmarkStore.MergeInto(_sourcePath, _data);
            if (_data.Frames.Count == 0) throw new InvalidOperationException("The replay contains no frames.");
            if (string.IsNullOrEmpty(_data.MapScene)) throw new InvalidOperationException("The replay does not identify a map scene.");
            int recoveredGoals = ReplayGoalRecovery.EnsureGoalEvents(_data);
            if (recoveredGoals > 0) MelonLogger.Msg("Recovered " + recoveredGoals + " missing goal timeline event(s) from replay score frames.");
            // Sorting happens after goal recovery so that recovered goals sit in time order.
            // _eventIndex and FindFirstEventAfter index into this sorted list.
            _data.Events.Sort((a, b) => a.Time.CompareTo(b.Time));
            CurrentTime = 0;
            Speed = 1;
            IsPaused = false;
            CameraMode = ReplayCameraMode.Recorded;
            _frameIndex = 0;
            _eventIndex = 0;
            _playerNameColoursSwapped = false;
            _goalColoursSwapped = false;
            _goalSplashEnabled = true;
            _hideOwnNameInRecordedCamera = true;
            _showNametagClassIcons = false;
            _showPlayerTeamOutlines = true;
            _animateEarthBoringBallTransit = true;
            _experimentalEarlyGoalDetection = false;
            _earlyTriggeredGoalEvents.Clear();
            _earlyTriggeredGoalExplosionEvents.Clear();
            _focusOffsetSmoothing = false;
            _focusAnchorInitialized = false;
            CustomSpeedActive = false;
            _hideGoalsInGreenScreen = false;
            _removeFovStretching = false;
            // The recorded base FOV is derived from the data. The replay FOV starts at 90 and is
            // not marked as overridden.
            _recordedBaseFov = FindRecordedBaseFov();
            _replayFov = 90;
            _replayFovOverridden = false;
            _hideInactiveGoldBalls = false;
            _softBallLock = false;
            _softBallReplayId = -1;
            _disableAutomaticBallFocus = false;
            _ballsOnlyFocus = false;
            ClearFocusedGoalFreeze();
            _reportedEntityErrors.Clear();
            BuildBallInteractionTimeline();
            BuildEarthBoringTransitTimeline();
            BuildSuddenDeathTimeline();
            _recordedViewerTeam = FindRecordedViewerTeam();
            // A recording made from team 2 starts with name and goal colours swapped. Both toggles
            // remain available afterwards.
            if (_recordedViewerTeam == 2)
            {
                _playerNameColoursSwapped = true;
                _goalColoursSwapped = true;
            }
            _peakLiveEntityCount = 0;
            _liveEntityGeneration = 0;
            _reportedGlideLoopStart = false;
            _reportedGlideLoopFailure = false;
            BuildPrefabCache();
            _loadingStatus = "Loading " + _data.MapScene + "...";
            // Single mode replaces the current scene. OnSceneLoaded continues the setup when a
            // scene with this exact name arrives.
            SceneManager.LoadScene(_data.MapScene, LoadSceneMode.Single);
        }

        /// <summary>
        /// Starts the game's own loading screen when its manager and required assets are all
        /// present, and otherwise silently does nothing. The screen finishes when the predicate
        /// sees _sceneLoading become false.
        /// </summary>
        private void StartNativeLoadingScreen()
        {
            try
            {
                var manager = LoadingScreenManager.Instance;
                if (manager == null || manager.loadingScreenPrefab == null || manager._cycledLoadingTips == null || manager.loadingScreenGroups == null || manager.loadingScreenGroups.Length == 0) return;
                _loadingCompletePredicate = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<bool>>(new Func<bool>(() => !_sceneLoading));
                manager.StartLoadingScreen("Loading replay...", _loadingCompletePredicate, null, null, null, null);
            }
            catch (Exception exception)
            {
                // A failure here is only logged. Loading continues, and the replay's own overlay
                // takes the place of the native screen.
                MelonLogger.Msg("Using replay loading overlay (native screen unavailable: " + exception.Message + ").");
                _loadingCompletePredicate = null;
            }
        }

        /// <summary>
        /// Undoes all loading state, including clearing _data. IsLoading and IsActive both become
        /// false, so Begin can be called again.
        /// </summary>
        private void CancelFailedNativeLoadingScreen()
        {
            _sceneLoading = false;
            try { if (LoadingScreenManager.Instance != null) LoadingScreenManager.Instance.CancelActiveLoadingScreen(); }
            catch { }
            _loadingCompletePredicate = null;
            _loadingStatus = string.Empty;
            _loadTask = null;
            _data = null;
        }

        public bool OnSceneLoaded(string sceneName)
        {
            // Scenes other than the replay's map are ignored and return false. The name comparison
            // is ordinal and case-sensitive.
            if (!_sceneLoading || _data == null || !string.Equals(sceneName, _data.MapScene, StringComparison.Ordinal)) return false;
            // Scene networking is disabled before the entity catalogue, camera and spectator are
            // built in the new scene.
            DisableSceneNetworking(sceneName);
            BuildEntityCatalogue();
            CreateCamera();
            CreateNativeSpectator();
            BuildGoalTriggerVolumeCache();
            // _sceneLoading is cleared before ApplyAt(0), so IsActive is already true for the
            // first apply and the UI setup. The native loading screen's predicate now reports
            // completion.
            _sceneLoading = false;
            _loadingStatus = string.Empty;
            ApplyAt(0f, true);
            ApplyReplayTimedEffectClock();
            _nativeUI.Initialize(this);
            ApplyGoalColourMode();
            _nativeUI.Tick(this, _uiMode);
            _loadingCompletePredicate = null;
            return true;
        }

        /// <summary>
        /// Advances the clock by unscaled frame time times Speed, so Unity's time scale does not
        /// affect playback. For example, at Speed 2 a 0.016 s frame advances 0.032 s. While paused,
        /// the delta is zero and no events or persistent effects advance.
        /// </summary>
        public void Tick()
        {
            if (!IsActive) return;
            float before = CurrentTime;
            if (!IsPaused)
            {
                CurrentTime += Time.unscaledDeltaTime * Speed;
                // Reaching the end clamps to Duration and auto-pauses. Looping sounds and the
                // timed-effect clock follow the pause.
                if (CurrentTime >= _data.Duration)
                {
                    CurrentTime = _data.Duration;
                    IsPaused = true;
                    SetLoopingSoundsPaused(true);
                    ApplyReplayTimedEffectClock();
                }
            }
            float delta = CurrentTime - before;
            // Events are played for the interval just crossed. Going backwards is handled by Seek,
            // not here.
            if (CurrentTime > before) PlayEvents(before, CurrentTime);
            if (delta > 0.0f) AdvancePersistentEffects(delta);
            TickRapidCosmeticChange();
            _chroma.Tick();
        }

        /// <summary>
        /// Runs after Tick each frame. It poses entities at CurrentTime without forcing, then
        /// applies camera adjustments in a fixed order on this frame's positions: spectator focus,
        /// focus anchor, hard lock, camera path, look smoothing and FOV. Outlines, the audio
        /// listener and the UI come last.
        /// </summary>
        public void LateTick()
        {
            if (!IsActive) return;
            ApplyAt(CurrentTime, false);
            TryTriggerGoalPresentationEarlySafely();
            ApplyReplayTimedEffectClock();
            SyncNativeSpectatorFocus();
            UpdateFocusCameraAnchor();
            ApplyBallHardLockAfterCamera();
            ApplyCameraPath();
            ApplyCameraLookSmoothing();
            ApplyConfiguredFov();
            RefreshBallOutlines();
            RefreshPlayerTeamOutlines();
            UpdateAudioListener();
            _nativeUI.Tick(this, _uiMode);
        }

        public void SetFocusCameraOffset(Vector3 offset)
        {
            // Each axis is clamped separately. For example, (12, -3, -15) becomes (10, -3, -10).
            _focusCameraOffset = new Vector3(Mathf.Clamp(offset.x, -10f, 10f),
                Mathf.Clamp(offset.y, -10f, 10f),
                Mathf.Clamp(offset.z, -10f, 10f));
            UpdateFocusCameraAnchor();
        }

        public void ToggleFocusOffsetSmoothing()
        {
            _focusOffsetSmoothing = !_focusOffsetSmoothing;
            // The anchor is marked uninitialised so the next update starts fresh under the new
            // smoothing setting.
            _focusAnchorInitialized = false;
            UpdateFocusCameraAnchor();
        }

        public void SetCameraLookSmoothing(float value)
        {
            _cameraLookSmoothing = Mathf.Clamp01(value);
            // Resetting the smoothed look makes smoothing restart from the camera's current
            // rotation.
            _smoothedCameraLookInitialized = false;
        }

        public void SetInterpolationSmoothing(ReplayInterpolationSmoothing value)
        {
            _interpolationSmoothing = value;
        }

        public void SetUIMode(int mode)
        {
            // Out-of-range modes are clamped. For example, 5 becomes 3 and -1 becomes 0.
            _uiMode = Mathf.Clamp(mode, 0, 3);
            if (IsActive) _nativeUI.Tick(this, _uiMode);
        }

        public void SetMenuOpen(bool open)
        {
            _menuOpen = open;
            if (_spectatorActor != null)
            {
                // Spectator input is disabled only in modes where the spectator moves the camera,
                // so menu input does not also steer it.
                if (FreeCamera || _recordedFreeLook)
                {
                    _spectatorActor.enabled = !open;
                }
            }
            if (open)
            {
                // Restore the normal cursor only while the menu is open, then
                // hand it back to the replay camera as soon as it closes.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (IsActive)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        internal bool ShouldSuppressCameraPanning(Il2Cpp.PlayerCamera camera)
        {
            // Suppress only the active replay camera while a replay menu is open.
            return IsActive && _menuOpen && camera != null && _nativePlayerCamera != null && camera.Pointer == _nativePlayerCamera.Pointer;
        }

        public void TogglePause()
        {
            if (!IsActive) return;
            IsPaused = !IsPaused;
            // Looping sounds and the timed-effect clock are kept in step with the pause state.
            SetLoopingSoundsPaused(IsPaused);
            ApplyReplayTimedEffectClock();
        }

        public void SetCustomSpeed(float speed)
        {
            if (!IsActive) return;
            // Custom speeds are clamped. For example, 10 becomes 8 and 0 becomes 0.05.
            Speed = Mathf.Clamp(speed, 0.05f, 8f);
            CustomSpeedActive = true;
            ApplyReplayTimedEffectClock();
        }

        public void SetPresetSpeed(float speed)
        {
            // Unlike SetCustomSpeed, this applies the value unclamped and also works when no
            // replay is active.
            Speed = speed;
            CustomSpeedActive = false;
            ApplyReplayTimedEffectClock();
        }

        /// <summary>
        /// Pauses and moves to the neighbouring recorded frame. If the frame found for the current
        /// time is at or before it (within 0.0001 s), stepping forward moves one index on. If it is
        /// at or after it, stepping back moves one index back. The result is clamped to valid
        /// frames.
        /// </summary>
        public void StepFrame(int direction)
        {
            if (!IsActive || _data.Frames.Count == 0 || direction == 0) return;
            IsPaused = true;
            int target = FindFrameIndex(CurrentTime);
            if (direction > 0 && target < _data.Frames.Count - 1 && _data.Frames[target].Time <= CurrentTime + 0.0001f) target++;
            else if (direction < 0 && target > 0 && _data.Frames[target].Time >= CurrentTime - 0.0001f) target--;
            Seek(_data.Frames[Mathf.Clamp(target, 0, _data.Frames.Count - 1)].Time);
        }

        /// <summary>
        /// Jumps to the nearest goal or bookmark in the given direction. Markers within 0.075 s of
        /// the current time are skipped so that repeated presses do not land on the same marker. At
        /// 30.0 with goals at 30.05 and 45, forward picks 45. With no marker, it goes to the start
        /// or the end.
        /// </summary>
        public void SeekToMarker(int direction)
        {
            if (!IsActive || direction == 0) return;
            float target = direction > 0 ? _data.Duration : 0f;
            bool found = false;
            for (int i = 0; i < _data.Events.Count; i++)
            {
                var evt = _data.Events[i];
                if (evt.Kind != ReplayEventKind.Goal && evt.Kind != ReplayEventKind.Bookmark) continue;
                if (direction > 0 && evt.Time > CurrentTime + 0.075f && (!found || evt.Time < target)) { target = evt.Time; found = true; }
                else if (direction < 0 && evt.Time < CurrentTime - 0.075f && (!found || evt.Time > target)) { target = evt.Time; found = true; }
            }
            Seek(target);
        }

        public bool StarReplayFile()
        {
            if (!IsActive || string.IsNullOrEmpty(_sourcePath)) return false;
            // An already starred replay returns false without touching the file.
            if (_data.Starred) return false;
            try
            {
                // SetStarred returns a path that replaces _sourcePath, so later operations use the
                // path it reports. A failure is logged and returns false with the data left
                // unstarred.
                _sourcePath = ReplayBookmarkStore.SetStarred(_sourcePath, true);
                _data.Starred = true;
                return true;
            }
            catch (Exception exception)
            {
                MelonLogger.Error("Could not star the active replay: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Jumps to any time, clamped to between 0 and Duration. The frame and event indices are
        /// recomputed. Early goal triggers and the timed-effect simulation are reset so that
        /// effects are rebuilt for the new time instead of being carried over.
        /// </summary>
        public void Seek(float time)
        {
            if (!IsActive) return;
            ClearFocusedGoalFreeze();
            CurrentTime = Mathf.Clamp(time, 0f, _data.Duration);
            _frameIndex = FindFrameIndex(CurrentTime);
            _eventIndex = FindFirstEventAfter(CurrentTime);
            _earlyTriggeredGoalEvents.Clear();
            _earlyTriggeredGoalExplosionEvents.Clear();
            ResetReplayTimedEffectSimulation();
            ResetTransitionState();
            ApplyAt(CurrentTime, true);
            RebuildPersistentEffects(CurrentTime);
            SetLoopingSoundsPaused(IsPaused);
            ApplyReplayTimedEffectClock();
        }

        public void ToggleGoldBallsOnly()
        {
            if (!IsActive) return;
            _goldBallsOnly = !_goldBallsOnly;
            // A forced re-apply makes the visibility change show at once, even while paused.
            ApplyAt(CurrentTime, true);
        }

        public void ToggleInactiveGoldBalls()
        {
            if (!IsActive) return;
            _hideInactiveGoldBalls = !_hideInactiveGoldBalls;
            ApplyAt(CurrentTime, true);
        }

        public void SetInactiveGoldBallSeconds(float seconds)
        {
            // The threshold is kept between 0 and 3600 seconds. A re-apply happens only when
            // hiding is actually on.
            _inactiveGoldBallSeconds = Mathf.Clamp(seconds, 0f, 3600f);
            if (IsActive && _hideInactiveGoldBalls) ApplyAt(CurrentTime, true);
        }

        public void ToggleBallHardLock()
        {
            if (!IsActive) return;
            _ballHardLock = !_ballHardLock;
            // Hard lock and soft lock are exclusive, so enabling the hard lock drops any soft-lock
            // target.
            if (_ballHardLock)
            {
                // Hard lock and soft lock are exclusive: turning hard lock on
                // clears any existing soft-lock target.
                _softBallLock = false;
                _softBallReplayId = -1;
            }
            ApplyBallHardLockAfterCamera();
        }

        public void ToggleSoftBallLock()
        {
            // Needs a camera and spectator. Turning the lock off only clears the target and leaves
            // the camera mode as it is.
            if (!IsActive || _camera == null || _spectatorActor == null) return;
            if (_softBallLock)
            {
                _softBallLock = false;
                _softBallReplayId = -1;
                return;
            }

            int target = -1;
            // The current focus is reused when it is a valid candidate. Otherwise the best visible
            // target is searched for. If neither gives a target, nothing changes.
            if (CameraMode == ReplayCameraMode.Focus && _focusIndex >= 0 && _focusIndex < _focusEntityIds.Count)
            {
                int focusedId = _focusEntityIds[_focusIndex];
                if (_entities.TryGetValue(focusedId, out var focusedEntity) && IsFocusCandidate(focusedEntity)) target = focusedId;
            }
            if (target < 0) target = FindBestVisibleTargetForSoftLock();
            if (target < 0) return;

            // The camera pose is captured before the mode switch so the free spectator starts
            // exactly where the view was.
            Vector3 startPosition = _camera.transform.position;
            Quaternion startRotation = _camera.transform.rotation;
            _ballHardLock = false;
            ClearFocusedGoalFreeze();
            _softBallReplayId = target;
            _softBallLock = true;
            CameraMode = ReplayCameraMode.Free;
            _focusIndex = -1;
            _focusCameraAnchorReplayId = -1;
            ActivateNativeSpectator(startPosition, startRotation);
            ConfigureFreeCameraView();
            ApplySoftBallLockAfterCamera();
        }

        /// <summary>
        /// Smoothing is clamped to between 0 and 2.
        /// </summary>
        public void SetSoftBallLockSmoothing(float value)
        {
            _softBallLockSmoothing = Mathf.Clamp(value, 0f, 2f);
        }

        public void ToggleDisableAutomaticBallFocus()
        {
            if (!IsActive) return;
            _disableAutomaticBallFocus = !_disableAutomaticBallFocus;
        }

        public void ToggleBallsOnlyFocus()
        {
            if (!IsActive) return;
            _ballsOnlyFocus = !_ballsOnlyFocus;
            if (!_ballsOnlyFocus) return;

            // When the filter is turned on while a non-ball target is locked or
            // focused, move on to the next target without changing the camera mode.
            if (_softBallLock && _entities.TryGetValue(_softBallReplayId, out var softTarget) && softTarget.Descriptor.Kind != ReplayEntityKind.Ball)
            {
                CycleSoftCameraLockTarget(1);
                return;
            }
            if (CameraMode == ReplayCameraMode.Focus && _focusIndex >= 0 && _focusIndex < _focusEntityIds.Count && _entities.TryGetValue(_focusEntityIds[_focusIndex], out var focusedTarget) && focusedTarget.Descriptor.Kind != ReplayEntityKind.Ball)
            {
                CycleFocus(1);
            }
        }

        /// <summary>
        /// Player name colours are invalidated, the player rows rebuilt, and the UI ticked so the
        /// swap shows immediately.
        /// </summary>
        public void TogglePlayerNameColours()
        {
            if (!IsActive) return;
            _playerNameColoursSwapped = !_playerNameColoursSwapped;
            _nativeUI.InvalidatePlayerNameColours();
            _nativeUI.RebuildPlayerRows(this);
            _nativeUI.Tick(this, _uiMode);
        }

        /// <summary>
        /// Flips the goal colour scheme independently of the name colours and applies it straight
        /// away.
        /// </summary>
        public void ToggleGoalColours()
        {
            if (!IsActive) return;
            _goalColoursSwapped = !_goalColoursSwapped;
            ApplyGoalColourMode();
        }
    }
}
