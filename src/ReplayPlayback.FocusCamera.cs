/*
 * Drives the replay camera's focus and lock behaviour: it picks a replay entity to follow, hands
 * it to the native spectator actor and PlayerCamera, and tracks it through a hidden anchor object.
 * FocusReplayEntity and SyncNativeSpectatorFocus keep the focus list index, CameraMode and the
 * native lock target in agreement. The per-frame hard and soft lock methods then adjust the
 * camera's position or rotation for that target. A goal can freeze a focused ball's position so
 * the view holds steady. Exit undoes the replay's scene, camera, cursor and audio side effects and
 * resets every playback field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppFMOD;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Focuses the camera on one replay entity and returns false if it cannot. Focus needs
    /// free-camera mode, so the method tries to switch it on and gives up if that fails. The id
    /// must also be in _focusEntityIds, because _focusIndex is an index into that list.
    /// </summary>
    private bool FocusReplayEntity(int replayId)
    {
        if (!_entities.TryGetValue(replayId, out PlaybackEntity? entity) || entity.Root == null || !entity.Root.activeInHierarchy || _spectatorActor == null)
        {
            return false;
        }
        if (!IsFocusCandidate(entity)) return false;
        if (!FreeCamera)
        {
            ToggleFreeCamera();
        }
        if (!FreeCamera)
        {
            return false;
        }

        // A new focus target always drops any goal freeze left from the previous target.
        ClearFocusedGoalFreeze();
        _focusIndex = _focusEntityIds.IndexOf(replayId);
        if (_focusIndex < 0)
        {
            return false;
        }

        CameraMode = ReplayCameraMode.Focus;
        if (_nativePlayerCamera != null && _spectatorActor != null)
        {
            try
            {
                // A beetle component is tried before a ball component as the native lock target; a
                // failed cast or interop exception leaves the lock as it was.
                var beetle = entity.Root.GetComponent<BeetleActor>();
                var ball = entity.Root.GetComponent<DungBall>();
                var target = beetle != null ? beetle.TryCast<ICameraTarget>() : ball != null ? ball.TryCast<ICameraTarget>() : null;
                if (target != null)
                {
                    _spectatorActor.LockTarget(target);
                }
            }
            catch
            {
            }
            ConfigureFocusedCameraView();
            // force is true so the anchor always cuts straight to the new target instead of easing
            // over from the old one.
            BindFocusCameraAnchor(replayId, true);
        }
        // Focus mode hides and locks the cursor; Exit unlocks it again.
        UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        UnityEngine.Cursor.visible = false;
        return true;
    }

    /// <summary>
    /// Lets the user focus a ball by looking at it. A ray is cast from the centre of the screen,
    /// and the nearest hit that is not part of the spectator decides the result.
    /// </summary>
    internal bool TryFocusBallFromView(SpectatorActor actor)
    {
        if (!IsNativeReplaySpectator(actor) || !FreeCamera || _menuOpen || _camera == null)
        {
            return false;
        }

        try
        {
            // The ray reaches 5000 units, tests every layer (~0) and includes trigger colliders,
            // so ball triggers count as hits.
            RaycastHit[] hits = Physics.RaycastAll(
                _camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                5000f,
                ~0,
                QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before the
            // loop walks them.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                Collider? collider = hits[i].collider;
                Transform? hitTransform = collider != null ? collider.transform : null;
                if (hitTransform == null)
                {
                    continue;
                }
                // The spectator's own colliders surround the camera and would otherwise always be
                // the first hit.
                if (_spectatorRoot != null && (hitTransform == _spectatorRoot.transform || hitTransform.IsChildOf(_spectatorRoot.transform)))
                {
                    continue;
                }

                PlaybackEntity? entity = FindPlaybackEntity(hitTransform);
                // The first hit that is not a playback entity, such as level geometry, ends the
                // search; balls behind a wall cannot be picked.
                if (entity == null) return false;
                if (entity.Descriptor.Kind != ReplayEntityKind.Ball)
                {
                    return _ballsOnlyFocus && entity.Descriptor.Kind == ReplayEntityKind.Beetle;
                }
                // A ball that is filtered out or inactive is skipped so the ray can reach a ball
                // behind it.
                if (entity.BallHiddenByFilter || entity.Root == null || !entity.Root.activeInHierarchy) continue;
                return FocusReplayEntity(entity.Descriptor.ReplayId);
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Direct replay-ball focus failed: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Runs after the native camera update. With the soft lock on it only eases rotation;
    /// otherwise, in focus mode with hard lock, it moves the camera so the target sits on the
    /// centre of view.
    /// </summary>
    internal void ApplyBallHardLockAfterCamera()
    {
        if (_softBallLock)
        {
            ApplySoftBallLockAfterCamera();
            return;
        }

        if (!_ballHardLock || CameraMode != ReplayCameraMode.Focus || _camera == null || _focusIndex < 0 || _focusIndex >= _focusEntityIds.Count)
        {
            return;
        }
        int replayId = _focusEntityIds[_focusIndex];
        // Bails out quietly if the focused entity has gone or is no longer a valid focus target.
        if (!_entities.TryGetValue(replayId, out PlaybackEntity? entity) || entity.Root == null || !entity.Root.activeInHierarchy) return;
        if (!IsFocusCandidate(entity)) return;

        // Keep the user's current distance and view direction while the
        // camera is moved so the target sits exactly on the view axis.
        Vector3 targetPosition = entity.Descriptor.Kind == ReplayEntityKind.Ball &&
            _focusAnchorFrozenAfterGoal && _frozenFocusReplayId == replayId
            ? _frozenFocusedBallPosition
            : GetCameraLockTargetPosition(entity);
        // Example: camera at (0,0,0) facing (0,0,1), target at (3,0,4): distance is 5, and the
        // camera moves to (3,0,-1), five units straight behind the target along the unchanged view
        // direction.
        Vector3 delta = targetPosition - _camera.transform.position;
        float distance = delta.magnitude;
        // Near-zero distance is skipped; the camera is already on the target.
        if (distance < 0.001f)
        {
            return;
        }

        Vector3 previousViewDirection = _camera.transform.forward;
        // A degenerate forward vector cannot be normalised, so the camera is left where it is.
        if (previousViewDirection.sqrMagnitude < 0.000001f)
        {
            return;
        }
        _camera.transform.position = targetPosition - previousViewDirection.normalized * distance;
    }

    /// <summary>
    /// Returns the replay id of the focus candidate nearest the screen centre, or -1 if none is in
    /// front of the camera.
    /// </summary>
    private int FindBestVisibleTargetForSoftLock()
    {
        if (_camera == null) return -1;
        int bestId = -1;
        float bestScreenDistance = float.MaxValue;
        foreach (PlaybackEntity entity in _entities.Values)
        {
            if (!IsFocusCandidate(entity)) continue;
            Vector3 viewport = _camera.WorldToViewportPoint(GetCameraLockTargetPosition(entity));
            // A viewport z of zero or less means the point is behind the camera.
            if (viewport.z <= 0f) continue;
            // Squared distance from the viewport centre (0.5, 0.5); the square root is not needed
            // because only the order matters.
            float distance = (viewport.x - 0.5f) * (viewport.x - 0.5f) + (viewport.y - 0.5f) * (viewport.y - 0.5f);
            if (distance < bestScreenDistance)
            {
                bestScreenDistance = distance;
                bestId = entity.Descriptor.ReplayId;
            }
        }
        return bestId;
    }

    /// <summary>
    /// A ball is a candidate unless the ball filter hides it. A beetle is a candidate only when
    /// balls-only focus is off. Other kinds never qualify, and inactive roots never do.
    /// </summary>
    private bool IsFocusCandidate(PlaybackEntity? entity)
    {
        if (entity == null || entity.Root == null || !entity.Root.activeInHierarchy)
        {
            return false;
        }
        if (entity.Descriptor.Kind == ReplayEntityKind.Ball)
        {
            return !entity.BallHiddenByFilter;
        }
        return !_ballsOnlyFocus && entity.Descriptor.Kind == ReplayEntityKind.Beetle;
    }

    /// <summary>
    /// Returns the world point the camera should aim at. For a ball this is its root position. For
    /// a beetle it is the centre of the combined bounds of its enabled skinned meshes, which
    /// follows the visible body.
    /// </summary>
    private static Vector3 GetCameraLockTargetPosition(PlaybackEntity? entity)
    {
        if (entity == null || entity.Root == null)
        {
            return Vector3.zero;
        }
        if (entity.Descriptor.Kind == ReplayEntityKind.Ball)
        {
            return entity.Root.transform.position;
        }
        try
        {
            var actor = entity.Root.GetComponent<BeetleActor>();
            BeetleEffectsController? effects = actor != null ? actor.EffectsController : null;
            if (effects != null && effects.SkinnedRenderers != null)
            {
                // The first enabled renderer seeds the bounds; Encapsulate then grows them, so a
                // default zero-size box at the origin never enters the union.
                Bounds bounds = default;
                bool found = false;
                for (int i = 0; i < effects.SkinnedRenderers.Length; i++)
                {
                    SkinnedMeshRenderer? renderer = effects.SkinnedRenderers[i];
                    if (renderer == null || !renderer.enabled) continue;
                    if (!found)
                    {
                        bounds = renderer.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }
                if (found) return bounds.center;
            }
        }
        catch
        {
        }
        // Used when a beetle has no enabled skinned renderer or the lookup throws: a point 0.65
        // units up along the root's own up axis.
        return entity.Root.transform.position + entity.Root.transform.up * 0.65f;
    }

    /// <summary>
    /// Moves the soft lock to the next (direction &gt; 0) or previous valid focus target, wrapping
    /// around the list. Attempts are capped at the list length, so the loop ends even when nothing
    /// qualifies, and the lock is then left unchanged.
    /// </summary>
    private void CycleSoftCameraLockTarget(int direction)
    {
        if (!_softBallLock || _focusEntityIds.Count == 0 || direction == 0) return;
        int focusListIndex = _focusEntityIds.IndexOf(_softBallReplayId);
        for (int attempts = 0; attempts < _focusEntityIds.Count; attempts++)
        {
            // If the current target is not in the list, the walk starts at the first or last
            // entry. Otherwise it steps with wraparound; for example, with 4 entries, index 0 and
            // direction -1 give (0 - 1 + 4) % 4 = 3.
            if (focusListIndex < 0) focusListIndex = direction > 0 ? 0 : _focusEntityIds.Count - 1;
            else focusListIndex = (focusListIndex + direction + _focusEntityIds.Count) % _focusEntityIds.Count;
            int candidateId = _focusEntityIds[focusListIndex];
            if (_entities.TryGetValue(candidateId, out PlaybackEntity? entity) && IsFocusCandidate(entity))
            {
                // Unless automatic ball focus is disabled, a beetle carrying
                // a visible ball hands the soft lock to that ball.
                if (!_disableAutomaticBallFocus && entity.Descriptor.Kind == ReplayEntityKind.Beetle)
                {
                    int heldBallId = FindHeldBall(candidateId);
                    if (heldBallId >= 0 && _entities.TryGetValue(heldBallId, out PlaybackEntity? heldBall) && IsFocusCandidate(heldBall))
                        candidateId = heldBallId;
                }
                _softBallReplayId = candidateId;
                // Applied at once so the camera starts turning toward the new target in this
                // frame.
                ApplySoftBallLockAfterCamera();
                return;
            }
        }
    }

    /// <summary>
    /// Soft lock only works in free-camera mode. It turns the camera toward the target and switches
    /// itself off, with the id cleared, as soon as the target stops being usable.
    /// </summary>
    private void ApplySoftBallLockAfterCamera()
    {
        if (!_softBallLock || CameraMode != ReplayCameraMode.Free || _camera == null) return;
        if (!_entities.TryGetValue(_softBallReplayId, out PlaybackEntity? entity) || entity.Root == null || !entity.Root.activeInHierarchy || entity.BallHiddenByFilter)
        {
            _softBallLock = false;
            _softBallReplayId = -1;
            return;
        }

        if (!IsFocusCandidate(entity))
        {
            _softBallLock = false;
            _softBallReplayId = -1;
            return;
        }

        // This is deliberately a camera orientation aid: only the rotation
        // is eased toward the target, the camera position stays the user's.
        Vector3 target = GetCameraLockTargetPosition(entity);
        Vector3 delta = target - _camera.transform.position;
        if (delta.sqrMagnitude < 0.0001f) return;
        Vector3 viewport = _camera.WorldToViewportPoint(target);
        float offCentre = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f).magnitude;

        Quaternion desired = Quaternion.LookRotation(delta.normalized, Vector3.up);
        // _softBallLockSmoothing maps to a turn rate: 0 gives 16, 1 gives 2.25 and 2 gives 0.9.
        // Lerp clamps its parameter, so values above 2 stay at 0.9.
        float responsiveness = _softBallLockSmoothing <= 1f
            ? Mathf.Lerp(16f, 2.25f, _softBallLockSmoothing)
            : Mathf.Lerp(2.25f, 0.9f, _softBallLockSmoothing - 1f);
        // Ease off near the screen centre so a centred target does not jitter.
        float deadZone = 1f;
        // The dead zone applies only to a target in front of the camera and within 0.075 viewport
        // units of the centre. It scales the blend from 0.06 at the exact centre up to 1 at the
        // edge of that radius.
        if (viewport.z > 0f && offCentre < 0.075f)
        {
            float t = Mathf.Clamp01(offCentre / 0.075f);
            deadZone = Mathf.Lerp(0.06f, 1f, Mathf.SmoothStep(0f, 1f, t));
        }
        // Frame-rate independent easing: at rate 16 and a 1/60 s frame, the blend is 1 - e^-0.267,
        // about 0.23, before the dead zone scales it. Unscaled time keeps the lock working while
        // playback is paused or slowed.
        float blend = (1f - Mathf.Exp(-responsiveness * Mathf.Max(0.0001f, Time.unscaledDeltaTime))) * deadZone;
        Quaternion smoothedLook = Quaternion.Slerp(_camera.transform.rotation, desired, blend);
        _camera.transform.rotation = smoothedLook;
        try
        {
            if (_nativePlayerCamera != null)
            {
                // The native PlayerCamera gets the same rotation so its own look state does not
                // turn the camera back on the next frame.
                _nativePlayerCamera.SetLookRotationInstant(smoothedLook);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called for a goal event while a ball is focused. It records the ball's current position so
    /// the hard lock and the anchor hold still instead of chasing the ball after it scores.
    /// </summary>
    private void FreezeFocusedBallCameraForGoal(ReplayEvent goalEvent)
    {
        if (goalEvent == null || CameraMode != ReplayCameraMode.Focus || _focusIndex < 0 || _focusIndex >= _focusEntityIds.Count)
        {
            return;
        }

        int replayId = _focusEntityIds[_focusIndex];
        if (!_entities.TryGetValue(replayId, out PlaybackEntity? focused) ||
            focused.Root == null ||
            !focused.Root.activeInHierarchy ||
            focused.Descriptor.Kind != ReplayEntityKind.Ball)
        {
            return;
        }

        // Squared distances are compared throughout, so the 25-unit limit is 625 and the 0.25
        // tolerance is in squared units.
        float focusedDistance = (focused.Root.transform.position - (Vector3)goalEvent.Position).sqrMagnitude;
        float closestActiveBallDistance = float.MaxValue;
        foreach (PlaybackEntity entity in _entities.Values)
        {
            if (entity.Descriptor.Kind != ReplayEntityKind.Ball || entity.Root == null || !entity.Root.activeInHierarchy)
            {
                continue;
            }
            closestActiveBallDistance = Mathf.Min(
                closestActiveBallDistance,
                (entity.Root.transform.position - (Vector3)goalEvent.Position).sqrMagnitude);
        }

        // Only the ball nearest the goal event may freeze the camera.
        if (focusedDistance > 25f * 25f || focusedDistance > closestActiveBallDistance + 0.25f)
        {
            return;
        }

        _focusAnchorFrozenAfterGoal = true;
        _frozenFocusReplayId = replayId;
        _frozenFocusedBallPosition = focused.Root.transform.position;
    }

    /// <summary>
    /// Clears the goal freeze; -1 means no frozen replay id.
    /// </summary>
    private void ClearFocusedGoalFreeze()
    {
        _focusAnchorFrozenAfterGoal = false;
        _frozenFocusReplayId = -1;
        _frozenFocusedBallPosition = Vector3.zero;
    }

    /// <summary>
    /// Linear search that maps a hit transform, or any of its children, to the first playback
    /// entity whose root contains it; returns null if none does.
    /// </summary>
    private PlaybackEntity? FindPlaybackEntity(Transform? transform)
    {
        if (transform == null) return null;
        foreach (PlaybackEntity entity in _entities.Values)
        {
            if (entity.Root == null) continue;
            Transform entityTransform = entity.Root.transform;
            if (transform == entityTransform || transform.IsChildOf(entityTransform))
            {
                return entity;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the replay id of the ball a beetle holds, or -1. The beetle's current state must
    /// carry the HasBall flag.
    /// </summary>
    private int FindHeldBall(int beetleReplayId)
    {
        ReplayEntityDescriptor? beetleDescriptor = FindDescriptor(beetleReplayId);
        if (beetleDescriptor == null || beetleDescriptor.Kind != ReplayEntityKind.Beetle ||
            !TryGetCurrentState(beetleReplayId, out ReplayEntityState beetleState) ||
            (beetleState.Flags & ReplayEntityFlags.HasBall) == 0)
        {
            return -1;
        }

        int bestBall = -1;
        float bestDistance = float.MaxValue;
        // Without an explicit owner, the nearest ball by squared position distance is remembered
        // while looping.
        for (int i = 0; i < _data!.Entities.Count; i++)
        {
            ReplayEntityDescriptor ballDescriptor = _data.Entities[i];
            if (ballDescriptor.Kind != ReplayEntityKind.Ball ||
                !TryGetCurrentState(ballDescriptor.ReplayId, out ReplayEntityState ballState))
            {
                continue;
            }
            // Format 5 and later record which beetle a ball belongs to.
            if (_data.FormatVersion >= 5 && ballState.AbilityTargetReplayId == beetleReplayId)
            {
                return ballDescriptor.ReplayId;
            }
            float distance = (ballState.Position - beetleState.Position).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestBall = ballDescriptor.ReplayId;
            }
        }
        // Otherwise fall back to the nearest ball within 8 units.
        return bestDistance <= 8f * 8f ? bestBall : -1;
    }

    /// <summary>
    /// Chooses a ball from the current state set _statesA to stand in for a missing ball. Only
    /// other balls within 25 units qualify, and the lowest score wins.
    /// </summary>
    private int FindReplacementBall(PlaybackEntity missing)
    {
        if (missing == null || missing.Root == null || _data == null)
        {
            return -1;
        }

        Vector3 missingPosition = missing.Root.transform.position;
        int best = -1;
        float bestScore = float.MaxValue;
        foreach (KeyValuePair<int, ReplayEntityState> pair in _statesA)
        {
            ReplayEntityDescriptor? descriptor = FindDescriptor(pair.Key);
            if (descriptor == null || descriptor.Kind != ReplayEntityKind.Ball || pair.Key == missing.Descriptor.ReplayId)
            {
                continue;
            }
            float distance = ((Vector3)pair.Value.Position - missingPosition).sqrMagnitude;
            if (distance > 25f * 25f)
            {
                continue;
            }
            // Balls of size 5 or more within 6 units get a 1000 bonus, so they beat any smaller
            // nearby ball. Example: a size-5 ball at distance 5 scores 25 - 1000 = -975, which
            // wins over a size-3 ball at distance 2 scoring 4.
            float score = distance - (pair.Value.BallSize >= 5 && distance <= 6f * 6f ? 1000f : 0f);
            if (score < bestScore)
            {
                bestScore = score;
                best = pair.Key;
            }
        }
        return best;
    }

    /// <summary>
    /// Reconciles replay focus state with whatever the native spectator actor has locked, which can
    /// change through the game's own input. It sets CameraMode, _focusIndex and the anchor to match
    /// that lock.
    /// </summary>
    private void SyncNativeSpectatorFocus()
    {
        if (!FreeCamera || _spectatorActor == null)
        {
            return;
        }

        ICameraTarget? lockedTarget = null;
        try
        {
            // The locked target is read straight from the native field; an interop failure counts
            // the same as having no lock.
            lockedTarget = _spectatorActor._lockedTarget;
        }
        catch
        {
        }
        if (lockedTarget == null)
        {
            if (CameraMode == ReplayCameraMode.Focus)
            {
                // After a goal the frozen focus view is kept; any other loss
                // of the lock falls back to free-look.
                if (_focusAnchorFrozenAfterGoal)
                {
                    ConfigureFocusedCameraView();
                    return;
                }
                ClearFocusedGoalFreeze();
                CameraMode = ReplayCameraMode.Free;
                _focusIndex = -1;
                _focusCameraAnchorReplayId = -1;
            }
            // Free-look view settings are reapplied whenever there is no lock, whether or not
            // focus mode was just left.
            ConfigureFreeCameraView();
            return;
        }

        Transform? lockedTransform = null;
        try
        {
            lockedTransform = lockedTarget.transform;
        }
        catch
        {
        }
        if (lockedTransform == null)
        {
            return;
        }

        int focusIndex = -1;
        // Maps the locked transform back to its position in the focus list; a lock on something
        // outside that list leaves the state unchanged.
        for (int i = 0; i < _focusEntityIds.Count; i++)
        {
            if (!_entities.TryGetValue(_focusEntityIds[i], out PlaybackEntity? entity) || entity.Root == null)
            {
                continue;
            }
            if (lockedTransform == entity.Root.transform || lockedTransform.IsChildOf(entity.Root.transform))
            {
                focusIndex = i;
                break;
            }
        }
        if (focusIndex < 0)
        {
            return;
        }

        int focusId = _focusEntityIds[focusIndex];
        if (_entities.TryGetValue(focusId, out PlaybackEntity? currentEntity) && !IsFocusCandidate(currentEntity))
        {
            // The locked target is no longer a valid focus target; switch to
            // the visible target nearest the screen centre.
            int visibleTargetId = FindBestVisibleTargetForSoftLock();
            // FocusReplayEntity relocks the native actor and rebinds the anchor itself, so this
            // pass stops here.
            if (visibleTargetId >= 0) FocusReplayEntity(visibleTargetId);
            return;
        }
        // A freeze belongs to one ball; moving the lock to another target drops it.
        if (_focusAnchorFrozenAfterGoal && focusId != _frozenFocusReplayId)
        {
            ClearFocusedGoalFreeze();
        }

        int heldBallId = !_disableAutomaticBallFocus ? FindHeldBall(focusId) : -1;
        if (heldBallId >= 0)
        {
            // Follow the ball the focused beetle is carrying.
            int heldBallFocusIndex = _focusEntityIds.IndexOf(heldBallId);
            if (heldBallFocusIndex >= 0 && _entities.TryGetValue(heldBallId, out PlaybackEntity? heldBall))
            {
                try
                {
                    var dungBall = heldBall.Root.GetComponent<DungBall>();
                    var ballTarget = dungBall != null ? dungBall.TryCast<ICameraTarget>() : null;
                    if (ballTarget != null)
                    {
                        _spectatorActor.LockTarget(ballTarget);
                    }
                }
                catch
                {
                }
                // The focus index moves to the ball only if the ball is in the focus list;
                // otherwise the beetle stays focused.
                focusIndex = heldBallFocusIndex;
                focusId = heldBallId;
            }
        }

        _focusIndex = focusIndex;
        CameraMode = ReplayCameraMode.Focus;
        ConfigureFocusedCameraView();
        // force is false, so the anchor cuts only when the target or its height changed; otherwise
        // the smoothed movement carries on.
        if (!_focusAnchorFrozenAfterGoal) BindFocusCameraAnchor(focusId, false);
    }

    /// <summary>
    /// Switches the green-screen effect on or off for the replay camera. Goal scenery is kept when
    /// there is no mod instance or its setting asks for it.
    /// </summary>
    public void ToggleGreenScreen()
    {
        if (IsActive)
        {
            _chroma.Toggle(_camera, BeetleballReplayMod.Instance == null || BeetleballReplayMod.Instance!.KeepGoalScenery,
                !_hideGoalsInGreenScreen);
            RefreshBallOutlines();
        }
    }

    public void ToggleGoalsInGreenScreen()
    {
        if (!IsActive) return;
        _hideGoalsInGreenScreen = !_hideGoalsInGreenScreen;
        // The goal visibility option is read only by Enable, so an active green screen is rebuilt
        // to apply it; when green screen is off, only the flag changes.
        if (_chroma.Enabled)
        {
            _chroma.Disable();
            _chroma.Enable(_camera, BeetleballReplayMod.Instance == null || BeetleballReplayMod.Instance!.KeepGoalScenery,
                !_hideGoalsInGreenScreen);
            RefreshBallOutlines();
        }
    }

    /// <summary>
    /// Rebuilds an active green screen so changed mod options take effect.
    /// </summary>
    public void RefreshGreenScreenOptions()
    {
        if (!IsActive || !_chroma.Enabled) return;
        _chroma.Disable();
        _chroma.Enable(_camera, BeetleballReplayMod.Instance == null || BeetleballReplayMod.Instance!.KeepGoalScenery,
            !_hideGoalsInGreenScreen);
        RefreshBallOutlines();
    }

    /// <summary>
    /// Creates the hidden anchor object once. HideAndDontSave keeps it out of the hierarchy and out
    /// of saved scenes; Exit destroys it.
    /// </summary>
    private void EnsureFocusCameraAnchor()
    {
        if (_focusCameraAnchor != null) return;
        _focusCameraAnchor = new GameObject("BeetleballReplay_FocusCameraAnchor");
        _focusCameraAnchor.hideFlags = HideFlags.HideAndDontSave;
    }

    /// <summary>
    /// Points the native camera at the anchor for an entity. The anchor is re-seated with a hard
    /// cut when the entity, its camera target height or the force flag says the tracking binding is
    /// new.
    /// </summary>
    private void BindFocusCameraAnchor(int replayId, bool force)
    {
        if (_nativePlayerCamera == null || !_entities.TryGetValue(replayId, out PlaybackEntity? entity) || entity.Root == null)
        {
            return;
        }
        EnsureFocusCameraAnchor();

        float height = 0f;
        try
        {
            var beetle = entity.Root.GetComponent<BeetleActor>();
            var ball = entity.Root.GetComponent<DungBall>();
            var target = beetle != null ? beetle.TryCast<ICameraTarget>() :
                ball != null ? ball.TryCast<ICameraTarget>() : null;
            if (target != null)
            {
                // The camera target height comes from the game's own target, with 0 if none is
                // found or the lookup throws.
                height = target.CameraTargetHeight;
            }
        }
        catch
        {
        }

        bool identityChanged = _focusCameraAnchorReplayId != replayId ||
            Mathf.Abs(_focusCameraAnchorHeight - height) > 0.0001f;
        _focusCameraAnchorReplayId = replayId;
        _focusCameraAnchorHeight = height;
        if (identityChanged || force)
        {
            // Never drag/slide from Beetle A to Beetle B when the user cycles
            // focus. The first pose for a replay identity is always an exact
            // cut, matching the active target instead of choreographing it.
            _focusAnchorInitialized = false;
        }
        // The position update runs on every call, so an unchanged binding still follows the
        // entity.
        UpdateFocusCameraAnchorPosition(entity);

        if (identityChanged || force)
        {
            try
            {
                // SetTrackingTarget is called only on a new binding; the anchor transform stays
                // the same object afterwards and simply moves.
                _nativePlayerCamera.SetTrackingTarget(_focusCameraAnchor!.transform, _focusCameraAnchorHeight, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Per-frame anchor update for the focused entity, which rebinds with a cut if the focus has
    /// moved to another id.
    /// </summary>
    private void UpdateFocusCameraAnchor()
    {
        // After a goal the anchor stays where it is until the freeze is cleared.
        if (_focusAnchorFrozenAfterGoal) return;
        if (!CanOffsetFocusedCamera || _nativePlayerCamera == null || _focusIndex < 0 || _focusIndex >= _focusEntityIds.Count)
        {
            return;
        }
        int replayId = _focusEntityIds[_focusIndex];
        if (!_entities.TryGetValue(replayId, out PlaybackEntity? entity) || entity.Root == null)
        {
            return;
        }
        if (_focusCameraAnchorReplayId != replayId)
        {
            BindFocusCameraAnchor(replayId, true);
            return;
        }
        UpdateFocusCameraAnchorPosition(entity);
    }

    private void UpdateFocusCameraAnchorPosition(PlaybackEntity entity)
    {
        if (_focusCameraAnchor == null || entity == null || entity.Root == null)
        {
            return;
        }
        Transform reference = entity.Root.transform;
        // The offset is in the entity's local axes (x right, y up, z forward), so the anchor turns
        // with the target. For example, offset (0, 1, -2) keeps it 1 unit above and 2 behind.
        Vector3 offset = reference.right * _focusCameraOffset.x +
            reference.up * _focusCameraOffset.y +
            reference.forward * _focusCameraOffset.z;
        Vector3 desiredPosition = reference.position + offset;
        Quaternion desiredRotation = reference.rotation;
        // Smoothing applies only after the first exact placement and not while paused; otherwise
        // the anchor snaps and its velocity is reset.
        if (_focusOffsetSmoothing && _focusAnchorInitialized && !IsPaused)
        {
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // SmoothDamp state is deliberately cleared whenever a fresh anchor
            // reference is established, so a manually cycled ball/beetle cannot
            // inherit velocity from the other entity as its own anchor.
            _focusCameraAnchor.transform.position = Vector3.SmoothDamp(
                _focusCameraAnchor.transform.position,
                desiredPosition,
                ref _focusAnchorVelocity,
                0.11f,
                Mathf.Infinity,
                dt);
            // Rotation eases at rate 12 per second, using the same exponential form as the soft
            // lock.
            _focusCameraAnchor.transform.rotation = Quaternion.Slerp(
                _focusCameraAnchor.transform.rotation,
                desiredRotation,
                1f - Mathf.Exp(-12f * dt));
        }
        else
        {
            _focusCameraAnchor.transform.position = desiredPosition;
            _focusCameraAnchor.transform.rotation = desiredRotation;
            _focusAnchorVelocity = Vector3.zero;
        }
        // From here on, later calls may smooth until a rebind clears this flag.
        _focusAnchorInitialized = true;
    }

    internal bool IsNativeReplaySpectator(SpectatorActor? actor)
    {
        // Compares native object pointers, so two different interop wrappers of the same spectator
        // still match.
        return actor != null && _spectatorActor != null && actor.Pointer == _spectatorActor.Pointer;
    }

    internal void ApplyPostNativeNametagLayout(PlayerNametagsController? controller)
    {
        if (IsActive)
        {
            _nativeUI.ApplyPostNativeNametagLayout(controller);
        }
    }

    /// <summary>
    /// Runs the game's own spectator movement for the replay spectator only. This happens in free
    /// camera or recorded free-look, and not while the menu is open.
    /// </summary>
    internal void RunNativeSpectatorMovement(SpectatorActor? actor)
    {
        if (!IsNativeReplaySpectator(actor) || _menuOpen || (!FreeCamera && !_recordedFreeLook))
        {
            return;
        }
        // Speed is set before Move so this frame already uses the replay's movement speed.
        ApplyNativeSpectatorMovementSpeed();
        actor!.Move();
        if (!_reportedNativeSpectatorMovement)
        {
            // The message is logged only once per replay session; Exit clears the flag.
            _reportedNativeSpectatorMovement = true;
            MelonLogger.Msg("Replay free camera is running Beetleball SpectatorActor.Move with the native PlayerCamera pipeline.");
        }
    }

    /// <summary>
    /// Ends playback and does nothing if no replay is loaded. Scene and global effects are undone
    /// first, then replay objects are released and destroyed, then every setting returns to its
    /// default. Finally the return scene loads if one is set and loadReturnScene is true.
    /// </summary>
    public void Exit(bool loadReturnScene = true)
    {
        if (_data == null) return;
        StopRapidCosmeticChange(false);

        // Replay visuals are transient presentation state. Undo global and
        // scene-level side effects of the replay immediately.
        _chroma.Disable();
        if (_goalColoursSwapped)
        {
            _goalColoursSwapped = false;
            // The flag is cleared before ApplyGoalColourMode so that call applies the normal goal
            // colours.
            ApplyGoalColourMode();
        }
        _nativeUI.Cleanup(this);
        StopAllLoopingSounds();
        StopAllReplayOwnedAudioEmitters();
        RestoreReplayTimedEffects();

        // Never leave a Beetleball match subscribed to the replay spectator.
        try
        {
            // The local actor is put back only if it is still the replay spectator, so a change
            // made elsewhere is left alone.
            if (NetworkActor.LocalActor == _spectatorActor)
            {
                NetworkActor.LocalActor = _previousLocalActor;
            }
        }
        catch
        {
        }
        ClearNativeReplayCameraOverride();
        SetNativeCameraEnabled(true);
        RestoreNativeCameraDefaults();
        UnityEngine.Cursor.lockState = CursorLockMode.None;
        UnityEngine.Cursor.visible = true;

        foreach (PlaybackEntity entity in _entities.Values)
        {
            ReleasePlaybackEntity(entity);
        }
        // This log runs before the descriptor map is cleared below, since it reports that map's
        // size.
        MelonLogger.Msg("Replay playback entity peak: " + _peakLiveEntityCount + " live clones/scene objects from " + _descriptorsByReplayId.Count + " historical descriptors.");
        // The camera object is destroyed only when this playback created it; a borrowed camera is
        // left in place.
        if (_ownsCamera && _cameraObject != null)
        {
            UnityEngine.Object.Destroy(_cameraObject);
        }
        if (_spectatorRoot != null)
        {
            UnityEngine.Object.Destroy(_spectatorRoot);
        }
        if (_focusCameraAnchor != null)
        {
            UnityEngine.Object.Destroy(_focusCameraAnchor);
        }
        _entities.Clear();
        _descriptorsByReplayId.Clear();
        _prefabsByHash.Clear();
        _statesA.Clear();
        _statesB.Clear();
        _ballInteractionTimes.Clear();
        _ballFirstSeenTimes.Clear();
        _ballFirstGoldTimes.Clear();
        _reportedEntityErrors.Clear();
        _staleEntityIds.Clear();
        _chromaProtectedRoots.Clear();
        _camera = null;
        _cameraObject = null;
        _spectatorActor = null;
        _spectatorRoot = null;
        _focusCameraAnchor = null;
        _focusCameraAnchorReplayId = -1;
        _focusCameraAnchorHeight = 0f;
        // The settings below return to their defaults, so a later replay does not inherit this
        // session's options.
        _cameraPathRunning = false;
        _previousLocalActor = null;
        _recordedFreeLook = false;
        _reportedNativeSpectatorMovement = false;
        _nativePlayerCamera = null;
        _nativeCameraPipeline.Clear();
        _ownsCamera = false;
        _sceneLoading = false;
        _loadingCompletePredicate = null;
        _sourcePath = string.Empty;
        _playerNameColoursSwapped = false;
        _goalColoursSwapped = false;
        _goalSplashEnabled = true;
        _hideOwnNameInRecordedCamera = true;
        _showNametagClassIcons = false;
        _showPlayerTeamOutlines = true;
        _focusOffsetSmoothing = false;
        _focusAnchorInitialized = false;
        CustomSpeedActive = false;
        _hideGoalsInGreenScreen = false;
        _hideInactiveGoldBalls = false;
        _goldBallsOnly = false;
        _ballHardLock = false;
        _softBallLock = false;
        _softBallReplayId = -1;
        _disableAutomaticBallFocus = false;
        _ballsOnlyFocus = false;
        _suddenDeathStartTime = float.PositiveInfinity;
        _recordedViewerTeam = 0;
        ClearFocusedGoalFreeze();
        _data = null;
        _statesPrevious.Clear();
        _statesNext.Clear();
        _rapidCosmetics = null;
        _cosmeticAssetCache.Clear();
        _smoothedCameraLookInitialized = false;
        // Request a memory cleanup now that the replay references are dropped.
        BeetleballReplayMod.Instance?.RequestMemoryCleanup();

        // Scene loading comes last, after every replay object and reference has been released.
        if (loadReturnScene && !string.IsNullOrEmpty(_returnScene))
        {
            SceneManager.LoadScene(_returnScene);
        }
    }
}
