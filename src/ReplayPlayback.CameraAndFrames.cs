/*
 * Runs the replay's camera and applies recorded frames at a given playback time. CreateCamera
 * takes over the game's PlayerCamera, then Camera.main, or else a camera it creates itself. It
 * saves the PlayerCamera settings that RestoreNativeCameraDefaults writes back, and it disables
 * Cinemachine components so the replay can set the camera pose. CreateNativeSpectator builds a
 * hidden spectator copy that looks locally owned, and ActivateNativeSpectator later shows it for
 * free flight, with movement speeds scaled from base values captured once. ApplyAt finds the
 * frames around a time, updates, hides or releases each playback entity, and in Recorded mode sets
 * the camera from the recorded poses. BuildSuddenDeathTimeline scans all frames once for the start
 * of sudden death.
 */
using System;
using System.Collections.Generic;
using Il2CppFMODUnity;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Cinemachine;
using Unity.Netcode;
using Il2Cpp;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Component = UnityEngine.Component;
using CursorLockMode = UnityEngine.CursorLockMode;
using Debug = UnityEngine.Debug;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using Ray = UnityEngine.Ray;
using Screen = UnityEngine.Screen;
using Time = UnityEngine.Time;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;
using UiText = UnityEngine.UI.Text;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Picks the render camera in this order: PlayerCamera.Instance, then the first loaded
    /// PlayerCamera with a Cam, then Camera.main, then a new GameObject. Lookup exceptions are
    /// swallowed, so each failure falls through to the next choice.
    /// </summary>
    private void CreateCamera()
    {
        try
        {
            // The static getter is wrapped because it may throw. A throw leaves the field
            // unchanged, and the search below runs only if the field is still null.
            _nativePlayerCamera = Il2Cpp.PlayerCamera.Instance;
        }
        catch
        {
        }

        if (_nativePlayerCamera == null)
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so candidates without a Cam
                // are skipped and the first one that has a Cam is used.
                Il2CppReferenceArray<UnityEngine.Object> cameras =
                    UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<Il2Cpp.PlayerCamera>());
                for (int index = 0; index < cameras.Count; index++)
                {
                    Il2Cpp.PlayerCamera candidate = cameras[index] != null
                        ? cameras[index].TryCast<Il2Cpp.PlayerCamera>()
                        : null;
                    if (candidate != null && candidate.Cam != null)
                    {
                        _nativePlayerCamera = candidate;
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        // Camera.main can also be null here, which leads to the owned camera below.
        _camera = _nativePlayerCamera != null ? _nativePlayerCamera.Cam : Camera.main;
        // The flag keeps a second call from saving values that were already changed, such as the
        // cameraDistance of 0 set by ConfigureFreeCameraView. RestoreNativeCameraDefaults clears
        // the flag, so the next CreateCamera captures the settings again.
        if (_nativePlayerCamera != null && !_cameraDefaultsCaptured)
        {
            try
            {
                _originalListenerTransform = _nativePlayerCamera.listenerTransform;
                _originalThirdPerson = _nativePlayerCamera._isThirdPerson;
                _originalCameraDistance = _nativePlayerCamera.cameraDistance;
                _cameraDefaultsCaptured = true;
            }
            catch
            {
            }
        }

        // _ownsCamera records that this object was created here. The MainCamera tag makes
        // Camera.main resolve to it.
        if (_camera == null)
        {
            _cameraObject = new GameObject("BeetleballReplayCamera");
            _camera = _cameraObject.AddComponent<Camera>();
            _cameraObject.tag = "MainCamera";
            _ownsCamera = true;
        }
        else
        {
            _cameraObject = _camera.gameObject;
            _ownsCamera = false;

            // Cinemachine brain and camera components anywhere under the camera object, including
            // inactive ones, are matched case-insensitively by a substring of their IL2CPP type
            // name. They are remembered and disabled so they do not overwrite the pose the replay
            // sets. SetNativeCameraEnabled toggles this same list later.
            try
            {
                // The list is cleared first so a repeated call does not add the same components
                // twice.
                _nativeCameraPipeline.Clear();
                Behaviour[] components = _cameraObject.GetComponentsInChildren<Behaviour>(true);
                for (int index = 0; index < components.Length; index++)
                {
                    if (components[index] == null)
                    {
                        continue;
                    }

                    // Name is the fallback for types whose FullName is null.
                    string typeName = components[index].GetIl2CppType().FullName ?? components[index].GetIl2CppType().Name;
                    if (typeName.IndexOf("CinemachineBrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("CinemachineCamera", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _nativeCameraPipeline.Add(components[index]);
                        components[index].enabled = false;
                    }
                }
            }
            catch
            {
            }
        }

        // A near plane of 0.03 lets the camera sit close to geometry. The far plane is raised to
        // at least 5000 and never lowered.
        _camera.enabled = true;
        _camera.nearClipPlane = 0.03f;
        _camera.farClipPlane = Mathf.Max(_camera.farClipPlane, 5000f);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        // When a PlayerCamera was found, this call enables it and re-enables the pipeline
        // components disabled above. Without one, those components stay off.
        CameraMode = ReplayCameraMode.Recorded;
        SetNativeCameraEnabled(_nativePlayerCamera != null);
    }

    /// <summary>
    /// Instantiates the game's spectator prefab outside any network spawn. It then writes the
    /// NetworkObject and each child NetworkBehaviour fields directly, so the copy reports itself as
    /// spawned, owned and the local player. Physics is made gravity-free and non-colliding, and the
    /// model is hidden. The object ends up inactive and disabled until ActivateNativeSpectator. On
    /// any failure the partial object is destroyed and both fields are set to null.
    /// </summary>
    private void CreateNativeSpectator()
    {
        try
        {
            Il2Cpp.SpectatorActor spectatorPrefab = Il2Cpp.NetworkPrefabSpawner.Instance != null
                ? Il2Cpp.NetworkPrefabSpawner.Instance.spectatorPrefab
                : null;
            if (spectatorPrefab == null)
            {
                MelonLoader.MelonLogger.Error("The replay could not find Beetleball's SpectatorActor prefab; free camera is unavailable.");
                return;
            }

            _spectatorRoot = UnityEngine.Object.Instantiate(spectatorPrefab.gameObject);
            _spectatorRoot.name = "BeetleballReplay_NativeSpectator";
            // Disables every Unity AudioListener and FMOD StudioListener in the copy, so it adds
            // no extra listener.
            DisableSpectatorListeners(_spectatorRoot);
            _spectatorActor = _spectatorRoot.GetComponent<Il2Cpp.SpectatorActor>();
            if (_spectatorActor == null)
            {
                // Throwing here goes to the outer catch, which destroys the instance.
                throw new InvalidOperationException("The spectator prefab has no SpectatorActor component.");
            }

            NetworkObject networkObject = _spectatorRoot.GetComponent<NetworkObject>();
            NetworkManager manager = NetworkManager.Singleton;
            // Without a NetworkManager, the owner id falls back to 0.
            ulong localClientId = manager != null ? manager.LocalClientId : 0UL;
            if (networkObject != null)
            {
                networkObject.NetworkManagerOwner = manager;
                networkObject.IsSpawned = true;
                networkObject.IsPlayerObject = true;
                networkObject.OwnerClientId = localClientId;
            }

            NetworkBehaviour[] networkBehaviours = _spectatorRoot.GetComponentsInChildren<NetworkBehaviour>(true);
            for (int index = 0; index < networkBehaviours.Length; index++)
            {
                NetworkBehaviour behaviour = networkBehaviours[index];
                if (behaviour == null)
                {
                    continue;
                }

                // Every NetworkBehaviour, including those on inactive children, gets the same
                // manager, object and owner id as the NetworkObject above. If the root has no
                // NetworkObject, m_NetworkObject becomes null.
                behaviour.m_NetworkObject = networkObject;
                behaviour.m_NetworkManager = manager;
                behaviour.IsSpawned = true;
                behaviour.IsOwner = true;
                behaviour.IsLocalPlayer = true;
                behaviour.OwnerClientId = localClientId;
            }

            // The body stays non-kinematic so it can be moved by velocity. Gravity and collisions
            // are off, and velocities start at zero. The same setup is applied again in
            // ActivateNativeSpectator.
            Rigidbody body = _spectatorRoot.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.useGravity = false;
                body.isKinematic = false;
                body.detectCollisions = false;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                _spectatorActor.RB = body;
            }

            try
            {
                // Colliders are disabled in their own try block, so a failure here does not cancel
                // the creation.
                Collider[] colliders = _spectatorRoot.GetComponentsInChildren<Collider>(true);
                for (int index = 0; index < colliders.Length; index++)
                {
                    if (colliders[index] != null)
                    {
                        colliders[index].enabled = false;
                    }
                }
            }
            catch
            {
            }

            if (_spectatorActor.modelRoot != null)
            {
                _spectatorActor.modelRoot.SetActive(false);
            }

            try
            {
                // The previous LocalActor is kept before the spectator replaces it. Errors from
                // post-spawn or Initialize only log a warning; the actor is still kept.
                _previousLocalActor = Il2Cpp.NetworkActor.LocalActor;
                Il2Cpp.NetworkActor.LocalActor = _spectatorActor;
                if (Il2Cpp.PlayerInputManager.Controls != null)
                {
                    Il2Cpp.PlayerInputManager.Controls.m_Actions.Enable();
                }

                _spectatorActor.OnNetworkPostSpawn();
                _spectatorActor.Initialize();
            }
            catch (Exception exception)
            {
                MelonLoader.MelonLogger.Warning("Native spectator post-spawn initialization was partial: " + exception.Message);
            }

            // Movement defaults are read after Initialize and before the object is deactivated, so
            // the saved base speeds are the values after Initialize.
            _spectatorActor.enabled = false;
            CaptureNativeSpectatorMovementDefaults();
            _spectatorRoot.SetActive(false);
        }
        catch (Exception exception)
        {
            if (_spectatorRoot != null)
            {
                UnityEngine.Object.Destroy(_spectatorRoot);
            }
            _spectatorRoot = null;
            _spectatorActor = null;
            MelonLoader.MelonLogger.Error("Could not create Beetleball's native spectator: " + exception);
        }
    }

    /// <summary>
    /// Places the spectator at the given pose, makes it the LocalActor and activates it. When a
    /// PlayerCamera exists, it switches that camera to first person, sets the look rotation
    /// instantly and tracks the spectator. Any exception, including one from a spectator that was
    /// never created, is logged and returns false.
    /// </summary>
    private bool ActivateNativeSpectator(Vector3 cameraPosition, Quaternion cameraRotation)
    {
        try
        {
            // ApplyAt sets a replay override through SetReplayOverride on each Recorded frame. It
            // is cleared here before the camera starts tracking the spectator.
            ClearNativeReplayCameraOverride();
            _spectatorRoot.transform.position = cameraPosition;
            _spectatorRoot.transform.rotation = cameraRotation;
            // Falls back to looking up the component if RB is null, then applies the same physics
            // setup as at creation.
            Rigidbody body = _spectatorActor.RB != null
                ? _spectatorActor.RB
                : _spectatorRoot.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = false;
                body.useGravity = false;
                body.detectCollisions = false;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                _spectatorActor.RB = body;
            }

            Il2Cpp.NetworkActor.LocalActor = _spectatorActor;
            if (Il2Cpp.PlayerInputManager.Controls != null)
            {
                Il2Cpp.PlayerInputManager.Controls.m_Actions.Enable();
            }
            _spectatorRoot.SetActive(true);
            // The actor runs only while the menu is closed. Capturing the defaults again does
            // nothing once they are set, so the scaling starts from the original speeds.
            _spectatorActor.enabled = !_menuOpen;
            _spectatorActor.UnlockTarget();
            _spectatorActor.Initialize();
            CaptureNativeSpectatorMovementDefaults();
            ApplyNativeSpectatorMovementSpeed();

            if (_nativePlayerCamera != null)
            {
                SetNativeCameraEnabled(true);
                ConfigureFreeCameraView();
                _nativePlayerCamera.SetLookRotationInstant(cameraRotation);
                _nativePlayerCamera.SetTrackingTarget(_spectatorActor.TryCast<ICameraTarget>(), true);
            }

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            return true;
        }
        catch (Exception exception)
        {
            MelonLoader.MelonLogger.Error("Could not initialize Beetleball's spectator camera: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads the base speeds only while _nativeSpectatorMoveSpeed is NaN, so a value that was
    /// already scaled never becomes the base. If the read fails, all three fields are reset to NaN
    /// and the next call tries again.
    /// </summary>
    private void CaptureNativeSpectatorMovementDefaults()
    {
        if (_spectatorActor == null || !float.IsNaN(_nativeSpectatorMoveSpeed))
        {
            return;
        }

        try
        {
            _nativeSpectatorMoveSpeed = _spectatorActor.moveSpeed;
            _nativeSpectatorFastMoveSpeed = _spectatorActor.moveSpeedFast;
            _nativeSpectatorAcceleration = _spectatorActor.accelSpeed;
        }
        catch
        {
            _nativeSpectatorMoveSpeed = float.NaN;
            _nativeSpectatorFastMoveSpeed = float.NaN;
            _nativeSpectatorAcceleration = float.NaN;
        }
    }

    /// <summary>
    /// Sets each speed to its base times _cameraMovementSpeed. For example, a base of 10 with a
    /// multiplier of 1.5 gives 15 on every call, not 22.5 on the second call. A base that is still
    /// NaN leaves that actor value unchanged.
    /// </summary>
    private void ApplyNativeSpectatorMovementSpeed()
    {
        if (_spectatorActor == null)
        {
            return;
        }

        CaptureNativeSpectatorMovementDefaults();
        try
        {
            if (!float.IsNaN(_nativeSpectatorMoveSpeed))
            {
                _spectatorActor.moveSpeed = _nativeSpectatorMoveSpeed * _cameraMovementSpeed;
            }
            if (!float.IsNaN(_nativeSpectatorFastMoveSpeed))
            {
                _spectatorActor.moveSpeedFast = _nativeSpectatorFastMoveSpeed * _cameraMovementSpeed;
            }
            if (!float.IsNaN(_nativeSpectatorAcceleration))
            {
                _spectatorActor.accelSpeed = _nativeSpectatorAcceleration * _cameraMovementSpeed;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Works only for the replay's own spectator, with scroll speed control on and the menu closed.
    /// It turns the scroll wheel into a change of the speed multiplier. It also zeroes
    /// lockedZoomScrollSpeed and returns the old value, which RestoreNativeSpectatorUpdate puts
    /// back. When it does nothing, it returns false and NaN, and the restore call ignores NaN.
    /// </summary>
    internal bool PrepareNativeSpectatorUpdate(Il2Cpp.SpectatorActor actor, out float zoomSpeed)
    {
        zoomSpeed = float.NaN;
        if (!IsNativeReplaySpectator(actor) || !_scrollWheelControlsCameraSpeed || _menuOpen)
        {
            return false;
        }

        try
        {
            float scroll = UnityEngine.Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0.0001f)
            {
                // Each scroll reading changes the speed by a fixed factor, whatever its size. From
                // a multiplier of 1.0, one reading up gives 1.18 and one down gives about 0.847,
                // before SetCameraMovementSpeed handles the value.
                float ratio = Mathf.Pow(1.18f, scroll > 0f ? 1f : -1f);
                SetCameraMovementSpeed(_cameraMovementSpeed * ratio);
            }

            zoomSpeed = actor.lockedZoomScrollSpeed;
            actor.lockedZoomScrollSpeed = 0f;
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal void RestoreNativeSpectatorUpdate(Il2Cpp.SpectatorActor actor, float zoomSpeed)
    {
        if (actor == null || float.IsNaN(zoomSpeed))
        {
            return;
        }

        try
        {
            actor.lockedZoomScrollSpeed = zoomSpeed;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves the spectator in a straight line, driven by playback time (CurrentTime) and not by
    /// wall time, so pausing or seeking moves it too. For example, with a start of 10, an end of 14
    /// and CurrentTime 11, alpha is 0.25. Times before the start stay at the start position. The
    /// path stops at alpha 1, and a duration of 0.001 or less stops it without any movement.
    /// </summary>
    private void ApplyCameraPath()
    {
        if (!_cameraPathRunning || _spectatorRoot == null || _camera == null)
        {
            return;
        }

        float duration = _cameraPathEndTime - _cameraPathStartTime;
        if (duration <= 0.001f)
        {
            _cameraPathRunning = false;
            return;
        }

        float alpha = Mathf.Clamp01((CurrentTime - _cameraPathStartTime) / duration);
        Vector3 position = Vector3.Lerp(_cameraPathStartPosition, _cameraPathEndPosition, alpha);
        _spectatorRoot.transform.position = position;
        // The Rigidbody position is also set and its velocity zeroed, so physics does not move the
        // body off the path.
        Rigidbody body = _spectatorActor != null ? _spectatorActor.RB : null;
        if (body != null)
        {
            body.position = position;
            body.linearVelocity = Vector3.zero;
        }

        if (alpha >= 1f)
        {
            _cameraPathRunning = false;
        }
    }

    /// <summary>
    /// Toggles the PlayerCamera, its CinemachineCam and each saved pipeline component. Each list
    /// entry has its own try block so one failure does not skip the rest.
    /// </summary>
    private void SetNativeCameraEnabled(bool enabled)
    {
        try
        {
            if (_nativePlayerCamera != null)
            {
                _nativePlayerCamera.enabled = enabled;
                if (_nativePlayerCamera.CinemachineCam != null)
                {
                    _nativePlayerCamera.CinemachineCam.enabled = enabled;
                }
            }
        }
        catch
        {
        }

        for (int index = 0; index < _nativeCameraPipeline.Count; index++)
        {
            try
            {
                if (_nativeCameraPipeline[index] != null)
                {
                    _nativeCameraPipeline[index].enabled = enabled;
                }
            }
            catch
            {
            }
        }

        // The render camera is enabled whatever the flag is.
        if (_camera != null)
        {
            _camera.enabled = true;
        }
    }

    /// <summary>
    /// Does nothing without a PlayerCamera. A failure only logs a warning, so
    /// ActivateNativeSpectator goes on.
    /// </summary>
    private void ClearNativeReplayCameraOverride()
    {
        if (_nativePlayerCamera == null)
        {
            return;
        }

        try
        {
            _nativePlayerCamera.ClearReplayOverride();
        }
        catch (Exception exception)
        {
            MelonLoader.MelonLogger.Warning("Could not clear Beetleball's native replay-camera override: " + exception.Message);
        }
    }

    /// <summary>
    /// Copies the render camera's pose onto the listener transform saved in CreateCamera, so the
    /// listener takes the replay view's pose. This stops once RestoreNativeCameraDefaults sets that
    /// reference to null.
    /// </summary>
    private void UpdateAudioListener()
    {
        if (_nativePlayerCamera == null || _camera == null || _originalListenerTransform == null)
        {
            return;
        }

        try
        {
            _originalListenerTransform.position = _camera.transform.position;
            _originalListenerTransform.rotation = _camera.transform.rotation;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Handles Unity and FMOD listeners in separate try blocks, so a failure with one type does not
    /// skip the other.
    /// </summary>
    private static void DisableSpectatorListeners(GameObject spectatorRoot)
    {
        if (spectatorRoot == null)
        {
            return;
        }

        try
        {
            AudioListener[] listeners = spectatorRoot.GetComponentsInChildren<AudioListener>(true);
            for (int index = 0; index < listeners.Length; index++)
            {
                if (listeners[index] != null)
                {
                    listeners[index].enabled = false;
                }
            }
        }
        catch
        {
        }

        try
        {
            StudioListener[] studioListeners = spectatorRoot.GetComponentsInChildren<StudioListener>(true);
            for (int index = 0; index < studioListeners.Length; index++)
            {
                if (studioListeners[index] != null)
                {
                    studioListeners[index].enabled = false;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// First person with zero distance, used for free flight.
    /// </summary>
    private void ConfigureFreeCameraView()
    {
        if (_nativePlayerCamera == null)
        {
            return;
        }

        try
        {
            _nativePlayerCamera._isThirdPerson = false;
            _nativePlayerCamera.cameraDistance = 0f;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Switches to third person for following a focused entity.
    /// </summary>
    private void ConfigureFocusedCameraView()
    {
        if (_nativePlayerCamera == null)
        {
            return;
        }

        try
        {
            _nativePlayerCamera._isThirdPerson = true;
            // Uses the saved distance, or 5 when the saved value is 0.01 or less.
            _nativePlayerCamera.cameraDistance = _originalCameraDistance > 0.01f
                ? _originalCameraDistance
                : 5f;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the saved settings back to the PlayerCamera. Nothing happens unless CreateCamera
    /// captured them.
    /// </summary>
    private void RestoreNativeCameraDefaults()
    {
        if (_nativePlayerCamera == null || !_cameraDefaultsCaptured)
        {
            return;
        }

        try
        {
            _nativePlayerCamera.listenerTransform = _originalListenerTransform;
            _nativePlayerCamera._isThirdPerson = _originalThirdPerson;
            _nativePlayerCamera.cameraDistance = _originalCameraDistance;
        }
        catch
        {
        }

        // The flag and listener reference are cleared even if the write failed. The next
        // CreateCamera then captures again, and UpdateAudioListener stops.
        _cameraDefaultsCaptured = false;
        _originalListenerTransform = null;
    }

    /// <summary>
    /// Blends a linear lerp with a clamped Catmull-Rom curve. The weight is 0.35 for Low, 0.70 for
    /// Medium and 1.0 for High; any other setting returns the linear result. ApplyAt clamps the
    /// frame indices, so at the ends of a recording previous equals from or next equals to.
    /// </summary>
    private Vector3 InterpolatePosition(
        Vector3 previous,
        Vector3 from,
        Vector3 to,
        Vector3 next,
        float alpha)
    {
        Vector3 linear = Vector3.Lerp(from, to, alpha);
        float blend;
        switch (_interpolationSmoothing)
        {
            case ReplayInterpolationSmoothing.Low:
                blend = 0.35f;
                break;

            case ReplayInterpolationSmoothing.Medium:
                blend = 0.70f;
                break;

            case ReplayInterpolationSmoothing.High:
                blend = 1.00f;
                break;

            default:
                return linear;
        }

        // Catmull-Rom adds continuity between recorded samples while the
        // min/max clamp prevents overshoot around abrupt actor accelerations.
        float alphaSquared = alpha * alpha;
        // Worked case on one axis: previous 0, from 0, to 10, next 10 at alpha 0.25. The curve
        // gives 0.5 × (2.5 + 1.875 − 0.3125) ≈ 2.03 against a linear 2.5. High returns 2.03, and
        // Medium returns about 2.17.
        float alphaCubed = alphaSquared * alpha;
        Vector3 catmullRom = 0.5f * (
            (2f * from) +
            ((-previous + to) * alpha) +
            ((2f * previous - 5f * from + 4f * to - next) * alphaSquared) +
            ((-previous + 3f * from - 3f * to + next) * alphaCubed));
        // Each axis is kept inside the box spanned by from and to.
        Vector3 lower = Vector3.Min(from, to);
        Vector3 upper = Vector3.Max(from, to);
        catmullRom = new Vector3(
            Mathf.Clamp(catmullRom.x, lower.x, upper.x),
            Mathf.Clamp(catmullRom.y, lower.y, upper.y),
            Mathf.Clamp(catmullRom.z, lower.z, upper.z));
        return Vector3.Lerp(linear, catmullRom, blend);
    }

    /// <summary>
    /// Damps the rotation the camera has when called. It does nothing and resets its state in
    /// Recorded mode, in Focus mode with a hard ball lock, or when smoothing is 0.0001 or less.
    /// </summary>
    private void ApplyCameraLookSmoothing()
    {
        if (_camera == null || _cameraLookSmoothing <= 0.0001f ||
            CameraMode == ReplayCameraMode.Recorded ||
            (CameraMode == ReplayCameraMode.Focus && _ballHardLock))
        {
            _smoothedCameraLookInitialized = false;
            return;
        }

        Quaternion target = _camera.transform.rotation;
        // On the first call, or after a mode change, the stored look snaps to the target, so one
        // call happens without smoothing.
        if (!_smoothedCameraLookInitialized || _smoothedCameraMode != CameraMode)
        {
            _smoothedCameraLook = target;
            _smoothedCameraMode = CameraMode;
            _smoothedCameraLookInitialized = true;
            return;
        }

        // Frame-rate independent exponential angular damping.
        float response = Mathf.Lerp(22f, 2.5f, _cameraLookSmoothing);
        // The response goes from 22 per second at smoothing 0 to 2.5 at smoothing 1. At smoothing
        // 1 and 60 fps, alpha is 1 − e^(−2.5/60) ≈ 0.041 per frame. Unscaled delta time keeps the
        // damping independent of the replay speed.
        float alpha = 1f - Mathf.Exp(-response * Mathf.Max(0f, Time.unscaledDeltaTime));
        _smoothedCameraLook = Quaternion.Slerp(_smoothedCameraLook, target, alpha);
        _camera.transform.rotation = _smoothedCameraLook;
    }

    /// <summary>
    /// Applies the recording at a time. It finds the bracketing frames, indexes their entity states
    /// by ReplayId, makes sure playback objects exist, and updates, hides or releases each entity.
    /// It then drops stale entries and sets the camera. It returns early when there is no data or
    /// there are no frames.
    /// </summary>
    private void ApplyAt(float time, bool seeking)
    {
        if (_data == null || _data.Frames.Count == 0)
        {
            return;
        }

        // A seek, a backward step or being on the last frame does a full FindFrameIndex search.
        // Otherwise the index walks forward.
        if (seeking || _frameIndex >= _data.Frames.Count - 1 || time < _data.Frames[_frameIndex].Time)
        {
            _frameIndex = FindFrameIndex(time);
        }
        else
        {
            // The walk stops at Count − 2, so frame b is always a different frame. For example, at
            // index 40 with time past frames 41 and 42, the index becomes 42.
            while (_frameIndex + 1 < _data.Frames.Count - 1 && _data.Frames[_frameIndex + 1].Time <= time)
            {
                _frameIndex++;
            }
        }

        ReplayFrame a = _data.Frames[_frameIndex];
        // Neighbours are clamped at both ends. On the last frame b equals a, the span is 0 and
        // alpha is 0.
        ReplayFrame b = _data.Frames[Mathf.Min(_frameIndex + 1, _data.Frames.Count - 1)];
        ReplayFrame previousFrame = _data.Frames[Mathf.Max(0, _frameIndex - 1)];
        ReplayFrame nextFrame = _data.Frames[Mathf.Min(_data.Frames.Count - 1, _frameIndex + 2)];
        float span = b.Time - a.Time;
        // For example, with a.Time 2.0, b.Time 2.1 and time 2.025, alpha is 0.25.
        float alpha = span > 0.00001f ? Mathf.Clamp01((time - a.Time) / span) : 0f;
        // The dictionaries are reused on every call. If a frame repeats a ReplayId, the later
        // entry wins.
        _statesA.Clear();
        _statesB.Clear();
        _statesPrevious.Clear();
        _statesNext.Clear();
        for (int index = 0; index < a.Entities.Count; index++)
        {
            _statesA[a.Entities[index].ReplayId] = a.Entities[index];
        }
        for (int index = 0; index < b.Entities.Count; index++)
        {
            _statesB[b.Entities[index].ReplayId] = b.Entities[index];
        }
        for (int index = 0; index < previousFrame.Entities.Count; index++)
        {
            _statesPrevious[previousFrame.Entities[index].ReplayId] = previousFrame.Entities[index];
        }
        for (int index = 0; index < nextFrame.Entities.Count; index++)
        {
            _statesNext[nextFrame.Entities[index].ReplayId] = nextFrame.Entities[index];
        }

        // Make sure every entity in this sample has a playback object
        // before any state is applied.
        int liveGenerationBeforeEnsure = _liveEntityGeneration;
        // Comparing generations lets chroma roots be refreshed once after all the ensure calls,
        // not once per entity.
        for (int index = 0; index < a.Entities.Count; index++)
        {
            EnsurePlaybackEntity(a.Entities[index].ReplayId, refreshChroma: false);
        }
        if (_liveEntityGeneration != liveGenerationBeforeEnsure)
        {
            RefreshChromaProtectedRoots();
        }

        // Stale ids are collected and removed after the loop, because removing from _entities
        // while enumerating its Values would throw. A replacement id of −1 means none.
        _staleEntityIds.Clear();
        int replacementBallReplayId = -1;
        foreach (PlaybackEntity entity in _entities.Values)
        {
            // A destroyed root leaves a stale entry behind.
            if (entity.Root == null)
            {
                _staleEntityIds.Add(entity.Descriptor.ReplayId);
                continue;
            }
            // An entity not in frame a is treated as absent from this sample.
            if (!_statesA.TryGetValue(entity.Descriptor.ReplayId, out ReplayEntityState aState))
            {
                // Entities missing from this sample are hidden; owned copies
                // are released on a seek or once they stay absent long enough.
                StopEntityLoopingSounds(entity);
                // Goal entities are never deactivated or released.
                ResetExtendedVisualState(entity);
                if (entity.Descriptor.Kind != ReplayEntityKind.Goal && entity.Root.activeSelf)
                {
                    entity.Root.SetActive(false);
                }

                // AbsentFrames counts ApplyAt calls, not recorded frames. The release limit is
                // SampleRate with a minimum of 5, so with a SampleRate of 30, an owned copy is
                // released after 30 calls in a row without it.
                entity.AbsentFrames++;
                int staleFrames = Mathf.Max(5, _data.SampleRate);
                // The entity being followed is never released. If it is a ball and the focus is
                // not frozen after a goal, a replacement ball is looked up and focused after the
                // loop.
                bool isFollowedEntity = CameraMode == ReplayCameraMode.Focus &&
                    _focusIndex >= 0 &&
                    _focusIndex < _focusEntityIds.Count &&
                    _focusEntityIds[_focusIndex] == entity.Descriptor.ReplayId;
                if (isFollowedEntity && !_focusAnchorFrozenAfterGoal &&
                    entity.Descriptor.Kind == ReplayEntityKind.Ball)
                {
                    replacementBallReplayId = FindReplacementBall(entity);
                }
                // A seek releases absent owned copies at once.
                if (entity.Descriptor.Kind != ReplayEntityKind.Goal && entity.OwnsRoot &&
                    !isFollowedEntity && (seeking || entity.AbsentFrames >= staleFrames))
                {
                    ReleasePlaybackEntity(entity);
                    _staleEntityIds.Add(entity.Descriptor.ReplayId);
                }

                continue;
            }
            try
            {
                // Being present resets the absence counter and reactivates the root.
                entity.AbsentFrames = 0;
                if (!entity.Root.activeSelf)
                {
                    entity.Root.SetActive(true);
                }
                if (seeking && entity.Descriptor.Kind == ReplayEntityKind.Ball)
                {
                    // A seek forces the recorded ball size to be applied again.
                    entity.LastBallSize = -1;
                }
                // When the entity is missing from b, state a fills all four slots with alpha 0, so
                // it does not move toward a missing sample. Missing previous or next states come
                // out of TryGetValue as the type's default.
                if (_statesB.TryGetValue(entity.Descriptor.ReplayId, out ReplayEntityState bState))
                {
                    _statesPrevious.TryGetValue(entity.Descriptor.ReplayId, out ReplayEntityState previous);
                    _statesNext.TryGetValue(entity.Descriptor.ReplayId, out ReplayEntityState next);
                    ApplyEntity(entity, aState, bState, previous, next, alpha, span);
                }
                else
                {
                    ApplyEntity(entity, aState, aState, aState, aState, 0f, span);
                }

                // Extended flags and visual states are used only for FormatVersion 5 and later.
                // Older recordings always pass isRolling as false.
                bool isRolling = _data.FormatVersion >= 5 &&
                    (aState.ExtendedFlags & ReplayExtendedFlags.BallRolling) != 0;

                // The recorded rolling flag drives the transient effects.
                SuppressTransientEffects(entity, isRolling);

                if (_data.FormatVersion >= 5)
                {
                    ReplayEntityState extendedEnd = _statesB.TryGetValue(
                        entity.Descriptor.ReplayId,
                        out ReplayEntityState state) ? state : aState;
                    ApplyExtendedVisualState(entity, aState, extendedEnd, alpha);
                }

                if (entity.Descriptor.Kind == ReplayEntityKind.Ball)
                {
                    // For these filters, a BallSize below 5 counts as not gold. Gold balls are
                    // hidden only when the activity filter is on and IsGoldBallInactive reports
                    // them.
                    bool hiddenByGoldFilter = _goldBallsOnly && aState.BallSize < 5;
                    bool hiddenByActivityFilter = _hideInactiveGoldBalls &&
                        aState.BallSize >= 5 &&
                        IsGoldBallInactive(entity.Descriptor.ReplayId, time);
                    SetBallHiddenByFilter(entity, hiddenByGoldFilter || hiddenByActivityFilter);
                }
            }
            catch (Exception exception)
            {
                // One damaged source object must not make the rest of the
                // recording stutter or stop rendering.
                if (_reportedEntityErrors.Add(entity.Descriptor.ReplayId))
                {
                    // Add returns true only the first time for an id, so each entity logs at most
                    // one warning.
                    MelonLoader.MelonLogger.Warning(
                        "Skipped malformed replay state for " + entity.Descriptor.Name +
                        ": " + exception.Message);
                }
            }
        }

        // Bumping the generation records that the entity set changed before chroma roots are
        // refreshed.
        if (_staleEntityIds.Count > 0)
        {
            for (int index = 0; index < _staleEntityIds.Count; index++)
            {
                _entities.Remove(_staleEntityIds[index]);
            }
            _liveEntityGeneration++;
            RefreshChromaProtectedRoots();
        }

        // Focus switches only after the loop has finished.
        if (replacementBallReplayId >= 0)
        {
            FocusReplayEntity(replacementBallReplayId);
        }

        // The recorded camera is used only with free look off and a valid camera in frame a.
        // Invalid b, previous or next poses fall back to a or b.
        if (CameraMode == ReplayCameraMode.Recorded && !_recordedFreeLook &&
            _camera != null && a.Camera.Valid)
        {
            ReplayCameraState cameraA = a.Camera;
            ReplayCameraState cameraB = b.Camera.Valid ? b.Camera : a.Camera;
            ReplayCameraState cameraPrevious = previousFrame.Camera.Valid ? previousFrame.Camera : cameraA;
            ReplayCameraState cameraNext = nextFrame.Camera.Valid ? nextFrame.Camera : cameraB;
            Vector3 position = InterpolatePosition(
                cameraPrevious.Position, cameraA.Position, cameraB.Position, cameraNext.Position, alpha);
            // Rotation and field of view use plain interpolation between a and b. Only position
            // uses the four-point smoothing.
            Quaternion rotation = Quaternion.Slerp(
                cameraA.Rotation, cameraB.Rotation, alpha);
            float recordedFov = Mathf.Lerp(cameraA.FieldOfView, cameraB.FieldOfView, alpha);
            float fov;
            // There are three FOV cases: the recorded value, a fixed _replayFov when stretching is
            // removed, or _replayFov shifted by the recorded change. For example, with a base of
            // 90, a recording of 95 and a replay FOV of 100, the result is 105, clamped to
            // 40..140.
            if (!_removeFovStretching && !_replayFovOverridden)
            {
                fov = recordedFov;
            }
            else if (_removeFovStretching)
            {
                fov = _replayFov;
            }
            else
            {
                fov = Mathf.Clamp(_replayFov + (recordedFov - _recordedBaseFov), 40f, 140f);
            }

            if (_nativePlayerCamera != null)
            {
                // Use Beetleball's own player camera as the renderer.
                _nativePlayerCamera.SetReplayOverride(position, rotation, fov);
                // The render camera is also set directly, so its transform already has this
                // frame's pose for the smoothing and audio code.
                _camera.transform.position = position;
                _camera.transform.rotation = rotation;
                _camera.fieldOfView = fov;
            }
            else
            {
                _camera.transform.position = position;
                _camera.transform.rotation = rotation;
                _camera.fieldOfView = fov;
            }

            // Keeps the spectator at the recorded pose, so ActivateNativeSpectator can be given
            // the current view.
            if (_spectatorRoot != null)
            {
                _spectatorRoot.transform.position = position;
                _spectatorRoot.transform.rotation = rotation;
            }
        }
        else if (CameraMode == ReplayCameraMode.Focus && _nativePlayerCamera == null &&
            _camera != null && _focusIndex >= 0 && _focusIndex < _focusEntityIds.Count &&
            _entities.TryGetValue(_focusEntityIds[_focusIndex], out PlaybackEntity focus) &&
            focus.Root != null)
        {
            // This Focus fallback runs only without a PlayerCamera. It turns toward the target at
            // a rate of 8 per second, about alpha 0.125 at 60 fps, and skips targets closer than
            // 0.1 units.
            Vector3 direction = focus.Root.transform.position - _camera.transform.position;
            if (direction.sqrMagnitude > 0.01f)
            {
                _camera.transform.rotation = Quaternion.Slerp(
                    _camera.transform.rotation,
                    Quaternion.LookRotation(direction.normalized, Vector3.up),
                    1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            }
        }
    }

    /// <summary>
    /// Sets the sudden-death start to the time of the first frame that matches a rule. It stays
    /// PositiveInfinity when no frame matches or there is no data.
    /// </summary>
    private void BuildSuddenDeathTimeline()
    {
        _suddenDeathStartTime = float.PositiveInfinity;
        if (_data == null || _data.Frames == null)
        {
            return;
        }

        // Frames before the timer has ever been positive are ignored by the timer rules, so a
        // pre-match timer of 0 with a tied score does not count.
        bool matchTimeStarted = false;
        ReplayFrame previousFrame = null;
        for (int index = 0; index < _data.Frames.Count; index++)
        {
            ReplayFrame frame = _data.Frames[index];
            if (frame.SuddenDeath)
            {
                _suddenDeathStartTime = frame.Time;
                return;
            }

            // After the recorded flag, a tied score with the timer at zero or below is the next
            // rule checked.
            bool scoreTied = frame.BlueScore == frame.RedScore;
            if (matchTimeStarted && scoreTied && frame.MatchSecondsRemaining <= 0)
            {
                _suddenDeathStartTime = frame.Time;
                return;
            }

            // Without the recorded flag, infer sudden death from a tied
            // timer near zero that jumps up by more than 30 seconds.
            if (matchTimeStarted && scoreTied && previousFrame != null &&
                previousFrame.MatchSecondsRemaining <= 5 && frame.MatchSecondsRemaining > previousFrame.MatchSecondsRemaining + 30)
            {
                // For example, with tied scores and the timer going from 3 to 45, the start is the
                // time of the frame that showed 3.
                _suddenDeathStartTime = previousFrame.Time;
                return;
            }

            // The started flag is set after the checks, so the first frame with a positive timer
            // is not itself tested against them.
            if (frame.MatchSecondsRemaining > 0)
            {
                matchTimeStarted = true;
            }
            previousFrame = frame;
        }
    }
}
