/*
 * Builds lookup timelines from the loaded replay's events and frames, then uses them while playing
 * back. The timelines are earth-boring transit intervals keyed by target and by owner, per-ball
 * first-seen, first-gold, interaction and explosion times, slippery-decal visibility windows, and
 * a cache of goal trigger colliders. ApplyEntity writes one interpolated state, taken between
 * bracketing frames a and b, into the live scene objects: transform, ball size and material, team,
 * stun ragdoll, wing trails, animator parameters and layer states. The experimental early-goal
 * path plays a goal explosion as soon as a ball enters the matching trigger. Each build method
 * clears its collections first, so calling it again replaces the data instead of appending to it.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Cinemachine;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.UI;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Turns each EarthBoringTransit event that has a positive duration in Float0 into a half-open
    /// interval [Time, Time + Float0). The same interval object goes into the target index and,
    /// when the owner is known, into the owner index. Intervals are appended in event order, and
    /// FindActiveEarthBoringTransit's backward scan treats that order as start-time order.
    /// </summary>
    private void BuildEarthBoringTransitTimeline()
    {
        _earthBoringTransitsByTarget.Clear();
        _earthBoringTransitsByOwner.Clear();
        if (_data == null) return;

        for (int eventIndex = 0; eventIndex < _data.Events.Count; eventIndex++)
        {
            ReplayEvent evt = _data.Events[eventIndex];
            if (evt.Kind != ReplayEventKind.EarthBoringTransit || evt.Float0 <= 0f) continue;
            // Recorded replay ids are preferred. A negative id falls back to matching the network
            // id in ULong0 (target) or ULong1 (owner), which still yields -1 when no entity
            // matches.
            int targetId = evt.ReplayEntityId >= 0 ? evt.ReplayEntityId : FindReplayIdByNetworkId(evt.ULong0);
            int ownerId = evt.Int0 >= 0 ? evt.Int0 : FindReplayIdByNetworkId(evt.ULong1);
            // An event whose target can't be resolved is dropped entirely. An unresolved owner
            // (-1) only keeps the interval out of the owner index.
            if (targetId < 0)
                continue;

            EarthBoringTransitInterval interval = new()
            {
                TargetReplayId = targetId,
                OwnerReplayId = ownerId,
                StartTime = evt.Time,
                EndTime = evt.Time + evt.Float0,
                HolePosition = evt.Position,
                StartPosition = FindRecordedEntityPosition(targetId, evt.Time)
            };
            if (!_earthBoringTransitsByTarget.TryGetValue(targetId, out List<EarthBoringTransitInterval>? targetIntervals))
            {
                targetIntervals = new List<EarthBoringTransitInterval>();
                _earthBoringTransitsByTarget[targetId] = targetIntervals;
            }
            targetIntervals.Add(interval);

            if (ownerId >= 0)
            {
                if (!_earthBoringTransitsByOwner.TryGetValue(ownerId, out List<EarthBoringTransitInterval>? ownerIntervals))
                {
                    ownerIntervals = new List<EarthBoringTransitInterval>();
                    _earthBoringTransitsByOwner[ownerId] = ownerIntervals;
                }
                ownerIntervals.Add(interval);
            }
        }
    }
    /// <summary>
    /// Collects the trigger colliders under each Goal's triggerEventDispatcher, including inactive
    /// children. FindObjectsOfTypeAll also returns objects that aren't in a loaded scene, so goals
    /// outside a valid, loaded scene are filtered out, as are inactive goals.
    /// </summary>
    private void BuildGoalTriggerVolumeCache()
    {
        _goalTriggerVolumes.Clear();
        // Keyed by native pointer, so a collider reached through more than one goal is listed only
        // once, under the first goal.
        HashSet<IntPtr> seenPrimaryColliders = new();
        try
        {
            Il2CppReferenceArray<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<global::Il2Cpp.Goal>());
            for (int index = 0; index < objects.Count; index++)
            {
                global::Il2Cpp.Goal goal = objects[index] != null ? objects[index].TryCast<global::Il2Cpp.Goal>() : null!;
                if (goal == null || goal.gameObject == null || !goal.gameObject.scene.IsValid())
                    continue;
                if (!goal.gameObject.scene.isLoaded || !goal.gameObject.activeInHierarchy || goal.triggerEventDispatcher == null)
                    continue;

                Collider[] colliders = goal.triggerEventDispatcher.GetComponentsInChildren<Collider>(true);
                for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
                {
                    Collider collider = colliders[colliderIndex];
                    if (collider == null || !collider.isTrigger || !seenPrimaryColliders.Add(collider.Pointer))
                        continue;
                    _goalTriggerVolumes.Add(new ReplayGoalTriggerVolume
                    {
                        Goal = goal,
                        Collider = collider,
                        OwnerTeam = goal.OwnerTeam
                    });
                }
            }
        }
        catch (Exception exception)
        {
            // Volumes added before the exception stay in the list. If none were added,
            // TryTriggerGoalPresentationEarly returns at its empty-list check.
            MelonLogger.Warning("Experimental early-goal trigger cache was unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// Looks for the next unplayed Goal event within one second ahead. It picks the trigger volume
    /// that best matches that goal, and if any active ball is already inside it, plays the goal
    /// explosion now rather than waiting for the event's recorded time.
    /// </summary>
    private void TryTriggerGoalPresentationEarly()
    {
        if (!_experimentalEarlyGoalDetection || IsPaused || _data == null || _goalTriggerVolumes.Count == 0)
            return;

        ReplayEvent? candidateGoal = null;
        // The scan starts at _eventIndex and stops at the first event more than one second past
        // CurrentTime, relying on events being stored in time order.
        float scanLimit = CurrentTime + 1f;
        for (int eventIndex = _eventIndex; eventIndex < _data.Events.Count; eventIndex++)
        {
            ReplayEvent candidate = _data.Events[eventIndex];
            if (candidate.Time > scanLimit)
                break;

            // Only goals strictly in the future that haven't already fired early qualify, and the
            // first one found wins.
            if (candidate.Kind == ReplayEventKind.Goal
                && candidate.Time > CurrentTime
                && !_earlyTriggeredGoalEvents.Contains(candidate))
            {
                candidateGoal = candidate;
                break;
            }
        }

        if (candidateGoal == null)
            return;

        // The team in the event's Int0 is turned into its opposite, and trigger volumes owned by
        // that opposite team are preferred.
        TeamType scoringTeam = Il2Cpp.MatchStateController.GetOppositeTeam((TeamType)candidateGoal.Int0);
        ReplayGoalTriggerVolume? bestTriggerVolume = null;
        float bestTriggerDistanceSquared = float.MaxValue;
        Vector3 goalPosition = candidateGoal.Position;
        for (int volumeIndex = 0; volumeIndex < _goalTriggerVolumes.Count; volumeIndex++)
        {
            ReplayGoalTriggerVolume candidateVolume = _goalTriggerVolumes[volumeIndex];
            if (candidateVolume.Collider == null || !candidateVolume.Collider.gameObject.activeInHierarchy)
                continue;

            // The distance is zero when the goal position lies inside the collider's world bounds.
            // For example, a scoring-team trigger 5 units away scores 25, while an opposite
            // trigger 1 unit away scores 1 + 100000, so the scoring team's trigger wins.
            float triggerDistanceSquared = ManagedSquaredDistanceToBounds(candidateVolume.Collider.bounds, goalPosition);
            if (candidateVolume.OwnerTeam != scoringTeam)
            {
                // A large finite penalty prefers the scoring team's trigger
                // while still keeping an opposite one as a fallback.
                triggerDistanceSquared += 100000f;
            }

            if (triggerDistanceSquared < bestTriggerDistanceSquared)
            {
                bestTriggerDistanceSquared = triggerDistanceSquared;
                bestTriggerVolume = candidateVolume;
            }
        }

        if (bestTriggerVolume == null)
            return;

        bool ballInsideTrigger = false;
        // Any active ball counts. Only the single best trigger is tested, not every volume.
        foreach (PlaybackEntity entity in _entities.Values)
        {
            if (entity.Descriptor.Kind != ReplayEntityKind.Ball || entity.Root == null || !entity.Root.activeInHierarchy)
                continue;

            Vector3 ballPosition = entity.Root.transform.position;
            if (ManagedPointInsideCollider(bestTriggerVolume.Collider, ballPosition))
            {
                ballInsideTrigger = true;
                break;
            }
        }

        if (!ballInsideTrigger)
            return;

        // Marking the goal here keeps later frames from triggering it again, since the candidate
        // search skips events in this set.
        _earlyTriggeredGoalEvents.Add(candidateGoal);

        // Pairs the goal with the recorded GoalExplosion closest in time within one second. Only
        // when no such event exists is the fallback explosion used.
        ReplayEvent? goalExplosionEvent = FindGoalExplosionForGoal(candidateGoal);
        if (goalExplosionEvent != null)
        {
            _earlyTriggeredGoalExplosionEvents.Add(goalExplosionEvent);
            PlayGoalExplosionEvent(goalExplosionEvent);
            return;
        }

        PlayFallbackGoalExplosionIfNeeded(candidateGoal);
    }

    /// <summary>
    /// Runs the early-goal check behind a guard. The first exception switches
    /// _experimentalEarlyGoalDetection off, so later calls return immediately, and the error is
    /// logged at most once.
    /// </summary>
    private void TryTriggerGoalPresentationEarlySafely()
    {
        if (!_experimentalEarlyGoalDetection)
            return;

        try
        {
            TryTriggerGoalPresentationEarly();
        }
        catch (Exception exception)
        {
            _experimentalEarlyGoalDetection = false;
            if (_earlyGoalDetectionFaultReported)
                return;

            _earlyGoalDetectionFaultReported = true;
            MelonLogger.Error("Experimental early-goal detection was disabled after an error: " + exception);
        }
    }

    /// <summary>
    /// Adds up the per-axis gap from the point to the box, with zero on any axis where the point is
    /// inside the slab. For example, min (0,0,0), max (2,2,2) and point (3,1,-1) give gaps 1, 0 and
    /// 1, so the result is 2.
    /// </summary>
    private static float ManagedSquaredDistanceToBounds(UnityEngine.Bounds bounds, Vector3 point)
    {
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        float gapX = point.x < min.x ? min.x - point.x : point.x > max.x ? point.x - max.x : 0f;
        float gapY = point.y < min.y ? min.y - point.y : point.y > max.y ? point.y - max.y : 0f;
        float gapZ = point.z < min.z ? min.z - point.z : point.z > max.z ? point.z - max.z : 0f;
        return (gapX * gapX) + (gapY * gapY) + (gapZ * gapZ);
    }

    /// <summary>
    /// Box colliders get an exact test in the box's local space. Any other collider type, or a
    /// failed cast, falls back to the world-space bounds, which for a rotated shape also contain
    /// points outside the collider itself.
    /// </summary>
    private static bool ManagedPointInsideCollider(UnityEngine.Collider collider, Vector3 point)
    {
        if (collider == null)
            return false;

        try
        {
            UnityEngine.BoxCollider? box = collider.TryCast<UnityEngine.BoxCollider>();
            if (box != null)
            {
                // InverseTransformPoint removes the box's position, rotation and scale, so the
                // point can be compared with the unscaled size and center.
                Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
                Vector3 half = box.size * 0.5f;
                // Points up to 0.002 local units outside a face still count as inside.
                const float faceTolerance = 0.002f;
                return Mathf.Abs(local.x) <= half.x + faceTolerance
                    && Mathf.Abs(local.y) <= half.y + faceTolerance
                    && Mathf.Abs(local.z) <= half.z + faceTolerance;
            }
        }
        catch
        {
        }

        // The bounds test has no tolerance: a point exactly on a face counts, one just beyond it
        // doesn't.
        Bounds bounds = collider.bounds;
        Vector3 minimum = bounds.min;
        Vector3 maximum = bounds.max;
        return point.x >= minimum.x
            && point.x <= maximum.x
            && point.y >= minimum.y
            && point.y <= maximum.y
            && point.z >= minimum.z
            && point.z <= maximum.z;
    }

    /// <summary>
    /// Scans every event, not just the upcoming ones. Because the comparison is strict, a tie keeps
    /// the earlier event. For example, with a goal at 10.0 and explosions at 9.7 and 10.2, the one
    /// at 10.2 (diff 0.2) is chosen. _data must be non-null, which callers check.
    /// </summary>
    private ReplayEvent? FindGoalExplosionForGoal(ReplayEvent goalEvent)
    {
        const float pairingToleranceSeconds = 1f;
        ReplayEvent? best = null;
        float bestDiff = float.MaxValue;

        for (int eventIndex = 0; eventIndex < _data!.Events.Count; eventIndex++)
        {
            ReplayEvent candidate = _data.Events[eventIndex];
            if (candidate.Kind != ReplayEventKind.GoalExplosion)
                continue;

            float diff = MathF.Abs(candidate.Time - goalEvent.Time);
            if (diff <= pairingToleranceSeconds && diff < bestDiff)
            {
                best = candidate;
                bestDiff = diff;
            }
        }

        return best;
    }

    /// <summary>
    /// A linear search that returns the first descriptor with a matching network id, or -1 when
    /// there is no data or no match.
    /// </summary>
    private int FindReplayIdByNetworkId(ulong networkId)
    {
        if (_data == null)
            return -1;

        for (int entityIndex = 0; entityIndex < _data.Entities.Count; entityIndex++)
        {
            if (_data.Entities[entityIndex].NetworkObjectId == networkId)
                return _data.Entities[entityIndex].ReplayId;
        }
        return -1;
    }

    /// <summary>
    /// Walks backward from the frame chosen for the given time until a frame contains the entity,
    /// so the result is the entity's most recent recorded position. It returns Vector3.zero when
    /// there are no frames or the entity never appears.
    /// </summary>
    private Vector3 FindRecordedEntityPosition(int replayId, float time)
    {
        if (_data == null || _data.Frames.Count == 0)
            return Vector3.zero;

        for (int frameIndex = FindFrameIndex(time); frameIndex >= 0; frameIndex--)
        {
            ReplayFrame frame = _data.Frames[frameIndex];
            for (int entityIndex = 0; entityIndex < frame.Entities.Count; entityIndex++)
            {
                if (frame.Entities[entityIndex].ReplayId == replayId)
                    return frame.Entities[entityIndex].Position;
            }
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Scans one entity's intervals from the newest backward. Start and end are both shifted 0.0001
    /// earlier. The scan stops at the first inactive interval that started before the given time,
    /// which assumes earlier intervals also ended earlier. For example, with [2,4) and [6,8): time
    /// 7 returns [6,8); time 5 skips [6,8), then finds [2,4) inactive with a start below 5, and
    /// returns null.
    /// </summary>
    private static EarthBoringTransitInterval? FindActiveEarthBoringTransit(
        Dictionary<int, List<EarthBoringTransitInterval>> index, int replayId, float time)
    {
        if (!index.TryGetValue(replayId, out List<EarthBoringTransitInterval>? intervals))
            return null;

        for (int intervalIndex = intervals.Count - 1; intervalIndex >= 0; intervalIndex--)
        {
            EarthBoringTransitInterval interval = intervals[intervalIndex];
            if (time >= interval.StartTime - 0.0001f && time < interval.EndTime - 0.0001f)
                return interval;
            if (interval.StartTime < time)
                break;
        }
        return null;
    }

    /// <summary>
    /// Precomputes each ball's timing data in one pass over all frames: when it was first seen,
    /// when it first became gold, every frame time it was attached to a beetle, and its explosion
    /// times. It also records the first and last frame times each slippery decal appears.
    /// IsGoldBallInactive and the gold-ball wobble read these maps.
    /// </summary>
    private void BuildBallInteractionTimeline()
    {
        _ballInteractionTimes.Clear();
        _ballFirstSeenTimes.Clear();
        _ballFirstGoldTimes.Clear();
        _slipperyFirstSeenTimes.Clear();
        _slipperyLastSeenTimes.Clear();
        _ballExplosionTimes.Clear();
        if (_data == null)
            return;

        HashSet<int> ballIds = new();
        HashSet<int> beetleIds = new();
        HashSet<int> slipperyIds = new();
        for (int descriptorIndex = 0; descriptorIndex < _data.Entities.Count; descriptorIndex++)
        {
            ReplayEntityDescriptor entity = _data.Entities[descriptorIndex];
            if (entity.Kind == ReplayEntityKind.Ball)
            {
                ballIds.Add(entity.ReplayId);
                // Every ball gets an interaction list up front, even one it never fills, so the
                // indexer used when recording attachments can't miss.
                _ballInteractionTimes[entity.ReplayId] = new List<float>();
            }
            else if (entity.Kind == ReplayEntityKind.Beetle)
            {
                beetleIds.Add(entity.ReplayId);
            }
            else if (entity.Kind == ReplayEntityKind.Generic && entity.Name.IndexOf("SlipperyDecal", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                slipperyIds.Add(entity.ReplayId);
            }
        }
        for (int eventIndex = 0; eventIndex < _data.Events.Count; eventIndex++)
        {
            ReplayEvent evt = _data.Events[eventIndex];
            // Explosion times are appended per ball in event order, which the wobble code reads as
            // ascending.
            if (evt.Kind != ReplayEventKind.BallExplosion || evt.ReplayEntityId < 0)
                continue;

            if (!_ballExplosionTimes.TryGetValue(evt.ReplayEntityId, out List<float>? times))
            {
                times = new List<float>();
                _ballExplosionTimes[evt.ReplayEntityId] = times;
            }
            times.Add(evt.Time);
        }

        // Scratch collections are reused and cleared on every frame rather than reallocated.
        Dictionary<int, ReplayEntityState> currentFrameStates = new();
        List<ReplayEntityState> beetleStates = new();
        for (int frameIndex = 0; frameIndex < _data.Frames.Count; frameIndex++)
        {
            ReplayFrame frame = _data.Frames[frameIndex];
            currentFrameStates.Clear();
            beetleStates.Clear();

            // All states in the frame are indexed before balls are examined, because a ball's
            // ability target may appear later in the frame's list.
            for (int entityIndex = 0; entityIndex < frame.Entities.Count; entityIndex++)
            {
                ReplayEntityState state = frame.Entities[entityIndex];
                currentFrameStates[state.ReplayId] = state;
                if (beetleIds.Contains(state.ReplayId))
                    beetleStates.Add(state);
                if (slipperyIds.Contains(state.ReplayId))
                {
                    if (!_slipperyFirstSeenTimes.ContainsKey(state.ReplayId))
                        _slipperyFirstSeenTimes[state.ReplayId] = frame.Time;
                    _slipperyLastSeenTimes[state.ReplayId] = frame.Time;
                }
            }

            for (int entityIndex = 0; entityIndex < frame.Entities.Count; entityIndex++)
            {
                ReplayEntityState ballState = frame.Entities[entityIndex];
                if (!ballIds.Contains(ballState.ReplayId))
                    continue;

                if (!_ballFirstSeenTimes.ContainsKey(ballState.ReplayId))
                    _ballFirstSeenTimes[ballState.ReplayId] = frame.Time;
                // Size 5 or more counts as gold here. Only the first frame reaching it is stored.
                if (ballState.BallSize >= 5 && !_ballFirstGoldTimes.ContainsKey(ballState.ReplayId))
                    _ballFirstGoldTimes[ballState.ReplayId] = frame.Time;

                bool isAttached = false;
                // From format version 5 on, a ball whose ability target is a beetle present in the
                // same frame counts as attached, whatever the distance.
                if (_data.FormatVersion >= 5
                    && ballState.AbilityTargetReplayId >= 0
                    && beetleIds.Contains(ballState.AbilityTargetReplayId)
                    && currentFrameStates.ContainsKey(ballState.AbilityTargetReplayId))
                {
                    isAttached = true;
                }

                if (!isAttached)
                {
                    for (int beetleIndex = 0; beetleIndex < beetleStates.Count; beetleIndex++)
                    {
                        // Otherwise a beetle within 3.25 units counts. The squared comparison
                        // (10.5625) avoids a square root.
                        if ((beetleStates[beetleIndex].Position - ballState.Position).sqrMagnitude <= 3.25f * 3.25f)
                        {
                            isAttached = true;
                            break;
                        }
                    }
                }

                if (isAttached)
                    _ballInteractionTimes[ballState.ReplayId].Add(frame.Time);
            }
        }
    }

    /// <summary>
    /// Measures how long a ball has gone without activity. The starting point is its first gold
    /// time, or its first-seen time when it hasn't turned gold by replayTime, and it is moved later
    /// by any later interaction. For example, gold at 10, interactions at 12 and 15, replayTime 20
    /// and a threshold of 4 give 20 - 15 = 5, so the ball is inactive. A ball with no start and no
    /// interaction is never inactive.
    /// </summary>
    private bool IsGoldBallInactive(int replayId, float replayTime)
    {
        float sinceTime = 0f;
        bool hasLifecycleStart = false;
        if (_ballFirstGoldTimes.TryGetValue(replayId, out float firstGoldTime) && firstGoldTime <= replayTime)
        {
            sinceTime = firstGoldTime;
            hasLifecycleStart = true;
        }
        else if (_ballFirstSeenTimes.TryGetValue(replayId, out float firstSeenTime) && firstSeenTime <= replayTime)
        {
            sinceTime = firstSeenTime;
            hasLifecycleStart = true;
        }

        // Interaction samples are frame times appended in order, so a binary
        // search finds the latest one at or before replayTime.
        if (_ballInteractionTimes.TryGetValue(replayId, out List<float>? sampleTimes) && sampleTimes.Count > 0)
        {
            int lo = 0, hi = sampleTimes.Count - 1, last = -1;
            while (lo <= hi)
            {
                int mid = lo + ((hi - lo) >> 1);
                if (sampleTimes[mid] <= replayTime) { last = mid; lo = mid + 1; }
                else { hi = mid - 1; }
            }
            // An interaction that happened before the start point is ignored, so touches before
            // turning gold don't count.
            if (last >= 0 && (!hasLifecycleStart || sampleTimes[last] > sinceTime))
            {
                sinceTime = sampleTimes[last];
                hasLifecycleStart = true;
            }
        }

        return hasLifecycleStart && replayTime - sinceTime >= _inactiveGoldBallSeconds;
    }

    /// <summary>
    /// A gold ball (size 5 or more) wobbles its model in the last second before a recorded
    /// explosion breaks it up: the scale pulses around the captured base scale, growing toward the
    /// explosion. Once the wobble ends the base scale is restored.
    /// </summary>
    private void ApplyGoldBallBreakupWobble(PlaybackEntity entity, DungBall ball, int ballSize)
    {
        try
        {
            // The model root transform is cached lazily. Clearing the captured flag makes the base
            // scale be read again from the newly cached transform.
            if (entity.BallEffectTransform == null)
            {
                entity.BallEffectTransform = ball.ModelRoot != null ? ball.ModelRoot.transform : null;
                entity.BallEffectBaseScaleCaptured = false;
            }
            Transform effect = entity.BallEffectTransform;
            if (effect == null)
                return;
            if (!entity.BallEffectBaseScaleCaptured)
            {
                entity.BallEffectBaseScale = effect.localScale;
                entity.BallEffectBaseScaleCaptured = true;
            }

            float untilExplosion = float.PositiveInfinity;
            // Uses the first explosion at or after CurrentTime. Smaller balls keep an infinite gap
            // and never wobble.
            if (ballSize >= 5 && _ballExplosionTimes.TryGetValue(entity.Descriptor.ReplayId, out List<float>? times))
            {
                for (int i = 0; i < times.Count; i++)
                {
                    if (times[i] < CurrentTime)
                        continue;
                    untilExplosion = times[i] - CurrentTime;
                    break;
                }
            }

            // Wobble strength is 1 - untilExplosion, so it grows from 0 one second before the
            // explosion to 1 at the explosion.
            bool wobbling = untilExplosion <= 1f;
            if (wobbling)
            {
                // Up to 8% at the moment of the explosion, pulsing at about 5 Hz.
                float strength = 1f - untilExplosion;
                float pulse = Mathf.Sin(CurrentTime * 32f) * 0.08f * strength;
                effect.localScale = entity.BallEffectBaseScale * (1f + pulse);
            }
            else if (entity.BallWasWobbling)
            {
                effect.localScale = entity.BallEffectBaseScale;
            }
            entity.BallWasWobbling = wobbling;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Applies the state between recorded states a and b at fraction alpha. previous and nextState
    /// are the neighbouring states passed to InterpolatePosition, and fall back to a and b at the
    /// ends of the recording. Discrete values such as size, team, flags and integer or bool
    /// parameters come from a alone. frameSpan is the time between a and b.
    /// </summary>
    private void ApplyEntity(PlaybackEntity entity, ReplayEntityState a, ReplayEntityState b, ReplayEntityState? previous, ReplayEntityState? nextState, float alpha, float frameSpan)
    {
        Transform t = entity.Root.transform;
        Vector3 previousPosition = previous != null ? previous.Position : a.Position;
        Vector3 nextPosition = nextState != null ? nextState.Position : b.Position;
        t.position = InterpolatePosition(previousPosition, a.Position, b.Position, nextPosition, alpha);
        t.rotation = UnityEngine.Quaternion.Slerp(a.Rotation, b.Rotation, alpha);
        Vector3 previousScale = previous != null ? previous.Scale : a.Scale;
        Vector3 nextScale = nextState != null ? nextState.Scale : b.Scale;
        // Scale uses the same four-point interpolation as position.
        t.localScale = InterpolatePosition(previousScale, a.Scale, b.Scale, nextScale, alpha);

        // Beetle cosmetics and visual caches are set up once per entity; the flag keeps this from
        // running again.
        if (!entity.CosmeticsAppliedActive && entity.Descriptor.Kind == ReplayEntityKind.Beetle)
        {
            ApplyCosmetics(entity);
            ResetAbilityVisualDefaults(entity);
            CacheScopeRenderers(entity);
            entity.CosmeticsAppliedActive = true;
        }

        // Write the size's backing value directly instead of going through
        // the property setter; the size change is replayed explicitly below.
        DungBall? ball = entity.Root.GetComponent<DungBall>();
        // A negative recorded size means no size was captured, and it is skipped.
        if (ball != null
            && a.BallSize >= 0
            && a.BallSize != entity.LastBallSize)
        {
            int previousBallSize = entity.LastBallSize < 0
                ? a.BallSize >= 5 ? 4 : 5
                : entity.LastBallSize;
            // Shaking starts only when the size crosses from below 8 to 8 or more.
            bool shakes = previousBallSize < 8 && a.BallSize >= 8;
            try { ball._currentSize.m_InternalValue = a.BallSize; } catch { }
            // While the ball is inactive, LastBallSize is reset to -1, so the size change is
            // replayed once the ball becomes active again.
            if (ball.gameObject.activeInHierarchy)
            {
                try
                {
                    if (ball.MeshRenderer != null && ball.Data != null)
                        ball.MeshRenderer.sharedMaterial = a.BallSize >= 5 ? ball.Data.ScoreableMat : ball.Data.DefaultMat;
                }
                catch
                {
                }
                try { ball.OnSizeChangedHandler(previousBallSize, a.BallSize); } catch { }
                if (shakes)
                {
                    try { ball.StartShaking_ClientRpc(); } catch { }
                }
                entity.LastBallSize = a.BallSize;
            }
            else
            {
                entity.LastBallSize = -1;
            }
        }

        if (ball != null)
            ApplyGoldBallBreakupWobble(entity, ball, a.BallSize);
        var actor = entity.Root.GetComponent<BeetleActor>();

        // velocity is the blend of the recorded velocities. recordedMovement is the actual
        // displacement per second between a and b. For example, moving 0.5 units over 0.05 s gives
        // 10 units/s. When the span is almost zero, the blended velocity is used instead.
        Vector3 velocity = Vector3.Lerp(a.Velocity, b.Velocity, alpha);
        Vector3 recordedMovement = frameSpan > 0.00001f ? (b.Position - a.Position) / frameSpan : velocity;
        if (actor != null)
            SuppressSpeakingVisuals(entity);
        ApplyEarthBoringTransitVisibility(entity, actor, ball, a);
        // The team-change callback gets the last applied team as the old value; it is sent on any
        // mismatch.
        if (actor != null && a.Team != entity.LastTeam)
        {
            try { actor.OnTeamChanged((TeamType)entity.LastTeam, (TeamType)a.Team); } catch { }
            entity.LastTeam = a.Team;
        }
        // Flag side effects run on the first call and whenever the recorded flags differ from the
        // last applied ones, not on every frame.
        if (actor != null && (!entity.FlagsInitialized || a.Flags != entity.LastFlags))
        {
            try
            {
                ReplayEntityFlags flags = a.Flags;
                bool wantsFlutter = (flags & ReplayEntityFlags.FlutterTrail) != 0;
                bool wantsRagdoll = (flags & ReplayEntityFlags.Stunned) != 0;
                bool previousRagdoll = entity.LastFlags.HasFlag(ReplayEntityFlags.Stunned);
                // The ragdoll is toggled only when the Stunned flag changes, or on first
                // initialisation.
                if (!entity.FlagsInitialized || wantsRagdoll != previousRagdoll)
                {
                    if (actor.Ragdoll != null)
                    {
                        EnsureRagdollBindPose(entity, actor);
                        if (!wantsRagdoll)
                            entity.LegacyStunPoseInitialized = false;
                        actor.IsStunned = wantsRagdoll;
                        try { actor.Ragdoll.ToggleRagdollLocal(wantsRagdoll); } catch { }
                        try
                        {
                            if (actor.Ragdoll.ragdoll != null)
                            {
                                if (wantsRagdoll)
                                    actor.Ragdoll.ragdoll.EnableRagdoll();
                                else
                                    actor.Ragdoll.ragdoll.DisableRagdoll();
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // The loop references are taken from the actor again each time, before the flutter
                // state is compared.
                if (actor.LoopingSounds != null)
                {
                    entity.GlideLoop = actor.LoopingSounds.glideLoop;
                    entity.FlutterLoop = actor.LoopingSounds.FlutterLoop;
                }
                // The flutter sound is started or stopped only when the wanted state differs from
                // the one last applied.
                if (wantsFlutter != entity.FlutterSoundPlaying && entity.FlutterLoop != null)
                {
                    if (wantsFlutter)
                        entity.FlutterLoop.OnStartPlaying();
                    else
                        entity.FlutterLoop.OnStopPlaying();
                    entity.FlutterSoundPlaying = wantsFlutter;
                }
            }
            catch
            {
            }
            entity.LastFlags = a.Flags;
            entity.FlagsInitialized = true;
        }
        if (actor != null)
        {
            bool glide = (a.Flags & ReplayEntityFlags.GlideTrail) != 0;
            bool flutter = (a.Flags & ReplayEntityFlags.FlutterTrail) != 0;
            // WingVisualsInitialized stores ApplyReplayWingTrailState's result, so a failed apply
            // is retried on the next frame even when the flags are unchanged.
            if (!entity.WingVisualsInitialized || entity.LastGlideVisual != glide || entity.LastFlutterVisual != flutter)
            {
                entity.WingVisualsInitialized = ApplyReplayWingTrailState(actor.EffectsController, glide, flutter);
                entity.LastGlideVisual = glide;
                entity.LastFlutterVisual = flutter;
            }
            UpdateReplayWindEffect(actor, velocity, (a.Flags & ReplayEntityFlags.Headbutting) != 0);
            SyncReplayGlideLoop(entity, actor, glide, velocity);
            UpdatePresentationFootsteps(entity, actor, a, recordedMovement);
        }
        if (actor != null)
        {
            ApplyAbilityVisualState(entity, a);
            ApplyRecordedAimTranslucency(entity, actor, a);
            ApplyRecordedRenderRotation(entity, a, b, alpha);
        }

        ApplyAtlasProxyVisibility(entity, a);

        // While stunned, the ragdoll is enforced on every frame in case it is no longer ragdolled,
        // and is not only switched on when the flag changes.
        bool ragdollActive = actor != null && (a.Flags & ReplayEntityFlags.Stunned) != 0;
        if (ragdollActive && actor!.Ragdoll != null)
        {
            try
            {
                actor.IsStunned = true;
                if (actor.Ragdoll.ragdoll != null && !actor.Ragdoll.ragdoll.IsRagdolled)
                    actor.Ragdoll.ToggleRagdollLocal(true);
            }
            catch
            {
            }
        }
        ApplyRecordedRagdollPose(entity, actor, a, b, alpha);

        // a.AnimatorParameters and a.Animations are flat arrays for all animators. Parameters are
        // laid out in descriptor order, with one animation sample per layer. Both counters advance
        // even when an animator is missing, so later animators stay aligned.
        int animationIndex = 0;
        int parameterIndex = 0;
        for (int i = 0; i < entity.Descriptor.Animators.Count; i++)
        {
            ReplayAnimatorDescriptor descriptor = entity.Descriptor.Animators[i];
            Animator? animator = i < entity.Animators.Count ? entity.Animators[i] : null;
            for (int p = 0; p < descriptor.Parameters.Count; p++)
            {
                if (animator != null && parameterIndex < a.AnimatorParameters.Count)
                {
                    ReplayAnimatorParameterDescriptor parameter = descriptor.Parameters[p];
                    float parameterValue = a.AnimatorParameters[parameterIndex];
                    try
                    {
                        AnimatorControllerParameterType kind = (AnimatorControllerParameterType)parameter.Type;
                        // Float parameters are blended toward b. Int parameters are rounded. Every
                        // other type is treated as a bool that is true at 0.5 or above.
                        if (kind == AnimatorControllerParameterType.Float)
                        {
                            if (parameterIndex < b.AnimatorParameters.Count)
                                parameterValue = Mathf.Lerp(parameterValue, b.AnimatorParameters[parameterIndex], alpha);
                            animator.SetFloat(parameter.NameHash, parameterValue);
                        }
                        else if (kind == AnimatorControllerParameterType.Int)
                        {
                            animator.SetInteger(parameter.NameHash, Mathf.RoundToInt(parameterValue));
                        }
                        else
                        {
                            animator.SetBool(parameter.NameHash, parameterValue >= 0.5f);
                        }
                    }
                    catch
                    {
                    }
                }
                parameterIndex++;
            }

            bool updated = false;
            for (int layer = 0; layer < descriptor.LayerCount; layer++)
            {
                // Recorded animation states are not applied while the ragdoll drives the pose.
                if (!ragdollActive && animator != null && animationIndex < a.Animations.Count)
                {
                    ReplayAnimatorSample current = a.Animations[animationIndex];
                    if (current.Valid)
                    {
                        bool hasNext = animationIndex < b.Animations.Count && b.Animations[animationIndex].Valid;
                        ReplayAnimatorSample next = hasNext ? b.Animations[animationIndex] : current;
                        float normalized = current.NormalizedTime;
                        // When both samples report the same state, interpolate
                        // across the clip's wrap instead of rewinding it.
                        if (hasNext && next.FullPathHash == current.FullPathHash)
                            normalized = InterpolateNormalizedTime(current.NormalizedTime, next.NormalizedTime, alpha);
                        float weight = hasNext ? Mathf.Lerp(current.LayerWeight, next.LayerWeight, alpha) : current.LayerWeight;

                        bool hasTransition = false;
                        int nextPathHash = 0;
                        float nextNormalized = 0f;
                        float transition = 0f;
                        // The transition is taken from a. If b is still in the same transition,
                        // its progress is interpolated. If b has already reached the target state,
                        // the progress is blended toward 1.
                        if (current.InTransition && current.NextFullPathHash != 0)
                        {
                            hasTransition = true;
                            nextPathHash = current.NextFullPathHash;
                            nextNormalized = current.NextNormalizedTime;
                            transition = current.TransitionNormalizedTime;

                            if (hasNext && next.InTransition
                                && next.FullPathHash == current.FullPathHash
                                && next.NextFullPathHash == current.NextFullPathHash)
                            {
                                nextNormalized = InterpolateNormalizedTime(current.NextNormalizedTime, next.NextNormalizedTime, alpha);
                                transition = Mathf.Lerp(current.TransitionNormalizedTime, next.TransitionNormalizedTime, alpha);
                            }
                            else if (hasNext && next.FullPathHash == current.NextFullPathHash)
                            {
                                nextNormalized = InterpolateNormalizedTime(current.NextNormalizedTime, next.NormalizedTime, alpha);
                                transition = Mathf.Lerp(current.TransitionNormalizedTime, 1f, alpha);
                            }
                        }
                        else if (hasNext && next.InTransition && next.FullPathHash == current.FullPathHash
                                 && next.NextFullPathHash != 0)
                        {
                            hasTransition = true;
                            nextPathHash = next.NextFullPathHash;
                            nextNormalized = next.NextNormalizedTime;
                            transition = Mathf.Lerp(0f, next.TransitionNormalizedTime, alpha);
                        }
                        else if (hasNext && next.FullPathHash != current.FullPathHash)
                        {
                            hasTransition = true;
                            nextPathHash = next.FullPathHash;
                            nextNormalized = next.NormalizedTime;
                            transition = alpha;
                        }

                        try
                        {
                            animator.SetLayerWeight(layer, weight);
                            // The current state is played at its interpolated time, and the
                            // crossfade is then placed at the computed progress with a fixed
                            // duration of 1.
                            animator.Play(current.FullPathHash, layer, normalized);
                            if (hasTransition && nextPathHash != 0)
                                animator.CrossFade(nextPathHash, 1f, layer, nextNormalized, Mathf.Clamp01(transition));
                            updated = true;
                        }
                        catch
                        {
                        }
                    }
                }
                animationIndex++;
            }
            if (animator != null && updated)
            {
                // Update(0) evaluates the pose immediately without advancing animation time.
                try { animator.Update(0f); } catch { }
            }
        }

        if (actor != null)
            ApplyCyborgScopeOverlayPresentation(entity, a, b, alpha);
    }

    /// <summary>
    /// Moves end forward by whole cycles while it is more than half a cycle behind start, so the
    /// blend always runs forward through the wrap. For example, start 0.9, end 0.1 and alpha 0.5
    /// give end 1.1 and a result of 1.0.
    /// </summary>
    private static float InterpolateNormalizedTime(float start, float end, float alpha)
    {
        while (end + 0.5f < start)
            end += 1f;
        return Mathf.Lerp(start, end, alpha);
    }

    /// <summary>
    /// Returns the first valid recorded camera field of view between 40 and 140. Failing that, it
    /// uses the live camera's value if it is in that range, and otherwise 80.
    /// </summary>
    private float FindRecordedBaseFov()
    {
        if (_data != null)
        {
            for (int i = 0; i < _data.Frames.Count; i++)
            {
                ReplayCameraState camera = _data.Frames[i].Camera;
                if (camera.Valid && camera.FieldOfView >= 40f && camera.FieldOfView <= 140f)
                    return camera.FieldOfView;
            }
        }
        try { if (_camera != null && _camera.fieldOfView >= 40f && _camera.fieldOfView <= 140f) return _camera.fieldOfView; } catch { }
        return 80f;
    }

    /// <summary>
    /// Applies _replayFov to both the native player camera and the Unity camera. Recorded camera
    /// mode without free look is left alone.
    /// </summary>
    private void ApplyConfiguredFov()
    {
        if (!IsActive || _camera == null)
            return;

        if (CameraMode == ReplayCameraMode.Recorded && !_recordedFreeLook)
            return;

        try
        {
            if (_nativePlayerCamera != null)
                _nativePlayerCamera.SetFOV(_replayFov);
            _camera.fieldOfView = _replayFov;
        }
        catch
        {
        }
    }
}
