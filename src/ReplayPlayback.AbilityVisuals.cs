using Il2Cpp;
using MelonLoader;
using System;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.VFX;

namespace BeetleballReplayMod
{
    internal sealed partial class ReplayPlayback
    {
        /// <summary>
        /// Hides the recorded local player's beetle and the ball it holds while that player aims a
        /// ball in the recorded camera view. What was applied is kept in AimTranslucencyActive and
        /// AimHiddenBallReplayId so a later call can undo it. Entities that are not the local
        /// player are left untouched.
        /// </summary>
        private void ApplyRecordedAimTranslucency(PlaybackEntity entity, BeetleActor beetle, ReplayEntityState state)
        {
            if (entity == null ||
                beetle == null ||
                state == null ||
                !entity.Descriptor.IsLocalPlayer)
            {
                return;
            }

            // All four conditions must hold: recorded camera mode, no free look, the saved
            // TranslucentBalls setting, and the AimingBall flag in this sample.
            bool shouldHideBeetle = CameraMode == ReplayCameraMode.Recorded &&
                                    !_recordedFreeLook &&
                                    SavedSettings.TranslucentBalls &&
                                    (state.Flags & ReplayEntityFlags.AimingBall) != 0;
            // -1 means no ball. FindHeldBall is consulted only when hiding is wanted, so a
            // non-hiding state always stores -1.
            int heldBallReplayId = shouldHideBeetle
                ? FindHeldBall(entity.Descriptor.ReplayId)
                : -1;
            // Returns early when nothing changed since the last call. For example, hiding with
            // ball 7 held on two consecutive samples does nothing the second time.
            if (shouldHideBeetle == entity.AimTranslucencyActive &&
                heldBallReplayId == entity.AimHiddenBallReplayId)
            {
                return;
            }

            // Restore the previously hidden ball before hiding another one.
            if (entity.AimHiddenBallReplayId >= 0 &&
                _entities.TryGetValue(entity.AimHiddenBallReplayId, out PlaybackEntity previousBall) &&
                previousBall.Root != null)
            {
                // Engine errors from the old ball are swallowed, so the beetle and new ball are
                // still updated below.
                try
                {
                    DungBall previousDungBall = previousBall.Root.GetComponent<DungBall>();
                    if (previousDungBall != null)
                    {
                        previousDungBall.HideBall(false);
                    }
                }
                catch
                {
                }
            }

            try
            {
                if (beetle.EffectsController != null)
                {
                    // Passing false when hiding ends shows the beetle again. This is how the
                    // translucency is undone.
                    beetle.EffectsController.HideBeetle(shouldHideBeetle);
                }
            }
            catch
            {
            }

            // Example: if the held ball changes from 7 to 9 while aiming, ball 7 was shown again
            // above and ball 9 is hidden here.
            if (shouldHideBeetle &&
                heldBallReplayId >= 0 &&
                _entities.TryGetValue(heldBallReplayId, out PlaybackEntity heldBall) &&
                heldBall.Root != null)
            {
                try
                {
                    DungBall heldDungBall = heldBall.Root.GetComponent<DungBall>();
                    if (heldDungBall != null)
                    {
                        heldDungBall.HideBall(true);
                    }
                }
                catch
                {
                }
            }

            // Stored even when the engine calls above threw, so the next call compares against the
            // requested state, not the achieved one.
            entity.AimTranslucencyActive = shouldHideBeetle;
            entity.AimHiddenBallReplayId = heldBallReplayId;
        }

        /// <summary>
        /// Collects the recorded local entity's renderers into ScopedRenderers and, at the same
        /// index, each renderer's enabled flag at caching time into ScopedRendererDefaults. The two
        /// lists are appended to in the same iteration, so entry i of the defaults always belongs
        /// to renderer i.
        /// </summary>
        private void CacheScopeRenderers(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null || !IsRecordedLocalEntity(entity.Descriptor))
            {
                return;
            }

            try
            {
                // The true argument includes inactive children, so renderers under currently
                // disabled objects are cached as well.
                BeetleClass_Cyborg cyborg = entity.Root.GetComponentInChildren<BeetleClass_Cyborg>(true);
                Renderer[] renderers = entity.Root.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    // Trail renderers are never cached.
                    if (renderer == null || renderer is TrailRenderer)
                    {
                        continue;
                    }

                    // Cyborg's laser effects are renderers, but they are cosmetic and must
                    // never leak into the first-person overlay.
                    if (cyborg != null &&
                        ((cyborg.laserEffect != null &&
                          renderer.transform.IsChildOf(cyborg.laserEffect.transform)) ||
                         (cyborg.laserAimLineEffect != null &&
                          renderer.transform.IsChildOf(cyborg.laserAimLineEffect)) ||
                         (cyborg.ballLaserAimLineEffect != null &&
                          renderer.transform.IsChildOf(cyborg.ballLaserAimLineEffect))))
                    {
                        continue;
                    }

                    // Renderer and default are added together, so a skipped renderer leaves both
                    // lists unchanged and aligned.
                    entity.ScopedRenderers.Add(renderer);
                    entity.ScopedRendererDefaults.Add(renderer.enabled);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a screen-space copy of a beetle's Cyborg scope UI and locates the scope
        /// animator's data in the recorded animator samples. If the animator is not found, both
        /// sample offsets are set to -1. ApplyRecordedCyborgScopeAnimator treats -1 as having no
        /// recorded data, which sends the caller to the fallback animator.
        /// </summary>
        private static void PrepareCyborgScopePresentation(PlaybackEntity entity)
        {
            if (entity == null ||
                entity.Root == null ||
                entity.Descriptor == null ||
                entity.Descriptor.Kind != ReplayEntityKind.Beetle)
            {
                return;
            }

            BeetleClass_Cyborg cyborg = null;
            try
            {
                cyborg = entity.Root.GetComponentInChildren<BeetleClass_Cyborg>(true);
            }
            catch
            {
            }
            // Beetles without a Cyborg component, or Cyborgs without a scope animator, get no
            // overlay, and their overlay fields stay unset.
            if (cyborg == null || cyborg.scopeAnimator == null)
            {
                return;
            }

            // Locate the scope animator among the recorded animators and the
            // offsets of its samples in the recorded animation data.
            Animator sourceAnimator = cyborg.scopeAnimator;
            // Offsets are running sums over the animators before the match: layer counts
            // (negatives count as 0) go into the animation offset and parameter counts into the
            // parameter offset. Example: animators with 2 layers and 3 parameters, then 1 layer
            // and 4 parameters, before the scope at index 2 give offsets 3 and 7.
            entity.CyborgScopeAnimatorIndex = -1;
            entity.CyborgScopeAnimationSampleOffset = 0;
            entity.CyborgScopeParameterSampleOffset = 0;
            for (int i = 0; i < entity.Descriptor.Animators.Count; i++)
            {
                // Live animators are matched to the scope by native pointer. Descriptor entries
                // past the end of entity.Animators compare as null and never match, but they still
                // add to the offsets.
                Animator candidate = i < entity.Animators.Count ? entity.Animators[i] : null;
                if (candidate != null &&
                    candidate.Pointer == sourceAnimator.Pointer)
                {
                    entity.CyborgScopeAnimatorIndex = i;
                    break;
                }
                entity.CyborgScopeAnimationSampleOffset +=
                    Mathf.Max(0, entity.Descriptor.Animators[i].LayerCount);
                entity.CyborgScopeParameterSampleOffset +=
                    entity.Descriptor.Animators[i].Parameters.Count;
            }
            // When no animator matched, both offsets become -1 so they cannot be used as indices.
            if (entity.CyborgScopeAnimatorIndex < 0)
            {
                entity.CyborgScopeAnimationSampleOffset = -1;
                entity.CyborgScopeParameterSampleOffset = -1;
            }

            try
            {
                // The clone is detached from any parent, so it no longer follows the beetle's
                // transform hierarchy.
                GameObject overlay = UnityEngine.Object.Instantiate<GameObject>(sourceAnimator.gameObject);
                overlay.name = "Replay_CyborgScopeOverlay";
                overlay.transform.SetParent(null, false);
                overlay.SetActive(true);

                Animator overlayAnimator = overlay.GetComponent<Animator>();
                if (overlayAnimator == null)
                {
                    // Without an Animator the clone cannot be driven, so it is destroyed and no
                    // overlay fields are assigned.
                    UnityEngine.Object.Destroy(overlay);
                    return;
                }

                overlayAnimator.enabled = true;
                overlayAnimator.applyRootMotion = false;
                // AlwaysAnimate keeps the animator evaluating even when it is not visible, which
                // manual stepping relies on.
                overlayAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Playback advances the animator manually.
                overlayAnimator.speed = 0f;

                Canvas overlayCanvas = overlay.GetComponent<Canvas>();
                if (overlayCanvas != null)
                {
                    // The canvas starts hidden. ApplyCyborgScopeOverlayPresentation enables it
                    // only in the recorded first-person view. Sorting order 100 draws it above
                    // overlay canvases with a lower order.
                    overlayCanvas.enabled = false;
                    overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    overlayCanvas.sortingOrder = 100;
                }
                CanvasScaler overlayScaler = overlay.GetComponent<CanvasScaler>();
                if (overlayScaler != null)
                {
                    overlayScaler.enabled = true;
                }
                CanvasGroup overlayGroup = overlay.GetComponent<CanvasGroup>();
                if (overlayGroup != null)
                {
                    overlayGroup.enabled = true;
                }
                // Every UI graphic in the clone, including inactive ones, is switched on, so
                // visibility is decided only by the canvas and the animator.
                UnityEngine.UI.Graphic[] overlayGraphics = overlay.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
                for (int i = 0; i < overlayGraphics.Length; i++)
                {
                    if (overlayGraphics[i] != null)
                    {
                        overlayGraphics[i].enabled = true;
                    }
                }

                entity.CyborgScopeOverlayRoot = overlay;
                entity.CyborgScopeOverlayAnimator = overlayAnimator;
                // The beetle's own scope canvas is disabled, so only the overlay copy draws the
                // scope.
                entity.CyborgScopeSourceCanvas = sourceAnimator.GetComponent<Canvas>();
                if (entity.CyborgScopeSourceCanvas != null)
                {
                    entity.CyborgScopeSourceCanvas.enabled = false;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not prepare the Cyborg scope overlay: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-frame update of the scope overlay while blending from stateA toward stateB by alpha.
        /// It recreates the overlay if needed and applies recorded animator samples, falling back
        /// to time-stepped animation when those are unusable. The canvas is shown only for the
        /// recorded player's first-person view.
        /// </summary>
        private void ApplyCyborgScopeOverlayPresentation(
            PlaybackEntity entity,
            ReplayEntityState stateA,
            ReplayEntityState stateB,
            float alpha)
        {
            if (entity == null || entity.Root == null || stateA == null)
            {
                return;
            }

            // Rebuild the overlay lazily if it is missing or was destroyed.
            if (entity.CyborgScopeOverlayAnimator == null || entity.CyborgScopeOverlayRoot == null)
            {
                PrepareCyborgScopePresentation(entity);
            }
            Animator animator = entity.CyborgScopeOverlayAnimator;
            if (animator == null || entity.CyborgScopeOverlayRoot == null)
            {
                return;
            }

            // Format version 5 and later record a dedicated CyborgScope flag, while earlier data
            // uses the general Aiming flag. This value is only used by the fallback path.
            bool aimingScope = _data != null && _data.FormatVersion >= 5
                ? (stateA.ExtendedFlags & ReplayExtendedFlags.CyborgScope) != 0
                : (stateA.Flags & ReplayEntityFlags.Aiming) != 0;
            bool visible = IsRecordedLocalEntity(entity.Descriptor) &&
                           CameraMode == ReplayCameraMode.Recorded &&
                           !_recordedFreeLook;

            try
            {
                // The root and animator are switched on every frame before any sample is applied.
                entity.CyborgScopeOverlayRoot.SetActive(true);
                animator.enabled = true;
                // A missing stateB falls back to stateA, which holds stateA's pose without
                // interpolation.
                if (!ApplyRecordedCyborgScopeAnimator(
                    entity,
                    animator,
                    stateA,
                    stateB ?? stateA,
                    alpha))
                {
                    ApplyFallbackCyborgScopeAnimator(entity, animator, aimingScope);
                }

                Canvas canvas = animator.GetComponent<Canvas>();
                if (canvas != null)
                {
                    // The canvas follows the camera condition, not the aiming flag; the animator
                    // state decides what the scope shows.
                    canvas.enabled = visible;
                }
                CanvasScaler scaler = animator.GetComponent<CanvasScaler>();
                if (scaler != null)
                {
                    scaler.enabled = true;
                }
                CanvasGroup group = animator.GetComponent<CanvasGroup>();
                if (group != null)
                {
                    group.enabled = true;
                }
                UnityEngine.UI.Graphic[] graphics = animator.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    if (graphics[i] != null)
                    {
                        graphics[i].enabled = true;
                    }
                }
                if (entity.CyborgScopeSourceCanvas != null)
                {
                    // The source canvas is disabled again on every update, so only the overlay
                    // draws even if the source canvas was re-enabled elsewhere.
                    entity.CyborgScopeSourceCanvas.enabled = false;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not update the Cyborg scope overlay: " + ex.Message);
            }
        }

        /// <summary>
        /// Reproduces the recorded scope animator state on the overlay animator. Parameters are set
        /// from stateA, with floats interpolated toward stateB. Each layer is then played at the
        /// recorded state and time, plus a cross-fade where a transition applies. Returns true only
        /// if at least one layer was applied; false tells the caller to use the fallback.
        /// </summary>
        private static bool ApplyRecordedCyborgScopeAnimator(
            PlaybackEntity entity,
            Animator animator,
            ReplayEntityState stateA,
            ReplayEntityState stateB,
            float alpha)
        {
            int animatorIndex = entity.CyborgScopeAnimatorIndex;
            int animationOffset = entity.CyborgScopeAnimationSampleOffset;
            int parameterOffset = entity.CyborgScopeParameterSampleOffset;
            // Negative offsets come from PrepareCyborgScopePresentation when the scope animator
            // was not found.
            if (animatorIndex < 0 ||
                animationOffset < 0 ||
                parameterOffset < 0 ||
                animatorIndex >= entity.Descriptor.Animators.Count)
            {
                return false;
            }

            ReplayAnimatorDescriptor descriptor = entity.Descriptor.Animators[animatorIndex];
            for (int p = 0; p < descriptor.Parameters.Count; p++)
            {
                // AnimatorParameters is one flat list covering all recorded animators, and the
                // scope's parameters start at parameterOffset. Indices past the end of stateA's
                // list are skipped, so the animator keeps its current value for them.
                int index = parameterOffset + p;
                if (index >= stateA.AnimatorParameters.Count)
                {
                    continue;
                }
                ReplayAnimatorParameterDescriptor parameter = descriptor.Parameters[p];
                float value = stateA.AnimatorParameters[index];
                try
                {
                    // Stored type numbers are cast straight to Unity's
                    // AnimatorControllerParameterType.
                    AnimatorControllerParameterType type =
                        (AnimatorControllerParameterType)parameter.Type;
                    if (type == AnimatorControllerParameterType.Float)
                    {
                        // Float parameters are interpolated between samples.
                        if (index < stateB.AnimatorParameters.Count)
                        {
                            value = Mathf.Lerp(
                                value,
                                stateB.AnimatorParameters[index],
                                alpha);
                        }
                        animator.SetFloat(parameter.NameHash, value);
                    }
                    else if (type == AnimatorControllerParameterType.Int)
                    {
                        // Integer parameters are stored as floats and rounded, so 2.6 becomes 3.
                        animator.SetInteger(
                            parameter.NameHash,
                            Mathf.RoundToInt(value));
                    }
                    else
                    {
                        // Bool and any other type are on when the stored value is at least 0.5.
                        // For example, 1.0 gives true and 0.4 gives false.
                        animator.SetBool(parameter.NameHash, value >= 0.5f);
                    }
                }
                catch
                {
                }
            }

            bool changed = false;
            // Animations is one flat list with one sample per layer, and the scope's layers start
            // at animationOffset.
            for (int layer = 0; layer < descriptor.LayerCount; layer++)
            {
                int sampleIndex = animationOffset + layer;
                if (sampleIndex < 0 || sampleIndex >= stateA.Animations.Count)
                {
                    continue;
                }
                ReplayAnimatorSample a = stateA.Animations[sampleIndex];
                // An invalid sample leaves that layer as it was.
                if (!a.Valid)
                {
                    continue;
                }
                // If stateB has no valid sample at this index, b is a copy of a and nothing is
                // interpolated.
                bool haveB = sampleIndex < stateB.Animations.Count &&
                             stateB.Animations[sampleIndex].Valid;
                ReplayAnimatorSample b = haveB
                    ? stateB.Animations[sampleIndex]
                    : a;
                float currentTime = a.NormalizedTime;
                // Time is interpolated only when both samples are in the same state. Otherwise a's
                // time is used and the change is handled as a transition below.
                if (haveB && b.FullPathHash == a.FullPathHash)
                {
                    currentTime = InterpolateNormalizedTime(
                        a.NormalizedTime,
                        b.NormalizedTime,
                        alpha);
                }
                float layerWeight = haveB
                    ? Mathf.Lerp(a.LayerWeight, b.LayerWeight, alpha)
                    : a.LayerWeight;

                bool hasTransition = false;
                int nextPathHash = 0;
                float nextTime = 0f;
                float transitionTime = 0f;
                // Four cases: a is mid-transition; b starts a transition out of a's state; b is in
                // a different state with no transition recorded; or none of these, in which case
                // no cross-fade happens.
                if (a.InTransition && a.NextFullPathHash != 0)
                {
                    hasTransition = true;
                    nextPathHash = a.NextFullPathHash;
                    nextTime = a.NextNormalizedTime;
                    transitionTime = a.TransitionNormalizedTime;
                    // Both samples are in the same transition, so its progress is interpolated.
                    if (haveB &&
                        b.InTransition &&
                        b.FullPathHash == a.FullPathHash &&
                        b.NextFullPathHash == a.NextFullPathHash)
                    {
                        nextTime = InterpolateNormalizedTime(
                            a.NextNormalizedTime,
                            b.NextNormalizedTime,
                            alpha);
                        transitionTime = Mathf.Lerp(
                            a.TransitionNormalizedTime,
                            b.TransitionNormalizedTime,
                            alpha);
                    }
                    else if (haveB && b.FullPathHash == a.NextFullPathHash)
                    {
                        // b has already arrived at a's target state, so progress heads toward
                        // completion. For example, alpha 0.5 with a's progress at 0.4 gives 0.7.
                        nextTime = InterpolateNormalizedTime(
                            a.NextNormalizedTime,
                            b.NormalizedTime,
                            alpha);
                        transitionTime = Mathf.Lerp(
                            a.TransitionNormalizedTime,
                            1f,
                            alpha);
                    }
                }
                else if (haveB &&
                         b.InTransition &&
                         b.FullPathHash == a.FullPathHash &&
                         b.NextFullPathHash != 0)
                {
                    hasTransition = true;
                    nextPathHash = b.NextFullPathHash;
                    nextTime = b.NextNormalizedTime;
                    // A transition begins between the samples, so progress ramps from 0 at a. For
                    // example, alpha 0.5 with b's progress at 0.6 gives 0.3.
                    transitionTime = Mathf.Lerp(
                        0f,
                        b.TransitionNormalizedTime,
                        alpha);
                }
                else if (haveB && b.FullPathHash != a.FullPathHash)
                {
                    // A state change between two samples is taken from the
                    // following sample.
                    hasTransition = true;
                    nextPathHash = b.FullPathHash;
                    nextTime = b.NormalizedTime;
                    // Progress equals alpha, so halfway between the samples the cross-fade is half
                    // done.
                    transitionTime = alpha;
                }

                try
                {
                    animator.SetLayerWeight(layer, layerWeight);
                    // Play pins the layer to a's state at the computed time. CrossFade then uses a
                    // normalized duration of 1 and the clamped progress as the transition time,
                    // which places the blend at the recorded point.
                    animator.Play(a.FullPathHash, layer, currentTime);
                    if (hasTransition && nextPathHash != 0)
                    {
                        animator.CrossFade(
                            nextPathHash,
                            1f,
                            layer,
                            nextTime,
                            Mathf.Clamp01(transitionTime));
                    }
                    // changed is set only when every call for that layer succeeded.
                    changed = true;
                }
                catch
                {
                }
            }

            if (changed)
            {
                try
                {
                    // Resolve the applied sample immediately.
                    animator.Update(0f);
                }
                catch
                {
                }
            }
            // A false result means no layer could be applied, which sends
            // ApplyCyborgScopeOverlayPresentation to the fallback.
            return changed;
        }

        /// <summary>
        /// Approximates the scope animation when recorded samples cannot be used. It sets the
        /// aiming bool and advances the animator by the replay time elapsed since the last call. It
        /// snaps to a settled pose on the first call, after a backward seek, or after a jump of
        /// more than 0.25 seconds.
        /// </summary>
        private void ApplyFallbackCyborgScopeAnimator(
            PlaybackEntity entity,
            Animator animator,
            bool aiming)
        {
            // A NaN stored time means no earlier update, so delta is 0.
            float delta = float.IsNaN(entity.CyborgScopeFallbackReplayTime)
                ? 0f
                : CurrentTime - entity.CyborgScopeFallbackReplayTime;
            // Example: a last time of 10.0 and a current time of 10.05 gives delta 0.05, which
            // steps smoothly. A current time of 9.0 (seek back) or 10.5 (jump over 0.25) snaps
            // instead.
            if (!entity.CyborgScopeFallbackInitialized ||
                delta < -0.0001f ||
                delta > 0.25f)
            {
                animator.SetBool(CyborgScopeAimingParameter, aiming);
                // Snapping plays the aimed state at its end (normalized time 1) or the idle state
                // at its start (0), so the pose matches a finished state rather than one
                // mid-transition.
                animator.Play(
                    aiming ? CyborgScopeState : CyborgScopeIdleState,
                    0,
                    aiming ? 1f : 0f);
                animator.Update(0f);
                if (aiming)
                {
                    // Resolve the aimed state immediately rather than waiting
                    // for the next frame.
                    animator.Update(0.001f);
                }
            }
            else
            {
                animator.SetBool(CyborgScopeAimingParameter, aiming);
                // A zero or slightly negative delta, within the 0.0001 tolerance, only
                // re-evaluates the animator without moving time.
                if (delta > 0f)
                {
                    animator.Update(delta);
                }
                else
                {
                    animator.Update(0f);
                }
            }
            entity.CyborgScopeFallbackInitialized = true;
            entity.CyborgScopeFallbackAiming = aiming;
            // The current replay time is stored so the next call measures delta from here.
            entity.CyborgScopeFallbackReplayTime = CurrentTime;
        }

        /// <summary>
        /// Drive recorded character ability visuals that normally originate from
        /// local input. The base animator state comes from the timeline.
        /// </summary>
        private void ApplyAbilityVisualState(PlaybackEntity entity, ReplayEntityState state)
        {
            // For data before format version 5, Aiming and AimingBall are the only ability inputs.
            // From version 5 each ability reads its own extended flag.
            bool aiming = (state.Flags & ReplayEntityFlags.Aiming) != 0;
            bool aimingBall = (state.Flags & ReplayEntityFlags.AimingBall) != 0;
            bool extendedState = _data != null && _data.FormatVersion >= 5;
            // Each ability has its own try block, so an error in one leaves the others running.
            try
            {
                BeetleClass_Firefly firefly =
                    entity.Root.GetComponentInChildren<BeetleClass_Firefly>(true);
                bool showsFireTail = firefly != null &&
                    (extendedState
                        ? (state.ExtendedFlags & ReplayExtendedFlags.FireflyTail) != 0
                        : aiming);
                // The fire object is toggled only when the wanted state differs from
                // FireVisualActive, which avoids reactivating it every sample.
                if (firefly != null &&
                    firefly.fireEffect != null &&
                    entity.FireVisualActive != showsFireTail)
                {
                    firefly.fireEffect.SetActive(showsFireTail);
                    entity.FireVisualActive = showsFireTail;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_LongNosedWeevil weevil =
                    entity.Root.GetComponentInChildren<BeetleClass_LongNosedWeevil>(true);
                // In older data the vacuum counts as on whenever the beetle aims at all or aims a
                // ball.
                bool vacuumActive = weevil != null &&
                    (extendedState
                        ? (state.ExtendedFlags & ReplayExtendedFlags.WeevilVacuum) != 0
                        : aiming || aimingBall);
                // The effect and the sound are tracked separately in VacuumVisualActive and
                // VacuumSoundPlaying, so each starts or stops only on its own change.
                if (weevil != null && entity.VacuumVisualActive != vacuumActive)
                {
                    VisualEffect vacuumEffect = GetWeevilVacuumEffect(entity, weevil, vacuumActive);
                    if (vacuumActive)
                    {
                        if (vacuumEffect != null)
                        {
                            vacuumEffect.enabled = true;
                            vacuumEffect.Play();
                        }
                    }
                    else if (vacuumEffect != null)
                    {
                        vacuumEffect.Stop();
                        vacuumEffect.enabled = false;
                    }
                    entity.VacuumVisualActive = vacuumActive;
                }
                if (weevil != null && weevil.vacuumSound != null && entity.VacuumSoundPlaying != vacuumActive)
                {
                    if (vacuumActive)
                    {
                        weevil.vacuumSound.OnStartPlaying();
                    }
                    else
                    {
                        weevil.vacuumSound.OnStopPlaying();
                    }
                    entity.VacuumSoundPlaying = vacuumActive;
                }

                // The active effect is fetched on every sample so it can be steered while the
                // vacuum runs.
                VisualEffect activeEffect = GetWeevilVacuumEffect(entity, weevil, vacuumActive);
                if (vacuumActive && weevil != null && activeEffect != null)
                {
                    Transform effectTransform = activeEffect.transform;
                    // The default target is 8 units ahead along the effect's forward direction. A
                    // recorded ability target entity that is still present replaces it.
                    Vector3 targetPosition = effectTransform.position + effectTransform.forward * 8f;
                    if (state.AbilityTargetReplayId >= 0 &&
                        _entities.TryGetValue(state.AbilityTargetReplayId, out PlaybackEntity target) &&
                        target.Root != null)
                    {
                        targetPosition = target.Root.transform.position;
                    }
                    Vector3 toTarget = targetPosition - effectTransform.position;
                    // Skipped when the target is within 0.01 units of the effect origin, where no
                    // usable direction exists. The squared threshold 0.0001 equals a distance of
                    // 0.01.
                    if (toTarget.sqrMagnitude > 0.0001f)
                    {
                        effectTransform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                        // The effect's vacuumDistance property receives the distance to the
                        // target, so the effect reaches exactly that far.
                        activeEffect.SetFloat("vacuumDistance", toTarget.magnitude);
                    }
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Ladybug ladybug =
                    entity.Root.GetComponentInChildren<BeetleClass_Ladybug>(true);
                // Flight is known only from extended data, so older recordings always keep the
                // loop stopped.
                bool flying = ladybug != null && extendedState &&
                               (state.ExtendedFlags & ReplayExtendedFlags.LadybugFlying) != 0;
                if (ladybug != null &&
                    ladybug.ladybugFlyingSoundLoop != null &&
                    entity.LadybugFlyingSoundPlaying != flying)
                {
                    if (flying)
                    {
                        ladybug.ladybugFlyingSoundLoop.OnStartPlaying();
                    }
                    else
                    {
                        ladybug.ladybugFlyingSoundLoop.OnStopPlaying();
                    }
                    entity.LadybugFlyingSoundPlaying = flying;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Cyborg cyborg = entity.Root.GetComponentInChildren<BeetleClass_Cyborg>(true);
                if (cyborg != null)
                {
                    // The scope falls back to the Aiming flag in older data, while the ball laser
                    // and laser stay off without extended data.
                    bool scopeAiming = extendedState
                        ? (state.ExtendedFlags & ReplayExtendedFlags.CyborgScope) != 0
                        : aiming;
                    bool ballLaser = extendedState &&
                        (state.ExtendedFlags & ReplayExtendedFlags.CyborgBallLaserAim) != 0;
                    bool laser = extendedState &&
                        (state.ExtendedFlags & ReplayExtendedFlags.CyborgLaser) != 0;
                    bool showScope = scopeAiming;
                    // This is the same first-person condition that controls the overlay canvas's
                    // visibility.
                    bool firstPersonSpectator = IsRecordedLocalEntity(entity.Descriptor) &&
                        CameraMode == ReplayCameraMode.Recorded && !_recordedFreeLook;
                    bool firstPersonScope = firstPersonSpectator && showScope;

                    // Keep backend flags aligned with base-game laser state.
                    try { cyborg._isAimingLaserScope.m_InternalValue = showScope; } catch { }
                    try { cyborg._isAimingBallLaser.m_InternalValue = ballLaser; } catch { }
                    try { cyborg._laserIsActive.m_InternalValue = laser; } catch { }
                    // The aim end point is rewritten from the recorded EffectPosition on every
                    // sample.
                    try { cyborg._aimLaserEndPos.m_InternalValue = state.EffectPosition; } catch { }
                    try
                    {
                        // The ball aim end point is written only while the ball laser flag reads
                        // as set.
                        if (cyborg._isAimingBallLaser.Value)
                        {
                            cyborg._ballAimLaserEndPos.m_InternalValue = state.EffectPosition;
                        }
                    }
                    catch
                    {
                    }

                    // The scope shows as aiming only for the recorded player's
                    // first-person view.
                    try
                    {
                        if (cyborg.scopeAnimator != null)
                        {
                            // The scope object is forced active and enabled before setting
                            // IsAiming. Update(0) applies the new bool within this frame.
                            cyborg.scopeAnimator.gameObject.SetActive(true);
                            cyborg.scopeAnimator.enabled = true;
                            cyborg.scopeAnimator.SetBool("IsAiming", firstPersonScope);
                            cyborg.scopeAnimator.Update(0f);
                        }
                    }
                    catch
                    {
                    }

                    if (cyborg.laserAimLineEffect != null)
                    {
                        // The scope aim line appears only in the first-person scope view, while
                        // the ball aim line and end sphere follow the ball laser flag in any view.
                        cyborg.laserAimLineEffect.gameObject.SetActive(firstPersonScope);
                    }
                    if (cyborg.ballLaserAimLineEffect != null)
                    {
                        cyborg.ballLaserAimLineEffect.gameObject.SetActive(ballLaser);
                    }
                    if (cyborg.ballLaserAimEndSphere != null)
                    {
                        cyborg.ballLaserAimEndSphere.gameObject.SetActive(ballLaser);
                        if (ballLaser)
                        {
                            cyborg.ballLaserAimEndSphere.position = state.EffectPosition;
                        }
                    }

                    // Position the aim lines from the recorded impact point.
                    if (ballLaser)
                    {
                        PositionCyborgAimLine(
                            cyborg.ballLaserAimLineEffect,
                            state.EffectPosition);
                    }
                    if (firstPersonScope)
                    {
                        PositionCyborgAimLine(cyborg.laserAimLineEffect, state.EffectPosition);
                    }

                    // Full-compatibility streams track the VFX target per frame.
                    if (cyborg.laserEffect != null && extendedState)
                    {
                        try { cyborg.laserEffect.SetVector3("EndPos", state.EffectPosition); }
                        catch { }
                    }
                    // The laser is started or stopped only on change. Stopping also calls Reinit
                    // to reset the effect before it is disabled.
                    if (cyborg.laserEffect != null && entity.LaserVisualActive != laser)
                    {
                        if (laser)
                        {
                            cyborg.laserEffect.enabled = true;
                            cyborg.laserEffect.Play();
                        }
                        else
                        {
                            cyborg.laserEffect.Stop();
                            cyborg.laserEffect.Reinit();
                            cyborg.laserEffect.enabled = false;
                        }
                        entity.LaserVisualActive = laser;
                    }
                    // Keep the laser object active for as long as the laser is held.
                    if (cyborg.laserEffect != null && laser)
                    {
                        cyborg.laserEffect.gameObject.SetActive(true);
                        cyborg.laserEffect.enabled = true;
                    }

                    SetScopeModelHidden(entity, firstPersonScope);
                }
            }
            catch
            {
            }

            // Burrow ability. Older recordings infer the underground state.
            try
            {
                // Runs for every beetle; ApplyEarthBoringBurrowState returns at once when no
                // EarthBoring component exists.
                ApplyEarthBoringBurrowState(entity, state);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies burrow visuals for an EarthBoring beetle. It hides the beetle's animator object
        /// while underground, shows the hole decal and dirt effect unless suppressed, and mirrors
        /// the state into the game's _isUnderground. The result is stored on the entity so the next
        /// call can detect changes.
        /// </summary>
        private void ApplyEarthBoringBurrowState(PlaybackEntity entity, ReplayEntityState state)
        {
            BeetleClass_EarthBoring burrowing =
                entity.Root.GetComponentInChildren<BeetleClass_EarthBoring>(true);
            if (burrowing == null)
            {
                return;
            }

            // The recorded flag wins, and the legacy inference is consulted only when the flag is
            // absent. Legacy data treats being underground as also spawning dirt.
            bool recordedUnderground =
                (state.ExtendedFlags & ReplayExtendedFlags.EarthBoringUnderground) != 0;
            bool legacyUnderground = !recordedUnderground &&
                                     IsLegacyEarthBoringUnderground(entity, state);
            bool underground = recordedUnderground || legacyUnderground;
            bool dirtSpawning = recordedUnderground
                ? (state.ExtendedFlags & ReplayExtendedFlags.EarthBoringDirtSpawning) != 0
                : legacyUnderground;
            // Hide the hole and its effects while the mound is hidden or the
            // beetle is in transit.
            bool suppressModelAndContactEffects =
                (state.PresentationFlags & ReplayPresentationFlags.EarthBoringMoundHidden) != 0 ||
                FindActiveEarthBoringTransit(
                    _earthBoringTransitsByOwner,
                    entity.Descriptor.ReplayId,
                    CurrentTime) != null;

            // The animator object is active only above ground. SetActive is called only when its
            // state differs.
            BeetleActor actor = entity.Root.GetComponent<BeetleActor>();
            Animator burrowingAnimator = actor != null ? actor.Animator : null;
            if (burrowingAnimator != null &&
                burrowingAnimator.gameObject.activeSelf == underground)
            {
                burrowingAnimator.gameObject.SetActive(!underground);
            }

            DecalProjector hole = burrowing.activeHoleDecal;
            if (hole != null)
            {
                // The hole shows only while underground and not suppressed. Its EarthBeetleDecal
                // may sit on the hole or on an ancestor, so the parent is searched when the hole
                // has none.
                bool showsHole = underground && !suppressModelAndContactEffects;
                if (hole.gameObject.activeSelf != showsHole)
                {
                    hole.gameObject.SetActive(showsHole);
                }
                hole.enabled = showsHole;
                EarthBeetleDecal decal = hole.GetComponent<EarthBeetleDecal>();
                if (decal == null)
                {
                    decal = hole.GetComponentInParent<EarthBeetleDecal>(true);
                }
                if (decal != null)
                {
                    decal.enabled = showsHole;
                }
            }

            VisualEffect effect = burrowing.activeHoleEffect;
            // True on the first call, so the effect is always set up once.
            bool spawningChanged = !entity.EarthBoringBurrowInitialized ||
                                   entity.EarthBoringDirtSpawning != dirtSpawning;
            if (effect != null)
            {
                // Suppression stops, resets and deactivates the effect whatever the spawning
                // state.
                if (suppressModelAndContactEffects)
                {
                    effect.Stop();
                    effect.Reinit();
                    effect.enabled = false;
                    effect.gameObject.SetActive(false);
                }
                else
                {
                    effect.gameObject.SetActive(true);
                    // Spawning is written on every sample. Reinit, Play and winding down happen
                    // only on a change.
                    effect.SetBool("Spawning", dirtSpawning);
                    if (dirtSpawning)
                    {
                        effect.enabled = true;
                        if (spawningChanged)
                        {
                            // Restart the effect when spawning begins.
                            effect.Reinit();
                            effect.SetBool("Spawning", true);
                            effect.Play();
                        }
                        RegisterReplayTimedVisualEffect(effect);
                    }
                    else if (!entity.EarthBoringBurrowInitialized)
                    {
                        // On a first call without spawning, the effect is reset and disabled
                        // rather than left in a leftover state.
                        effect.Stop();
                        effect.Reinit();
                        effect.enabled = false;
                    }
                    else if (spawningChanged)
                    {
                        // Let the effect wind down after spawning stops.
                        effect.enabled = true;
                        effect.SetBool("Spawning", false);
                        RegisterReplayTimedVisualEffect(effect);
                    }
                }
            }

            try
            {
                if (burrowing._isUnderground != null)
                {
                    // The game's own underground flag is mirrored, so its code reads the replayed
                    // state.
                    burrowing._isUnderground.m_InternalValue = underground;
                }
            }
            catch
            {
            }
            entity.EarthBoringUnderground = underground;
            // Stored as false while suppressed, so when suppression ends during spawning,
            // spawningChanged is true and the effect restarts.
            entity.EarthBoringDirtSpawning = !suppressModelAndContactEffects && dirtSpawning;
            entity.EarthBoringBurrowInitialized = true;
        }
    }
}
