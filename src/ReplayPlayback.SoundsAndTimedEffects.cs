/*
 * Keeps replayed entities' sound, footstep and effect presentation in step with the replay clock.
 * ResetExtendedVisualState returns an entity's ability visuals and cached "last applied" values to
 * a neutral state. UpdatePresentationFootsteps plays footstep sounds from the recorded velocity,
 * because replay beetles do not walk through normal gameplay. The sound helpers stop or pause
 * looping FMOD sounds that the entity flags record as playing. ApplyReplayTimedEffectClock first
 * lets RegisterContinuousReplayEffects add particles, visual effects and animators to the timed
 * lists, deduplicated by native pointer through the matching HashSets. It then scales each one by
 * the replay speed, measured from the base rate captured when the item was registered.
 */
using System;
using Il2Cpp;
using Il2CppFMODUnity;
using UnityEngine;
using UnityEngine.VFX;

namespace BeetleballReplayMod
{
    internal sealed partial class ReplayPlayback
    {
        /// <summary>
        /// Tells whether a VisualEffect is one of a ball entity's rolling effects. It checks
        /// identity by comparing native object pointers rather than wrapper references, and it
        /// returns false for non-ball entities, for a missing DungBall or on any exception.
        /// </summary>
        private static bool IsBallRollingEffect(PlaybackEntity entity, VisualEffect effect)
        {
            if (entity == null ||
                entity.Root == null || effect == null ||
                entity.Descriptor.Kind != ReplayEntityKind.Ball) return false;
            try
            {
                DungBall ball = entity.Root.GetComponent<DungBall>();
                if (ball == null || ball.rollingVFX == null) return false;
                for (int i = 0; i < ball.rollingVFX.Length; i++)
                {
                    VisualEffect rolling = ball.rollingVFX[i];
                    if (rolling != null && rolling.Pointer == effect.Pointer) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns an entity to its neutral extended-visual state, for example before replaying
        /// from a new point. Each ability block sits in its own try, so a failure in one class's
        /// components does not skip the blocks that follow.
        /// </summary>
        private static void ResetExtendedVisualState(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null) return;

            // Restores the renderers that were hidden during the burrow transit to their saved
            // forceRenderingOff values. The two lists are parallel by index, so a renderer with no
            // saved default at its index is left as it is.
            if (entity.EarthBoringTransitHidden)
            {
                for (int i = 0; i < entity.EarthBoringTransitRenderers.Count; i++)
                {
                    Renderer renderer = entity.EarthBoringTransitRenderers[i];
                    if (renderer != null && i < entity.EarthBoringTransitRendererDefaults.Count)
                        renderer.forceRenderingOff = entity.EarthBoringTransitRendererDefaults[i];
                }
                entity.EarthBoringTransitRenderers.Clear();
                entity.EarthBoringTransitRendererDefaults.Clear();
                entity.EarthBoringTransitHidden = false;
            }

            try
            {
                BeetleActor actor = entity.Root.GetComponent<BeetleActor>();
                if (actor != null && actor.EffectsController != null)
                    ApplyReplayWingTrailState(actor.EffectsController, false, false);
            }
            catch
            {
            }

            try
            {
                // The true argument includes inactive children, so the components are found even
                // when parts of the hierarchy are disabled.
                BeetleClass_Goliath goliath = entity.Root.GetComponentInChildren<BeetleClass_Goliath>(true);
                if (goliath != null)
                {
                    try
                    {
                        // Clears the networked wall flag in a separate try, so a failure here
                        // still lets the wall objects below be hidden.
                        goliath._isWall.m_InternalValue = false;
                    }
                    catch
                    {
                    }
                    // Hides both the wall prefab and any spawned wall, and disables its collider
                    // so a hidden wall cannot block physics during playback.
                    if (goliath.wallPrefab != null)
                        goliath.wallPrefab.gameObject.SetActive(false);
                    if (goliath._activeWall != null)
                    {
                        if (goliath._activeWall.col != null)
                            goliath._activeWall.col.enabled = false;
                        goliath._activeWall.gameObject.SetActive(false);
                    }
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Longhorn horn = entity.Root.GetComponentInChildren<BeetleClass_Longhorn>(true);
                if (horn != null)
                {
                    // Detaches both horn lines from whatever they are attached to.
                    if (horn.hornLineLeft != null) horn.hornLineLeft.Detach();
                    if (horn.hornLineRight != null) horn.hornLineRight.Detach();
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Tiger tiger = entity.Root.GetComponentInChildren<BeetleClass_Tiger>(true);
                if (tiger != null && tiger.ballTrailVFX != null)
                {
                    // Stop followed by Reinit clears particles already emitted, so nothing is left
                    // over when the effect is enabled again.
                    tiger.ballTrailVFX.Stop();
                    tiger.ballTrailVFX.Reinit();
                    tiger.ballTrailVFX.enabled = false;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_EarthBoring boring = entity.Root.GetComponentInChildren<BeetleClass_EarthBoring>(true);
                BeetleActor actor = entity.Root.GetComponent<BeetleActor>();
                // The animator object is re-enabled even when no EarthBoring component is found,
                // so any beetle whose animator was switched off becomes visible again.
                if (actor != null && actor.Animator != null)
                    actor.Animator.gameObject.SetActive(true);
                if (boring != null)
                {
                    if (boring.activeHoleDecal != null)
                        boring.activeHoleDecal.gameObject.SetActive(false);
                    if (boring.activeHoleEffect != null)
                    {
                        // The Spawning property is cleared before stopping, so the dirt effect
                        // does not start spawning again when it is next enabled.
                        boring.activeHoleEffect.SetBool("Spawning", false);
                        boring.activeHoleEffect.Stop();
                        boring.activeHoleEffect.Reinit();
                        boring.activeHoleEffect.enabled = false;
                    }
                    try
                    {
                        if (boring._isUnderground != null)
                            boring._isUnderground.m_InternalValue = false;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Hides the scope overlay canvas. A NaN fallback time never compares equal to any
                // replay time, so the fallback is set up again from scratch.
                if (entity.CyborgScopeOverlayAnimator != null)
                {
                    Canvas overlayCanvas = entity.CyborgScopeOverlayAnimator.GetComponent<Canvas>();
                    if (overlayCanvas != null)
                        overlayCanvas.enabled = false;
                }
                entity.CyborgScopeFallbackInitialized = false;
                entity.CyborgScopeFallbackReplayTime = float.NaN;
            }
            catch
            {
            }

            // Hides the replay's own longhorn line renderers, which are separate from the game's
            // horn lines detached above.
            SetLonghornLineVisible(entity.LonghornLeftLine, false);
            SetLonghornLineVisible(entity.LonghornRightLine, false);

            try
            {
                DungBall ball = entity.Root.GetComponent<DungBall>();
                if (ball != null)
                {
                    // Shows the ball model again if it had been hidden, then stops, reinitialises
                    // and disables every rolling effect and mesh effect.
                    if (ball.ModelRoot != null && !ball.ModelRoot.activeSelf)
                        ball.ModelRoot.SetActive(true);
                    if (ball.rollingVFX != null)
                    {
                        for (int i = 0; i < ball.rollingVFX.Length; i++)
                        {
                            VisualEffect rolling = ball.rollingVFX[i];
                            if (rolling == null) continue;
                            rolling.Stop();
                            rolling.Reinit();
                            rolling.enabled = false;
                        }
                    }
                    if (ball.meshEffects != null)
                    {
                        for (int i = 0; i < ball.meshEffects.Length; i++)
                        {
                            if (ball.meshEffects[i] != null)
                                ball.meshEffects[i].enabled = false;
                        }
                    }
                }
            }
            catch
            {
            }

            // Resets the cached "last applied" values to sentinels: MinValue, MaxValue, NaN and
            // -1. Later change checks therefore do not match stale state, and the next update
            // applies the recorded values from scratch.
            entity.ExtendedInitialized = false;
            entity.LastExtendedFlags = ReplayExtendedFlags.None;
            entity.LastAbilityState = int.MinValue;
            entity.LastAbilityTarget = int.MinValue;
            entity.ProjectileVisualsStarted = false;
            entity.WingVisualsInitialized = false;
            entity.LastGlideVisual = false;
            entity.LastFlutterVisual = false;
            entity.NextFootstepReplayTime = -1f;
            entity.RollingVisualsActive = false;
            entity.LastBombardierCharge = int.MinValue;
            entity.LastModifierMask = uint.MaxValue;
            entity.LastAttachmentMask = uint.MaxValue;
            entity.LastSlipperyDecalActive = false;
            entity.LastSlipperyDecalSize = float.NaN;
            entity.EarthBoringBurrowInitialized = false;
            entity.EarthBoringUnderground = false;
            entity.EarthBoringDirtSpawning = false;
            // The thruster visual is destroyed only when this entity created it as a fallback. A
            // visual the entity does not own is only unreferenced.
            if (entity.OwnsThrusterFallbackVisual && entity.ThrusterAttachmentVisual != null)
                UnityEngine.Object.Destroy(entity.ThrusterAttachmentVisual);
            entity.ThrusterAttachmentVisual = null;
            entity.ThrusterAttachmentRenderers.Clear();
            entity.OwnsThrusterFallbackVisual = false;
            entity.ThrusterDirectionValid = false;
            entity.TigerHeldBallTrailActive = false;
        }

        /// <summary>
        /// Plays footstep sounds for a replayed beetle from its recorded horizontal velocity, on a
        /// speed-dependent cadence measured in replay time. It plays nothing while paused or at
        /// zero speed.
        /// </summary>
        private void UpdatePresentationFootsteps(PlaybackEntity entity, BeetleActor beetle,
            ReplayEntityState state, Vector3 velocity)
        {
            if (entity == null || beetle == null || IsPaused || Speed <= 0f) return;
            // Stunned, gliding or fluttering beetles make no footsteps.
            const ReplayEntityFlags locomotionBlockers = ReplayEntityFlags.Stunned |
                ReplayEntityFlags.GlideTrail | ReplayEntityFlags.FlutterTrail;
            bool blocked = (state.Flags & locomotionBlockers) != 0;
            float speedXZ = new Vector2(velocity.x, velocity.z).magnitude;
            // Horizontal speed must lie between 0.25 and 25 and vertical speed within 2.75. The
            // ground raycast only runs once these cheap checks pass.
            bool moving = !blocked && speedXZ >= 0.25f && speedXZ <= 25f &&
                Mathf.Abs(velocity.y) <= 2.75f;
            bool grounded = moving && IsReplayBeetleNearGround(entity);
            if (!grounded)
            {
                // Leaving the ground clears the schedule, so the next grounded stretch starts
                // again with the short initial delay.
                entity.NextFootstepReplayTime = -1f;
                return;
            }

            if (entity.NextFootstepReplayTime < 0f)
            {
                // The first grounded update schedules a step 0.06 later instead of playing one at
                // once.
                entity.NextFootstepReplayTime = CurrentTime + 0.06f;
                return;
            }
            // The small epsilon lets a step fire when CurrentTime equals the scheduled time apart
            // from float rounding.
            if (CurrentTime + 0.0001f < entity.NextFootstepReplayTime) return;

            try
            {
                BeetleActorEffectsDataSO data = beetle.EffectsController != null
                    ? beetle.EffectsController.Data : null;
                // The code reads bit 0 of the modifier mask as the slippery modifier, which picks
                // the slippery footstep sound.
                bool slippery = (state.ModifierMask & 1u) != 0u;
                FMODSoundPlayer player = data == null ? null
                    : slippery ? data.SlipperyFootstepsSound : data.FootstepSound;
                if (player != null)
                {
                    player.PlayEventAttached(entity.Root.transform, null, null);
                }
                else
                {
                    // When no sound asset is configured, it falls back to the animation-events
                    // footstep. That component is looked up once and then cached on the entity.
                    if (entity.AnimationEvents == null) entity.AnimationEvents =
                        entity.Root.GetComponentInChildren<BeetleAnimationEvents>(true);
                    if (entity.AnimationEvents != null) entity.AnimationEvents.PlayFootstepSound();
                }
            }
            catch
            {
            }

            // The interval shrinks as speed rises. At speedXZ 4 it is 0.48 - 0.108 = 0.372. At
            // speedXZ 1 it is 0.453, which clamps to 0.42. At speedXZ 12 it is 0.156, which clamps
            // to 0.16. The lower clamp applies from about 11.85 upward.
            float cadence = Mathf.Clamp(0.48f - speedXZ * 0.027f, 0.16f, 0.42f);
            entity.NextFootstepReplayTime = CurrentTime + cadence;
        }

        /// <summary>
        /// Casts down from 0.75 above the beetle's root to a depth of 4.25, which reaches 3.5 below
        /// the root. It returns true if any non-trigger collider outside the beetle's own hierarchy
        /// is hit.
        /// </summary>
        private static bool IsReplayBeetleNearGround(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null) return false;
            try
            {
                Transform root = entity.Root.transform;
                var hits = Physics.RaycastAll(
                    root.position + Vector3.up * 0.75f,
                    Vector3.down, 4.25f,
                    -5, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    if (collider == null || collider.transform == null) continue;
                    Transform hit = collider.transform;
                    // Hits on the beetle's own colliders are ignored, so a beetle cannot count
                    // itself as ground.
                    if (hit == root || hit.IsChildOf(root)) continue;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Silences the voice-chat speaking visuals on a replayed entity, once per entity: the flag
        /// makes later calls return early. If an exception interrupts the sweep, the flag stays
        /// false and the sweep runs again on the next call.
        /// </summary>
        private static void SuppressSpeakingVisuals(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null || entity.SpeakingVisualsSuppressed) return;
            try
            {
                var states = entity.Root.GetComponentsInChildren<NetworkedSpeakingState>(true);
                for (int i = 0; i < states.Length; i++)
                {
                    NetworkedSpeakingState state = states[i];
                    if (state == null) continue;
                    // Writes the backing fields directly, then disables the component so it cannot
                    // set them again.
                    state._IsSpeaking_k__BackingField = false;
                    state._Amplitude_k__BackingField = 0f;
                    state.enabled = false;
                }
                var controllers = entity.Root
                    .GetComponentsInChildren<BeetleSpeakingVisualsController>(true);
                for (int i = 0; i < controllers.Length; i++)
                {
                    BeetleSpeakingVisualsController controller = controllers[i];
                    if (controller == null) continue;
                    // Runs one LateUpdate after the states were silenced, so the controller can
                    // refresh from the non-speaking values. It then hides the indicator and
                    // disables the controller.
                    try { controller.LateUpdate(); }
                    catch { }
                    try
                    {
                        if (controller._speakingIndicator != null)
                            controller._speakingIndicator.SetActive(false);
                    }
                    catch { }
                    controller.enabled = false;
                }
                entity.SpeakingVisualsSuppressed = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the looping sounds whose per-entity flags say they are playing. Each flag is
        /// cleared even when the stop call throws, so a failed stop is not retried.
        /// </summary>
        private static void StopEntityLoopingSounds(PlaybackEntity entity)
        {
            if (entity == null) return;
            if (entity.FlutterSoundPlaying && entity.FlutterLoop != null)
            {
                try { entity.FlutterLoop.OnStopPlaying(); } catch { }
                entity.FlutterSoundPlaying = false;
            }
            // The glide loop is stopped when either the flag or the replay-owned FMOD instance
            // says it is live.
            if (entity.GlideSoundPlaying || entity.ReplayGlideInstanceValid)
            {
                StopReplayGlideLoop(entity);
                entity.GlideSoundPlaying = false;
            }
            if (entity.VacuumSoundPlaying)
            {
                try
                {
                    // The component is looked up on every call, not cached, and a null Root simply
                    // skips the stop.
                    BeetleClass_LongNosedWeevil weevil = entity.Root != null
                        ? entity.Root.GetComponentInChildren<BeetleClass_LongNosedWeevil>(true)
                        : null;
                    if (weevil != null && weevil.vacuumSound != null)
                        weevil.vacuumSound.OnStopPlaying();
                }
                catch { }
                entity.VacuumSoundPlaying = false;
            }
            if (entity.LadybugFlyingSoundPlaying)
            {
                try
                {
                    BeetleClass_Ladybug ladybug = entity.Root != null
                        ? entity.Root.GetComponentInChildren<BeetleClass_Ladybug>(true)
                        : null;
                    if (ladybug != null && ladybug.ladybugFlyingSoundLoop != null)
                        ladybug.ladybugFlyingSoundLoop.OnStopPlaying();
                }
                catch { }
                entity.LadybugFlyingSoundPlaying = false;
            }
        }

        private void StopAllLoopingSounds()
        {
            foreach (PlaybackEntity entity in _entities.Values)
                StopEntityLoopingSounds(entity);
        }

        /// <summary>
        /// Stops every StudioEventEmitter and networked looping sound in each entity's hierarchy,
        /// including inactive children, whatever the per-entity flags say.
        /// </summary>
        private void StopAllReplayOwnedAudioEmitters()
        {
            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity == null || entity.Root == null) continue;
                try
                {
                    var emitters = entity.Root.GetComponentsInChildren<StudioEventEmitter>(true);
                    for (int i = 0; i < emitters.Length; i++)
                    {
                        if (emitters[i] != null) emitters[i].Stop();
                    }
                }
                catch { }
                try
                {
                    var loops = entity.Root.GetComponentsInChildren<NetworkedLoopingFMODSound>(true);
                    for (int i = 0; i < loops.Length; i++)
                    {
                        if (loops[i] != null) loops[i].OnStopPlaying();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Pauses or resumes the tracked looping sounds. The replay glide instance keeps its own
        /// paused flag so setPaused is only called on a change. The vacuum and ladybug loops get
        /// setPaused on every call, but only when their FMOD instance exists.
        /// </summary>
        private void SetLoopingSoundsPaused(bool paused)
        {
            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity.ReplayGlideInstanceValid &&
                    entity.ReplayGlidePaused != paused)
                {
                    try
                    {
                        entity.ReplayGlideInstance.setPaused(paused);
                        entity.ReplayGlidePaused = paused;
                    }
                    catch { }
                }
                if (entity.VacuumSoundPlaying && entity.Root != null)
                {
                    try
                    {
                        BeetleClass_LongNosedWeevil weevil = entity.Root
                            .GetComponentInChildren<BeetleClass_LongNosedWeevil>(true);
                        if (weevil != null && weevil.vacuumSound != null &&
                            weevil.vacuumSound.Instance.HasValue)
                        {
                            weevil.vacuumSound.Instance.Value.setPaused(paused);
                        }
                    }
                    catch { }
                }
                if (entity.LadybugFlyingSoundPlaying && entity.Root != null)
                {
                    try
                    {
                        BeetleClass_Ladybug ladybug = entity.Root
                            .GetComponentInChildren<BeetleClass_Ladybug>(true);
                        if (ladybug != null && ladybug.ladybugFlyingSoundLoop != null &&
                            ladybug.ladybugFlyingSoundLoop.Instance.HasValue)
                        {
                            ladybug.ladybugFlyingSoundLoop.Instance.Value.setPaused(paused);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Registers any new continuous effects, then scales every timed particle system, visual
        /// effect and animator by the replay speed. All three lists are walked backwards, so
        /// RemoveAt on destroyed components does not skip entries.
        /// </summary>
        private void ApplyReplayTimedEffectClock()
        {
            if (_data == null) return;
            foreach (PlaybackEntity entity in _entities.Values)
                RegisterContinuousReplayEffects(entity);

            // Paused maps to 0, and otherwise Speed has a floor of 0.001. For example, a base rate
            // of 1.2 at Speed 0.5 gives 0.6.
            float replaySpeed = IsPaused ? 0f : Mathf.Max(0.001f, Speed);
            for (int i = _replayTimedParticles.Count - 1; i >= 0; i--)
            {
                ReplayTimedParticle entry = _replayTimedParticles[i];
                ParticleSystem particle = entry.Component;
                if (particle == null)
                {
                    // Removing the pointer along with the entry lets a new object at the same
                    // native address register again.
                    _replayTimedParticlePointers.Remove(entry.Pointer);
                    _replayTimedParticles.RemoveAt(i);
                    continue;
                }
                try
                {
                    var main = particle.main;
                    // Simulation speed is updated even for inactive systems, so they start at the
                    // right rate when activated.
                    main.simulationSpeed = entry.BaseSimulationSpeed * replaySpeed;
                    if (!particle.gameObject.activeInHierarchy)
                    {
                        // An inactive system is no longer counted as paused by the replay, so
                        // unpausing will not call Play on it.
                        entry.PausedByReplay = false;
                        continue;
                    }
                    if (IsPaused)
                    {
                        // Only systems that are playing get paused and marked. On resume only
                        // those marked systems are restarted, and systems that had stopped on
                        // their own stay stopped.
                        if (particle.isPlaying)
                        {
                            particle.Pause(true);
                            entry.PausedByReplay = true;
                        }
                    }
                    else if (entry.PausedByReplay)
                    {
                        particle.Play(true);
                        entry.PausedByReplay = false;
                    }
                }
                catch { }
            }

            for (int i = _replayTimedVisualEffects.Count - 1; i >= 0; i--)
            {
                ReplayTimedVisualEffect entry = _replayTimedVisualEffects[i];
                VisualEffect effect = entry.Component;
                if (effect == null)
                {
                    _replayTimedVisualEffectPointers.Remove(entry.Pointer);
                    _replayTimedVisualEffects.RemoveAt(i);
                    continue;
                }
                try
                {
                    effect.playRate = entry.BasePlayRate * replaySpeed;
                    effect.pause = IsPaused;
                }
                catch { }
            }

            for (int i = _replayTimedAnimators.Count - 1; i >= 0; i--)
            {
                ReplayTimedAnimator entry = _replayTimedAnimators[i];
                Animator animator = entry.Component;
                if (animator == null)
                {
                    _replayTimedAnimatorPointers.Remove(entry.Pointer);
                    _replayTimedAnimators.RemoveAt(i);
                    continue;
                }
                // Animators have no separate pause flag here: a replay speed of 0 freezes them
                // through speed alone.
                try { animator.speed = entry.BaseSpeed * replaySpeed; }
                catch { }
            }
        }

        /// <summary>
        /// Finds an entity's long-running effects and adds them to the timed lists. Each entity is
        /// scanned at most once per second of real time, and inactive roots are skipped.
        /// </summary>
        private void RegisterContinuousReplayEffects(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null || !entity.Root.activeInHierarchy) return;
            // Real time is used because it keeps advancing while the replay is paused, so scans
            // continue at any replay speed.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < entity.NextContinuousEffectScanRealtime) return;
            entity.NextContinuousEffectScanRealtime = now + 1f;

            if (entity.Descriptor.Kind == ReplayEntityKind.Beetle)
            {
                try
                {
                    BeetleClass_Firefly firefly = entity.Root
                        .GetComponentInChildren<BeetleClass_Firefly>(true);
                    // The firefly fire effect is registered as a whole hierarchy including
                    // animators. The other beetle effects are single VisualEffects.
                    if (firefly != null && firefly.fireEffect != null)
                        RegisterReplayTimedRoot(firefly.fireEffect, true);
                }
                catch { }
                try
                {
                    BeetleClass_LongNosedWeevil weevil = entity.Root
                        .GetComponentInChildren<BeetleClass_LongNosedWeevil>(true);
                    if (weevil != null)
                        RegisterReplayTimedVisualEffect(
                            GetWeevilVacuumEffect(entity, weevil, false));
                }
                catch { }
                try
                {
                    BeetleClass_Cyborg cyborg = entity.Root
                        .GetComponentInChildren<BeetleClass_Cyborg>(true);
                    if (cyborg != null) RegisterReplayTimedVisualEffect(cyborg.laserEffect);
                }
                catch { }
                try
                {
                    BeetleClass_Tiger tiger = entity.Root
                        .GetComponentInChildren<BeetleClass_Tiger>(true);
                    if (tiger != null) RegisterReplayTimedVisualEffect(tiger.ballTrailVFX);
                }
                catch { }
                try
                {
                    BeetleActor actor = entity.Root.GetComponent<BeetleActor>();
                    BeetleEffectsController effects = actor != null
                        ? actor.EffectsController : null;
                    if (effects != null)
                    {
                        RegisterReplayTimedVisualEffect(effects._glideEffectL);
                        RegisterReplayTimedVisualEffect(effects._glideEffectR);
                        RegisterReplayTimedVisualEffect(effects._flutterEffectL);
                        RegisterReplayTimedVisualEffect(effects._flutterEffectR);
                        RegisterReplayTimedVisualEffect(effects._windAuraEffect);
                    }
                }
                catch { }
            }
            else if (entity.Descriptor.Kind == ReplayEntityKind.Ball)
            {
                try
                {
                    DungBall ball = entity.Root.GetComponent<DungBall>();
                    if (ball != null && ball.rollingVFX != null)
                    {
                        // The Register methods ignore null array elements, so no null check is
                        // needed in this loop.
                        for (int i = 0; i < ball.rollingVFX.Length; i++)
                            RegisterReplayTimedVisualEffect(ball.rollingVFX[i]);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Registers every particle system and visual effect under a root, including inactive ones,
        /// and also animators when requested. Each component type has its own try, so a failure in
        /// one still lets the others register.
        /// </summary>
        private void RegisterReplayTimedRoot(GameObject root, bool includeAnimators)
        {
            if (root == null) return;
            try
            {
                var particles = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                    RegisterReplayTimedParticle(particles[i]);
            }
            catch { }
            try
            {
                var effects = root.GetComponentsInChildren<VisualEffect>(true);
                for (int i = 0; i < effects.Length; i++)
                    RegisterReplayTimedVisualEffect(effects[i]);
            }
            catch { }
            if (!includeAnimators) return;
            try
            {
                var animators = root.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < animators.Length; i++)
                    RegisterReplayTimedAnimator(animators[i]);
            }
            catch { }
        }

        /// <summary>
        /// HashSet.Add returning false means the pointer is already registered, which makes
        /// repeated scans harmless. A zero pointer means there is no native object, so it is
        /// skipped.
        /// </summary>
        private void RegisterReplayTimedParticle(ParticleSystem particle)
        {
            if (particle == null || particle.Pointer == System.IntPtr.Zero ||
                !_replayTimedParticlePointers.Add(particle.Pointer)) return;
            float baseSpeed = 1f;
            // The base speed is read once, at registration, and all later scaling is measured from
            // it. A reading of zero or below is stored as 0.0001, and a failed read keeps 1.
            try { baseSpeed = Mathf.Max(0.0001f, particle.main.simulationSpeed); }
            catch { }
            _replayTimedParticles.Add(new ReplayTimedParticle
            {
                Component = particle,
                Pointer = particle.Pointer,
                BaseSimulationSpeed = baseSpeed
            });
        }

        private void RegisterReplayTimedVisualEffect(VisualEffect effect)
        {
            if (effect == null || effect.Pointer == System.IntPtr.Zero ||
                !_replayTimedVisualEffectPointers.Add(effect.Pointer)) return;
            float basePlayRate = 1f;
            // The same base-capture rule applies to visual effects: the play rate is read once and
            // has a floor of 0.0001.
            try { basePlayRate = Mathf.Max(0.0001f, effect.playRate); }
            catch { }
            _replayTimedVisualEffects.Add(new ReplayTimedVisualEffect
            {
                Component = effect,
                Pointer = effect.Pointer,
                BasePlayRate = basePlayRate
            });
        }

        private void RegisterReplayTimedAnimator(Animator animator)
        {
            if (animator == null || animator.Pointer == System.IntPtr.Zero ||
                !_replayTimedAnimatorPointers.Add(animator.Pointer)) return;
            float baseSpeed = 1f;
            // The animator's speed is captured as its base, with the same 0.0001 floor and a
            // default of 1 if the read throws.
            try { baseSpeed = Mathf.Max(0.0001f, animator.speed); }
            catch { }
            _replayTimedAnimators.Add(new ReplayTimedAnimator
            {
                Component = animator,
                Pointer = animator.Pointer,
                BaseSpeed = baseSpeed
            });
        }
    }
}
