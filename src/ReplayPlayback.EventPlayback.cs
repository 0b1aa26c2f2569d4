/*
 * Replays recorded events against the live scene. PlayEvents moves the _eventIndex cursor through
 * _data.Events, relying on the list being in ascending time order, and PlayEvent hands each event
 * to a goal, network-effect, modifier, attachment, goal-explosion or sound handler. Effects that
 * the game's own code spawns are found by snapshotting the existing particle systems, visual
 * effects and animators just before a spawn. Only the components that appear afterwards are
 * registered for replay-timed control. When seeking, RebuildPersistentEffects clears modifiers and
 * attachments and re-adds those still active at the target time with their remaining duration,
 * while AdvancePersistentEffects ticks them by the replay delta during normal play. Recordings
 * with FormatVersion below 6 read several event fields differently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Il2CppFMOD;
using Il2CppFMOD.Studio;
using Il2CppFMODUnity;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Unity.Cinemachine;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;
using Renderer = UnityEngine.Renderer;

namespace BeetleballReplayMod
{
    internal sealed partial class ReplayPlayback
    {
        /// <summary>
        /// Records the native pointers of every ParticleSystem, VisualEffect and Animator of the
        /// selected kinds, inactive ones included. The pointer identifies the underlying Il2Cpp
        /// object rather than the managed wrapper. It is meant to be called directly before a spawn
        /// and paired with RegisterNewSceneEffectsFromSnapshot directly after it.
        /// </summary>
        private void CaptureSceneEffectSpawnSnapshot(ReplayTimedEffectKinds kinds)
        {
            // Only one snapshot exists at a time, so pointers left over from an earlier capture
            // cannot hide objects created by this spawn.
            _effectSpawnSnapshotPointers.Clear();

            if ((kinds & ReplayTimedEffectKinds.Particles) != 0)
            {
                // Each kind has its own try. If one search throws, the others still run, but that
                // kind's snapshot stays empty. Every component of that kind then counts as new in
                // the registration pass.
                try
                {
                    Il2CppArrayBase<ParticleSystem> systems =
                        UnityEngine.Object.FindObjectsByType<ParticleSystem>(
                            FindObjectsInactive.Include,
                            FindObjectsSortMode.None);
                    // The null check skips array entries that are null or refer to destroyed Unity
                    // objects.
                    for (int i = 0; i < systems.Length; i++)
                        if (systems[i] != null)
                            _effectSpawnSnapshotPointers.Add(systems[i].Pointer);
                }
                catch
                {
                }
            }

            if ((kinds & ReplayTimedEffectKinds.VisualEffects) != 0)
            {
                try
                {
                    Il2CppArrayBase<VisualEffect> effects =
                        UnityEngine.Object.FindObjectsByType<VisualEffect>(
                            FindObjectsInactive.Include,
                            FindObjectsSortMode.None);
                    for (int i = 0; i < effects.Length; i++)
                        if (effects[i] != null)
                            _effectSpawnSnapshotPointers.Add(effects[i].Pointer);
                }
                catch
                {
                }
            }

            if ((kinds & ReplayTimedEffectKinds.Animators) != 0)
            {
                try
                {
                    Il2CppArrayBase<Animator> animators =
                        UnityEngine.Object.FindObjectsByType<Animator>(
                            FindObjectsInactive.Include,
                            FindObjectsSortMode.None);
                    for (int i = 0; i < animators.Length; i++)
                        if (animators[i] != null)
                            _effectSpawnSnapshotPointers.Add(animators[i].Pointer);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Repeats the three scene searches and registers each component whose pointer was not in
        /// the snapshot, which means it appeared between the two calls. Example: systems A and B
        /// existed before the spawn and A, B and C exist now, so only C is passed to
        /// RegisterReplayTimedParticle. ApplyReplayTimedEffectClock runs once at the end, after
        /// every selected kind has been registered.
        /// </summary>
        private void RegisterNewSceneEffectsFromSnapshot(ReplayTimedEffectKinds kinds)
        {
            if ((kinds & ReplayTimedEffectKinds.Particles) != 0)
            {
                try
                {
                    Il2CppArrayBase<ParticleSystem> systems =
                        UnityEngine.Object.FindObjectsByType<ParticleSystem>(
                            FindObjectsInactive.Include,
                            FindObjectsSortMode.None);
                    for (int i = 0; i < systems.Length; i++)
                        if (systems[i] != null &&
                            !_effectSpawnSnapshotPointers.Contains(systems[i].Pointer))
                            RegisterReplayTimedParticle(systems[i]);
                }
                catch
                {
                }
            }

            if ((kinds & ReplayTimedEffectKinds.VisualEffects) != 0)
            {
                try
                {
                    Il2CppArrayBase<VisualEffect> effects =
                        UnityEngine.Object.FindObjectsByType<VisualEffect>(
                            FindObjectsInactive.Include,
                            FindObjectsSortMode.None);
                    for (int i = 0; i < effects.Length; i++)
                        if (effects[i] != null &&
                            !_effectSpawnSnapshotPointers.Contains(effects[i].Pointer))
                            RegisterReplayTimedVisualEffect(effects[i]);
                }
                catch
                {
                }
            }

            if ((kinds & ReplayTimedEffectKinds.Animators) != 0)
            {
                try
                {
                    Il2CppArrayBase<Animator> animators =
                        UnityEngine.Object.FindObjectsByType<Animator>(
                            FindObjectsInactive.Include,
                            FindObjectsSortMode.None);
                    for (int i = 0; i < animators.Length; i++)
                        if (animators[i] != null &&
                            !_effectSpawnSnapshotPointers.Contains(animators[i].Pointer))
                            RegisterReplayTimedAnimator(animators[i]);
                }
                catch
                {
                }
            }

            // Emptying the set here means a later registration pass cannot reuse a snapshot from a
            // different spawn.
            _effectSpawnSnapshotPointers.Clear();
            ApplyReplayTimedEffectClock();
        }

        /// <summary>
        /// Stops and clears every registered effect and puts its speed back to the recorded base
        /// value. Unlike RestoreReplayTimedEffects, it leaves all entries registered. Entries whose
        /// component has been destroyed are skipped, and a throw on one entry does not stop the
        /// others.
        /// </summary>
        private void ResetReplayTimedEffectSimulation()
        {
            for (int i = 0; i < _replayTimedParticles.Count; i++)
            {
                ReplayTimedParticle entry = _replayTimedParticles[i];
                if (entry.Component == null)
                    continue;
                try
                {
                    // withChildren is true and StopEmittingAndClear removes particles already
                    // alive, so nothing emitted before the reset stays visible, including from
                    // child systems.
                    entry.Component.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    entry.Component.main.simulationSpeed = entry.BaseSimulationSpeed;
                    // Clearing the flag means RestoreReplayTimedEffects will not restart a system
                    // that was stopped here.
                    entry.PausedByReplay = false;
                }
                catch
                {
                }
            }

            for (int i = 0; i < _replayTimedVisualEffects.Count; i++)
            {
                ReplayTimedVisualEffect entry = _replayTimedVisualEffects[i];
                if (entry.Component == null)
                    continue;
                try
                {
                    // The effect is unpaused and its play rate reset before Stop and Reinit, so it
                    // restarts from its initial state at base speed.
                    entry.Component.pause = false;
                    entry.Component.playRate = entry.BasePlayRate;
                    entry.Component.Stop();
                    entry.Component.Reinit();
                }
                catch
                {
                }
            }

            for (int i = 0; i < _replayTimedAnimators.Count; i++)
            {
                ReplayTimedAnimator entry = _replayTimedAnimators[i];
                if (entry.Component == null)
                    continue;
                try
                {
                    // Animators only get their speed back; their state and playback position are
                    // not rewound.
                    entry.Component.speed = entry.BaseSpeed;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Hands every registered effect back to normal game timing and then drops all
        /// registrations. Afterwards no component is under replay control until it is registered
        /// again.
        /// </summary>
        private void RestoreReplayTimedEffects()
        {
            for (int i = 0; i < _replayTimedParticles.Count; i++)
            {
                ReplayTimedParticle entry = _replayTimedParticles[i];
                if (entry.Component == null)
                    continue;
                try
                {
                    entry.Component.main.simulationSpeed = entry.BaseSimulationSpeed;
                    // Only systems the replay itself paused are restarted, and only if their
                    // GameObject is active in the hierarchy. Play(true) restarts their children
                    // too.
                    if (entry.PausedByReplay &&
                        entry.Component.gameObject.activeInHierarchy)
                        entry.Component.Play(true);
                }
                catch
                {
                }
            }

            for (int i = 0; i < _replayTimedVisualEffects.Count; i++)
            {
                ReplayTimedVisualEffect entry = _replayTimedVisualEffects[i];
                if (entry.Component == null)
                    continue;
                try
                {
                    entry.Component.playRate = entry.BasePlayRate;
                    entry.Component.pause = false;
                }
                catch
                {
                }
            }

            for (int i = 0; i < _replayTimedAnimators.Count; i++)
            {
                ReplayTimedAnimator entry = _replayTimedAnimators[i];
                if (entry.Component == null)
                    continue;
                try
                {
                    entry.Component.speed = entry.BaseSpeed;
                }
                catch
                {
                }
            }

            // The entry lists, their pointer sets and any pending spawn snapshot are emptied
            // together.
            _replayTimedParticles.Clear();
            _replayTimedVisualEffects.Clear();
            _replayTimedAnimators.Clear();
            _replayTimedParticlePointers.Clear();
            _replayTimedVisualEffectPointers.Clear();
            _replayTimedAnimatorPointers.Clear();
            _effectSpawnSnapshotPointers.Clear();
        }

        /// <summary>
        /// Hides every renderer under the ball's root and stores each one's prior enabled state in
        /// a parallel list. Unhiding writes those states back, so a renderer that was already
        /// disabled stays disabled. BallHiddenByFilter records the current state, so a repeated
        /// call with the same value does no new search.
        /// </summary>
        private static void SetBallHiddenByFilter(PlaybackEntity entity, bool hidden)
        {
            // This branch covers a null entity or root and a request for the state already
            // applied. A repeated hide still disables the saved renderers again, even when Root is
            // null, so they stay hidden while the filter is on.
            if (entity == null || entity.Root == null ||
                entity.BallHiddenByFilter == hidden)
            {
                if (hidden && entity != null)
                    for (int i = 0; i < entity.HiddenBallRenderers.Count; i++)
                        if (entity.HiddenBallRenderers[i] != null)
                            entity.HiddenBallRenderers[i].enabled = false;
                return;
            }

            if (hidden)
            {
                // Both lists are cleared before capture so that index i in each one refers to the
                // same renderer.
                entity.HiddenBallRenderers.Clear();
                entity.HiddenBallRendererStates.Clear();
                try
                {
                    // includeInactive is true, so renderers on inactive children are captured too
                    // and get their saved state back later.
                    Il2CppArrayBase<Renderer> renderers =
                        entity.Root.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer renderer = renderers[i];
                        if (renderer == null) continue;
                        entity.HiddenBallRenderers.Add(renderer);
                        entity.HiddenBallRendererStates.Add(renderer.enabled);
                        renderer.enabled = false;
                    }
                }
                catch
                {
                }
            }
            else
            {
                for (int i = 0; i < entity.HiddenBallRenderers.Count; i++)
                {
                    Renderer renderer = entity.HiddenBallRenderers[i];
                    // The bounds check keeps the restore within the saved-state list if the two
                    // lists ever differ in length.
                    if (renderer != null &&
                        i < entity.HiddenBallRendererStates.Count)
                        renderer.enabled = entity.HiddenBallRendererStates[i];
                }
                entity.HiddenBallRenderers.Clear();
                entity.HiddenBallRendererStates.Clear();
            }

            // The flag is set even if the renderer search threw partway. In that case only the
            // renderers collected before the throw are restored later.
            entity.BallHiddenByFilter = hidden;
        }

        /// <summary>
        /// Prepares every entity for a jump in replay time. It stops looping sounds, resets
        /// extended and ability visuals, and turns off the fire, vacuum and laser flags.
        /// FlagsInitialized is cleared and the cached last team, ball size and outline team are set
        /// to sentinel values (int.MinValue or -1), so that state has to be established again. The
        /// focus anchor is also marked uninitialized.
        /// </summary>
        private void ResetTransitionState()
        {
            foreach (PlaybackEntity entity in _entities.Values)
            {
                StopEntityLoopingSounds(entity);
                ResetExtendedVisualState(entity);
                ResetAbilityVisualDefaults(entity);
                entity.FireVisualActive = false;
                entity.VacuumVisualActive = false;
                entity.LaserVisualActive = false;
                entity.FlagsInitialized = false;
                entity.LastTeam = int.MinValue;
                entity.LastBallSize = -1;
                entity.LastPlayerOutlineTeam = int.MinValue;
            }

            _focusAnchorInitialized = false;
        }

        /// <summary>
        /// Ticks attachment and modifier progress by the replay delta rather than game time.
        /// Entities whose root is missing or inactive are skipped, so their timers do not advance.
        /// Each controller lookup has its own try, so a failure in one does not block the other.
        /// </summary>
        private void AdvancePersistentEffects(float replayDelta)
        {
            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity.Root == null || !entity.Root.activeInHierarchy)
                    continue;

                try
                {
                    DungBallAttachmentsController attachments =
                        entity.Root.GetComponentInChildren<DungBallAttachmentsController>(true);
                    if (attachments != null)
                        attachments.UpdateAttachmentsProgress(replayDelta);
                }
                catch
                {
                }

                try
                {
                    ModifiersController modifiers =
                        entity.Root.GetComponentInChildren<ModifiersController>(true);
                    if (modifiers != null)
                        modifiers.UpdateModifiersProgress(replayDelta);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reconstructs modifiers and attachments as they stood at targetTime. First every entity,
        /// including inactive ones, has all of them removed locally. Then the recorded add and
        /// remove events up to targetTime are replayed into a map, and every entry still in it is
        /// re-added with whatever time it has left.
        /// </summary>
        private void RebuildPersistentEffects(float targetTime)
        {
            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity.Root == null)
                    continue;

                try
                {
                    DungBallAttachmentsController attachments =
                        entity.Root.GetComponentInChildren<DungBallAttachmentsController>(true);
                    if (attachments != null)
                        attachments.RemoveAllAttachmentsLocal();
                }
                catch
                {
                }

                try
                {
                    ModifiersController modifiers =
                        entity.Root.GetComponentInChildren<ModifiersController>(true);
                    if (modifiers != null)
                        modifiers.RemoveAllModifiersLocal();
                }
                catch
                {
                }
            }

            // The key combines the event family, the entity id and the type in Int0. For example,
            // attachment type 2 on entity 3 gives "A:3:2". The A/M prefix keeps attachment and
            // modifier keys from colliding.
            Dictionary<string, ReplayEvent> latestActive =
                new Dictionary<string, ReplayEvent>();
            // The loop stops at the first event later than targetTime, which is correct only
            // because the events are in ascending time order.
            for (int i = 0; i < _data.Events.Count && _data.Events[i].Time <= targetTime; i++)
            {
                ReplayEvent replayEvent = _data.Events[i];
                bool attachment = replayEvent.Kind == ReplayEventKind.AttachmentAdded ||
                                  replayEvent.Kind == ReplayEventKind.AttachmentRemoved;
                bool modifier = replayEvent.Kind == ReplayEventKind.ModifierAdded ||
                                replayEvent.Kind == ReplayEventKind.ModifierRemoved;
                if (!attachment && !modifier)
                    continue;

                string key = (attachment ? "A:" : "M:") +
                             replayEvent.ReplayEntityId + ":" + replayEvent.Int0;
                // A later add with the same key overwrites the earlier one, so only the most
                // recent add's time and duration count. A remove drops the key whatever came
                // before it.
                if (replayEvent.Kind == ReplayEventKind.AttachmentAdded ||
                    replayEvent.Kind == ReplayEventKind.ModifierAdded)
                    latestActive[key] = replayEvent;
                else
                    latestActive.Remove(key);
            }

            foreach (ReplayEvent active in latestActive.Values)
            {
                // Example: an add at 10 s with Float0 = 5 and a target of 12 s gives elapsed 2 and
                // remaining 3, so it is re-added with 3. A target of 16 s gives remaining -1, so
                // it is skipped. A Float0 of zero or less is passed through unchanged. Max keeps
                // elapsed from going negative.
                float elapsed = Mathf.Max(0f, targetTime - active.Time);
                float remaining = active.Float0 > 0f
                    ? active.Float0 - elapsed
                    : active.Float0;
                if (active.Float0 > 0f && remaining <= 0f)
                    continue;
                // The catch-up event carries only the kind, entity, type and remaining time. Its
                // position, rotation and other fields keep their defaults.
                ReplayEvent catchUp = new ReplayEvent
                {
                    Kind = active.Kind,
                    ReplayEntityId = active.ReplayEntityId,
                    Int0 = active.Int0,
                    Float0 = remaining
                };
                // Only AttachmentAdded and ModifierAdded events are stored in the map, so the else
                // branch always receives a ModifierAdded event.
                if (catchUp.Kind == ReplayEventKind.AttachmentAdded)
                    PlayAttachmentEvent(catchUp);
                else
                    PlayModifierEvent(catchUp);
            }
        }

        /// <summary>
        /// Plays each event whose time is greater than fromExclusive and no greater than
        /// toInclusive. The cursor persists between calls and only moves forward here. Example:
        /// events at 1.0, 2.0 and 2.5 with the cursor at 0, from 2.0 and to 2.5 skip to index 2 and
        /// play the event at 2.5, leaving the cursor at 3. If toInclusive is earlier than the
        /// cursor's position, nothing plays.
        /// </summary>
        private void PlayEvents(float fromExclusive, float toInclusive)
        {
            while (_eventIndex < _data.Events.Count &&
                   _data.Events[_eventIndex].Time <= fromExclusive)
                _eventIndex += 1;

            while (_eventIndex < _data.Events.Count &&
                   _data.Events[_eventIndex].Time <= toInclusive)
            {
                PlayEvent(_data.Events[_eventIndex]);
                _eventIndex += 1;
            }
        }

        /// <summary>
        /// Creates the playback entity first when the event names one (id 0 or above), so that the
        /// handlers can find it in _entities. Any exception is swallowed, so one failing event does
        /// not stop PlayEvents. Kinds not listed in the switch are ignored.
        /// </summary>
        private void PlayEvent(ReplayEvent replayEvent)
        {
            try
            {
                if (replayEvent.ReplayEntityId >= 0)
                    EnsurePlaybackEntity(replayEvent.ReplayEntityId, true);

                switch (replayEvent.Kind)
                {
                    case ReplayEventKind.Goal:
                        // The goal freezes the focused-ball camera, shows the splash only when it
                        // is enabled, and always plays the announcer.
                        FreezeFocusedBallCameraForGoal(replayEvent);
                        if (_goalSplashEnabled)
                            _nativeUI.PlayGoal((TeamType)replayEvent.Int0);
                        PlayGoalAnnouncer((TeamType)replayEvent.Int0);
                        // Remove both checks and consumes the early-trigger marker. A goal that
                        // already fired early skips the fallback explosion, and the marker counts
                        // only once.
                        if (!_earlyTriggeredGoalEvents.Remove(replayEvent))
                            PlayFallbackGoalExplosionIfNeeded(replayEvent);
                        break;
                    case ReplayEventKind.NetworkEffect:
                        PlayNetworkEffect(replayEvent);
                        break;
                    case ReplayEventKind.ModifierAdded:
                    case ReplayEventKind.ModifierRemoved:
                        PlayModifierEvent(replayEvent);
                        break;
                    case ReplayEventKind.AttachmentAdded:
                    case ReplayEventKind.AttachmentRemoved:
                        PlayAttachmentEvent(replayEvent);
                        break;
                    case ReplayEventKind.GoalExplosion:
                        // An explosion that was already triggered early is not played a second
                        // time.
                        if (!_earlyTriggeredGoalExplosionEvents.Remove(replayEvent))
                            PlayGoalExplosionEvent(replayEvent);
                        break;
                    case ReplayEventKind.Sound:
                        PlaySoundEvent(replayEvent);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the FMOD event path from the team. Every value other than Blue maps to "Red". The
        /// sound plays at the camera's position, or at the origin if there is no camera, and
        /// failures are only logged.
        /// </summary>
        private void PlayGoalAnnouncer(TeamType scoringTeam)
        {
            string teamName = scoringTeam == TeamType.Blue ? "Blue" : "Red";
            Vector3 position = _camera != null ? _camera.transform.position : Vector3.zero;
            try
            {
                RuntimeManager.PlayOneShot(
                    "event:/ANNOUNCER/Goal_Score_" + teamName,
                    position);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Could not play the goal announcer: " + ex.Message);
            }
        }

        /// <summary>
        /// Spawns a goal explosion only if no recorded GoalExplosion lies within 0.5 s of the goal,
        /// searching the whole list both before and after it. Example: a goal at 30.0 s and an
        /// explosion at 30.4 s differ by 0.4, so nothing is spawned.
        /// </summary>
        private void PlayFallbackGoalExplosionIfNeeded(ReplayEvent goalEvent)
        {
            for (int i = 0; i < _data.Events.Count; i++)
            {
                ReplayEvent candidate = _data.Events[i];
                if (candidate.Kind == ReplayEventKind.GoalExplosion &&
                    Mathf.Abs(candidate.Time - goalEvent.Time) <= 0.5f)
                    return;
            }

            // In format 6 and later the owner is always ULong0. In older recordings it is ULong0
            // when Int0 is Blue and ULong1 otherwise.
            ulong owner = _data.FormatVersion >= 6 ? goalEvent.ULong0 :
                goalEvent.Int0 == (int)TeamType.Blue ? goalEvent.ULong0 : goalEvent.ULong1;
            // The effect id comes from the first Beetle descriptor owned by that client that has a
            // non-empty GoalEffectId. If none matches, it stays empty.
            string goalEffectId = string.Empty;
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                ReplayEntityDescriptor entity = _data.Entities[i];
                if (entity.Kind == ReplayEntityKind.Beetle &&
                    entity.OwnerClientId == owner &&
                    !string.IsNullOrEmpty(entity.GoalEffectId))
                {
                    goalEffectId = entity.GoalEffectId;
                    break;
                }
            }

            // The synthesized event takes Int0 from the goal's Int1. The owner goes into ULong0
            // when the goal's Int0 is Blue, into ULong1 when it is Red, and neither otherwise.
            PlayGoalExplosionEvent(new ReplayEvent
            {
                Kind = ReplayEventKind.GoalExplosion,
                Int0 = goalEvent.Int1,
                ULong0 = goalEvent.Int0 == (int)TeamType.Blue ? owner : 0UL,
                ULong1 = goalEvent.Int0 == (int)TeamType.Red ? owner : 0UL,
                Position = goalEvent.Position,
                String0 = goalEffectId
            });
        }

        /// <summary>
        /// Looks up the spawner's effect asset for the normalized type and spawns it the way the
        /// game would. It returns without spawning if there is no spawner, no effects table, an
        /// unmapped type or no asset.
        /// </summary>
        private void PlayNetworkEffect(ReplayEvent replayEvent)
        {
            NetworkEffectSpawner spawner = NetworkEffectSpawner.Instance;
            if (spawner == null || spawner.effects == null)
                return;

            EffectType effectType;
            if (!TryNormalizeEffectType(replayEvent.Int0, out effectType))
                return;

            NetworkEffectSO effect = null;
            try
            {
                // A lookup that throws, for example for a missing key, is treated the same as no
                // effect.
                effect = spawner.effects[effectType];
            }
            catch
            {
            }
            if (effect == null)
                return;

            Transform parent = null;
            PlaybackEntity entity;
            // The effect is parented to the entity only when the root exists and is active.
            // Otherwise it is spawned unparented at the recorded world position.
            if (replayEvent.ReplayEntityId >= 0 &&
                _entities.TryGetValue(replayEvent.ReplayEntityId, out entity) &&
                entity.Root != null && entity.Root.activeInHierarchy)
                parent = entity.Root.transform;

            // Format 6 and later store scale in Float1 and speed in Float2. Older recordings use 1
            // for both.
            float scale = _data.FormatVersion >= 6 ? replayEvent.Float1 : 1f;
            float speed = _data.FormatVersion >= 6 ? replayEvent.Float2 : 1f;
            ReplayTimedEffectKinds timedEffects = GetNetworkEffectTimedKinds(effect);
            // The costly scene-wide snapshot is taken only when the effect can produce something
            // that needs to be timed.
            if (timedEffects != ReplayTimedEffectKinds.None)
                CaptureSceneEffectSpawnSnapshot(timedEffects);
            if (parent != null)
                effect.SpawnWithParent(parent, replayEvent.Position,
                    replayEvent.Rotation, replayEvent.Float0, speed, scale);
            else
                effect.Spawn(replayEvent.Position, replayEvent.Rotation, replayEvent.Float0,
                    speed, scale);
            if (timedEffects != ReplayTimedEffectKinds.None)
                RegisterNewSceneEffectsFromSnapshot(timedEffects);
        }

        /// <summary>
        /// Works out which component kinds an effect asset may create. Particles maps to Particles,
        /// vfx to VisualEffects, skinnedVfx to VisualEffects and Animators, and effectObjects to
        /// All. Example: an asset with particles and skinnedVfx gives Particles | VisualEffects |
        /// Animators. Each list is checked in its own try, so a failed read only drops that
        /// contribution.
        /// </summary>
        private static ReplayTimedEffectKinds GetNetworkEffectTimedKinds(NetworkEffectSO effect)
        {
            if (effect == null)
                return ReplayTimedEffectKinds.None;

            ReplayTimedEffectKinds kinds = ReplayTimedEffectKinds.None;
            try
            {
                if (effect.particles != null && effect.particles.Count > 0)
                    kinds |= ReplayTimedEffectKinds.Particles;
            }
            catch
            {
            }

            try
            {
                if (effect.vfx != null && effect.vfx.Count > 0)
                    kinds |= ReplayTimedEffectKinds.VisualEffects;
            }
            catch
            {
            }

            try
            {
                if (effect.skinnedVfx != null && effect.skinnedVfx.Count > 0)
                    kinds |= ReplayTimedEffectKinds.VisualEffects |
                             ReplayTimedEffectKinds.Animators;
            }
            catch
            {
            }

            try
            {
                if (effect.effectObjects != null && effect.effectObjects.Count > 0)
                    kinds |= ReplayTimedEffectKinds.All;
            }
            catch
            {
            }

            return kinds;
        }

        /// <summary>
        /// Picks the GoalEffectObject nearest the event position. It checks the goal entities'
        /// Goal.effect first and then every GoalEffectObject in a loaded scene. It resolves the
        /// cosmetic data and the owner, and tries the native PlayEffect, falling back to starting
        /// the ScoreEffect coroutine directly.
        /// </summary>
        private void PlayGoalExplosionEvent(ReplayEvent replayEvent)
        {
            GoalEffectObject goalEffect = null;
            float bestDistance = float.MaxValue;

            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity.Descriptor.Kind != ReplayEntityKind.Goal ||
                    entity.Root == null)
                    continue;
                Goal goal = entity.Root.GetComponent<Goal>();
                if (goal == null || goal.effect == null)
                    continue;
                // Squared distances are compared to avoid a square root; the nearest object is the
                // same either way.
                float distance = (goal.effect.transform.position -
                                  (Vector3)replayEvent.Position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    goalEffect = goal.effect;
                }
            }

            try
            {
                Il2CppReferenceArray<UnityEngine.Object> objects =
                    Resources.FindObjectsOfTypeAll(
                        Il2CppType.Of<GoalEffectObject>());
                for (int i = 0; i < objects.Count; i++)
                {
                    GoalEffectObject candidate = objects[i] != null
                        ? objects[i].TryCast<GoalEffectObject>()
                        : null;
                    if (candidate == null || candidate.gameObject == null)
                        continue;
                    // FindObjectsOfTypeAll also returns prefabs and assets that are not in a
                    // scene, so only objects in a valid, loaded scene are considered.
                    Scene scene = candidate.gameObject.scene;
                    if (!scene.IsValid() || !scene.isLoaded)
                        continue;
                    float distance = (candidate.transform.position -
                                      (Vector3)replayEvent.Position).sqrMagnitude;
                    // Inactive objects get a penalty of 1,000,000 squared units (1000 units).
                    // Example: an inactive object 10 units away scores 1,000,100 and loses to an
                    // active one 900 units away at 810,000.
                    if (!candidate.gameObject.activeInHierarchy)
                        distance += 1000000f;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        goalEffect = candidate;
                    }
                }
            }
            catch
            {
            }

            if (goalEffect == null)
            {
                MelonLogger.Warning("Replay goal explosion skipped: no loaded-scene GoalEffectObject was found.");
                return;
            }

            // The scoring team is the opposite of the team in Int0, and the owner is read from
            // ULong0 for Blue and ULong1 otherwise.
            TeamType scoringTeam = MatchStateController.GetOppositeTeam(
                (TeamType)replayEvent.Int0);
            ulong owner = scoringTeam == TeamType.Blue ? replayEvent.ULong0 :
                replayEvent.ULong1;
            string effectId = replayEvent.String0;
            // A matching beetle's GoalEffectId overrides String0. With no owner, String0 is used
            // as recorded.
            if (owner != 0UL)
            {
                for (int i = 0; i < _data.Entities.Count; i++)
                {
                    ReplayEntityDescriptor entity = _data.Entities[i];
                    if (entity.Kind == ReplayEntityKind.Beetle &&
                        entity.OwnerClientId == owner &&
                        !string.IsNullOrEmpty(entity.GoalEffectId))
                    {
                        effectId = entity.GoalEffectId;
                        break;
                    }
                }
            }

            // The effect data is resolved in three steps: ResolveCosmetic, then a loaded
            // GoalEffectDataSO with the same Id, then the chosen object's defaultEffect. If all
            // three fail, the method returns without playing anything.
            CosmeticDataSO resolved = ResolveCosmetic(
                CosmeticType.GoalEffect, effectId, BeetleType.Stag);
            GoalEffectDataSO effectData = resolved != null
                ? resolved.TryCast<GoalEffectDataSO>()
                : null;
            if (effectData == null)
            {
                try
                {
                    Il2CppReferenceArray<UnityEngine.Object> datas =
                        Resources.FindObjectsOfTypeAll(
                            Il2CppType.Of<GoalEffectDataSO>());
                    for (int i = 0; i < datas.Count; i++)
                    {
                        GoalEffectDataSO candidate = datas[i] != null
                            ? datas[i].TryCast<GoalEffectDataSO>()
                            : null;
                        if (candidate != null && candidate.Id == effectId)
                        {
                            effectData = candidate;
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
            if (effectData == null)
                effectData = goalEffect.defaultEffect;
            if (effectData == null)
                return;

            // The beetle root is used as the points parent only for format 6 and later with a
            // known owner; otherwise the goal effect's transform is used. It is only passed to the
            // coroutine fallback.
            Transform pointsParent = null;
            if (_data.FormatVersion >= 6 && owner != 0UL)
            {
                foreach (PlaybackEntity entity in _entities.Values)
                    if (entity.Descriptor.Kind == ReplayEntityKind.Beetle &&
                        entity.Descriptor.OwnerClientId == owner &&
                        entity.Root != null)
                    {
                        pointsParent = entity.Root.transform;
                        break;
                    }
            }
            if (pointsParent == null)
                pointsParent = goalEffect.transform;

            // The object is activated and enabled before playing, because Unity coroutines cannot
            // start on an inactive GameObject.
            goalEffect.gameObject.SetActive(true);
            goalEffect.enabled = true;
            // All kinds are snapshotted because an explosion may create particles, visual effects
            // or animators.
            CaptureSceneEffectSpawnSnapshot(ReplayTimedEffectKinds.All);
            bool nativeStarted = false;
            try
            {
                goalEffect.StopEffect();
                // Both fields are overwritten so the native routine plays the resolved data.
                // defaultEffect keeps this value afterwards.
                goalEffect.defaultEffect = effectData;
                goalEffect._activeGoalEffect = effectData;
                goalEffect.PlayEffect(
                    scoringTeam,
                    (TeamType)replayEvent.Int0,
                    replayEvent.Position,
                    replayEvent.ULong0,
                    replayEvent.ULong1);
                // The native path counts as started only if it stored a running coroutine.
                nativeStarted = goalEffect._scoreEffectRoutine != null;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Native replay goal explosion setup failed; using coroutine fallback: " + ex.Message);
            }

            if (!nativeStarted)
            {
                goalEffect._activeGoalEffect = effectData;
                goalEffect._scoreEffectRoutine = goalEffect.StartCoroutine(
                    goalEffect.ScoreEffect(
                        effectData, replayEvent.Position, pointsParent));
            }
            // Registration runs after either path, but it only catches objects that exist at this
            // moment.
            RegisterNewSceneEffectsFromSnapshot(ReplayTimedEffectKinds.All);
        }

        /// <summary>
        /// Treats String0 as an FMOD event GUID and returns when it is empty. The sound plays at
        /// the entity's current root position if the entity exists, otherwise at the recorded
        /// position. A parse or playback failure is swallowed.
        /// </summary>
        private void PlaySoundEvent(ReplayEvent replayEvent)
        {
            if (string.IsNullOrEmpty(replayEvent.String0))
                return;

            Vector3 position = replayEvent.Position;
            PlaybackEntity entity;
            if (replayEvent.ReplayEntityId >= 0 &&
                _entities.TryGetValue(replayEvent.ReplayEntityId, out entity) &&
                entity.Root != null)
                position = entity.Root.transform.position;

            try
            {
                GUID guid = GUID.Parse(replayEvent.String0);
                // Without a parameter name the sound is a plain one-shot. With one, an instance is
                // created so the parameter named in String1 can be set to Float0 first.
                if (string.IsNullOrEmpty(replayEvent.String1))
                {
                    RuntimeManager.PlayOneShot(guid, position);
                }
                else
                {
                    EventInstance instance = RuntimeManager.CreateInstance(guid);
                    // The 3D position is set before start so the sound begins at the right place.
                    // Calling release after start lets FMOD free the instance once playback ends.
                    instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
                    instance.setParameterByName(
                        replayEvent.String1,
                        replayEvent.Float0,
                        false);
                    instance.start();
                    instance.release();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies one modifier add or remove locally. It does nothing if the entity, its root or
        /// its ModifiersController is missing, or if the type cannot be normalized. Float0 is
        /// passed as the second argument, which for catch-up events from RebuildPersistentEffects
        /// holds the remaining time.
        /// </summary>
        private void PlayModifierEvent(ReplayEvent replayEvent)
        {
            PlaybackEntity entity;
            if (!_entities.TryGetValue(replayEvent.ReplayEntityId, out entity) ||
                entity.Root == null)
                return;
            ModifiersController controller =
                entity.Root.GetComponentInChildren<ModifiersController>(true);
            if (controller == null)
                return;
            ModifierType modifierType;
            if (!TryNormalizeModifierType(replayEvent.Int0, out modifierType))
                return;

            if (replayEvent.Kind == ReplayEventKind.ModifierAdded)
                controller.AddModifierLocal(
                    modifierType,
                    replayEvent.Float0,
                    0UL,
                    false,
                    1);
            else
                controller.RemoveModifierLocal(modifierType, false);
        }

        /// <summary>
        /// Translates a modifier bitmask into current type numbering. Format 6 and later, or a
        /// missing _data, pass it through unchanged. For older data, bits 0 to 6 are each mapped
        /// through TryNormalizeLegacyModifierType. Bits that do not map, and any bit above 6, are
        /// dropped. Example: a mask of 0b101 keeps only the mapped positions of recorded types 0
        /// and 2.
        /// </summary>
        private uint NormalizeModifierMask(uint recordedMask)
        {
            if (_data == null || _data.FormatVersion >= 6)
                return recordedMask;
            uint normalized = 0U;
            for (int recorded = 0; recorded <= 6; recorded += 1)
            {
                if ((recordedMask & (1U << recorded)) == 0U)
                    continue;
                ModifierType modifierType;
                if (!TryNormalizeLegacyModifierType(recorded, out modifierType))
                    continue;
                normalized |= 1U << (int)modifierType;
            }
            return normalized;
        }

        /// <summary>
        /// Older formats use the legacy mapping. Otherwise the value is cast directly and accepted
        /// only within 0 to 29. The out value is set even when false is returned. A null _data
        /// takes the direct path.
        /// </summary>
        private bool TryNormalizeModifierType(
            int recordedType,
            out ModifierType modifierType)
        {
            if (_data != null && _data.FormatVersion < 6)
                return TryNormalizeLegacyModifierType(recordedType, out modifierType);
            modifierType = (ModifierType)recordedType;
            return recordedType >= 0 &&
                   recordedType <= 29;
        }
    }
}
