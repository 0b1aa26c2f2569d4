/*
 * Records a live match into a ReplayData object in two ways: it samples tracked objects into
 * frames at a fixed rate, and it appends timeline events reported by the Notify and Record
 * methods. Start resets all state, runs a forced discovery and takes the first frame. Tick then
 * runs a lighter discovery every five seconds and samples a frame whenever the interval has
 * passed. Finish takes a closing frame, refreshes metadata and player data, and hands the data
 * back while clearing the recorder. Entities are keyed by GameObject instance id and given small
 * replay ids, and frames and events refer to objects by those ids. While the game shows its own
 * goal replay, sampling and event capture pause, and the paused span is left out of recorded time.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BeetleballReplayMod
{
    /// <summary>
    /// One instance records at most one replay at a time. Data is non-null exactly while recording,
    /// and each public method that captures or changes state checks this before doing anything.
    /// </summary>
    internal sealed class ReplayRecorder
    {
        /// <summary>
        /// Per-GameObject recording state. Its Descriptor is the same object that sits in
        /// Data.Entities, so later writes to it (player names, stats, team, runtime meshes) end up
        /// in the saved replay.
        /// </summary>
        private sealed class TrackedEntity
        {
            /// <summary>
            /// The GameObject whose transform is sampled. A destroyed root makes the entry stale,
            /// and the next discovery pass drops it.
            /// </summary>
            public GameObject Root;
            /// <summary>
            /// Null for scene objects added by TrackSceneObject. When set, its spawn state decides
            /// whether the entity is sampled and whether pruning drops it.
            /// </summary>
            public NetworkObject NetworkObject;
            public ReplayEntityDescriptor Descriptor;
            /// <summary>
            /// Set only for rhino spikes, so that SampleFrame keeps capturing them while their
            /// network object is not spawned.
            /// </summary>
            public bool CaptureWhileUnspawned;
            /// <summary>
            /// Set once runtime ramp meshes have been copied, or once the object is known to have
            /// no ramp segment. This keeps the mesh scan from running again on every frame.
            /// </summary>
            public bool RuntimeGeometryCaptured;
            /// <summary>
            /// Live animators, index-aligned with Descriptor.Animators. RefreshAnimators appends to
            /// both lists together, and CaptureEntity reads both by the same index.
            /// </summary>
            public readonly List<Animator> Animators = new List<Animator>();
        }

        /// <summary>
        /// A pending earth-boring hide window for one target object. NotifyEarthBoringTransit
        /// creates it, and CaptureEntity reads it to flag both the target and the owner.
        /// </summary>
        private sealed class ActiveEarthBoringTransit
        {
            public ulong TargetNetworkId;
            public ulong OwnerNetworkId;
            /// <summary>
            /// Recording time (the same clock as CurrentTime, with pauses excluded) after which the
            /// target is no longer flagged as hidden.
            /// </summary>
            public float EndTime;
            public Vector3 HolePosition;
        }

        /// <summary>
        /// Frames per second, held in 10..60 by the constructor.
        /// </summary>
        private readonly int _sampleRate;
        /// <summary>
        /// Source of scores, the match clock and the goal-replay presenting flag. Start sets it and
        /// Finish clears it.
        /// </summary>
        private MatchStateController _controller;
        /// <summary>
        /// The game's own goal replay player. It is read again from the controller whenever it is
        /// still null.
        /// </summary>
        private GoalReplayManager _nativeGoalReplay;
        /// <summary>
        /// This flag is only ever set, so the native-replay warning appears once per recorder
        /// instance, across all of its recordings.
        /// </summary>
        private bool _nativeGoalReplayWarningLogged;
        /// <summary>
        /// Cached HUD used to read the local player's bars. It is looked up again when it is lost.
        /// </summary>
        private PlayerHUD _playerHud;
        /// <summary>
        /// GameObject instance id of the local beetle, or 0 while it is not known.
        /// </summary>
        private int _localBeetleInstanceId;

        /// <summary>
        /// All currently tracked objects, keyed by GameObject instance id. Entries leave on a
        /// despawn notification or during pruning, but their descriptors stay in Data.Entities.
        /// </summary>
        private readonly Dictionary<int, TrackedEntity> _trackedByInstance = new Dictionary<int, TrackedEntity>();
        /// <summary>
        /// Maps a network object id to the replay id of the entity that currently holds it. Only
        /// non-zero ids are entered, so id 0 always resolves to -1.
        /// </summary>
        private readonly Dictionary<ulong, int> _replayIdByNetworkId = new Dictionary<ulong, int>();
        /// <summary>
        /// Recording time of the last kept jump sound for each replay id. It is used to drop
        /// repeats that come within 0.1 seconds.
        /// </summary>
        private readonly Dictionary<int, float> _lastJumpSoundByReplayId = new Dictionary<int, float>();
        /// <summary>
        /// Maps a rhino spike's root instance id to the replay id of the ball the spike was
        /// attached to.
        /// </summary>
        private readonly Dictionary<int, int> _rhinoBallSpikeTargets = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list reused by PruneDespawnedEntities, so stale keys can be removed after the
        /// dictionary walk has finished.
        /// </summary>
        private readonly List<int> _staleTrackedInstanceIds = new List<int>();
        /// <summary>
        /// Hide windows keyed by the target's network object id. A new transit for the same target
        /// replaces the old one. Only Start and Finish clear this dictionary; entries otherwise
        /// expire by time.
        /// </summary>
        private readonly Dictionary<ulong, ActiveEarthBoringTransit> _earthBoringTransits = new Dictionary<ulong, ActiveEarthBoringTransit>();
        /// <summary>
        /// Realtime clock value at Start. Recording time is measured from here.
        /// </summary>
        private float _startedAt;
        /// <summary>
        /// Realtime (not recording time) of the last sampled frame. Tick compares it with the
        /// sample interval.
        /// </summary>
        private float _lastSampleAt;
        /// <summary>
        /// Realtime of the last discovery pass. Tick runs the next pass five seconds after this.
        /// </summary>
        private float _lastDiscoveryAt;
        /// <summary>
        /// Realtime at which the current goal-replay pause began, or -1 when capture is not paused.
        /// </summary>
        private float _capturePauseStartedAt = -1f;
        /// <summary>
        /// Total realtime spent paused so far. CurrentTime subtracts it from every recorded time.
        /// </summary>
        private float _capturePausedDuration;
        /// <summary>
        /// True while the game's goal replay is shown. Sampling, discovery and event capture stop
        /// during this time.
        /// </summary>
        private bool _captureSuspended;
        /// <summary>
        /// Next replay id to hand out. Ids start at 1, and lookups use -1 to mean no entity.
        /// </summary>
        private int _nextReplayId;
        /// <summary>
        /// Event GUID of a goal explosion's sound. The next Sound event with this GUID inside the
        /// time window is dropped, once.
        /// </summary>
        private string _skipNextSoundGuid = string.Empty;
        private float _skipNextSoundUntil;
        /// <summary>
        /// Last positive match clock seen outside sudden death. It is used to hold the clock
        /// steady, and to detect sudden death, when the live value drops to zero.
        /// </summary>
        private int _lastKnownMatchSeconds;

        /// <summary>
        /// The replay being built, or null when not recording. Finish hands it out and clears this
        /// property.
        /// </summary>
        public ReplayData Data { get; private set; }

        public bool IsRecording => Data != null;

        public ReplayRecorder(int sampleRate)
        {
            // The rate is clamped, so a request of 5 becomes 10 and 120 becomes 60. The result
            // sets both the frame interval and the initial capacity of the frame list.
            _sampleRate = Mathf.Clamp(sampleRate, 10, 60);
        }

        public void Start(MatchStateController controller)
        {
            // A second Start while recording is ignored, so an ongoing replay is never reset. A
            // null controller starts nothing.
            if (IsRecording || controller == null)
            {
                return;
            }

            _controller = controller;
            // The replay manager read goes through interop and may throw. Capture then starts
            // without it, and UpdateNativeGoalReplaySuspension tries again later.
            try
            {
                _nativeGoalReplay = controller.replayManager;
            }
            catch
            {
                _nativeGoalReplay = null;
            }
            _startedAt = Time.realtimeSinceStartup;
            _lastSampleAt = _startedAt - (1f / _sampleRate);
            _lastDiscoveryAt = -1000f;
            _capturePausedDuration = 0f;
            _capturePauseStartedAt = -1f;
            _captureSuspended = false;
            _nextReplayId = 1;
            _lastKnownMatchSeconds = 0;
            // All lookups left from an earlier recording are cleared, so replay ids and mappings
            // start fresh.
            _trackedByInstance.Clear();
            _replayIdByNetworkId.Clear();
            _lastJumpSoundByReplayId.Clear();
            _rhinoBallSpikeTargets.Clear();
            _staleTrackedInstanceIds.Clear();
            _earthBoringTransits.Clear();
            _playerHud = FindActivePlayerHUD();
            _localBeetleInstanceId = 0;
            // The map scene name taken here from the active scene may be replaced by
            // RefreshMetadata with the map initializer's scene.
            Data = new ReplayData
            {
                GameVersion = Application.version ?? string.Empty,
                MapBuildFingerprint = ReplayBuildCompatibility.GetCurrentMapFingerprint(SceneManager.GetActiveScene().name),
                StartedUtcTicks = DateTime.UtcNow.Ticks,
                SampleRate = _sampleRate,
                MapScene = SceneManager.GetActiveScene().name
            };
            // Reserves room for twelve minutes of frames; at 30 Hz this is 30 x 60 x 12 = 21,600
            // entries, so the list rarely grows during a match.
            Data.Frames.Capacity = _sampleRate * 60 * 12;
            Data.Entities.Capacity = 256;
            Data.Events.Capacity = 2048;

            // Order: metadata first (the map scene filters scene-object discovery), then the
            // forced discovery, then the first frame at recording time 0.
            RefreshMetadata();
            DiscoverEntities(true);
            SampleFrame(_startedAt);
        }

        public ReplayData Finish()
        {
            if (!IsRecording)
            {
                return null;
            }

            // Updating suspension first may itself record the last frame before a pause begins. In
            // that case the check below finds that a frame was just taken.
            float now = Time.realtimeSinceStartup;
            UpdateNativeGoalReplaySuspension(now);
            // While the native goal replay is playing, its replayed objects
            // must not be turned into recorded frames.
            if (!_captureSuspended && (Data.Frames.Count == 0 || now - _lastSampleAt > 0.002f))
            {
                // The 2 ms guard skips a near-duplicate frame when one was taken just before. An
                // empty frame list always gets at least this one frame.
                SampleFrame(now);
            }
            // Metadata and the player data of every tracked beetle are read again, so the saved
            // descriptors hold their final names, cosmetics and stats.
            RefreshMetadata();
            foreach (TrackedEntity tracked in _trackedByInstance.Values)
            {
                RefreshPlayerMetadata(tracked);
            }

            // This must come after the player refresh, because the author name is taken from the
            // local beetle's descriptor.
            RefreshReplayAuthor();

            if (Data.Frames.Count > 0)
            {
                // Duration is the recording time of the last frame, which already excludes paused
                // spans.
                Data.Duration = Data.Frames[Data.Frames.Count - 1].Time;
            }

            // Both goal helpers work on the finished data before it is released. Only a positive
            // count from the first one is logged.
            int recoveredGoals = ReplayGoalRecovery.EnsureGoalEvents(Data);
            ReplayGoalRecovery.RecoverFinalScore(Data);
            if (recoveredGoals > 0)
            {
                MelonLogger.Msg("Recovered " + recoveredGoals + " goal timeline event(s) from authoritative score changes.");
            }

            // Data is detached before the reset, so IsRecording turns false and this recorder no
            // longer touches the returned object.
            ReplayData finished = Data;
            Data = null;
            _controller = null;
            _nativeGoalReplay = null;
            _capturePausedDuration = 0f;
            _capturePauseStartedAt = -1f;
            _captureSuspended = false;
            _trackedByInstance.Clear();
            _replayIdByNetworkId.Clear();
            _lastJumpSoundByReplayId.Clear();
            _rhinoBallSpikeTargets.Clear();
            _staleTrackedInstanceIds.Clear();
            _earthBoringTransits.Clear();
            _playerHud = null;
            _localBeetleInstanceId = 0;
            return finished;
        }

        public void Tick()
        {
            if (!IsRecording)
            {
                return;
            }

            // Suspension is updated before anything else. While the goal replay is shown, neither
            // discovery nor sampling runs.
            float now = Time.realtimeSinceStartup;
            UpdateNativeGoalReplaySuspension(now);
            if (_captureSuspended)
            {
                return;
            }
            // A non-forced discovery every five seconds picks up network objects that were never
            // reported through NotifyNetworkSpawn, and prunes stale ones.
            if (now - _lastDiscoveryAt >= 5f)
            {
                DiscoverEntities(false);
            }

            // At 30 Hz the interval is about 0.0333 s. A slow game frame produces one sample, not
            // a catch-up burst, because the stored last-sample time becomes the actual time of
            // that sample.
            float interval = 1f / _sampleRate;
            if (now - _lastSampleAt >= interval)
            {
                SampleFrame(now);
            }
        }

        public void NotifyNetworkSpawn(NetworkObject networkObject)
        {
            // Spawns that arrive during a goal-replay pause are ignored. A later discovery pass
            // can still pick those objects up.
            if (!CanCaptureNow() || networkObject == null)
            {
                return;
            }

            TrackNetworkObject(networkObject, false);
        }

        public void NotifyNetworkDespawn(NetworkObject networkObject)
        {
            // This checks only IsRecording, not CanCaptureNow, so despawns are still applied while
            // capture is paused.
            if (!IsRecording || networkObject == null)
            {
                return;
            }

            try
            {
                // The network id mapping and the tracked entry are removed. The descriptor stays
                // in Data.Entities, so earlier frames and events can still resolve its replay id.
                ulong networkId = networkObject.NetworkObjectId;
                if (_replayIdByNetworkId.ContainsKey(networkId))
                {
                    _replayIdByNetworkId.Remove(networkId);
                }
                GameObject root = networkObject.gameObject;
                if (root != null)
                {
                    _trackedByInstance.Remove(root.GetInstanceID());
                }
            }
            catch
            {
            }
        }

        public void NotifyRhinoSpikeInitialized(RhinoBeetleBallSpike spike, DungBall attachedBall)
        {
            if (!CanCaptureNow() || spike == null || spike.gameObject == null)
            {
                return;
            }

            try
            {
                // The spike component may sit below its network object, so the search walks up and
                // includes inactive parents.
                NetworkObject networkObject = spike.GetComponentInParent<NetworkObject>(true);
                if (networkObject == null)
                {
                    return;
                }

                // Tracking first makes sure the entry exists before its flags are changed.
                // Rejected objects fall through without changes.
                TrackNetworkObject(networkObject, false);
                int instanceId = networkObject.gameObject.GetInstanceID();
                if (_trackedByInstance.TryGetValue(instanceId, out TrackedEntity tracked))
                {
                    // Keep capturing the spike even while its network object is not spawned.
                    tracked.CaptureWhileUnspawned = true;
                    // The scene path is cleared, so the spike's descriptor carries none even if
                    // tracking assigned one.
                    tracked.Descriptor.ScenePath = string.Empty;

                    // The ball is resolved through GetReplayId, which starts tracking it if
                    // needed. A -1 result stores no target.
                    if (attachedBall != null)
                    {
                        NetworkObject ballObject = attachedBall.GetComponent<NetworkObject>();
                        int targetId = GetReplayId(ballObject);
                        if (targetId >= 0)
                        {
                            // CaptureEntity writes this target into AbilityTargetReplayId after
                            // the extended state, so it overrides any target set there.
                            _rhinoBallSpikeTargets[instanceId] = targetId;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public void NotifyEarthBoringTransit(
            BeetleClass_EarthBoring earthBoring,
            ulong targetNetworkId,
            float duration,
            Vector3 holePosition)
        {
            if (!CanCaptureNow())
            {
                return;
            }

            try
            {
                // Stays 0 when no owner network object is found, which resolves to replay id -1
                // below.
                ulong ownerNetworkId = 0UL;
                if (earthBoring != null)
                {
                    NetworkObject owner = earthBoring.GetComponentInParent<NetworkObject>(true);
                    if (owner != null)
                    {
                        ownerNetworkId = owner.NetworkObjectId;
                    }
                }

                // Only the first half of the transit is hidden, with a 0.02 s floor. A 0.6 s
                // duration hides for 0.3 s, and a 0.02 s duration still hides for 0.02 s.
                float hiddenDuration = Mathf.Max(0.02f, duration * 0.5f);
                // Recording time is used, so EndTime can be compared directly with CurrentTime in
                // CaptureEntity.
                float now = CurrentTime;
                // The lookups below only read existing mappings. An untracked target or owner gets
                // replay id -1, while its raw network id is still stored in ULong0 or ULong1.
                _earthBoringTransits[targetNetworkId] = new ActiveEarthBoringTransit
                {
                    TargetNetworkId = targetNetworkId,
                    OwnerNetworkId = ownerNetworkId,
                    EndTime = now + hiddenDuration,
                    HolePosition = holePosition
                };
                Data.Events.Add(new ReplayEvent
                {
                    Time = now,
                    Kind = ReplayEventKind.EarthBoringTransit,
                    ReplayEntityId = GetReplayId(targetNetworkId),
                    Int0 = GetReplayId(ownerNetworkId),
                    ULong0 = targetNetworkId,
                    ULong1 = ownerNetworkId,
                    Float0 = hiddenDuration,
                    Position = holePosition
                });
            }
            catch
            {
            }
        }

        public void RecordGoal(GoalScoredData goalScoredData)
        {
            if (!CanCaptureNow())
            {
                return;
            }

            // The conceding team comes from GetOppositeTeam and is stored next to the scoring
            // team. Scorer and assist are stored as client ids, not replay ids, and the ball
            // resolves only through an existing mapping.
            TeamType scoringTeam = goalScoredData.ScoringTeam;
            Data.Events.Add(new ReplayEvent
            {
                Time = CurrentTime,
                Kind = ReplayEventKind.Goal,
                ReplayEntityId = GetReplayId(goalScoredData.BallNetworkObjectId),
                Int0 = (int)scoringTeam,
                Int1 = (int)MatchStateController.GetOppositeTeam(scoringTeam),
                ULong0 = goalScoredData.ScoringPlayerClientId,
                ULong1 = goalScoredData.AssistingPlayerClientId,
                Position = goalScoredData.Position
            });
        }

        public bool AddBookmark()
        {
            if (!IsRecording)
            {
                return false;
            }

            // Suspension is refreshed first, so a bookmark made during the game's goal replay is
            // placed before the goal instead of at the frozen pause time.
            UpdateNativeGoalReplaySuspension(Time.realtimeSinceStartup);
            // While the native goal replay is active, anchor the bookmark at the
            // last recorded frame before the latest goal.
            float bookmarkTime = _captureSuspended
                ? FindPreGoalBookmarkTime()
                : CurrentTime;
            // Only the most recent bookmark is compared. One within 0.25 s counts as a duplicate:
            // an existing bookmark at 12.0 rejects 12.2 but accepts 12.3.
            for (int i = Data.Events.Count - 1; i >= 0; i--)
            {
                ReplayEvent existing = Data.Events[i];
                if (existing.Kind != ReplayEventKind.Bookmark)
                {
                    continue;
                }
                if (Mathf.Abs(existing.Time - bookmarkTime) < 0.25f)
                {
                    return false;
                }
                break;
            }

            // Adding any bookmark marks the replay as starred.
            Data.Events.Add(new ReplayEvent { Time = bookmarkTime, Kind = ReplayEventKind.Bookmark });
            Data.Starred = true;
            return true;
        }

        /// <summary>
        /// Returns the last frame recorded strictly before the latest goal event. If there is none,
        /// it returns the second-to-last frame, then the only frame, then 0 when no frames exist.
        /// </summary>
        private float FindPreGoalBookmarkTime()
        {
            // The search runs backwards, so this holds the most recent goal.
            float latestGoalTime = float.NaN;
            for (int i = Data.Events.Count - 1; i >= 0; i--)
            {
                if (Data.Events[i].Kind == ReplayEventKind.Goal)
                {
                    latestGoalTime = Data.Events[i].Time;
                    break;
                }
            }
            // The 0.0001 margin excludes a frame stamped at the goal's own time. With a goal at
            // 40.0 and frames at 39.97 and 40.0, 39.97 is chosen.
            if (!float.IsNaN(latestGoalTime))
            {
                for (int i = Data.Frames.Count - 1; i >= 0; i--)
                {
                    if (Data.Frames[i].Time < latestGoalTime - 0.0001f)
                    {
                        return Data.Frames[i].Time;
                    }
                }
            }
            // With no goal event, or no frame before it, the result steps back one frame from the
            // latest.
            if (Data.Frames.Count > 1)
            {
                return Data.Frames[Data.Frames.Count - 2].Time;
            }
            return Data.Frames.Count == 1 ? Data.Frames[0].Time : 0f;
        }

        public void RecordNetworkEffect(NetworkEffectSpawner.EffectSpawnData spawnData)
        {
            if (!CanCaptureNow())
            {
                return;
            }

            // The parent resolves only through an existing mapping. The raw parent network id is
            // stored as well.
            float eventTime = CurrentTime;
            int parentId = GetReplayId(spawnData.parentObjectId);
            // Only effect type 65 runs the duplicate-sound check below. Every effect type is still
            // recorded afterwards.
            if (spawnData.effectType == 65)
            {
                // Drop a sound just recorded for the same source so it is not played twice.
                for (int i = Data.Events.Count - 1; i >= 0; i--)
                {
                    ReplayEvent existing = Data.Events[i];
                    // The backward scan stops at the first event more than 0.05 s older than the
                    // effect. A Sound from the same source up to 0.15 s ahead also matches, which
                    // covers jump sounds stamped 0.1 s into the future. Example: an effect at
                    // 10.00 removes a sound at 9.97 or at 10.10, while a sound at 9.90 ends the
                    // scan.
                    if (existing.Time < eventTime - 0.05f)
                    {
                        break;
                    }
                    if (existing.Kind == ReplayEventKind.Sound &&
                        existing.ReplayEntityId == parentId &&
                        existing.Time <= eventTime + 0.15f)
                    {
                        // At most one sound is removed per effect.
                        Data.Events.RemoveAt(i);
                        break;
                    }
                }
            }

            Data.Events.Add(new ReplayEvent
            {
                Time = eventTime,
                Kind = ReplayEventKind.NetworkEffect,
                ReplayEntityId = parentId,
                Int0 = spawnData.effectType,
                ULong0 = spawnData.parentObjectId,
                Float0 = spawnData.sizeMult,
                Float1 = spawnData.pitchMult,
                Float2 = spawnData.volume,
                Position = spawnData.position,
                Rotation = spawnData.rotation
            });
        }

        public void RecordBallExplosion(DungBall ball, bool spawnDungBalls)
        {
            if (!CanCaptureNow() || ball == null)
            {
                return;
            }

            // The position is the ball's position at the moment of the call. Int0 stores the
            // dung-ball flag as 1 or 0. The ball may start being tracked through GetReplayId.
            Data.Events.Add(new ReplayEvent
            {
                Time = CurrentTime,
                Kind = ReplayEventKind.BallExplosion,
                ReplayEntityId = GetReplayId(ball.GetComponent<NetworkObject>()),
                Int0 = spawnDungBalls ? 1 : 0,
                Position = ball.transform.position
            });
        }

        public void RecordModifier(ModifiersController controller, ModifierType type, bool added, float duration)
        {
            if (!CanCaptureNow() || controller == null)
            {
                return;
            }

            // The owner is found by walking up from the controller to its network object. That
            // object may start being tracked here.
            Data.Events.Add(new ReplayEvent
            {
                Time = CurrentTime,
                Kind = added ? ReplayEventKind.ModifierAdded : ReplayEventKind.ModifierRemoved,
                ReplayEntityId = GetReplayId(controller.GetComponentInParent<NetworkObject>()),
                Int0 = (int)type,
                Float0 = duration
            });
        }

        public void RecordAttachment(DungBallAttachmentsController controller, DungBallAttachmentsController.AttachmentType type, bool added, float duration)
        {
            if (!CanCaptureNow() || controller == null)
            {
                return;
            }

            // Resolved the same way as modifiers: walk up to the network object, tracking it if
            // needed, with -1 when none exists.
            Data.Events.Add(new ReplayEvent
            {
                Time = CurrentTime,
                Kind = added ? ReplayEventKind.AttachmentAdded : ReplayEventKind.AttachmentRemoved,
                ReplayEntityId = GetReplayId(controller.GetComponentInParent<NetworkObject>()),
                Int0 = (int)type,
                Float0 = duration
            });
        }

        public void RecordGoalExplosion(GoalEffectObject effectObject, GoalEffectDataSO goalEffect, Vector3 position, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId)
        {
            if (!CanCaptureNow() || effectObject == null || goalEffect == null)
            {
                return;
            }

            // Falls back to team 0 when no Goal is found above the effect object or when the
            // lookup throws.
            int goalOwnerTeam = 0;
            try
            {
                Goal goal = effectObject.GetComponentInParent<Goal>();
                if (goal != null)
                {
                    goalOwnerTeam = (int)goal.OwnerTeam;
                }
            }
            catch
            {
            }

            // The GUID read goes through interop and may throw. The event is still recorded, with
            // an empty sound.
            string soundGuid = string.Empty;
            try
            {
                if (goalEffect.Sound != null)
                {
                    soundGuid = goalEffect.Sound.eventReference.Guid.ToString();
                }
            }
            catch
            {
            }

            Data.Events.Add(new ReplayEvent
            {
                Time = CurrentTime,
                Kind = ReplayEventKind.GoalExplosion,
                Int0 = goalOwnerTeam,
                ULong0 = lastTouchedBluePlayerClientId,
                ULong1 = lastTouchedRedPlayerClientId,
                Position = position,
                String0 = goalEffect.Id ?? string.Empty,
                String1 = soundGuid
            });

            // Arms a one-shot skip: RecordSound drops the next sound with this GUID within 0.15 s,
            // because this event already carries the GUID in String1.
            _skipNextSoundGuid = soundGuid;
            _skipNextSoundUntil = CurrentTime + 0.15f;
        }

        public void RecordSound(FMODSoundPlayer sound, Transform owner, Vector3 position, string parameterName, float parameterValue)
        {
            if (!CanCaptureNow() || sound == null)
            {
                return;
            }

            // Sounds without a readable, non-empty event GUID are not recorded.
            string eventGuid;
            try
            {
                eventGuid = sound.eventReference.Guid.ToString();
            }
            catch
            {
                return;
            }

            if (string.IsNullOrEmpty(eventGuid))
            {
                return;
            }

            // The skip is used up by its first match, so only one duplicate is dropped. After the
            // window expires, the GUID no longer matters.
            if (eventGuid == _skipNextSoundGuid && CurrentTime <= _skipNextSoundUntil)
            {
                _skipNextSoundGuid = string.Empty;
                return;
            }

            // Stays -1 when there is no owner, or when the owner has no trackable network object
            // above it.
            int replayId = -1;
            if (owner != null)
            {
                try
                {
                    replayId = GetReplayId(owner.GetComponentInParent<NetworkObject>());
                }
                catch
                {
                }

                // Use the owner's position rather than the reported one.
                position = owner.position;
            }

            Data.Events.Add(new ReplayEvent
            {
                Time = CurrentTime,
                Kind = ReplayEventKind.Sound,
                ReplayEntityId = replayId,
                Position = position,
                Float0 = parameterValue,
                String0 = eventGuid,
                String1 = parameterName ?? string.Empty
            });
        }

        public void RecordJumpSound(FMODSoundPlayer sound, Transform owner, Vector3 position)
        {
            if (!CanCaptureNow() || sound == null)
            {
                return;
            }

            int replayId = -1;
            if (owner != null)
            {
                try
                {
                    replayId = GetReplayId(owner.GetComponentInParent<NetworkObject>());
                }
                catch
                {
                }
            }

            float now = CurrentTime;
            // Repeats from the same entity within 0.1 s are dropped. If a sound was kept at 5.00,
            // a call at 5.08 is skipped and one at 5.12 is kept. Sounds with no owning entity (-1)
            // are not throttled.
            if (replayId >= 0 &&
                _lastJumpSoundByReplayId.TryGetValue(replayId, out float lastSaved) &&
                now - lastSaved < 0.1f)
            {
                return;
            }
            if (replayId >= 0)
            {
                _lastJumpSoundByReplayId[replayId] = now;
            }

            string eventGuid;
            try
            {
                eventGuid = sound.eventReference.Guid.ToString();
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(eventGuid))
            {
                return;
            }

            // The event is stamped 0.1 s after the call. When an owner exists, its live position
            // replaces the reported one.
            Data.Events.Add(new ReplayEvent
            {
                Time = now + 0.1f,
                Kind = ReplayEventKind.Sound,
                ReplayEntityId = replayId,
                Position = owner != null ? owner.position : position,
                String0 = eventGuid
            });
        }

        /// <summary>
        /// Recording time: realtime since Start minus all paused spans, frozen at the pause start
        /// while suspended, and never negative. With Start at 100 s and a pause from 130 to 140 s,
        /// it reads 30 during the pause and 40 at 150 s.
        /// </summary>
        private float CurrentTime
        {
            get
            {
                float now = _captureSuspended && _capturePauseStartedAt >= 0f
                    ? _capturePauseStartedAt
                    : Time.realtimeSinceStartup;
                return Mathf.Max(0f, now - _startedAt - _capturePausedDuration);
            }
        }

        /// <summary>
        /// Used by the event recorders. Refreshing suspension here means an event that arrives just
        /// as the goal replay starts is already rejected.
        /// </summary>
        private bool CanCaptureNow()
        {
            if (!IsRecording)
            {
                return false;
            }

            UpdateNativeGoalReplaySuspension(Time.realtimeSinceStartup);
            return !_captureSuspended;
        }

        /// <summary>
        /// Acts only when the state changes, so each pause is entered and left exactly once no
        /// matter how often this runs.
        /// </summary>
        private void UpdateNativeGoalReplaySuspension(float now)
        {
            if (!IsRecording)
            {
                return;
            }

            // A failed read leaves shouldSuspend false, which resumes capture if it was paused.
            bool shouldSuspend = false;
            try
            {
                if (_nativeGoalReplay == null && _controller != null)
                {
                    _nativeGoalReplay = _controller.replayManager;
                }
                // Either the controller's presenting flag or the replay manager's playing flag is
                // enough to pause capture.
                shouldSuspend = (_controller != null && _controller.IsPresentingGoalReplay) ||
                                (_nativeGoalReplay != null && _nativeGoalReplay.IsPlaying);
            }
            catch
            {
            }

            if (shouldSuspend == _captureSuspended)
            {
                return;
            }

            // A last frame is taken before the flag is set, while CurrentTime still reads the live
            // clock. The 2 ms guard skips it if a frame was just taken.
            if (shouldSuspend)
            {
                if (Data.Frames.Count == 0 || now - _lastSampleAt > 0.002f)
                {
                    SampleFrame(now);
                }
                _capturePauseStartedAt = now;
                _captureSuspended = true;
            }
            else
            {
                if (_capturePauseStartedAt >= 0f)
                {
                    // The paused span is added to the running total; pausing at 130 s and resuming
                    // at 140 s adds 10 s.
                    _capturePausedDuration += Mathf.Max(0f, now - _capturePauseStartedAt);
                }
                _capturePauseStartedAt = -1f;
                _captureSuspended = false;
                // Moving the last sample back by one interval makes the next Tick sample at once.
                // Setting the discovery time one second back makes the next discovery run four
                // seconds after resuming.
                _lastSampleAt = now - (1f / _sampleRate);
                _lastDiscoveryAt = now - 1f;
            }
        }

        /// <summary>
        /// Each source is read in its own try block, so one failing lookup does not block the
        /// other.
        /// </summary>
        private void RefreshMetadata()
        {
            if (!IsRecording)
            {
                return;
            }
            try
            {
                MatchDataManager manager = MatchDataManager.Instance;
                MatchData match = manager != null ? manager.ActiveMatch : null;
                if (match != null)
                {
                    Data.MapId = match.mapId ?? string.Empty;
                    Data.GameMode = (int)match.gameMode;
                }
            }
            catch
            {
            }

            try
            {
                // The map initializer's scene wins, and the active map's scene name is the
                // fallback. Either one replaces the active scene name stored at Start.
                if (_controller != null && _controller.MapInitializer != null)
                {
                    Data.MapScene = _controller.MapInitializer.gameObject.scene.name;
                }
                else if (_controller != null && _controller.ActiveMap != null)
                {
                    Data.MapScene = _controller.ActiveMap.Data.SceneName;
                }
            }
            catch
            {
            }
        }

        private void DiscoverEntities(bool force)
        {
            if (!IsRecording)
            {
                return;
            }

            // Stamped on entry, so the next timed pass is measured from the start of this one.
            _lastDiscoveryAt = Time.realtimeSinceStartup;
            RefreshMetadata();
            // Stale entries are pruned before the scan, so an object that has become active or
            // spawned again gets a fresh entity and a new replay id.
            PruneDespawnedEntities();

            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets. Objects outside a
                // valid scene, and objects that are neither spawned nor active, are skipped.
                Il2CppReferenceArray<UnityEngine.Object> networkObjects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<NetworkObject>());
                for (int i = 0; i < networkObjects.Count; i++)
                {
                    NetworkObject networkObject = networkObjects[i] != null ? networkObjects[i].TryCast<NetworkObject>() : null;
                    if (networkObject == null || networkObject.gameObject == null)
                    {
                        continue;
                    }

                    Scene scene = networkObject.gameObject.scene;
                    if (scene.IsValid() && (networkObject.IsSpawned || networkObject.gameObject.activeInHierarchy))
                    {
                        TrackNetworkObject(networkObject, force);
                    }
                }
            }
            catch
            {
            }

            // Non-network scene objects are gathered only on the forced pass, which Start runs.
            if (force)
            {
                DiscoverAnimatedSceneObjects();
                DiscoverPhysicsSceneObjects();
            }

            // Player metadata is read again for every tracked beetle on every pass.
            foreach (TrackedEntity tracked in _trackedByInstance.Values)
            {
                RefreshPlayerMetadata(tracked);
            }

            // The forced pass also rescans each entity's hierarchy for animators, and appends only
            // the ones not listed yet.
            if (force)
            {
                foreach (TrackedEntity tracked in _trackedByInstance.Values)
                {
                    RefreshAnimators(tracked);
                }
            }
        }

        /// <summary>
        /// Works in two passes: stale keys are gathered during the walk and removed afterwards,
        /// because the dictionary cannot change while it is being enumerated.
        /// </summary>
        private void PruneDespawnedEntities()
        {
            _staleTrackedInstanceIds.Clear();
            foreach (KeyValuePair<int, TrackedEntity> pair in _trackedByInstance)
            {
                TrackedEntity tracked = pair.Value;
                bool stale = tracked == null || tracked.Root == null;
                // Goals are exempt from the spawn check. Other network objects are stale only when
                // they are neither spawned nor active, and scene objects only when destroyed.
                if (!stale && tracked.NetworkObject != null && tracked.Descriptor.Kind != ReplayEntityKind.Goal)
                {
                    try
                    {
                        stale = !tracked.NetworkObject.IsSpawned && !tracked.Root.activeInHierarchy;
                    }
                    catch
                    {
                        // If the spawn query throws, only a destroyed root counts as stale.
                        stale = tracked.Root == null;
                    }
                }

                if (stale)
                {
                    _staleTrackedInstanceIds.Add(pair.Key);
                }
            }

            for (int i = 0; i < _staleTrackedInstanceIds.Count; i++)
            {
                int instanceId = _staleTrackedInstanceIds[i];
                if (_trackedByInstance.TryGetValue(instanceId, out TrackedEntity tracked))
                {
                    if (tracked != null && tracked.NetworkObject != null)
                    {
                        try
                        {
                            ulong networkId = tracked.NetworkObject.NetworkObjectId;
                            // The network id mapping is removed only if it still names this
                            // entity, so a newer entity that already holds the same id keeps its
                            // mapping.
                            if (_replayIdByNetworkId.TryGetValue(networkId, out int replayId) &&
                                replayId == tracked.Descriptor.ReplayId)
                            {
                                _replayIdByNetworkId.Remove(networkId);
                            }
                        }
                        catch
                        {
                        }
                    }
                    _trackedByInstance.Remove(instanceId);
                }
            }
        }

        private void DiscoverAnimatedSceneObjects()
        {
            // Loaded Animator objects are found even when their GameObject is inactive.
            // Only non-network objects of the map scene are added here.
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Animator>());
                for (int i = 0; i < objects.Count; i++)
                {
                    Animator animator = objects[i] != null ? objects[i].TryCast<Animator>() : null;
                    if (animator == null || animator.gameObject == null)
                    {
                        continue;
                    }
                    Scene scene = animator.gameObject.scene;
                    if (!scene.IsValid())
                    {
                        continue;
                    }
                    // Once the map scene is known, animators in any other scene are skipped.
                    if (!string.IsNullOrEmpty(Data.MapScene) && scene.name != Data.MapScene)
                    {
                        continue;
                    }
                    // Anything under a network object is left to network tracking.
                    if (animator.GetComponentInParent<NetworkObject>() != null)
                    {
                        continue;
                    }

                    // TrackSceneObject ignores objects that are already tracked, so an object with
                    // both an animator and a rigidbody gets a single entity.
                    TrackSceneObject(animator.gameObject);
                }
            }
            catch
            {
            }
        }

        private void DiscoverPhysicsSceneObjects()
        {
            // Track non-kinematic scene rigidbodies that are not part of a network
            // object, so physically moved map parts are recorded too.
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> bodies = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Rigidbody>());
                for (int i = 0; i < bodies.Count; i++)
                {
                    Rigidbody body = bodies[i] != null ? bodies[i].TryCast<Rigidbody>() : null;
                    // Kinematic bodies are skipped, since only non-kinematic bodies are added
                    // here.
                    if (body == null || body.gameObject == null || body.isKinematic)
                    {
                        continue;
                    }
                    Scene scene = body.gameObject.scene;
                    if (!scene.IsValid())
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(Data.MapScene) && scene.name != Data.MapScene)
                    {
                        continue;
                    }
                    if (body.GetComponentInParent<NetworkObject>() != null)
                    {
                        continue;
                    }

                    TrackSceneObject(body.gameObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates or updates the entry for a network object. initialSceneDiscovery is true only on
        /// the forced pass that Start runs.
        /// </summary>
        private void TrackNetworkObject(NetworkObject networkObject, bool initialSceneDiscovery)
        {
            GameObject root = networkObject.gameObject;
            if (root == null || !root.scene.IsValid())
            {
                return;
            }

            ReplayEntityKind kind = GetEntityKind(root);
            // Rejected objects get no entry, so GetReplayId returns -1 for them.
            if (!ShouldTrackNetworkObject(root, kind))
            {
                return;
            }

            int instanceId = root.GetInstanceID();
            // An existing entry only gets a missing NetworkObject filled in and, on the forced
            // pass, any new animators. It keeps its replay id.
            if (_trackedByInstance.TryGetValue(instanceId, out TrackedEntity existing))
            {
                if (existing.NetworkObject == null)
                {
                    existing.NetworkObject = networkObject;
                }
                if (initialSceneDiscovery)
                {
                    RefreshAnimators(existing);
                }
                return;
            }

            // Each read may throw through interop, and then leaves the value at 0.
            uint prefabHash = 0;
            ulong networkObjectId = 0;
            try
            {
                prefabHash = networkObject.PrefabGlobalObjectIdHash;
            }
            catch
            {
            }
            try
            {
                networkObjectId = networkObject.NetworkObjectId;
            }
            catch
            {
            }

            // Each new entity takes the next replay id. A scene path is stored for goals, for
            // objects with no prefab hash, and on the forced pass for anything that is not a
            // beetle, ball or bunny. A beetle found at Start gets no path, while a launch pad
            // found at Start gets one.
            ReplayEntityDescriptor descriptor = new ReplayEntityDescriptor
            {
                ReplayId = _nextReplayId++,
                NetworkObjectId = networkObjectId,
                PrefabHash = prefabHash,
                Kind = kind,
                Name = CleanCloneSuffix(root.name),
                ScenePath = kind == ReplayEntityKind.Goal || prefabHash == 0 || (initialSceneDiscovery && kind != ReplayEntityKind.Beetle && kind != ReplayEntityKind.Ball && kind != ReplayEntityKind.Bunny) ? GetScenePath(root.transform) : string.Empty,
                ClassIndex = -1
            };

            // Class index and beetle type have their own guard, so a failing lookup leaves
            // ClassIndex at -1.
            if (kind == ReplayEntityKind.Beetle)
            {
                try
                {
                    BeetleActor beetle = root.GetComponent<BeetleActor>();
                    if (beetle != null && BeetleClassesSO.Data != null)
                    {
                        descriptor.ClassIndex = BeetleClassesSO.Data.GetClassIndex(beetle);
                    }
                    if (beetle != null && beetle.ClassData != null)
                    {
                        descriptor.BeetleType = (int)beetle.ClassData.BeetleType;
                    }
                }
                catch
                {
                }
            }

            TrackedEntity tracked = new TrackedEntity
            {
                Root = root,
                NetworkObject = networkObject,
                Descriptor = descriptor
            };
            // The same descriptor object goes into the entry and into Data.Entities.
            _trackedByInstance.Add(instanceId, tracked);
            Data.Entities.Add(descriptor);
            // Only non-zero network ids are mapped.
            if (networkObjectId != 0)
            {
                _replayIdByNetworkId[networkObjectId] = descriptor.ReplayId;
            }
            RefreshAnimators(tracked);
            RefreshPlayerMetadata(tracked);
            // RefreshPlayerMetadata may have just flagged the descriptor as local, and it has
            // already stored the instance id in that case.
            if (kind == ReplayEntityKind.Beetle && descriptor.IsLocalPlayer)
            {
                _localBeetleInstanceId = instanceId;
            }
        }

        /// <summary>
        /// Spectators are never tracked, and beetles, balls, bunnies and goals always are. Any
        /// other network object is tracked only if its hierarchy, inactive parts included, holds
        /// one of the listed components.
        /// </summary>
        private static bool ShouldTrackNetworkObject(GameObject root, ReplayEntityKind kind)
        {
            if (kind == ReplayEntityKind.Spectator)
            {
                return false;
            }
            if (kind == ReplayEntityKind.Beetle || kind == ReplayEntityKind.Ball || kind == ReplayEntityKind.Bunny || kind == ReplayEntityKind.Goal)
            {
                return true;
            }

            // Child components may be disabled while their parent is still spawned,
            // so inactive children are included.
            try
            {
                return root.GetComponentInChildren<SlipperyDecal>(true) != null ||
                       root.GetComponentInChildren<NetworkProjectile>(true) != null ||
                       root.GetComponentInChildren<Renderer>(true) != null ||
                       root.GetComponentInChildren<Animator>(true) != null ||
                       root.GetComponentInChildren<Rigidbody>(true) != null ||
                       root.GetComponentInChildren<LaunchPad>(true) != null ||
                       root.GetComponentInChildren<FungusBeetleMushroom>(true) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a non-network object as a SceneObject with its full hierarchy path. Its name keeps
        /// any clone suffix, unlike network objects.
        /// </summary>
        private void TrackSceneObject(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            int instanceId = root.GetInstanceID();
            if (_trackedByInstance.ContainsKey(instanceId))
            {
                return;
            }

            ReplayEntityDescriptor descriptor = new ReplayEntityDescriptor
            {
                ReplayId = _nextReplayId++,
                Kind = ReplayEntityKind.SceneObject,
                Name = root.name,
                ScenePath = GetScenePath(root.transform),
                ClassIndex = -1
            };
            TrackedEntity tracked = new TrackedEntity { Root = root, Descriptor = descriptor };
            _trackedByInstance.Add(instanceId, tracked);
            Data.Entities.Add(descriptor);
            RefreshAnimators(tracked);
        }

        /// <summary>
        /// Adds the animators found anywhere under the root, inactive ones included, and skips
        /// those whose relative path is already listed. Calling it again therefore only appends new
        /// animators.
        /// </summary>
        private void RefreshAnimators(TrackedEntity tracked)
        {
            if (tracked == null || tracked.Root == null)
            {
                return;
            }

            try
            {
                Il2CppArrayBase<Animator> animators = tracked.Root.GetComponentsInChildren<Animator>(true);
                for (int animatorIndex = 0; animatorIndex < animators.Length; animatorIndex++)
                {
                    Animator animator = animators[animatorIndex];
                    if (animator == null)
                    {
                        continue;
                    }
                    // The root's own animator gets the empty path. Two animators at the same path
                    // count as one, and only the first is kept.
                    string path = GetRelativePath(tracked.Root.transform, animator.transform);
                    bool alreadyTracked = false;
                    for (int i = 0; i < tracked.Descriptor.Animators.Count; i++)
                    {
                        if (tracked.Descriptor.Animators[i].Path == path)
                        {
                            alreadyTracked = true;
                            break;
                        }
                    }

                    if (alreadyTracked)
                    {
                        continue;
                    }

                    // At least one layer is assumed, so every animator contributes at least one
                    // sample per frame.
                    ReplayAnimatorDescriptor animatorDescriptor = new ReplayAnimatorDescriptor
                    {
                        Path = path,
                        LayerCount = Mathf.Max(1, animator.layerCount)
                    };

                    // If the parameter list cannot be read, the animator is still added with
                    // whatever parameters were read so far.
                    try
                    {
                        Il2CppArrayBase<AnimatorControllerParameter> parameters = animator.parameters;
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            AnimatorControllerParameter parameter = parameters[i];
                            animatorDescriptor.Parameters.Add(new ReplayAnimatorParameterDescriptor
                            {
                                NameHash = parameter.nameHash,
                                Type = (int)parameter.type
                            });
                        }
                    }
                    catch
                    {
                    }

                    // Both lists grow together, which keeps their indexes aligned.
                    tracked.Descriptor.Animators.Add(animatorDescriptor);
                    tracked.Animators.Add(animator);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one frame in order: match state and camera, then a stats refresh so beetle states
        /// copy current numbers, then each eligible entity. Last, the local HUD values override
        /// that beetle's charges and cooldowns.
        /// </summary>
        private void SampleFrame(float now)
        {
            if (!IsRecording)
            {
                return;
            }

            // The realtime argument is stored here, while the frame itself carries recording time.
            _lastSampleAt = now;
            ReplayFrame frame = new ReplayFrame { Time = CurrentTime };
            // Capacity is only an upper guess, because inactive or unspawned entities are left
            // out.
            frame.Entities.Capacity = _trackedByInstance.Count;

            CaptureMatchState(frame);
            CaptureCamera(frame);
            RefreshPlayerStats();

            // A copy is walked, because a capture may start tracking an entity it refers to (a
            // weevil's vacuum target), which adds to the dictionary.
            foreach (TrackedEntity tracked in new List<TrackedEntity>(_trackedByInstance.Values))
            {
                try
                {
                    // Inactive roots are skipped, so a hidden object is simply absent from the
                    // frame.
                    if (tracked.Root == null || !tracked.Root.activeInHierarchy)
                    {
                        continue;
                    }
                    // Unspawned network objects are skipped unless they are goals or flagged rhino
                    // spikes.
                    if (tracked.NetworkObject != null && !tracked.NetworkObject.IsSpawned && tracked.Descriptor.Kind != ReplayEntityKind.Goal && !tracked.CaptureWhileUnspawned)
                    {
                        continue;
                    }
                    // A capture that throws drops only that entity from this frame.
                    frame.Entities.Add(CaptureEntity(tracked));
                }
                catch
                {
                }
            }

            ApplyLocalHudSnapshot(frame);

            Data.Frames.Add(frame);
        }

        /// <summary>
        /// Prefers the network stats list, matching each profile against every tracked beetle. If
        /// that list is empty, missing, or throws partway through, the match data players are
        /// matched by Steam id instead.
        /// </summary>
        private void RefreshPlayerStats()
        {
            bool usedManagerStats = false;
            try
            {
                PlayerMatchStatsManager manager = PlayerMatchStatsManager.Instance;
                NetworkList<PlayerMatchStatsManager.StatProfile> stats = manager != null ? manager.PlayerStats : null;
                if (stats != null && stats.Count > 0)
                {
                    for (int i = 0; i < stats.Count; i++)
                    {
                        PlayerMatchStatsManager.StatProfile profile = stats[i];
                        foreach (TrackedEntity tracked in _trackedByInstance.Values)
                        {
                            if (tracked == null || tracked.Descriptor == null || tracked.Descriptor.Kind != ReplayEntityKind.Beetle)
                            {
                                continue;
                            }
                            if (!MatchesStatProfilePlayer(tracked, profile.playerId))
                            {
                                continue;
                            }
                            tracked.Descriptor.Goals = profile.goals;
                            tracked.Descriptor.Saves = profile.saves;
                            tracked.Descriptor.Assists = profile.assists;
                            tracked.Descriptor.Disrupts = profile.disrupts;
                        }
                    }
                    // Set only after the whole loop completes.
                    usedManagerStats = true;
                }
            }
            catch
            {
            }

            if (usedManagerStats)
            {
                return;
            }

            try
            {
                MatchDataManager manager = MatchDataManager.Instance;
                MatchData match = manager != null ? manager.ActiveMatch : null;
                if (match == null || match.players == null)
                {
                    return;
                }

                foreach (TrackedEntity tracked in _trackedByInstance.Values)
                {
                    if (tracked == null || tracked.Descriptor == null || tracked.Descriptor.Kind != ReplayEntityKind.Beetle)
                    {
                        continue;
                    }
                    ReplayEntityDescriptor descriptor = tracked.Descriptor;
                    for (int i = 0; i < match.players.Length; i++)
                    {
                        MatchData.Player player = match.players[i];
                        // Matched by Steam id only, and the first matching player wins.
                        if (player.userId == descriptor.SteamId)
                        {
                            descriptor.Goals = player.numGoals;
                            descriptor.Assists = player.numAssists;
                            descriptor.Saves = player.numSaves;
                            descriptor.Disrupts = player.numDisrupts;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A profile's player id is compared with the Steam id (when non-zero), then with the owner
        /// client id, then with the beetle's own player id.
        /// </summary>
        private static bool MatchesStatProfilePlayer(TrackedEntity tracked, ulong playerId)
        {
            if (tracked == null || tracked.Descriptor == null)
            {
                return false;
            }
            ReplayEntityDescriptor descriptor = tracked.Descriptor;
            if (descriptor.SteamId != 0 && descriptor.SteamId == playerId)
            {
                return true;
            }
            if (descriptor.OwnerClientId == playerId)
            {
                return true;
            }
            try
            {
                BeetleActor beetle = tracked.Root != null ? tracked.Root.GetComponent<BeetleActor>() : null;
                return beetle != null && beetle.PlayerId == playerId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first local beetle in entity order sets the author. Its player name is preferred
        /// over the object name, and when both are empty the author is left unchanged.
        /// </summary>
        private void RefreshReplayAuthor()
        {
            if (Data == null)
            {
                return;
            }

            for (int i = 0; i < Data.Entities.Count; i++)
            {
                ReplayEntityDescriptor descriptor = Data.Entities[i];
                if (descriptor.Kind == ReplayEntityKind.Beetle && descriptor.IsLocalPlayer)
                {
                    string name = string.IsNullOrEmpty(descriptor.PlayerName) ? descriptor.Name : descriptor.PlayerName;
                    if (!string.IsNullOrEmpty(name))
                    {
                        Data.AuthorName = name;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Overwrites entity states in a sampled frame with the game's own interpolated goal replay
        /// states, matching them by network object id.
        /// </summary>
        private void ApplyNativeGoalReplaySnapshot(ReplayFrame frame)
        {
            if (frame == null)
            {
                return;
            }

            try
            {
                if (_nativeGoalReplay == null && _controller != null)
                {
                    _nativeGoalReplay = _controller.replayManager;
                }

                if (_nativeGoalReplay == null || !_nativeGoalReplay.IsPlaying || _nativeGoalReplay._interpolatedStates == null)
                {
                    return;
                }

                Il2CppSystem.Collections.Generic.List<GoalReplayManager.ReplayObjectState> states = _nativeGoalReplay._interpolatedStates;
                for (int i = 0; i < states.Count; i++)
                {
                    GoalReplayManager.ReplayObjectState native = states[i];
                    // Native states whose network id was never mapped are skipped.
                    if (native == null || !_replayIdByNetworkId.TryGetValue(native.networkObjectId, out int replayId))
                    {
                        continue;
                    }

                    int existingIndex = -1;
                    for (int j = 0; j < frame.Entities.Count; j++)
                    {
                        if (frame.Entities[j].ReplayId == replayId)
                        {
                            existingIndex = j;
                            break;
                        }
                    }

                    // An invisible native state removes the entity from the frame. A visible one
                    // only updates an entity already present and never adds one.
                    if (!native.visible)
                    {
                        if (existingIndex >= 0)
                        {
                            frame.Entities.RemoveAt(existingIndex);
                        }
                        continue;
                    }
                    if (existingIndex < 0)
                    {
                        continue;
                    }

                    // The state object is changed in place inside the frame.
                    ReplayEntityState state = frame.Entities[existingIndex];
                    state.Position = native.position;
                    state.Rotation = native.rotation;
                    state.Scale = native.scale;
                    state.Velocity = native.velocity;
                    state.Team = (int)native.team;
                    if (native.isStunned)
                    {
                        state.Flags |= ReplayEntityFlags.Stunned;
                    }
                    else
                    {
                        state.Flags &= ~ReplayEntityFlags.Stunned;
                    }
                    ApplyNativeGoalReplayAnimatorState(replayId, native, state);

                    // Type values 0..31 become bits; type 3 sets bit value 8. A missing list
                    // leaves the mask as sampled.
                    uint modifierMask = 0;
                    if (native.modifierVisuals != null)
                    {
                        for (int m = 0; m < native.modifierVisuals.Count; m++)
                        {
                            GoalReplayManager.ReplayModifierVisualState modifier = native.modifierVisuals[m];
                            int type = modifier != null ? (int)modifier.type : -1;
                            if (type >= 0 && type < 32)
                            {
                                modifierMask |= (1u << type);
                            }
                        }
                        state.ModifierMask = modifierMask;
                    }

                    uint attachmentMask = 0;
                    if (native.attachmentVisuals != null)
                    {
                        for (int a = 0; a < native.attachmentVisuals.Count; a++)
                        {
                            GoalReplayManager.ReplayAttachmentVisualState attachment = native.attachmentVisuals[a];
                            int type = attachment != null ? (int)attachment.type : -1;
                            if (type >= 0 && type < 32)
                            {
                                attachmentMask |= (1u << type);
                            }
                        }
                        state.AttachmentMask = attachmentMask;
                    }

                    // The glide trail flag follows the native state only when component visuals
                    // are present.
                    if (native.componentVisuals != null)
                    {
                        bool hasNativeGlideTrail = false;
                        for (int c = 0; c < native.componentVisuals.Count; c++)
                        {
                            GoalReplayManager.ReplayComponentVisualState component = native.componentVisuals[c];
                            if (component != null && component.isGlideTrail)
                            {
                                hasNativeGlideTrail = true;
                                break;
                            }
                        }
                        if (hasNativeGlideTrail)
                        {
                            state.Flags |= ReplayEntityFlags.GlideTrail;
                        }
                        else
                        {
                            state.Flags &= ~ReplayEntityFlags.GlideTrail;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Logged only once for the life of this recorder.
                if (!_nativeGoalReplayWarningLogged)
                {
                    _nativeGoalReplayWarningLogged = true;
                    MelonLogger.Warning("Could not sample the native goal replay frame: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Copies native animator layers into one entity's flattened list of per-layer samples.
        /// </summary>
        private void ApplyNativeGoalReplayAnimatorState(int replayId, GoalReplayManager.ReplayObjectState nativeState, ReplayEntityState state)
        {
            if (nativeState == null || nativeState.animatorLayers == null || nativeState.animatorLayers.Count == 0 || state == null)
            {
                return;
            }

            // The entity is found by a linear search of the tracked entries for the replay id.
            TrackedEntity tracked = null;
            foreach (TrackedEntity candidate in _trackedByInstance.Values)
            {
                if (candidate != null && candidate.Descriptor != null && candidate.Descriptor.ReplayId == replayId)
                {
                    tracked = candidate;
                    break;
                }
            }
            if (tracked == null || tracked.Root == null)
            {
                return;
            }

            BeetleActor beetle = tracked.Root.GetComponent<BeetleActor>();
            Animator beetleAnimator = beetle != null ? beetle.Animator : null;
            // The beetle's main animator is located by native pointer. A beetle-type state with no
            // match falls back to the first tracked animator.
            int animatorIndex = -1;
            if (beetleAnimator != null)
            {
                for (int i = 0; i < tracked.Animators.Count; i++)
                {
                    Animator candidate = tracked.Animators[i];
                    if (candidate != null && candidate.Pointer == beetleAnimator.Pointer)
                    {
                        animatorIndex = i;
                        break;
                    }
                }
            }
            if (animatorIndex < 0 && nativeState.type == GoalReplayManager.ReplayObjectType.Beetle && tracked.Animators.Count > 0)
            {
                animatorIndex = 0;
            }
            if (animatorIndex < 0 || animatorIndex >= tracked.Descriptor.Animators.Count)
            {
                return;
            }

            // Samples are laid out animator after animator, so the offset is the sum of the
            // earlier layer counts. With animators of 2 and 3 layers, layer 2 of the second
            // animator is sample 4.
            int layerOffset = 0;
            for (int i = 0; i < animatorIndex; i++)
            {
                layerOffset += tracked.Descriptor.Animators[i].LayerCount;
            }
            int layerCount = tracked.Descriptor.Animators[animatorIndex].LayerCount;
            for (int i = 0; i < nativeState.animatorLayers.Count; i++)
            {
                GoalReplayManager.ReplayAnimatorLayerState layer = nativeState.animatorLayers[i];
                // Layers outside the animator's own count, or outside the sample list, are
                // skipped.
                if (layer == null || layer.layerIndex < 0 || layer.layerIndex >= layerCount)
                {
                    continue;
                }
                int sampleIndex = layerOffset + layer.layerIndex;
                if (sampleIndex < 0 || sampleIndex >= state.Animations.Count)
                {
                    continue;
                }

                // Native layers carry no transition data, so InTransition is false, and Valid
                // follows a non-zero state hash.
                state.Animations[sampleIndex] = new ReplayAnimatorSample
                {
                    Valid = layer.stateHash != 0,
                    FullPathHash = layer.stateHash,
                    NormalizedTime = layer.normalizedTime,
                    LayerWeight = layer.layerWeight,
                    InTransition = false
                };
            }
        }

        /// <summary>
        /// Records the scores, the match clock and sudden death, smoothing over a clock that reads
        /// zero, then the local ping.
        /// </summary>
        private void CaptureMatchState(ReplayFrame frame)
        {
            try
            {
                if (_controller != null)
                {
                    frame.BlueScore = _controller.BlueTeamScore;
                    frame.RedScore = _controller.RedTeamScore;
                    int sampledSeconds = _controller.MatchSecondsRemaining.Value;
                    bool clearlyTimed = false;
                    // A zero clock first falls back to match duration minus elapsed time. A
                    // positive result there marks the value as clearly timed, which rules out
                    // sudden death for this frame.
                    if (sampledSeconds <= 0)
                    {
                        MatchDataManager matchManager = MatchDataManager.Instance;
                        MatchData active = matchManager != null ? matchManager.ActiveMatch : null;
                        if (active != null && active.matchDuration > active.elapsedDuration)
                        {
                            sampledSeconds = active.matchDuration - active.elapsedDuration;
                            clearlyTimed = true;
                        }
                    }
                    // A live timer at zero with level scores after a timed phase counts
                    // as sudden death; otherwise the last known time is kept.
                    bool finalZero = !clearlyTimed && sampledSeconds <= 0 && _lastKnownMatchSeconds > 0 && frame.BlueScore == frame.RedScore;
                    // Sudden death needs a positive clock seen earlier, so it is never flagged
                    // before the timer has run. Example: last known 3 s, clock 0, score 2-2 gives
                    // sudden death with 0 s. A score of 3-2 with no controller flag gives no
                    // sudden death, and the clock holds at 3 s.
                    frame.SuddenDeath = !clearlyTimed && (_controller.IsSuddenDeath || finalZero) && _lastKnownMatchSeconds > 0;
                    if (!frame.SuddenDeath && sampledSeconds <= 0 && _lastKnownMatchSeconds > 0)
                    {
                        sampledSeconds = _lastKnownMatchSeconds;
                    }
                    frame.MatchSecondsRemaining = Mathf.Max(0, sampledSeconds);
                    // Only a positive reading outside sudden death updates the remembered clock.
                    if (!frame.SuddenDeath && frame.MatchSecondsRemaining > 0)
                    {
                        _lastKnownMatchSeconds = frame.MatchSecondsRemaining;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Ping is read separately, so a failed match-state read still leaves it recorded.
                NetworkActor localActor = NetworkActor.LocalActor;
                if (localActor != null)
                {
                    frame.PingMs = localActor.PingMs;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The main camera is stored only when it is active. Otherwise no camera state is assigned
        /// to the frame.
        /// </summary>
        private static void CaptureCamera(ReplayFrame frame)
        {
            try
            {
                Camera camera = Camera.main;
                if (camera == null || !camera.gameObject.activeInHierarchy)
                {
                    return;
                }

                frame.Camera = new ReplayCameraState
                {
                    Valid = true,
                    Position = camera.transform.position,
                    Rotation = camera.transform.rotation,
                    FieldOfView = camera.fieldOfView
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one entity state: transform, transit flags, physics, ball and beetle details, the
        /// extended ability state, and then one animator sample per layer and one value per
        /// parameter.
        /// </summary>
        private ReplayEntityState CaptureEntity(TrackedEntity tracked)
        {
            // Runs the one-time copy of runtime ramp meshes before sampling.
            CaptureRuntimeGeometry(tracked);
            Transform transform = tracked.Root.transform;
            // Position and rotation are in world space, while scale is local. Ball size and
            // cooldowns start at -1 and keep that value when they do not apply.
            ReplayEntityState state = new ReplayEntityState
            {
                ReplayId = tracked.Descriptor.ReplayId,
                Position = transform.position,
                Rotation = transform.rotation,
                Scale = transform.localScale,
                BallSize = -1,
                GrabCooldown = -1f,
                HeadbuttCooldown = -1f
            };

            try
            {
                // Uses the live network id when available, else the id stored when the entity was
                // tracked.
                ulong networkId = tracked.NetworkObject != null ?
                    tracked.NetworkObject.NetworkObjectId : tracked.Descriptor.NetworkObjectId;
                float now = CurrentTime;
                // The extra sample interval keeps the hide flag for one more frame. At 30 Hz, a
                // transit ending at 5.000 stays flagged until about 5.033.
                if (_earthBoringTransits.TryGetValue(networkId, out ActiveEarthBoringTransit transit) &&
                    now <= transit.EndTime + (1f / _sampleRate))
                {
                    state.PresentationFlags |= ReplayPresentationFlags.EarthBoringTransitHidden;
                }

                // The owning beetle is flagged as well, by scanning every transit for a matching
                // owner id.
                foreach (ActiveEarthBoringTransit ownerTransit in _earthBoringTransits.Values)
                {
                    if (ownerTransit.OwnerNetworkId == networkId &&
                        now <= ownerTransit.EndTime + (1f / _sampleRate))
                    {
                        state.PresentationFlags |= ReplayPresentationFlags.EarthBoringMoundHidden;
                        break;
                    }
                }
            }
            catch
            {
            }

            Rigidbody body = tracked.Root.GetComponent<Rigidbody>();
            if (body != null)
            {
                state.Velocity = body.linearVelocity;
                state.AngularVelocity = body.angularVelocity;
            }

            DungBall ball = tracked.Root.GetComponent<DungBall>();
            if (ball != null)
            {
                state.BallSize = ball.Size;
                if (ball.IsExploding)
                {
                    state.Flags |= ReplayEntityFlags.Exploding;
                }
                if (ball.IsStunned)
                {
                    state.Flags |= ReplayEntityFlags.Stunned;
                }
                try
                {
                    // A ball whose model root is inactive is also flagged as transit hidden.
                    if (ball.ModelRoot != null && !ball.ModelRoot.activeSelf)
                    {
                        state.PresentationFlags |= ReplayPresentationFlags.EarthBoringTransitHidden;
                    }
                }
                catch
                {
                }
            }

            BeetleActor beetle = tracked.Root.GetComponent<BeetleActor>();
            if (beetle != null)
            {
                state.Team = (int)beetle.Team;
                // Team 0 is not written back, so the descriptor keeps the last non-zero team seen.
                if (state.Team != 0)
                {
                    tracked.Descriptor.RecordedTeam = state.Team;
                }
                if (beetle.HasBall)
                {
                    state.Flags |= ReplayEntityFlags.HasBall;
                }
                if (beetle.IsStunned)
                {
                    state.Flags |= ReplayEntityFlags.Stunned;
                }
                try
                {
                    // A ragdolled beetle also counts as stunned, which lets CaptureRagdollPose
                    // record its bones.
                    if (beetle.Ragdoll != null && beetle.Ragdoll.ragdoll != null && beetle.Ragdoll.ragdoll.IsRagdolled)
                    {
                        state.Flags |= ReplayEntityFlags.Stunned;
                    }
                }
                catch
                {
                }
                try
                {
                    BeetleRenderRotation renderRotation =
                        tracked.Root.GetComponentInChildren<BeetleRenderRotation>(true);
                    if (renderRotation != null)
                    {
                        state.RenderRotationValid = true;
                        state.RenderRotation = renderRotation.transform.localRotation;
                    }
                }
                catch
                {
                }
                // This must come after the stun flags, because pose capture runs only for stunned
                // states.
                CaptureRagdollPose(beetle, tracked.Root.transform, state);
                CaptureEarthBoringTransitVisibility(beetle, state);
                if (beetle.IsHeadbutting.Value)
                {
                    state.Flags |= ReplayEntityFlags.Headbutting;
                }
                if (beetle.IsAiming)
                {
                    state.Flags |= ReplayEntityFlags.Aiming;
                }
                if (beetle.IsAimingBall)
                {
                    state.Flags |= ReplayEntityFlags.AimingBall;
                }
                try
                {
                    // Prefer the game's own charge bar override when it is set.
                    Il2CppSystem.Nullable<float> normalOverride = beetle.NormalAbilityChargeBarProgressOverride;
                    state.NormalAbilityCharge = normalOverride.HasValue
                        ? normalOverride.Value
                        : SampleAbilityCharge(beetle._abilityChargingNormal);
                }
                catch
                {
                }
                try
                {
                    Il2CppSystem.Nullable<float> ballOverride = beetle.BallAbilityChargeBarProgressOverride;
                    state.BallAbilityCharge = ballOverride.HasValue
                        ? ballOverride.Value
                        : SampleAbilityCharge(beetle._abilityChargingBall);
                }
                catch
                {
                }
                // A cooldown stores its timer progress while running, and -1 when it is done or
                // absent.
                try
                {
                    state.GrabCooldown = beetle.GrabCooldownTimer != null && !beetle.GrabCooldownTimer.IsComplete
                        ? beetle.GrabCooldownTimer.Progress
                        : -1f;
                }
                catch
                {
                }
                try
                {
                    state.HeadbuttCooldown = beetle.HeadbuttCooldownTimer != null && !beetle.HeadbuttCooldownTimer.IsComplete
                        ? beetle.HeadbuttCooldownTimer.Progress
                        : -1f;
                }
                catch
                {
                }
                // Match statistics come from the descriptor so every beetle,
                // not only the local one, carries them.
                state.Goals = tracked.Descriptor.Goals;
                state.Assists = tracked.Descriptor.Assists;
                state.Saves = tracked.Descriptor.Saves;
                state.Disrupts = tracked.Descriptor.Disrupts;
                try
                {
                    state.PingMs = beetle.PingMs;
                }
                catch
                {
                }
                try
                {
                    BeetleEffectsController effects = beetle.EffectsController;
                    if (effects != null && effects._flutterTrailsActive.Value)
                    {
                        state.Flags |= ReplayEntityFlags.FlutterTrail;
                    }
                    if (beetle.Gliding != null && beetle.Gliding.IsGliding != null && beetle.Gliding.IsGliding.Value)
                    {
                        state.Flags |= ReplayEntityFlags.GlideTrail;
                    }
                }
                catch
                {
                }
            }

            // The extended state may set AbilityTargetReplayId. A rhino spike target applied after
            // it takes precedence.
            CaptureExtendedState(tracked, state, beetle, ball);
            if (_rhinoBallSpikeTargets.TryGetValue(tracked.Root.GetInstanceID(), out int rhinoTargetId))
            {
                state.AbilityTargetReplayId = rhinoTargetId;
            }

            // One sample per layer is always appended, even when the animator is gone or inactive.
            // The sample count therefore equals the summed LayerCount, and indexes stay aligned
            // across frames.
            for (int animatorIndex = 0; animatorIndex < tracked.Descriptor.Animators.Count; animatorIndex++)
            {
                ReplayAnimatorDescriptor descriptor = tracked.Descriptor.Animators[animatorIndex];
                Animator animator = animatorIndex < tracked.Animators.Count ? tracked.Animators[animatorIndex] : null;

                for (int layer = 0; layer < descriptor.LayerCount; layer++)
                {
                    ReplayAnimatorSample sample = default(ReplayAnimatorSample);
                    try
                    {
                        // A layer beyond the animator's current layer count stays a default
                        // sample, with Valid unset.
                        if (animator != null && animator.gameObject.activeInHierarchy && layer < animator.layerCount)
                        {
                            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
                            sample.Valid = current.fullPathHash != 0;
                            sample.FullPathHash = current.fullPathHash;
                            sample.NormalizedTime = current.normalizedTime;
                            sample.LayerWeight = animator.GetLayerWeight(layer);
                            sample.InTransition = animator.IsInTransition(layer);

                            // Next-state and transition data are filled only during a transition.
                            if (sample.InTransition)
                            {
                                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(layer);
                                AnimatorTransitionInfo transition = animator.GetAnimatorTransitionInfo(layer);
                                sample.NextFullPathHash = next.fullPathHash;
                                sample.NextNormalizedTime = next.normalizedTime;
                                sample.TransitionNormalizedTime = transition.normalizedTime;
                            }
                        }
                    }
                    catch
                    {
                    }
                    state.Animations.Add(sample);
                }

                // Parameters follow the same rule: one value per descriptor parameter, with zeros
                // when the animator is missing.
                if (animator != null)
                {
                    for (int p = 0; p < descriptor.Parameters.Count; p++)
                    {
                        ReplayAnimatorParameterDescriptor parameter = descriptor.Parameters[p];
                        float value = 0f;
                        try
                        {
                            // Floats are stored as is and integers converted to float. Any other
                            // type is read with GetBool and stored as 1 or 0.
                            AnimatorControllerParameterType type = (AnimatorControllerParameterType)parameter.Type;
                            if (type == AnimatorControllerParameterType.Float)
                            {
                                value = animator.GetFloat(parameter.NameHash);
                            }
                            else if (type == AnimatorControllerParameterType.Int)
                            {
                                value = animator.GetInteger(parameter.NameHash);
                            }
                            else
                            {
                                value = animator.GetBool(parameter.NameHash) ? 1f : 0f;
                            }
                        }
                        catch
                        {
                        }
                        state.AnimatorParameters.Add(value);
                    }
                }
                else
                {
                    for (int p = 0; p < descriptor.Parameters.Count; p++)
                    {
                        state.AnimatorParameters.Add(0f);
                    }
                }
            }

            return state;
        }

        // Ramp segments build their meshes at runtime, so their mesh data
        // is stored with the descriptor.
        private static void CaptureRuntimeGeometry(TrackedEntity tracked)
        {
            // Only Generic entities are scanned, and only until the flag has been set.
            if (tracked == null || tracked.RuntimeGeometryCaptured || tracked.Root == null ||
                tracked.Descriptor == null || tracked.Descriptor.Kind != ReplayEntityKind.Generic)
            {
                return;
            }

            try
            {
                // Objects without a ramp segment are marked done at once.
                if (tracked.Root.GetComponentInChildren<EarthBeetleRampSegment>(true) == null)
                {
                    tracked.RuntimeGeometryCaptured = true;
                    return;
                }

                MeshFilter[] filters = (MeshFilter[])tracked.Root.GetComponentsInChildren<MeshFilter>(true);
                for (int filterIndex = 0; filterIndex < filters.Length; filterIndex++)
                {
                    MeshFilter filter = filters[filterIndex];
                    Mesh mesh = filter != null ? filter.sharedMesh : null;
                    // Empty meshes, and meshes without vertices or triangles, are skipped.
                    if (mesh == null || mesh.vertexCount <= 0)
                    {
                        continue;
                    }

                    Vector3[] vertices = (Vector3[])mesh.vertices;
                    int[] triangles = (int[])mesh.triangles;
                    Vector2[] uvs = (Vector2[])mesh.uv;
                    if (vertices == null || vertices.Length == 0 || triangles == null || triangles.Length == 0)
                    {
                        continue;
                    }

                    // Mesh data is copied into plain lists, keyed by the filter's path below the
                    // root.
                    ReplayRuntimeMeshDescriptor runtimeMesh = new ReplayRuntimeMeshDescriptor
                    {
                        Path = GetRelativePath(tracked.Root.transform, filter.transform)
                    };
                    runtimeMesh.Vertices.Capacity = vertices.Length;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        runtimeMesh.Vertices.Add(vertices[i]);
                    }
                    if (uvs != null)
                    {
                        runtimeMesh.Uvs.Capacity = uvs.Length;
                        for (int i = 0; i < uvs.Length; i++)
                        {
                            runtimeMesh.Uvs.Add(uvs[i]);
                        }
                    }
                    runtimeMesh.Triangles.Capacity = triangles.Length;
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        runtimeMesh.Triangles.Add(triangles[i]);
                    }

                    tracked.Descriptor.RuntimeMeshes.Add(runtimeMesh);
                }

                // Retry on later samples until at least one mesh was captured.
                tracked.RuntimeGeometryCaptured = tracked.Descriptor.RuntimeMeshes.Count > 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores each ragdoll bone relative to the replay root, for stunned states only. The
        /// samples follow the order of the rigidbody array.
        /// </summary>
        private static void CaptureRagdollPose(BeetleActor beetle, Transform replayRoot, ReplayEntityState state)
        {
            if (beetle == null || replayRoot == null || state == null ||
                (state.Flags & ReplayEntityFlags.Stunned) == 0)
            {
                return;
            }

            try
            {
                Ragdoll ragdoll = beetle.Ragdoll != null ? beetle.Ragdoll.ragdoll : null;
                if (ragdoll == null || ragdoll.rigidbodies == null)
                {
                    return;
                }

                bool uninitialized = false;
                for (int i = 0; i < ragdoll.rigidbodies.Length; i++)
                {
                    Rigidbody bone = ragdoll.rigidbodies[i];
                    // A missing bone keeps its slot, with a NaN x coordinate and identity
                    // rotation, so indexes stay aligned.
                    Vector3 localPosition = bone != null
                        ? replayRoot.InverseTransformPoint(bone.transform.position)
                        : new Vector3(float.NaN, 0f, 0f);
                    // A bone more than 8 units from the root (squared distance over 64) marks the
                    // pose as unusable. A bone at local (6, 0, 6) has 72 and drops the pose.
                    if (bone != null && localPosition.sqrMagnitude > 64f)
                    {
                        uninitialized = true;
                    }

                    state.RagdollSamples.Add(bone == null
                        ? new ReplayRagdollSample
                        {
                            LocalPosition = new Vector3(float.NaN, 0f, 0f),
                            LocalRotation = ReplayQuaternion.Identity
                        }
                        : new ReplayRagdollSample
                        {
                            LocalPosition = localPosition,
                            LocalRotation = Quaternion.Inverse(replayRoot.rotation) * bone.transform.rotation
                        });
                }

                // Discard a pose with a bone far away from the root, as the
                // ragdoll has not settled yet.
                if (uninitialized)
                {
                    state.RagdollSamples.Clear();
                }
            }
            catch
            {
                state.RagdollSamples.Clear();
            }
        }

        /// <summary>
        /// Flags the beetle as hidden when its model has at least one renderer and every renderer
        /// has forced rendering off. A model with no renderers is left visible.
        /// </summary>
        private static void CaptureEarthBoringTransitVisibility(
            BeetleActor beetle,
            ReplayEntityState state)
        {
            if (beetle == null || state == null)
            {
                return;
            }

            try
            {
                // The animator's GameObject is used as the model, or the beetle's own object when
                // there is no animator.
                GameObject model = beetle.Animator != null
                    ? beetle.Animator.gameObject
                    : beetle.gameObject;
                Renderer[] renderers = (Renderer[])model.GetComponentsInChildren<Renderer>(true);
                bool hasRenderer = false;
                bool allHidden = true;
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }
                    hasRenderer = true;
                    if (!renderer.forceRenderingOff)
                    {
                        allHidden = false;
                        break;
                    }
                }
                if (hasRenderer && allHidden)
                {
                    state.PresentationFlags |= ReplayPresentationFlags.EarthBoringTransitHidden;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills ability and effect fields. Each part has its own guard, and later parts overwrite
        /// shared fields: a slippery decal or bombardier replaces the ball's EffectStrength, and a
        /// longhorn replaces the weevil's target.
        /// </summary>
        private void CaptureExtendedState(TrackedEntity tracked, ReplayEntityState state, BeetleActor beetle, DungBall ball)
        {
            try
            {
                ModifiersController controller = tracked.Root.GetComponentInChildren<ModifiersController>(true);
                if (controller != null)
                {
                    uint mask = 0;
                    // Modifier types 0..29 are probed one by one, and each one present sets its
                    // bit.
                    for (int type = 0; type < 30; type++)
                    {
                        try
                        {
                            if (controller.HasModifier((ModifierType)type))
                            {
                                mask |= 1U << type;
                            }
                        }
                        catch
                        {
                        }
                    }
                    state.ModifierMask = mask;
                }
            }
            catch
            {
            }

            try
            {
                DungBallAttachmentsController controller = tracked.Root.GetComponentInChildren<DungBallAttachmentsController>(true);
                if (controller != null)
                {
                    uint mask = 0;
                    // Attachment types 0..2 are probed the same way.
                    for (int type = 0; type < 3; type++)
                    {
                        try
                        {
                            if (controller.HasAttachment((DungBallAttachmentsController.AttachmentType)type))
                            {
                                mask |= 1U << type;
                            }
                        }
                        catch
                        {
                        }
                    }
                    state.AttachmentMask = mask;
                    // When bit value 2 is set, the Thruster attachment is read, and its creating
                    // cyborg is resolved on demand when not yet known.
                    if ((mask & 2) != 0)
                    {
                        try
                        {
                            DungBallAttachmentSO attachment = controller.ActiveAttachments[DungBallAttachmentsController.AttachmentType.Thruster];
                            DungBallAttachmentSO_Thruster thruster = attachment != null ? attachment.TryCast<DungBallAttachmentSO_Thruster>() : null;
                            if (thruster != null)
                            {
                                BeetleClass_Cyborg cyborg = thruster._creatorCyborg;
                                if (cyborg == null)
                                {
                                    try
                                    {
                                        thruster.TryResolveCreatorCyborg();
                                        cyborg = thruster._creatorCyborg;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (cyborg != null)
                                {
                                    // Store the thruster direction of the creating cyborg.
                                    state.EffectPosition = cyborg.BallThrusterDirection;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            if (ball != null)
            {
                try
                {
                    // A grounded ball that is in possession counts as rolling and spawning.
                    bool rollingSpawning = ball.IsGrounded && ball.IsInPossession;
                    if (rollingSpawning)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.BallRollingSpawning;
                    }

                    // The handler resolves only through an existing network id mapping.
                    state.AbilityTargetReplayId = GetReplayId(ball.BallHandlerNetworkObjId.Value);
                    float maxTime = ball.Data != null ? ball.Data.MeshEffectTimeToMax : 0f;
                    // Strength is effect time divided by its maximum, so 0.3 of 0.6 gives 0.5.
                    // With no usable maximum it is 1 while rolling and spawning, and 0 otherwise.
                    state.EffectStrength = maxTime > 0.0001f
                        ? Mathf.Clamp01(ball._effectTime / maxTime)
                        : (rollingSpawning ? 1f : 0f);
                    // Rolling is flagged for a rolling-spawning ball or for any non-zero strength.
                    if (rollingSpawning || state.EffectStrength > 0.0001f)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.BallRolling;
                    }
                    state.EffectNormal = ball.GroundNormal;
                    if (ball.meshEffectParent != null)
                    {
                        state.EffectRotation = ball.meshEffectParent.rotation;
                    }
                }
                catch
                {
                }
            }

            try
            {
                SlipperyDecal decal = tracked.Root.GetComponentInChildren<SlipperyDecal>(true);
                if (decal != null)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.SlipperyDecal;
                    // The decal size overwrites EffectStrength.
                    state.EffectStrength = decal.DecalSize.Value;
                }
            }
            catch
            {
            }

            try
            {
                if (tracked.Root.GetComponentInChildren<NetworkProjectile>(true) != null)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.NetworkProjectile;
                }
            }
            catch
            {
            }

            // The remaining parts apply only to beetles.
            if (beetle == null)
            {
                return;
            }

            CaptureAbilityCharging(state, beetle._abilityChargingNormal, false);
            CaptureAbilityCharging(state, beetle._abilityChargingBall, true);

            try
            {
                BeetleClass_Firefly firefly = tracked.Root.GetComponentInChildren<BeetleClass_Firefly>(true);
                if (firefly != null && firefly._showFireEffect.Value)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.FireflyTail;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Ladybug ladybug = tracked.Root.GetComponentInChildren<BeetleClass_Ladybug>(true);
                if (ladybug != null && ladybug.FlyTime > 0.0001f)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.LadybugFlying;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_LongNosedWeevil weevil = tracked.Root.GetComponentInChildren<BeetleClass_LongNosedWeevil>(true);
                // GetReplayId may start tracking the vacuum target, which adds to the tracked
                // dictionary during sampling.
                if (weevil != null && weevil.IsVacuumEnabled.Value)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.WeevilVacuum;
                    NetworkObject target = null;
                    try
                    {
                        target = weevil.VacuumTarget;
                    }
                    catch
                    {
                    }
                    state.AbilityTargetReplayId = GetReplayId(target);
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Goliath goliath = tracked.Root.GetComponentInChildren<BeetleClass_Goliath>(true);
                if (goliath != null && goliath._isWall.Value)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.GoliathWall;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Cyborg cyborg = tracked.Root.GetComponentInChildren<BeetleClass_Cyborg>(true);
                if (cyborg != null)
                {
                    if (cyborg._isAimingLaserScope.Value)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.CyborgScope;
                    }
                    if (cyborg._isAimingBallLaser.Value)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.CyborgBallLaserAim;
                    }
                    if (cyborg._laserIsActive.Value)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.CyborgLaser;
                    }
                    // The end point follows whichever laser is aimed. The ball laser wins when it
                    // is aimed.
                    state.EffectPosition = cyborg._isAimingBallLaser.Value
                        ? cyborg._ballAimLaserEndPos.Value
                        : cyborg._aimLaserEndPos.Value;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_EarthBoring earthBoring = tracked.Root.GetComponentInChildren<BeetleClass_EarthBoring>(true);
                if (earthBoring != null && earthBoring._isUnderground != null && earthBoring._isUnderground.Value)
                {
                    state.ExtendedFlags |= ReplayExtendedFlags.EarthBoringUnderground;
                    // Dirt spawning needs the beetle to be both underground and grounded.
                    if (beetle.IsGrounded)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.EarthBoringDirtSpawning;
                    }
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Bombardier bombardier = tracked.Root.GetComponentInChildren<BeetleClass_Bombardier>(true);
                if (bombardier != null)
                {
                    if (bombardier._isCharging)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.BombardierCharging;
                    }
                    // Charge progress and the lerped value go to separate fields.
                    state.AbilityState = bombardier._chargeProgress.Value;
                    state.EffectStrength = bombardier.ChargeProgressLerp;
                }
            }
            catch
            {
            }

            try
            {
                BeetleClass_Longhorn longhorn = tracked.Root.GetComponentInChildren<BeetleClass_Longhorn>(true);
                if (longhorn != null)
                {
                    BeetleClass_Longhorn.AntennaeData data = longhorn.AntennaeStatus.Value;
                    // The antennae state is stored as an integer. The connected object resolves
                    // only through an existing mapping.
                    state.AbilityState = (int)data.antennaeState;
                    state.AbilityTargetReplayId = GetReplayId(data.connectedRigidbodyNetworkObjId);
                    state.EffectPosition = data.connectionPoint;
                    if (longhorn._useAlternateHorn)
                    {
                        state.ExtendedFlags |= ReplayExtendedFlags.LonghornAlternateHorn;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the segment count (at least 1) and the usable, goal-blocked, full and windup
        /// flags for one ability slot, chosen by ballAbility. Each query has its own guard.
        /// </summary>
        private static void CaptureAbilityCharging(ReplayEntityState state, AbilityCharging charging, bool ballAbility)
        {
            if (charging == null)
            {
                return;
            }

            try
            {
                int segments = Mathf.Max(1, charging.MaxCharges);
                if (ballAbility)
                {
                    state.BallAbilitySegments = segments;
                }
                else
                {
                    state.NormalAbilitySegments = segments;
                }
            }
            catch
            {
            }

            try
            {
                if (charging.CanUseAbility)
                {
                    state.ExtendedFlags |= ballAbility ? ReplayExtendedFlags.BallAbilityUsable : ReplayExtendedFlags.NormalAbilityUsable;
                }
            }
            catch
            {
            }
            try
            {
                // Being too close to either goal sets the same blocked flag.
                if (charging.IsTooCloseToEnemyGoal() || charging.IsTooCloseToAllyGoal())
                {
                    state.ExtendedFlags |= ballAbility ? ReplayExtendedFlags.BallAbilityGoalBlocked : ReplayExtendedFlags.NormalAbilityGoalBlocked;
                }
            }
            catch
            {
            }
            try
            {
                if (charging.IsFull)
                {
                    state.ExtendedFlags |= ballAbility ? ReplayExtendedFlags.BallAbilityFull : ReplayExtendedFlags.NormalAbilityFull;
                }
            }
            catch
            {
            }
            try
            {
                if (charging.WindupTimer != null && !charging.WindupTimer.IsComplete)
                {
                    state.ExtendedFlags |= ballAbility ? ReplayExtendedFlags.BallAbilityWindup : ReplayExtendedFlags.NormalAbilityWindup;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the charge bar value in 0..1. For a running cooldown with 3 charges, 1 full and
        /// timer progress 0.25, progress is 0.75, giving 1/3 + 0.75 x 1/3, about 0.583. Otherwise
        /// the clamped charge lerp is used, and 0 on null input or error.
        /// </summary>
        private static float SampleAbilityCharge(AbilityCharging charging)
        {
            if (charging == null)
            {
                return 0f;
            }
            try
            {
                // While a cooldown ability recharges, map the timer progress onto the
                // segment of the charge currently being refilled. A single-charge
                // cooldown uses the timer progress directly.
                if (charging.AbilityStats != null &&
                    charging.AbilityStats.ChargeType == AbilityCharging.ChargeType.Cooldown &&
                    charging.DurationTimer != null &&
                    !charging.DurationTimer.IsComplete)
                {
                    float progress = 1f - charging.DurationTimer.Progress;
                    int maxCharges = Mathf.Max(1, charging.MaxCharges);
                    if (maxCharges > 1)
                    {
                        int fullCharges = charging.FullCharges;
                        float start = Mathf.Clamp01((float)fullCharges / maxCharges);
                        float end = Mathf.Clamp01((float)(fullCharges + 1) / maxCharges);
                        return Mathf.Lerp(start, end, Mathf.Clamp01(progress));
                    }
                    return Mathf.Clamp01(progress);
                }
                return Mathf.Clamp01(charging.ChargeLerp);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Finds the local beetle in the frame and copies the HUD's bar and cooldown fill amounts
        /// into its state, overriding the values sampled from the beetle.
        /// </summary>
        private void ApplyLocalHudSnapshot(ReplayFrame frame)
        {
            if (frame == null)
            {
                return;
            }

            try
            {
                NetworkActor localActor = NetworkActor.LocalActor;
                BeetleActor beetle = localActor != null ? localActor.TryCast<BeetleActor>() : null;
                if (beetle != null && beetle.gameObject != null)
                {
                    // The local actor, when it is a beetle, replaces the stored instance id.
                    _localBeetleInstanceId = beetle.gameObject.GetInstanceID();
                }
            }
            catch
            {
            }

            if (_localBeetleInstanceId == 0 || !_trackedByInstance.TryGetValue(_localBeetleInstanceId, out TrackedEntity localTracked))
            {
                return;
            }

            // IsLocalPlayer is only ever set, never cleared, by this recorder.
            localTracked.Descriptor.IsLocalPlayer = true;
            ReplayEntityState localState = null;
            for (int i = 0; i < frame.Entities.Count; i++)
            {
                if (frame.Entities[i].ReplayId == localTracked.Descriptor.ReplayId)
                {
                    localState = frame.Entities[i];
                    break;
                }
            }
            if (localState == null)
            {
                return;
            }

            // A HUD that was destroyed is looked up again.
            if (_playerHud == null || _playerHud.gameObject == null)
            {
                _playerHud = FindActivePlayerHUD();
            }
            if (_playerHud == null)
            {
                return;
            }

            try
            {
                if (_playerHud.normalAbilityChargeBar != null && _playerHud.normalAbilityChargeBar.fill != null)
                {
                    localState.NormalAbilityCharge = _playerHud.normalAbilityChargeBar.fill.fillAmount;
                }
                if (_playerHud.ballAbilityChargeBar != null && _playerHud.ballAbilityChargeBar.fill != null)
                {
                    localState.BallAbilityCharge = _playerHud.ballAbilityChargeBar.fill.fillAmount;
                }
                // A cooldown reads -1 when its HUD group is hidden or its meter is missing.
                localState.GrabCooldown = _playerHud.grabCooldownParent != null && _playerHud.grabCooldownParent.activeSelf && _playerHud.grabCooldownMeter != null
                    ? _playerHud.grabCooldownMeter.fillAmount
                    : -1f;
                localState.HeadbuttCooldown = _playerHud.headbuttCooldownParent != null && _playerHud.headbuttCooldownParent.activeSelf && _playerHud.headbuttCooldownFill != null
                    ? _playerHud.headbuttCooldownFill.fillAmount
                    : -1f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first HUD that is active in a valid scene. Failing that, it returns the
        /// first inactive one found in a valid scene, or null.
        /// </summary>
        private static PlayerHUD FindActivePlayerHUD()
        {
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerHUD>());
                PlayerHUD fallback = null;
                for (int i = 0; i < objects.Count; i++)
                {
                    PlayerHUD hud = objects[i] != null ? objects[i].TryCast<PlayerHUD>() : null;
                    if (hud == null || hud.gameObject == null)
                    {
                        continue;
                    }
                    if (!hud.gameObject.scene.IsValid())
                    {
                        continue;
                    }
                    if (hud.gameObject.activeInHierarchy)
                    {
                        return hud;
                    }
                    if (fallback == null)
                    {
                        fallback = hud;
                    }
                }
                return fallback;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills player identity and cosmetics for a tracked beetle. It runs at tracking, on every
        /// discovery pass and at Finish, so later passes pick up newer values.
        /// </summary>
        private void RefreshPlayerMetadata(TrackedEntity tracked)
        {
            if (tracked == null || tracked.Descriptor.Kind != ReplayEntityKind.Beetle || tracked.Root == null)
            {
                return;
            }

            ReplayEntityDescriptor descriptor = tracked.Descriptor;
            BeetleActor beetle = tracked.Root.GetComponent<BeetleActor>();
            if (beetle == null)
            {
                return;
            }

            try
            {
                if (tracked.NetworkObject != null)
                {
                    descriptor.OwnerClientId = tracked.NetworkObject.OwnerClientId;
                }
                // A beetle is local when it or its network object is owned here, or when it is the
                // local actor. Once set, the flag stays set.
                bool isLocal = beetle.IsOwner;
                try
                {
                    isLocal = isLocal || (tracked.NetworkObject != null && tracked.NetworkObject.IsOwner);
                }
                catch
                {
                }
                try
                {
                    isLocal = isLocal || (NetworkActor.LocalActor != null && NetworkActor.LocalActor.Pointer == beetle.Pointer);
                }
                catch
                {
                }
                descriptor.IsLocalPlayer = descriptor.IsLocalPlayer || isLocal;
                if (descriptor.IsLocalPlayer)
                {
                    _localBeetleInstanceId = tracked.Root.GetInstanceID();
                }
            }
            catch
            {
            }

            try
            {
                LobbyPlayerDataManager manager = LobbyPlayerDataManager.Instance;
                LobbyPlayerDataManager.Player lobbyPlayer = default;
                // The lobby lookup uses the owner client id set above, and yields the Steam id and
                // the lobby display name.
                if (manager != null && manager.TryGetPlayerFromClientId(descriptor.OwnerClientId, ref lobbyPlayer))
                {
                    descriptor.SteamId = lobbyPlayer.userId;
                    if (!string.IsNullOrEmpty(lobbyPlayer.DisplayName))
                    {
                        descriptor.PlayerName = lobbyPlayer.DisplayName;
                    }
                }
            }
            catch
            {
            }

            // With a Steam id, the Steam friend name replaces the lobby name, even when it is
            // empty. The fallback below then applies.
            if (descriptor.SteamId != 0)
            {
                // Use the Steam friend name, as the match scoreboard does.
                try
                {
                    Friend friend = new Friend((SteamId)descriptor.SteamId);
                    descriptor.PlayerName = friend.Name ?? string.Empty;
                }
                catch
                {
                }
            }

            if (string.IsNullOrEmpty(descriptor.PlayerName))
            {
                // Fallbacks are "You" for the local player and otherwise "Player" plus the owner
                // client id, such as "Player 3".
                descriptor.PlayerName = descriptor.IsLocalPlayer ? "You" : ("Player " + descriptor.OwnerClientId);
            }

            try
            {
                if (beetle.ClassData != null)
                {
                    descriptor.BeetleType = (int)beetle.ClassData.BeetleType;
                }
                if (beetle.skinController != null && beetle.skinController.SelectedSkin != null)
                {
                    descriptor.SkinId = beetle.skinController.SelectedSkin.Id ?? string.Empty;
                }
                if (beetle.EffectsController != null && beetle.EffectsController.WingTrail != null)
                {
                    descriptor.WingTrailId = beetle.EffectsController.WingTrail.Id ?? string.Empty;
                }
                if (beetle.EquippedGoalEffectController != null && beetle.EquippedGoalEffectController.SelectedGoalEffect != null)
                {
                    descriptor.GoalEffectId = beetle.EquippedGoalEffectController.SelectedGoalEffect.Id ?? string.Empty;
                }
            }
            catch
            {
            }

            try
            {
                BeetleHatController hatController = tracked.Root.GetComponentInChildren<BeetleHatController>(true);
                // Hats are read only while the list is empty, so repeated refreshes do not add
                // duplicates.
                if (hatController != null && descriptor.HatIds.Count == 0)
                {
                    for (int i = 0; i < hatController._equippedIds.Count; i++)
                    {
                        string id = hatController._equippedIds[i].ToString();
                        if (!string.IsNullOrEmpty(id))
                        {
                            descriptor.HatIds.Add(id);
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                MatchDataManager manager = MatchDataManager.Instance;
                MatchData match = manager != null ? manager.ActiveMatch : null;
                // Stats come from the match data player with the same Steam id.
                if (match != null && match.players != null)
                {
                    for (int i = 0; i < match.players.Length; i++)
                    {
                        MatchData.Player player = match.players[i];
                        if (player.userId == descriptor.SteamId)
                        {
                            descriptor.Goals = player.numGoals;
                            descriptor.Assists = player.numAssists;
                            descriptor.Saves = player.numSaves;
                            descriptor.Disrupts = player.numDisrupts;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves a replay id, tracking the object first if needed. Returns -1 for null, rejected
        /// or out-of-scene objects.
        /// </summary>
        private int GetReplayId(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                return -1;
            }
            TrackNetworkObject(networkObject, false);
            int instanceId = networkObject.gameObject.GetInstanceID();
            if (!_trackedByInstance.TryGetValue(instanceId, out TrackedEntity tracked))
            {
                return -1;
            }
            return tracked.Descriptor.ReplayId;
        }

        /// <summary>
        /// Lookup only, with no tracking. Returns -1 when the id was never mapped, or was removed
        /// by despawn or pruning.
        /// </summary>
        private int GetReplayId(ulong networkObjectId)
        {
            if (!_replayIdByNetworkId.TryGetValue(networkObjectId, out int replayId))
            {
                return -1;
            }
            return replayId;
        }

        /// <summary>
        /// Checks components on the root only, in a fixed order. The first match wins, so a root
        /// with both BeetleActor and DungBall is a Beetle.
        /// </summary>
        private static ReplayEntityKind GetEntityKind(GameObject root)
        {
            if (root.GetComponent<BeetleActor>() != null)
            {
                return ReplayEntityKind.Beetle;
            }
            if (root.GetComponent<DungBall>() != null)
            {
                return ReplayEntityKind.Ball;
            }
            if (root.GetComponent<BunnyPathJumper>() != null)
            {
                return ReplayEntityKind.Bunny;
            }
            if (root.GetComponent<Goal>() != null)
            {
                return ReplayEntityKind.Goal;
            }
            if (root.GetComponent<SpectatorActor>() != null)
            {
                return ReplayEntityKind.Spectator;
            }
            return ReplayEntityKind.Generic;
        }

        /// <summary>
        /// Builds a slash-separated path from below root down to child: root R and child
        /// R/Body/Head give "Body/Head". The root itself gives an empty string.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform child)
        {
            if (root == child)
            {
                return string.Empty;
            }
            string path = child.name;
            Transform parent = child.parent;
            while (parent != null && parent != root)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Builds the full hierarchy path from the top-level object down, such as "Map/Props/Fan".
        /// The scene name is not included.
        /// </summary>
        internal static string GetScenePath(Transform transform)
        {
            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Strips a trailing "(Clone)" (seven characters) and any spaces before it, so "Ball
        /// (Clone)" becomes "Ball". A null name becomes empty.
        /// </summary>
        private static string CleanCloneSuffix(string name)
        {
            return name != null && name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - 7).TrimEnd()
                : (name ?? string.Empty);
        }
    }
}
