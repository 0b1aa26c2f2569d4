/*
 * Builds and tears down the replay-side objects that stand in for recorded entities. A
 * hash-to-prefab lookup is filled from every loaded NetworkObject and from the NetworkManager
 * prefab list, and a catalogue maps replay ids to their recorded descriptors. EnsurePlaybackEntity
 * creates an entity lazily, trying in turn a scene object found by path, a launch pad found by
 * name, a clone of a prefab chosen by ResolvePrefab, and finally a fallback model. It then
 * registers the entity, strips gameplay from clones, restores recorded meshes and prepares
 * presentation before leaving the root inactive. ReleasePlaybackEntity destroys what the entity
 * created or owns, and RefreshChromaProtectedRoots recomputes the protected set from whichever
 * entities are registered.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback {
    /// <summary>
    /// Two independent passes, each in its own try, so a failure while scanning loaded objects
    /// still lets the NetworkConfig pass run. Because AddPrefabHash keeps the first mapping for a
    /// hash, loaded NetworkObjects take precedence over NetworkConfig definitions that share a
    /// hash.
    /// </summary>
    private void BuildPrefabCache() {
        _prefabsByHash.Clear();
        try {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only scene
            // instances, so prefab assets are included in the scan.
            Il2CppReferenceArray<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<NetworkObject>());
            for (var index = 0; index < objects.Count; index++) {
                NetworkObject networkObject = objects[index] != null ? objects[index].TryCast<NetworkObject>() : null;
                if (networkObject == null || networkObject.gameObject == null) continue;
                // Both the object's own hash and its prefab hash are registered, so a recorded
                // PrefabHash matching either one resolves to this GameObject.
                AddPrefabHash(networkObject.GlobalObjectIdHash, networkObject.gameObject);
                AddPrefabHash(networkObject.PrefabGlobalObjectIdHash, networkObject.gameObject);
            }
        }
        catch {
        }
        try {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.NetworkConfig != null && manager.NetworkConfig.Prefabs != null) {
                Il2CppSystem.Collections.Generic.List<NetworkPrefab> definitions = manager.NetworkConfig.Prefabs.m_Prefabs;
                for (var index = 0; index < definitions.Count; index++) {
                    NetworkPrefab definition = definitions[index];
                    if (definition == null) continue;
                    // An override target is preferred over the base prefab, and both the source
                    // and target hashes below map to that same chosen object.
                    GameObject prefab = definition.OverridingTargetPrefab != null ? definition.OverridingTargetPrefab : definition.Prefab;
                    if (prefab == null) continue;
                    AddPrefabHash(definition.SourcePrefabGlobalObjectIdHash, prefab);
                    AddPrefabHash(definition.TargetPrefabGlobalObjectIdHash, prefab);
                }
            }
        }
        catch {
        }
    }

    private void AddPrefabHash(uint hash, GameObject gameObject) {
        // Zero hashes are ignored, and a hash already present is silently skipped instead of
        // letting Dictionary.Add throw, so the first registration wins.
        if (hash == 0 || gameObject == null || _prefabsByHash.ContainsKey(hash)) return;
        _prefabsByHash.Add(hash, gameObject);
    }

    /// <summary>
    /// Disables every NetworkBehaviour whose GameObject sits in the named, valid scene; prefab
    /// assets have no valid scene and are left alone. Any exception ends the scan quietly, possibly
    /// after only part of the objects were disabled.
    /// </summary>
    private static void DisableSceneNetworking(string sceneName) {
        try {
            Il2CppReferenceArray<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<NetworkBehaviour>());
            for (var index = 0; index < objects.Count; index++) {
                NetworkBehaviour behaviour = objects[index] != null ? objects[index].TryCast<NetworkBehaviour>() : null;
                if (behaviour == null || behaviour.gameObject == null) continue;
                if (behaviour.gameObject.scene.IsValid() && behaviour.gameObject.scene.name == sceneName) behaviour.enabled = false;
            }
        }
        catch {
        }
    }

    /// <summary>
    /// Only indexes descriptors; no GameObjects are created here. A later descriptor with a
    /// repeated ReplayId overwrites the earlier one in the lookup. Beetles and balls are
    /// additionally recorded as focus ids.
    /// </summary>
    private void BuildEntityCatalogue() {
        _entities.Clear();
        _descriptorsByReplayId.Clear();
        _focusEntityIds.Clear();
        for (var index = 0; index < _data.Entities.Count; index++) {
            ReplayEntityDescriptor descriptor = _data.Entities[index];
            _descriptorsByReplayId[descriptor.ReplayId] = descriptor;
            if (descriptor.Kind is ReplayEntityKind.Beetle or ReplayEntityKind.Ball) _focusEntityIds.Add(descriptor.ReplayId);
        }
        MelonLogger.Msg("Replay entity catalogue: " + _descriptorsByReplayId.Count + " descriptors; playback clones are created only while present.");
    }

    private PlaybackEntity EnsurePlaybackEntity(int replayId, bool refreshChroma = true) {
        // A cached entry whose Root has been destroyed counts as missing. It is released, dropped
        // and rebuilt from the descriptor rather than returned with a dead root.
        if (_entities.TryGetValue(replayId, out PlaybackEntity existing) && existing.Root != null) return existing;
        // An id with no descriptor yields null, and the cache is left untouched in that case.
        if (!_descriptorsByReplayId.TryGetValue(replayId, out ReplayEntityDescriptor descriptor)) return null;
        // The stale entry is released before a replacement is built, so owned clones and runtime
        // meshes of the dead entry are destroyed rather than leaked.
        if (existing != null) { ReleasePlaybackEntity(existing); _entities.Remove(replayId); }

        GameObject root = null;
        var owns = false;
        // A non-empty ScenePath means the recorded entity lives in the loaded scene, so the
        // existing object is reused instead of cloned.
        var usesSceneObject = !string.IsNullOrEmpty(descriptor.ScenePath);
        if (usesSceneObject) root = FindSceneObject(descriptor.ScenePath);
        // Launch pads get a second chance by name when there is no path or the path lookup failed;
        // usesSceneObject is then set from whether that lookup succeeded.
        if (root == null && descriptor.Kind == ReplayEntityKind.Generic && descriptor.Name.StartsWith("LaunchPad", StringComparison.OrdinalIgnoreCase)) {
            root = FindSceneObjectByName(descriptor.Name);
            usesSceneObject = root != null;
        }
        // usesSceneObject is reset here because a failed path lookup leaves it true, which would
        // otherwise skip the gameplay stripping below for a clone.
        if (root == null) {
            usesSceneObject = false;
            // Manager-only descriptors never resolve a prefab and fall straight through to the
            // fallback model.
            GameObject prefab = IsManagerOnlyDescriptor(descriptor) ? null : ResolvePrefab(descriptor);
            if (prefab != null) {
                root = UnityEngine.Object.Instantiate(prefab);
                root.name = "Replay_" + descriptor.Name;
                // OwnsRoot tells ReleasePlaybackEntity to destroy this clone; scene objects are
                // never marked as owned.
                owns = true;
            }
        }
        // The fallback is the last resort, used when neither a scene object nor a prefab was
        // found, and it is also owned.
        if (root == null) {
            root = CreateFallback(descriptor);
            owns = true;
        }

        // The entity is registered before the setup steps run, and the generation counter and peak
        // count are updated for every newly built entity, including rebuilds of a dead one.
        var entity = new PlaybackEntity { Descriptor = descriptor, Root = root, OwnsRoot = owns };
        _entities[descriptor.ReplayId] = entity;
        _liveEntityGeneration++;
        if (_entities.Count > _peakLiveEntityCount) _peakLiveEntityCount = _entities.Count;
        // Only clones and fallbacks have gameplay and transient effects stripped; reused scene
        // objects keep their own components.
        if (!usesSceneObject) {
            DisableCloneGameplay(root);
            DisableCloneTransientEffects(root, descriptor.Kind);
        }
        // Recorded meshes are applied before effects are cached and animators bound, so those
        // later steps see the restored geometry.
        ApplyRecordedRuntimeGeometry(entity);
        PrepareSpectatorTarget(root, descriptor.Kind);
        CacheSuppressedEffects(entity);
        SuppressAtlasProxySpikeCopy(entity);
        BindAnimators(entity);
        PrepareCyborgScopePresentation(entity);
        // The entity is returned inactive whatever path created it.
        root.SetActive(false);
        // Callers passing false must call RefreshChromaProtectedRoots themselves, or the new root
        // stays outside the protected set.
        if (refreshChroma) RefreshChromaProtectedRoots();
        return entity;
    }

    /// <summary>
    /// Rebuilds the set from scratch on each call: only beetles, balls and goals with a live root
    /// are included, and the result is handed to the chroma component.
    /// </summary>
    private void RefreshChromaProtectedRoots() {
        _chromaProtectedRoots.Clear();
        foreach (PlaybackEntity candidate in _entities.Values) {
            if (candidate.Root == null) continue;
            if (candidate.Descriptor.Kind is ReplayEntityKind.Beetle or ReplayEntityKind.Ball or ReplayEntityKind.Goal)
                _chromaProtectedRoots.Add(candidate.Root);
        }
        _chroma.SetProtectedRoots(_chromaProtectedRoots);
    }

    /// <summary>
    /// Releases native UI first while the root still exists, then sounds and visual state, then
    /// destroys the objects the entity created. It does not remove the entry from _entities; the
    /// caller must do that.
    /// </summary>
    private void ReleasePlaybackEntity(PlaybackEntity entity) {
        if (entity == null) return;
        _nativeUI.ReleasePlaybackEntity(entity.Descriptor.ReplayId, entity.Root);
        StopEntityLoopingSounds(entity);
        ResetExtendedVisualState(entity);
        if (entity.CyborgScopeOverlayRoot != null) UnityEngine.Object.Destroy(entity.CyborgScopeOverlayRoot);
        entity.CyborgScopeOverlayRoot = null;
        entity.CyborgScopeOverlayAnimator = null;
        entity.CyborgScopeSourceCanvas = null;
        // Attachment visuals are destroyed only when the entity created them as fallbacks;
        // borrowed visuals belong to the root's hierarchy and are only unreferenced.
        if (entity.OwnsThrusterFallbackVisual && entity.ThrusterAttachmentVisual != null) UnityEngine.Object.Destroy(entity.ThrusterAttachmentVisual);
        entity.ThrusterAttachmentVisual = null;
        entity.OwnsThrusterFallbackVisual = false;
        if (entity.OwnsSpikyFallbackVisual && entity.SpikyAttachmentVisual != null) UnityEngine.Object.Destroy(entity.SpikyAttachmentVisual);
        entity.SpikyAttachmentVisual = null;
        entity.OwnsSpikyFallbackVisual = false;
        if (entity.LonghornLeftAnchor != null) UnityEngine.Object.Destroy(entity.LonghornLeftAnchor);
        if (entity.LonghornRightAnchor != null) UnityEngine.Object.Destroy(entity.LonghornRightAnchor);
        entity.LonghornLeftAnchor = null;
        entity.LonghornRightAnchor = null;
        if (entity.LonghornFallbackMaterial != null) UnityEngine.Object.Destroy(entity.LonghornFallbackMaterial);
        entity.LonghornFallbackMaterial = null;
        // Meshes built with new Mesh are standalone assets that are not destroyed with their
        // GameObject, so each one is destroyed explicitly here.
        for (var index = 0; index < entity.RuntimeMeshes.Count; index++)
            if (entity.RuntimeMeshes[index] != null) UnityEngine.Object.Destroy(entity.RuntimeMeshes[index]);
        entity.RuntimeMeshes.Clear();
        // Scene objects that were reused are not owned and survive release; only clones and
        // fallbacks are destroyed.
        if (entity.OwnsRoot && entity.Root != null) UnityEngine.Object.Destroy(entity.Root);
    }

    /// <summary>
    /// Rebuilds each recorded mesh on the child named by its path, or on the root when the path is
    /// empty. Each mesh has its own try, so one bad record only logs a warning and the rest are
    /// still applied.
    /// </summary>
    private static void ApplyRecordedRuntimeGeometry(PlaybackEntity entity) {
        if (entity == null || entity.Root == null || entity.Descriptor == null || entity.Descriptor.RuntimeMeshes.Count == 0) return;
        for (var meshIndex = 0; meshIndex < entity.Descriptor.RuntimeMeshes.Count; meshIndex++) {
            try {
                ReplayRuntimeMeshDescriptor descriptor = entity.Descriptor.RuntimeMeshes[meshIndex];
                Transform target = string.IsNullOrEmpty(descriptor.Path) ? entity.Root.transform : entity.Root.transform.Find(descriptor.Path);
                if (target == null) continue;
                MeshFilter filter = target.GetComponent<MeshFilter>();
                // A missing MeshFilter is added so the recorded geometry always has somewhere to
                // go.
                if (filter == null) filter = target.gameObject.AddComponent<MeshFilter>();
                // The name encodes the entity and mesh index, e.g. ReplayId 7 and index 2 give
                // ReplayRuntimeMesh_7_2.
                var mesh = new Mesh { name = "ReplayRuntimeMesh_" + entity.Descriptor.ReplayId + "_" + meshIndex };
                // Mesh setters here take Il2Cpp struct arrays, so the recorded lists are copied
                // into native arrays element by element.
                var vertices = new Il2CppStructArray<UnityEngine.Vector3>(descriptor.Vertices.Count);
                for (var index = 0; index < descriptor.Vertices.Count; index++) vertices[index] = descriptor.Vertices[index];
                var triangles = new Il2CppStructArray<int>(descriptor.Triangles.Count);
                for (var index = 0; index < descriptor.Triangles.Count; index++) triangles[index] = descriptor.Triangles[index];
                // Vertices are assigned before triangles because Unity checks triangle indices
                // against the mesh's current vertex count.
                mesh.vertices = vertices;
                mesh.triangles = triangles;
                // UVs are applied only when there is exactly one per vertex; otherwise the mesh
                // gets none.
                if (descriptor.Uvs.Count == descriptor.Vertices.Count) {
                    var uvs = new Il2CppStructArray<UnityEngine.Vector2>(descriptor.Uvs.Count);
                    for (var index = 0; index < descriptor.Uvs.Count; index++) uvs[index] = descriptor.Uvs[index];
                    mesh.uv = uvs;
                }
                // Only positions, triangles and optional UVs are recorded, so normals and bounds
                // are computed here.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                filter.sharedMesh = mesh;
                // Tracked so ReleasePlaybackEntity can destroy the mesh later.
                entity.RuntimeMeshes.Add(mesh);

                Renderer targetRenderer = target.GetComponent<Renderer>();
                // Renderers on the target are switched on so the restored mesh is drawn.
                if (targetRenderer != null) targetRenderer.enabled = true;
            }
            catch (Exception exception) {
                MelonLogger.Warning("Could not restore runtime mesh for " + entity.Descriptor.Name + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Tries the hash cache first, then a kind-specific search, returning the first match. Null
    /// sends the caller to the fallback model, as does any exception in the searches.
    /// </summary>
    private GameObject ResolvePrefab(ReplayEntityDescriptor descriptor) {
        if (descriptor.PrefabHash != 0 && _prefabsByHash.TryGetValue(descriptor.PrefabHash, out GameObject known)) return known;
        try {
            // Beetles match first by recorded BeetleType, which a negative value skips, then by
            // ClassIndex when it lies within the class array.
            if (descriptor.Kind == ReplayEntityKind.Beetle && BeetleClassesSO.Data != null) {
                Il2CppReferenceArray<BeetleActor> classes = BeetleClassesSO.Data.BeetleClasses;
                if (classes != null && descriptor.BeetleType >= 0) {
                    for (var index = 0; index < classes.Length; index++) {
                        BeetleActor actor = classes[index];
                        if (actor != null && actor.ClassData != null && (int)actor.ClassData.BeetleType == descriptor.BeetleType) return actor.gameObject;
                    }
                }
                if (classes != null && descriptor.ClassIndex >= 0 && descriptor.ClassIndex < classes.Length && classes[descriptor.ClassIndex] != null) 
                    return classes[descriptor.ClassIndex].gameObject;
            }
            if (descriptor.Kind == ReplayEntityKind.Ball && NetworkPrefabSpawner.Instance != null && NetworkPrefabSpawner.Instance.dungBallPrefab != null)
                return NetworkPrefabSpawner.Instance.dungBallPrefab.gameObject;
            // Bunnies use the prefab of the first spawner that has one.
            if (descriptor.Kind == ReplayEntityKind.Bunny) {
                Il2CppReferenceArray<UnityEngine.Object> spawners = Resources.FindObjectsOfTypeAll(Il2CppType.Of<BunnySpawner>());
                for (var index = 0; index < spawners.Count; index++) {
                    BunnySpawner spawner = spawners[index] != null ? spawners[index].TryCast<BunnySpawner>() : null;
                    if (spawner != null && spawner.bunnyPrefab != null) return spawner.bunnyPrefab.gameObject;
                }
            }
            // Candidates are ranked by the lower of two name scores, lower being better. Objects
            // in a valid scene get 10 added, so an asset scoring 3 beats a scene instance scoring
            // 0 (which becomes 10). With equal scores the first one found is kept.
            if (descriptor.Kind == ReplayEntityKind.Generic && (descriptor.RuntimeMeshes.Count > 0 || descriptor.Name.IndexOf("EarthBeetleRamp", StringComparison.OrdinalIgnoreCase) >= 0)) {
                Il2CppReferenceArray<UnityEngine.Object> ramps = Resources.FindObjectsOfTypeAll(Il2CppType.Of<EarthBeetleRampSegment>());
                GameObject bestRamp = null;
                var bestRampScore = int.MaxValue;
                for (var index = 0; index < ramps.Count; index++) {
                    EarthBeetleRampSegment ramp = ramps[index] != null ? ramps[index].TryCast<EarthBeetleRampSegment>() : null;
                    if (ramp == null || ramp.gameObject == null) continue;
                    // If FindRecordedPrefabRoot returns null, the segment's own GameObject is used
                    // as the candidate.
                    GameObject candidate = FindRecordedPrefabRoot(ramp.gameObject) ?? ramp.gameObject;
                    var rampScore = Mathf.Min(ScoreRecordedPrefabName(descriptor.Name, candidate.name),
                        ScoreRecordedPrefabName(descriptor.Name, ramp.gameObject.name));
                    if (candidate.scene.IsValid()) rampScore += 10;
                    if (rampScore < bestRampScore) {
                        bestRampScore = rampScore;
                        bestRamp = candidate;
                    }
                }
                if (bestRamp != null) return bestRamp;
            }
            // Same ranking as ramps, but with a scene penalty of 8, and the winner is returned as
            // its recorded root when one exists.
            if (descriptor.Kind == ReplayEntityKind.Generic && descriptor.Name.IndexOf("SlipperyDecal", StringComparison.OrdinalIgnoreCase) >= 0) {
                Il2CppReferenceArray<UnityEngine.Object> decals = Resources.FindObjectsOfTypeAll(Il2CppType.Of<SlipperyDecal>());
                SlipperyDecal bestDecal = null;
                var bestDecalScore = int.MaxValue;
                for (var index = 0; index < decals.Count; index++) {
                    SlipperyDecal candidate = decals[index] != null ? decals[index].TryCast<SlipperyDecal>() : null;
                    if (candidate == null || candidate.gameObject == null) continue;
                    GameObject definition = FindRecordedPrefabRoot(candidate.gameObject);
                    var definitionName = definition != null ? definition.name ?? string.Empty : candidate.gameObject.name ?? string.Empty;
                    var score = Mathf.Min(ScoreRecordedPrefabName(descriptor.Name, definitionName),
                        ScoreRecordedPrefabName(descriptor.Name, candidate.gameObject.name));
                    if (candidate.gameObject.scene.IsValid()) score += 8;
                    if (score < bestDecalScore) {
                        bestDecal = candidate;
                        bestDecalScore = score;
                    }
                }
                if (bestDecal != null) return FindRecordedPrefabRoot(bestDecal.gameObject) ?? bestDecal.gameObject;
            }
            // Names are cleaned before scoring, and the best projectile is accepted only when its
            // score is below 30.
            if (descriptor.Kind == ReplayEntityKind.Generic && descriptor.Name.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0) {
                Il2CppReferenceArray<UnityEngine.Object> projectiles = Resources.FindObjectsOfTypeAll(Il2CppType.Of<NetworkProjectile>());
                GameObject bestProjectile = null;
                var bestProjectileScore = int.MaxValue;
                var cleanedProjectileName = CleanRuntimeName(descriptor.Name);
                for (var index = 0; index < projectiles.Count; index++) {
                    NetworkProjectile candidate = projectiles[index] != null ? projectiles[index].TryCast<NetworkProjectile>() : null;
                    if (candidate == null || candidate.gameObject == null) continue;
                    GameObject definition = FindRecordedPrefabRoot(candidate.gameObject) ?? candidate.gameObject;
                    var score = Mathf.Min(ScoreRecordedPrefabName(cleanedProjectileName, definition.name),
                        ScoreRecordedPrefabName(cleanedProjectileName, candidate.gameObject.name));
                    if (definition.scene.IsValid()) score += 10;
                    if (score < bestProjectileScore) {
                        bestProjectileScore = score;
                        bestProjectile = definition;
                    }
                }
                if (bestProjectile != null && bestProjectileScore < 30) return bestProjectile;
            }
            // Names containing Atlas are excluded from the spike search.
            if (descriptor.Kind == ReplayEntityKind.Generic && descriptor.Name.IndexOf("Spike", StringComparison.OrdinalIgnoreCase) >= 0 &&
                descriptor.Name.IndexOf("Atlas", StringComparison.OrdinalIgnoreCase) < 0) {
                Il2CppReferenceArray<UnityEngine.Object> spikes = Resources.FindObjectsOfTypeAll(Il2CppType.Of<RhinoBeetleBallSpike>());
                GameObject bestSpike = null;
                var bestSpikeScore = int.MaxValue;
                string cleanedSpikeName = CleanRuntimeName(descriptor.Name);
                for (var index = 0; index < spikes.Count; index++) {
                    RhinoBeetleBallSpike candidate = spikes[index] != null ? spikes[index].TryCast<RhinoBeetleBallSpike>() : null;
                    if (candidate == null || candidate.gameObject == null) continue;
                    GameObject definition = FindRecordedPrefabRoot(candidate.gameObject) ?? candidate.gameObject;
                    var score = Mathf.Min(ScoreRecordedPrefabName(cleanedSpikeName, definition.name),
                        ScoreRecordedPrefabName(cleanedSpikeName, candidate.gameObject.name));
                    if (definition.scene.IsValid()) score += 10;
                    if (score < bestSpikeScore) {
                        bestSpikeScore = score;
                        bestSpike = definition;
                    }
                }
                if (bestSpike != null) return bestSpike;
            }
            // No scoring here: the first LaunchPad that is not in a valid scene, i.e. an asset, is
            // returned.
            if (descriptor.Kind == ReplayEntityKind.Generic && (descriptor.Name.IndexOf("Fungus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                descriptor.Name.IndexOf("Mushroom", StringComparison.OrdinalIgnoreCase) >= 0 || descriptor.Name.IndexOf("LaunchPad", StringComparison.OrdinalIgnoreCase) >= 0)) {
                Il2CppReferenceArray<UnityEngine.Object> pads = Resources.FindObjectsOfTypeAll(Il2CppType.Of<LaunchPad>());
                for (var index = 0; index < pads.Count; index++) {
                    LaunchPad pad = pads[index] != null ? pads[index].TryCast<LaunchPad>() : null;
                    if (pad != null && pad.gameObject != null && !pad.gameObject.scene.IsValid()) return pad.gameObject;
                }
            }
            // Catch-all over every NetworkObject with a scene penalty of 12 and acceptance only at
            // 8 or less. An asset scoring 8 is accepted, while a scene object scoring 0 becomes 12
            // and is rejected.
            if (descriptor.Kind == ReplayEntityKind.Generic && !IsManagerOnlyDescriptor(descriptor)) {
                Il2CppReferenceArray<UnityEngine.Object> netObjects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<NetworkObject>());
                GameObject bestPrefab = null;
                var bestScore = int.MaxValue;
                for (var index = 0; index < netObjects.Count; index++) {
                    NetworkObject netObject = netObjects[index] != null ? netObjects[index].TryCast<NetworkObject>() : null;
                    if (netObject == null || netObject.gameObject == null) continue;
                    GameObject candidate = netObject.gameObject;
                    var score = ScoreRecordedPrefabName(descriptor.Name, candidate.name);
                    if (candidate.scene.IsValid()) score += 12;
                    if (score < bestScore) {
                        bestScore = score;
                        bestPrefab = candidate;
                    }
                }
                if (bestPrefab != null && bestScore <= 8) return bestPrefab;
            }
        }
        catch {
            // Invalid or missing prefab references intentionally use the replay-local model.
        }
        return null;
    }

    /// <summary>
    /// Strips clone and replay prefixes so scoring compares base names: "Replay_Rock(Clone) "
    /// becomes "Rock". Null yields an empty string.
    /// </summary>
    private static string CleanRuntimeName(string value) {
        return (value ?? string.Empty).Replace("(Clone)", string.Empty).Replace("Replay_", string.Empty).Trim();
    }
}
