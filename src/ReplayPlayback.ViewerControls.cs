/*
 * Handles the viewer's replay controls. Toggles and setters flip a flag, then push the change to
 * the native UI or camera, or re-apply the current replay time. A camera path is built from two
 * captured time and position points and started from the free spectator camera. A rapid cosmetic
 * cycler caches one player's skin and hat ids and steps through them on a real-time timer. Name
 * and cosmetic edits rewrite every matching beetle descriptor in the replay data, then re-apply
 * cosmetics to live entities; players match by Steam id when it is nonzero, otherwise by name.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2Cpp;
using MelonLoader;
using UnityEngine;

namespace BeetleballReplayMod
{
    internal sealed partial class ReplayPlayback
    {
        public void ToggleGoalSplash()
        {
            // Every toggle guarded like this does nothing while playback is inactive, so no flag
            // changes that the scene could not show.
            if (!IsActive)
            {
                return;
            }

            _goalSplashEnabled = !_goalSplashEnabled;
            // The native UI keeps its own copy of the setting, so it is told the new value
            // directly.
            _nativeUI.SetGoalSplashEnabled(_goalSplashEnabled);
        }

        public void ToggleExperimentalEarlyGoalDetection()
        {
            if (!IsActive)
            {
                return;
            }

            _experimentalEarlyGoalDetection = !_experimentalEarlyGoalDetection;
            // Only the switch to enabled resets the fault flag, so a later fault in the early
            // detection path can be reported again.
            if (_experimentalEarlyGoalDetection)
            {
                _earlyGoalDetectionFaultReported = false;
            }
        }

        public void ToggleOwnNameInRecordedCamera()
        {
            if (!IsActive)
            {
                return;
            }

            _hideOwnNameInRecordedCamera = !_hideOwnNameInRecordedCamera;
            // Ticks the native UI at once with the current UI mode, so the nametag change shows
            // without waiting for other UI activity.
            _nativeUI.Tick(this, _uiMode);
        }

        public void ToggleNametagClassIcons()
        {
            if (!IsActive)
            {
                return;
            }

            _showNametagClassIcons = !_showNametagClassIcons;
            _nativeUI.Tick(this, _uiMode);
        }

        public void TogglePlayerTeamOutlines()
        {
            if (!IsActive)
            {
                return;
            }

            _showPlayerTeamOutlines = !_showPlayerTeamOutlines;
            // Outline visibility lives on the entities, so the flag alone changes nothing until
            // the outlines are refreshed.
            RefreshPlayerTeamOutlines();
        }

        public void ToggleEarthBoringBallTransitAnimation()
        {
            if (!IsActive)
            {
                return;
            }

            _animateEarthBoringBallTransit = !_animateEarthBoringBallTransit;
            // Re-applies the current replay time with the forcing flag, so the transit animation
            // choice appears without a seek.
            ApplyAt(CurrentTime, true);
        }

        public void ToggleRemoveFovStretching()
        {
            if (!IsActive)
            {
                return;
            }

            _removeFovStretching = !_removeFovStretching;
            ApplyConfiguredFov();
        }

        public void SetReplayFov(float fov)
        {
            if (!IsActive)
            {
                return;
            }

            // Clamps to 40–140 degrees; for example, 150 becomes 140 and 30 becomes 40. The
            // overridden flag marks the value as chosen by the viewer.
            _replayFov = Mathf.Clamp(fov, 40f, 140f);
            _replayFovOverridden = true;
            ApplyConfiguredFov();
        }

        public void SetCameraMovementSpeed(float multiplier)
        {
            // Not guarded by IsActive, so speed can be set before playback starts; for example, 10
            // is clamped to 4 and 0 to 0.05.
            _cameraMovementSpeed = Mathf.Clamp(multiplier, 0.05f, 4f);
            ApplyNativeSpectatorMovementSpeed();
        }

        public void ToggleScrollWheelCameraSpeed()
        {
            _scrollWheelControlsCameraSpeed = !_scrollWheelControlsCameraSpeed;
        }

        public void CaptureCameraPathPoint(bool start)
        {
            // Without a camera there is no position to capture, so the call is ignored.
            if (!IsActive || _camera == null)
            {
                return;
            }

            if (start)
            {
                // Start and end each store the replay time together with the camera's world
                // position at the moment of capture.
                _cameraPathStartTime = CurrentTime;
                _cameraPathStartPosition = _camera.transform.position;
            }
            else
            {
                _cameraPathEndTime = CurrentTime;
                _cameraPathEndPosition = _camera.transform.position;
            }
        }

        public void SetCameraPathValue(int field, float value)
        {
            // Fields 0–3 are start time, x, y and z; fields 4–7 are the same for the end. Any
            // other index is ignored.
            switch (field)
            {
                // With replay data loaded, times clamp to [0, Duration]. Without data, the upper
                // bound is the value itself, so only negative values change: -2 becomes 0.
                case 0: _cameraPathStartTime = Mathf.Clamp(value, 0f, _data != null ? _data.Duration : value); break;
                case 1: _cameraPathStartPosition.x = value; break;
                case 2: _cameraPathStartPosition.y = value; break;
                case 3: _cameraPathStartPosition.z = value; break;
                case 4: _cameraPathEndTime = Mathf.Clamp(value, 0f, _data != null ? _data.Duration : value); break;
                case 5: _cameraPathEndPosition.x = value; break;
                case 6: _cameraPathEndPosition.y = value; break;
                case 7: _cameraPathEndPosition.z = value; break;
            }
        }

        public float GetCameraPathValue(int field)
        {
            // Uses the same field numbering as SetCameraPathValue; unknown indices read as 0.
            switch (field)
            {
                case 0: return _cameraPathStartTime;
                case 1: return _cameraPathStartPosition.x;
                case 2: return _cameraPathStartPosition.y;
                case 3: return _cameraPathStartPosition.z;
                case 4: return _cameraPathEndTime;
                case 5: return _cameraPathEndPosition.x;
                case 6: return _cameraPathEndPosition.y;
                case 7: return _cameraPathEndPosition.z;
                default: return 0f;
            }
        }

        public bool StartCameraPath()
        {
            // The end must come more than 0.001 s after the start. For example, start 5 and end
            // 5.0005 is rejected, and so is an end before the start.
            if (!IsActive || _camera == null || _spectatorActor == null || _cameraPathEndTime <= _cameraPathStartTime + 0.001f)
            {
                return false;
            }

            // The pose is read before the mode changes, so the spectator starts exactly where the
            // camera is now.
            Vector3 position = _camera.transform.position;
            Quaternion rotation = _camera.transform.rotation;
            CameraMode = ReplayCameraMode.Free;
            // Clears focus and both ball locks, so no follow target competes with the path for the
            // camera.
            _focusIndex = -1;
            _ballHardLock = false;
            _softBallLock = false;
            // A failed activation falls back to the recorded camera, as the free camera toggle does.
            if (!ActivateNativeSpectator(position, rotation))
            {
                EnterRecordedCamera();
                return false;
            }

            // Seeks to the path start and resumes playback and looping sounds. It then marks the
            // path running and applies it once, so the first frame is already on the path.
            Seek(_cameraPathStartTime);
            IsPaused = false;
            SetLoopingSoundsPaused(false);
            _cameraPathRunning = true;
            ApplyCameraPath();
            return true;
        }

        public void StopCameraPath()
        {
            // Only clears the running flag; the camera stays in free mode where the path left it.
            _cameraPathRunning = false;
        }

        public IList<ReplayEntityDescriptor> GetEditablePlayers()
        {
            // Returns an empty list when no replay is loaded.
            List<ReplayEntityDescriptor> players = new List<ReplayEntityDescriptor>();
            if (_data == null)
            {
                return players;
            }

            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                ReplayEntityDescriptor descriptor = _data.Entities[i];
                if (descriptor.Kind != ReplayEntityKind.Beetle) continue;
                // The S and N prefixes keep Steam-id keys and name keys in separate spaces. The
                // first descriptor seen for each player is the one returned.
                string key = descriptor.SteamId != 0UL ? "S" + descriptor.SteamId : "N" + descriptor.PlayerName;
                if (seen.Add(key)) players.Add(descriptor);
            }
            return players;
        }

        public bool RapidCosmeticsEnabled => _rapidCosmeticsEnabled;
        public bool RapidCosmeticsIncludeSkins => _rapidCosmeticsIncludeSkins;
        public bool RapidCosmeticsIncludeHats => _rapidCosmeticsIncludeHats;
        public bool RapidCosmeticsRandom => _rapidCosmeticsRandom;
        public bool RapidCosmeticsIncludeNoHat => _rapidCosmeticsIncludeNoHat;
        public bool RapidCosmeticsRestoreOnStop => _rapidCosmeticsRestoreOnStop;
        public float RapidCosmeticDelay => _rapidCosmeticDelay;
        /// <summary>
        /// Both counts read 0 while no player has been cached.
        /// </summary>
        public int RapidCosmeticSkinCount => _rapidCosmetics == null ? 0 : _rapidCosmetics.SkinIds.Count;
        public int RapidCosmeticHatCount => _rapidCosmetics == null ? 0 : _rapidCosmetics.HatIds.Count;
        public ReplayEntityDescriptor RapidCosmeticPlayer => _rapidCosmetics == null ? null : _rapidCosmetics.Player;

        public void PrepareRapidCosmeticCache(ReplayEntityDescriptor player)
        {
            // Ignores the call when no replay is loaded or no player is given.
            if (_data == null || player == null)
            {
                return;
            }

            // Picking the player already cached keeps the existing set and its cycle positions.
            if (_rapidCosmetics != null &&
                IsSamePlayerIdentity(player, _rapidCosmetics.Player.SteamId, _rapidCosmetics.Player.PlayerName))
            {
                return;
            }

            // Runs while _rapidCosmetics still holds the previous player. Any restore therefore
            // returns that player's own original look before the cache is replaced.
            StopRapidCosmeticChange(_rapidCosmeticsRestoreOnStop);
            RapidCosmeticSet set = new RapidCosmeticSet();
            set.Player = player;
            // Snapshots the current skin and hats so RestoreRapidCosmetics can put them back
            // later; a null skin is stored as empty.
            set.OriginalSkinId = player.SkinId ?? string.Empty;
            for (int i = 0; i < player.HatIds.Count; i++)
            {
                set.OriginalHatIds.Add(player.HatIds[i]);
            }

            IList<ReplayCosmeticOption> skins = GetCosmeticOptions(player, CosmeticType.Skin);
            for (int i = 0; i < skins.Count; i++)
            {
                // Options without an id are dropped, so the cycler never applies an empty skin by
                // accident.
                if (!string.IsNullOrEmpty(skins[i].Id)) set.SkinIds.Add(skins[i].Id);
            }
            IList<ReplayCosmeticOption> hats = GetCosmeticOptions(player, CosmeticType.Hat);
            for (int i = 0; i < hats.Count; i++)
            {
                if (!string.IsNullOrEmpty(hats[i].Id)) set.HatIds.Add(hats[i].Id);
            }

            _rapidCosmetics = set;
            // Sets the first change one delay from now; it only matters once cycling is enabled.
            _nextRapidCosmeticRealtime = Time.realtimeSinceStartup + _rapidCosmeticDelay;
        }

        public void ToggleRapidCosmeticChange()
        {
            // Refuses to start with no cached player or with both skins and hats excluded, since a
            // tick would then change nothing.
            if (_rapidCosmetics == null || (!_rapidCosmeticsIncludeSkins && !_rapidCosmeticsIncludeHats))
            {
                return;
            }

            _rapidCosmeticsEnabled = !_rapidCosmeticsEnabled;
            if (_rapidCosmeticsEnabled)
            {
                // Makes the first change due on the very next tick instead of one delay later.
                _nextRapidCosmeticRealtime = Time.realtimeSinceStartup;
            }
            else if (_rapidCosmeticsRestoreOnStop)
            {
                // Turning off restores the originals only when restore-on-stop is set; otherwise
                // the last cycled look stays.
                RestoreRapidCosmetics();
            }
        }

        public void ToggleRapidCosmeticSkins()
        {
            // These include and exclude toggles need no cache and take effect on the next tick.
            // Turning both categories off does not stop a running cycle.
            _rapidCosmeticsIncludeSkins = !_rapidCosmeticsIncludeSkins;
        }

        public void ToggleRapidCosmeticHats()
        {
            _rapidCosmeticsIncludeHats = !_rapidCosmeticsIncludeHats;
        }

        public void ToggleRapidCosmeticRandom()
        {
            _rapidCosmeticsRandom = !_rapidCosmeticsRandom;
        }

        public void ToggleRapidCosmeticIncludeNoHat()
        {
            _rapidCosmeticsIncludeNoHat = !_rapidCosmeticsIncludeNoHat;
        }

        public void ToggleRapidCosmeticRestoreOnStop()
        {
            _rapidCosmeticsRestoreOnStop = !_rapidCosmeticsRestoreOnStop;
        }

        public void SetRapidCosmeticDelay(float seconds)
        {
            // Clamps to 0.1–5 seconds. A change already scheduled keeps its old deadline; the new
            // delay applies from the change after that.
            _rapidCosmeticDelay = Mathf.Clamp(seconds, 0.1f, 5f);
        }

        public void StopRapidCosmeticChange(bool restore)
        {
            // Always disables cycling, whether or not the originals are restored.
            _rapidCosmeticsEnabled = false;
            if (restore)
            {
                RestoreRapidCosmetics();
            }
        }

        /// <summary>
        /// Uses Time.realtimeSinceStartup, which ignores time scale, so cycling keeps its pace
        /// while the replay is paused or sped up.
        /// </summary>
        private void TickRapidCosmeticChange()
        {
            if (!_rapidCosmeticsEnabled || _rapidCosmetics == null ||
                Time.realtimeSinceStartup < _nextRapidCosmeticRealtime)
            {
                return;
            }
            // Reschedules before applying, so a slow apply cannot make the next change fire early.
            _nextRapidCosmeticRealtime = Time.realtimeSinceStartup + _rapidCosmeticDelay;

            string skinId = null;
            string hatId = null;
            if (_rapidCosmeticsIncludeSkins && _rapidCosmetics.SkinIds.Count > 0)
            {
                // In order mode the index wraps: with 3 skins, index 2 becomes 0. Random mode uses
                // the integer Range, whose upper bound is exclusive, so any index is valid.
                _rapidCosmetics.SkinIndex = _rapidCosmeticsRandom
                    ? UnityEngine.Random.Range(0, _rapidCosmetics.SkinIds.Count)
                    : (_rapidCosmetics.SkinIndex + 1) % _rapidCosmetics.SkinIds.Count;
                skinId = _rapidCosmetics.SkinIds[_rapidCosmetics.SkinIndex];
            }
            if (_rapidCosmeticsIncludeHats)
            {
                // The optional extra slot past the last hat means no hat. With 2 hats and no-hat
                // included, hatCount is 3, and index 2 yields an empty id.
                int hatCount = _rapidCosmetics.HatIds.Count + (_rapidCosmeticsIncludeNoHat ? 1 : 0);
                if (hatCount > 0)
                {
                    _rapidCosmetics.HatIndex = _rapidCosmeticsRandom
                        ? UnityEngine.Random.Range(0, hatCount)
                        : (_rapidCosmetics.HatIndex + 1) % hatCount;
                    // An empty id still counts as chosen, so ApplyRapidCosmetics clears the hats
                    // and adds nothing.
                    hatId = _rapidCosmetics.HatIndex < _rapidCosmetics.HatIds.Count
                        ? _rapidCosmetics.HatIds[_rapidCosmetics.HatIndex]
                        : string.Empty;
                }
            }
            // A category with no id chosen (disabled, or with nothing cached) is left untouched
            // rather than cleared by a null id.
            ApplyRapidCosmetics(skinId, hatId, skinId != null, hatId != null);
        }

        private void RestoreRapidCosmetics()
        {
            if (_rapidCosmetics == null)
            {
                return;
            }
            // Passes the full original hat list as explicitHats, so every original hat comes back,
            // not just the first one passed as hatId.
            ApplyRapidCosmetics(_rapidCosmetics.OriginalSkinId,
                _rapidCosmetics.OriginalHatIds.Count > 0 ? _rapidCosmetics.OriginalHatIds[0] : string.Empty,
                true, true, _rapidCosmetics.OriginalHatIds);
        }

        private void ApplyRapidCosmetics(string skinId, string hatId, bool setSkin, bool setHats,
            IList<string> explicitHats = null)
        {
            // Ignores the call without replay data or a cached player.
            if (_data == null || _rapidCosmetics == null || _rapidCosmetics.Player == null)
            {
                return;
            }

            // Applies to every beetle descriptor of the cached player, not only the cached
            // descriptor, so the change holds for all of that player's entries.
            ReplayEntityDescriptor selected = _rapidCosmetics.Player;
            ulong steamId = selected.SteamId;
            string playerName = selected.PlayerName;
            for (int i = 0; i < _data.Entities.Count; i++)
            {
                ReplayEntityDescriptor descriptor = _data.Entities[i];
                if (descriptor.Kind != ReplayEntityKind.Beetle ||
                    !IsSamePlayerIdentity(descriptor, steamId, playerName))
                {
                    continue;
                }
                if (setSkin)
                {
                    // A null skin id is stored as empty.
                    descriptor.SkinId = skinId ?? string.Empty;
                }
                if (setHats)
                {
                    // Hats are replaced as a whole: the explicit list is copied without empty ids,
                    // or else the single non-empty hatId is added.
                    descriptor.HatIds.Clear();
                    if (explicitHats != null)
                    {
                        for (int j = 0; j < explicitHats.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(explicitHats[j]))
                            {
                                descriptor.HatIds.Add(explicitHats[j]);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(hatId))
                    {
                        descriptor.HatIds.Add(hatId);
                    }
                }
            }

            // Entities without a Root are skipped; their descriptors are already updated above.
            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity.Root == null || entity.Descriptor.Kind != ReplayEntityKind.Beetle ||
                    !IsSamePlayerIdentity(entity.Descriptor, steamId, playerName))
                {
                    continue;
                }
                ApplyCosmetics(entity);
                // Resets the remembered outline team to int.MinValue before
                // RefreshPlayerTeamOutlines runs on the recoloured beetle.
                entity.LastPlayerOutlineTeam = int.MinValue;
            }
            RefreshPlayerTeamOutlines();
        }

        public void SetPlayerDisplayName(ReplayEntityDescriptor identity, string displayName)
        {
            if (_data == null || identity == null)
            {
                return;
            }

            // The original identity is read before renaming, because the given descriptor may
            // itself be in Entities and be renamed by the loop.
            ulong steamId = identity.SteamId;
            string originalName = identity.PlayerName;
            // A null, blank or whitespace name is ignored. Other names are trimmed and cut to 32
            // characters.
            displayName = (displayName ?? string.Empty).Trim();
            if (displayName.Length == 0)
            {
                return;
            }
            if (displayName.Length > 32)
            {
                displayName = displayName.Substring(0, 32);
            }

            for (int i = 0; i < _data.Entities.Count; i++)
            {
                ReplayEntityDescriptor descriptor = _data.Entities[i];
                // Matches by Steam id when it is nonzero, otherwise by exact original name. After
                // renaming a player without a Steam id, later calls must use the new name.
                bool same = steamId != 0UL ? descriptor.SteamId == steamId : descriptor.PlayerName == originalName;
                if (descriptor.Kind == ReplayEntityKind.Beetle && same)
                {
                    descriptor.PlayerName = displayName;
                }
            }

            // Cached name text is invalidated before the tick, so the tick shows the new name.
            _nativeUI.InvalidatePlayerNames();
            _nativeUI.Tick(this, _uiMode);
        }

        public IList<ReplayCosmeticOption> GetCosmeticOptions(ReplayEntityDescriptor identity, CosmeticType type)
        {
            List<ReplayCosmeticOption> options = new List<ReplayCosmeticOption>();
            if (_data == null || identity == null)
            {
                return options;
            }

            // A negative beetle type is read as type 0 when checking which cosmetics fit.
            BeetleType beetleType = (BeetleType)(identity.BeetleType >= 0 ? identity.BeetleType : 0);
            try
            {
                CosmeticsManager manager = CosmeticsManager.Instance;
                // A missing manager or category returns an empty list.
                CosmeticCategorySO category = manager != null && manager.CosmeticCategories != null ? manager.CosmeticCategories[type] : null;
                if (category == null)
                {
                    return options;
                }

                Il2CppSystem.Collections.Generic.List<CosmeticDataSO> all = category.GetAllCosmetics();
                for (int i = 0; i < all.Count; i++)
                {
                    CosmeticDataSO cosmetic = all[i];
                    if (cosmetic == null || string.IsNullOrEmpty(cosmetic.Id))
                    {
                        continue;
                    }

                    bool exists = false;
                    try
                    {
                        // If the fit check throws, the cosmetic is kept rather than hidden.
                        exists = category.CosmeticExists(cosmetic.Id, beetleType);
                    }
                    catch
                    {
                        exists = true;
                    }

                    if (!exists)
                    {
                        continue;
                    }

                    // Each listed cosmetic asset is cached by type, beetle type and id, for lookup
                    // elsewhere without another enumeration.
                    _cosmeticAssetCache[CosmeticCacheKey(type, beetleType, cosmetic.Id)] = cosmetic;
                    string displayName = string.Empty;
                    // A display name that throws or is blank falls back to the id.
                    try { displayName = cosmetic.DisplayName; } catch { }
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        displayName = cosmetic.Id;
                    }
                    options.Add(new ReplayCosmeticOption
                    {
                        Id = cosmetic.Id,
                        Name = displayName,
                        Equipped = IsCosmeticEquipped(identity, type, cosmetic.Id)
                    });
                }
            }
            catch (Exception exception)
            {
                // An error part way through logs a warning and keeps the options gathered so far;
                // they are still sorted and returned.
                MelonLogger.Warning("Could not enumerate replay cosmetics: " + exception.Message);
            }

            options.Sort(delegate(ReplayCosmeticOption left, ReplayCosmeticOption right)
            {
                // Equipped options sort first, then names in case-insensitive ordinal order.
                return left.Equipped != right.Equipped
                    ? (left.Equipped ? -1 : 1)
                    : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });
            return options;
        }

        public void SetPlayerCosmetic(ReplayEntityDescriptor identity, CosmeticType type, string cosmeticId)
        {
            if (_data == null || identity == null)
            {
                return;
            }

            ulong steamId = identity.SteamId;
            string playerName = identity.PlayerName;
            // Hats default to 3 slots when the category cannot be read; a category value below 1
            // is raised to 1.
            int maxSlots = 3;
            try
            {
                CosmeticsManager manager = CosmeticsManager.Instance;
                CosmeticCategorySO category = manager != null && manager.CosmeticCategories != null ? manager.CosmeticCategories[type] : null;
                if (category != null)
                {
                    maxSlots = Mathf.Max(1, category.MaxEquipped);
                }
            }
            catch
            {
            }

            for (int i = 0; i < _data.Entities.Count; i++)
            {
                ReplayEntityDescriptor descriptor = _data.Entities[i];
                if (descriptor.Kind != ReplayEntityKind.Beetle || !IsSamePlayerIdentity(descriptor, steamId, playerName))
                {
                    continue;
                }

                if (type == CosmeticType.Hat)
                {
                    // For hats, an empty id clears all hats, an equipped id is toggled off, and a
                    // new id is added after evicting the oldest. For example, with 3 slots and
                    // hats [a, b, c], adding d gives [b, c, d].
                    if (string.IsNullOrEmpty(cosmeticId))
                    {
                        descriptor.HatIds.Clear();
                    }
                    else if (descriptor.HatIds.Contains(cosmeticId))
                    {
                        descriptor.HatIds.Remove(cosmeticId);
                    }
                    else
                    {
                        while (descriptor.HatIds.Count >= maxSlots)
                        {
                            descriptor.HatIds.RemoveAt(0);
                        }
                        descriptor.HatIds.Add(cosmeticId);
                    }
                }
                else if (type == CosmeticType.Skin)
                {
                    // Other cosmetic types hold a single id that is replaced, with null stored as
                    // empty. A type with no branch here leaves the descriptor unchanged.
                    descriptor.SkinId = cosmeticId ?? string.Empty;
                }
                else if (type == CosmeticType.WingTrail)
                {
                    descriptor.WingTrailId = cosmeticId ?? string.Empty;
                }
                else if (type == CosmeticType.GoalEffect)
                {
                    descriptor.GoalEffectId = cosmeticId ?? string.Empty;
                }
            }

            foreach (PlaybackEntity entity in _entities.Values)
            {
                if (entity.Descriptor.Kind != ReplayEntityKind.Beetle || !IsSamePlayerIdentity(entity.Descriptor, steamId, playerName) || entity.Root == null)
                {
                    continue;
                }
                ApplyCosmetics(entity);
                entity.LastPlayerOutlineTeam = int.MinValue;
                // Unlike the rapid cycler, this also clears the outline-enabled flag, so both
                // remembered outline values are reset before the refresh.
                entity.LastPlayerOutlineEnabled = false;
            }
            RefreshPlayerTeamOutlines();
            _nativeUI.Tick(this, _uiMode);
        }

        private static bool IsCosmeticEquipped(ReplayEntityDescriptor descriptor, CosmeticType type, string cosmeticId)
        {
            // A null descriptor or empty id never counts as equipped; a cosmetic type not checked
            // here is also false.
            if (descriptor == null || string.IsNullOrEmpty(cosmeticId))
            {
                return false;
            }
            if (type == CosmeticType.Hat)
            {
                return descriptor.HatIds.Contains(cosmeticId);
            }
            if (type == CosmeticType.Skin)
            {
                return descriptor.SkinId == cosmeticId;
            }
            if (type == CosmeticType.WingTrail)
            {
                return descriptor.WingTrailId == cosmeticId;
            }
            return type == CosmeticType.GoalEffect && descriptor.GoalEffectId == cosmeticId;
        }

        private static bool IsSamePlayerIdentity(ReplayEntityDescriptor descriptor, ulong steamId, string playerName)
        {
            // The steamId argument decides the rule. When it is 0, a descriptor that has a Steam
            // id can still match by name.
            return descriptor != null && (steamId != 0UL ? descriptor.SteamId == steamId : string.Equals(descriptor.PlayerName, playerName, StringComparison.Ordinal));
        }

        private void ApplyGoalColourMode()
        {
            if (!IsActive)
            {
                return;
            }

            // The recorded local player's team is drawn as Blue, and the swap flag inverts this,
            // so colours follow that player's side rather than fixed teams.
            TeamType recordedLocalTeam = GetRecordedLocalTeam();
            TeamType displayedTeam = _goalColoursSwapped ? OppositeTeam(recordedLocalTeam) : recordedLocalTeam;

            // Map colours and goal colours run in separate try blocks, so a failure in one does
            // not stop the other.
            try
            {
                // FindObjectsOfTypeAll also returns assets and prefabs outside any loaded scene;
                // the scene.IsValid check skips those.
                var changers = Resources.FindObjectsOfTypeAll(Il2CppType.Of<TeamColourChanger>());
                for (int index = 0; index < changers.Count; index++)
                {
                    TeamColourChanger changer = changers[index] != null ? changers[index].TryCast<TeamColourChanger>() : null;
                    if (changer == null || changer.gameObject == null || !changer.gameObject.scene.IsValid())
                    {
                        continue;
                    }
                    // Example: the local team was Red and colours are not swapped, so
                    // displayedTeam is Red. Red-side changers get the Blue colour and Blue-side
                    // changers get the Red colour.
                    TeamType side = changer.teamSide == displayedTeam ? TeamType.Blue : TeamType.Red;
                    if (changer.colourData == null || changer.meshRenderers == null)
                    {
                        continue;
                    }
                    Color colour = changer.colourData.GetTeamColour(side);
                    for (int rendererIndex = 0; rendererIndex < changer.meshRenderers.Length; rendererIndex++)
                    {
                        MeshRenderer renderer = changer.meshRenderers[rendererIndex];
                        if (renderer != null && renderer.material != null)
                        {
                            renderer.material.color = colour;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Could not apply native map team colours: " + exception.Message);
            }

            try
            {
                var goals = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Goal>());
                for (int index = 0; index < goals.Count; index++)
                {
                    Goal goal = goals[index] != null ? goals[index].TryCast<Goal>() : null;
                    if (goal == null || goal.gameObject == null || !goal.gameObject.scene.IsValid()) continue;
                    TeamType side = goal.OwnerTeam == displayedTeam ? TeamType.Blue : TeamType.Red;
                    if (goal.colourData == null) continue;
                    Color colour = goal.colourData.GetTeamColour(side);
                    // Net and flag each have their own try, so a failure on one still colours the
                    // other.
                    try { if (goal.net != null) goal.net.material.color = colour; } catch { }
                    try { if (goal.flag != null) goal.flag.material.color = colour; } catch { }
                }
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Could not apply native goal team colours: " + exception.Message);
            }
        }

        private TeamType GetRecordedLocalTeam()
        {
            if (_data != null)
            {
                // Takes the first local-player beetle that has a state at the current time.
                for (int i = 0; i < _data.Entities.Count; i++)
                {
                    ReplayEntityDescriptor candidate = _data.Entities[i];
                    ReplayEntityState state;
                    if (candidate.Kind == ReplayEntityKind.Beetle && candidate.IsLocalPlayer &&
                        TryGetCurrentState(candidate.ReplayId, out state))
                    {
                        // Team value 2 maps to Red and any other value to Blue. With no such
                        // beetle the default is Blue.
                        return state.Team == 2 ? TeamType.Red : TeamType.Blue;
                    }
                }
            }
            return TeamType.Blue;
        }

        private static TeamType OppositeTeam(TeamType team)
        {
            return team == TeamType.Red ? TeamType.Blue : TeamType.Red;
        }

        public TeamType GetDisplayedTeam(TeamType recordedTeam)
        {
            // Uses a flag separate from the goal colour swap, so name colours and goal colours can
            // be swapped independently.
            return _playerNameColoursSwapped ? OppositeTeam(recordedTeam) : recordedTeam;
        }

        public void ToggleFreeCamera()
        {
            // Needs the camera and both spectator objects; without them the toggle does nothing.
            if (!IsActive || _camera == null || _spectatorActor == null || _spectatorRoot == null)
            {
                return;
            }

            // In free mode, toggling returns to the recorded camera.
            if (FreeCamera)
            {
                EnterRecordedCamera();
                return;
            }

            // Entering free mode clears the goal freeze, anchor and free-look state. The spectator
            // then starts at the camera's current pose, and a failed activation falls back to the
            // recorded camera.
            ClearFocusedGoalFreeze();
            CameraMode = ReplayCameraMode.Free;
            _focusCameraAnchorReplayId = -1;
            _recordedFreeLook = false;
            if (!ActivateNativeSpectator(_camera.transform.position, _camera.transform.rotation))
            {
                EnterRecordedCamera();
            }
        }

        public void BeginRecordedFreeLook()
        {
            // Free look is a temporary spectator view within recorded mode, allowed only while
            // recorded mode is active and free look is not already on.
            if (!IsActive || CameraMode != ReplayCameraMode.Recorded || _recordedFreeLook ||
                _camera == null || _spectatorActor == null || _spectatorRoot == null)
            {
                return;
            }

            _recordedFreeLook = true;
            // The native replay camera override is cleared before the spectator is activated. On
            // failure only the flag is reset.
            ClearNativeReplayCameraOverride();
            if (!ActivateNativeSpectator(_camera.transform.position, _camera.transform.rotation))
            {
                _recordedFreeLook = false;
            }
        }

        public void EndRecordedFreeLook()
        {
            if (!_recordedFreeLook)
            {
                return;
            }

            _recordedFreeLook = false;
            // Disables the spectator and re-enables the native camera only when a native player
            // camera exists. It then re-applies the current time so the recorded pose returns;
            // CameraMode stays Recorded.
            if (_spectatorActor != null) _spectatorActor.enabled = false;
            if (_spectatorRoot != null) _spectatorRoot.SetActive(false);
            SetNativeCameraEnabled(_nativePlayerCamera != null);
            ApplyAt(CurrentTime, true);
        }

        public void EnterRecordedCamera()
        {
            // Unlike ending free look, this also clears the goal freeze and focus anchor, sets
            // recorded mode, and locks and hides the cursor.
            ClearFocusedGoalFreeze();
            _recordedFreeLook = false;
            CameraMode = ReplayCameraMode.Recorded;
            _focusCameraAnchorReplayId = -1;
            if (_spectatorActor != null) _spectatorActor.enabled = false;
            if (_spectatorRoot != null) _spectatorRoot.SetActive(false);
            SetNativeCameraEnabled(_nativePlayerCamera != null);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Re-applies the current time, so the recorded camera pose is in place at once.
            ApplyAt(CurrentTime, true);
        }

        public void CycleFocus(int direction)
        {
            // Needs focus candidates and a spectator actor to focus with.
            if (!IsActive || _focusEntityIds.Count == 0 || _spectatorActor == null)
            {
                return;
            }

            // With the soft ball lock on, cycling picks a lock target instead of a focused entity.
            if (_softBallLock)
            {
                CycleSoftCameraLockTarget(direction);
                return;
            }

            // Tries each candidate at most once, so a full loop of unusable entities ends instead
            // of spinning.
            for (int attempts = 0; attempts < _focusEntityIds.Count; attempts++)
            {
                if (_focusIndex < 0)
                {
                    // With no focus yet, forward starts at the first entry and backward at the
                    // last.
                    _focusIndex = direction >= 0 ? 0 : _focusEntityIds.Count - 1;
                }
                else
                {
                    // Adding Count keeps the result non-negative for a step of -1: with 4 entries,
                    // index 0 and direction -1 gives (0 - 1 + 4) % 4 = 3.
                    _focusIndex = (_focusIndex + direction + _focusEntityIds.Count) % _focusEntityIds.Count;
                }

                int candidateId = _focusEntityIds[_focusIndex];
                PlaybackEntity candidate;
                if (!_entities.TryGetValue(candidateId, out candidate) || !IsFocusCandidate(candidate))
                {
                    continue;
                }

                // Unless automatic ball focus is off, a candidate holding a ball hands focus to
                // that ball. _focusIndex moves to the ball's entry, or to -1 if the ball is not a
                // candidate, so the next cycle restarts from an end.
                int heldBallId = _disableAutomaticBallFocus ? -1 : FindHeldBall(candidateId);
                if (heldBallId >= 0)
                {
                    candidateId = heldBallId;
                    _focusIndex = _focusEntityIds.IndexOf(candidateId);
                }
                // Stops at the first entity that focuses; if none does, _focusIndex stays at the
                // last one tried.
                if (FocusReplayEntity(candidateId))
                {
                    return;
                }
            }
        }
    }
}
