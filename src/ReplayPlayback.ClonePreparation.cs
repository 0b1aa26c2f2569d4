/*
 * Builds and tames the replay clones of recorded entities. It picks and roots prefab candidates
 * and makes fallback visuals when none fit. It strips behaviours, colliders and physics from
 * clones, silences or caches transient effects, resets beetle ability visuals, applies recorded
 * cosmetics and binds animators to the descriptor's animator slots. State lives on each
 * PlaybackEntity (suppressed effect lists, weevil vacuum cache, animator list) and in the
 * instance-wide _cosmeticAssetCache. Game members are often reached by name through reflection,
 * and nearly every step sits in its own empty catch, so one failed lookup leaves the rest of the
 * preparation running.
 */
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace BeetleballReplayMod
{
    internal sealed partial class ReplayPlayback
    {
        /// <summary>
        /// Lower scores are better: 0 when the cleaned names match ignoring case, 4 when either
        /// contains the other, 30 otherwise. For example, wanted "Ball" against candidate
        /// "DungBall" gives 4, provided CleanRuntimeName leaves both unchanged. Two empty names
        /// still score 0 through the Equals test. The emptiness guard on the containment test
        /// matters because IndexOf with an empty string returns 0, which would make every pair a
        /// partial match.
        /// </summary>
        private static int ScoreRecordedPrefabName(string wantedValue, string candidateValue)
        {
            string wanted = CleanRuntimeName(wantedValue);
            string candidate = CleanRuntimeName(candidateValue);
            if (string.Equals(candidate, wanted, StringComparison.OrdinalIgnoreCase))
                return 0;
            if (!string.IsNullOrEmpty(candidate) && !string.IsNullOrEmpty(wanted) &&
                (candidate.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 ||
                 wanted.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0))
                return 4;
            return 30;
        }

        /// <summary>
        /// Walks up to the nearest NetworkObject, including inactive ones and the child itself, so
        /// the whole networked prefab is used rather than a sub-part. When there is no such
        /// ancestor, the child is returned as is.
        /// </summary>
        private static GameObject FindRecordedPrefabRoot(GameObject child)
        {
            if (child == null)
                return null;
            NetworkObject networkObject = child.GetComponentInParent<NetworkObject>(true);
            return networkObject != null ? networkObject.gameObject : child;
        }

        /// <summary>
        /// Non-ball entities get an empty GameObject with no renderer, so they stay invisible but
        /// still give the entity a root. Balls get a visible sphere whose collider is turned off,
        /// so it cannot touch the live scene.
        /// </summary>
        private static GameObject CreateFallback(ReplayEntityDescriptor descriptor)
        {
            if (descriptor.Kind != ReplayEntityKind.Ball)
                return new GameObject("ReplayMissingVisual_" + descriptor.Name);

            GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.name = "ReplayFallback_" + descriptor.Name;
            Collider collider = visual.GetComponent<Collider>();
            if (collider != null)
                collider.enabled = false;
            return visual;
        }

        /// <summary>
        /// Each component class is handled in its own try block, so a failure on behaviours does
        /// not leave colliders or rigidbodies active. The true argument includes inactive children,
        /// which could otherwise wake up later with gameplay still running.
        /// </summary>
        private static void DisableCloneGameplay(GameObject root)
        {
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<MonoBehaviour> behaviours =
                    root.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    if (behaviours[i] != null)
                        behaviours[i].enabled = false;
                }
            }
            catch
            {
            }

            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Collider> colliders =
                    root.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null)
                        colliders[i].enabled = false;
                }
            }
            catch
            {
            }

            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Rigidbody> bodies =
                    root.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] == null)
                        continue;
                    // Velocities are cleared before the body becomes kinematic, and
                    // detectCollisions is turned off as well, so the body makes no contacts even
                    // if a collider is re-enabled afterwards.
                    bodies[i].linearVelocity = Vector3.zero;
                    bodies[i].angularVelocity = Vector3.zero;
                    bodies[i].useGravity = false;
                    bodies[i].detectCollisions = false;
                    bodies[i].isKinematic = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears leftover visuals inherited from the source object. VFX are disabled, particle
        /// systems and their children stop and drop live particles, and every trail loses its
        /// stored points.
        /// </summary>
        private static void DisableCloneTransientEffects(GameObject root, ReplayEntityKind kind)
        {
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<UnityEngine.VFX.VisualEffect> effects =
                    root.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true);
                for (int i = 0; i < effects.Length; i++)
                {
                    if (effects[i] != null)
                        effects[i].enabled = false;
                }
            }
            catch
            {
            }

            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<ParticleSystem> particles =
                    root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    if (particles[i] != null)
                        particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            catch
            {
            }

            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<TrailRenderer> trails =
                    root.GetComponentsInChildren<TrailRenderer>(true);
                for (int i = 0; i < trails.Length; i++)
                {
                    if (trails[i] == null)
                        continue;
                    trails[i].Clear();
                    // Beetle trails stay enabled after being emptied, so they can draw again as
                    // the clone moves. Trails on every other kind are switched off.
                    if (kind != ReplayEntityKind.Beetle)
                        trails[i].enabled = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only beetles and balls are affected. Their colliders are enabled again as triggers, so
        /// they exist as non-blocking volumes. Because DisableCloneGameplay turns colliders off,
        /// this has a lasting effect only when it runs after that method.
        /// </summary>
        private static void PrepareSpectatorTarget(GameObject root, ReplayEntityKind kind)
        {
            if (root == null || (kind != ReplayEntityKind.Beetle && kind != ReplayEntityKind.Ball))
                return;
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Collider> colliders =
                    root.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] == null)
                        continue;
                    colliders[i].isTrigger = true;
                    colliders[i].enabled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Caches components that playback can later toggle. It applies to balls, and to generic
        /// entities whose name contains Fungus, Mushroom, LaunchPad or Trampoline, ignoring case.
        /// The lists are appended to, not cleared.
        /// </summary>
        private static void CacheSuppressedEffects(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null)
                return;
            bool shouldCache = entity.Descriptor.Kind == ReplayEntityKind.Ball ||
                (entity.Descriptor.Kind == ReplayEntityKind.Generic &&
                 (entity.Descriptor.Name.IndexOf("Fungus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  entity.Descriptor.Name.IndexOf("Mushroom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  entity.Descriptor.Name.IndexOf("LaunchPad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  entity.Descriptor.Name.IndexOf("Trampoline", StringComparison.OrdinalIgnoreCase) >= 0));
            if (!shouldCache)
                return;

            // Separate try blocks keep a failing lookup for one component type from stopping the
            // other two lists from filling.
            try { entity.SuppressedTrails.AddRange(entity.Root.GetComponentsInChildren<TrailRenderer>(true)); } catch { }
            try { entity.SuppressedParticles.AddRange(entity.Root.GetComponentsInChildren<ParticleSystem>(true)); } catch { }
            try { entity.SuppressedVisualEffects.AddRange(entity.Root.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true)); } catch { }

            // Only balls read DungBall.meshEffects, and null entries are skipped so the list holds
            // live references only.
            if (entity.Descriptor.Kind == ReplayEntityKind.Ball)
            {
                try
                {
                    Il2Cpp.DungBall ball = entity.Root.GetComponent<Il2Cpp.DungBall>();
                    if (ball != null && ball.meshEffects != null)
                    {
                        for (int i = 0; i < ball.meshEffects.Length; i++)
                        {
                            if (ball.meshEffects[i] != null)
                                entity.SuppressedMeshEffects.Add(ball.meshEffects[i]);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Resolution order: the cached effect on the entity, then the cached or newly read
        /// Vacuum/vacuum controller. It then reads _vacuumEffect or VacuumEffect from the
        /// controller, or from the weevil itself when there is no controller. If that fails and
        /// createIfMissing is set, it calls CreateVacuumParticles and reads again. As a last step
        /// it takes the first child VisualEffect whose name contains "vacuum".
        /// </summary>
        private static UnityEngine.VFX.VisualEffect GetWeevilVacuumEffect(
            PlaybackEntity entity,
            Il2Cpp.BeetleClass_LongNosedWeevil weevil,
            bool createIfMissing)
        {
            if (entity == null || weevil == null)
                return null;
            if (entity.WeevilVacuumEffect != null)
                return entity.WeevilVacuumEffect;

            object controller = entity.WeevilVacuumController;
            // A null controller is stored as null, so the reflection lookup runs again on every
            // call until the member returns something.
            if (controller == null)
            {
                controller = GetRuntimeMember(weevil, "Vacuum", "vacuum");
                entity.WeevilVacuumController = controller;
            }
            object target = controller != null ? controller : weevil;
            UnityEngine.VFX.VisualEffect effect = GetRuntimeMember(target, "_vacuumEffect", "VacuumEffect")
                as UnityEngine.VFX.VisualEffect;

            if (effect == null && createIfMissing)
            {
                InvokeRuntimeMethod(target, "CreateVacuumParticles");
                effect = GetRuntimeMember(target, "_vacuumEffect", "VacuumEffect")
                    as UnityEngine.VFX.VisualEffect;
            }
            if (effect == null)
            {
                try
                {
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<UnityEngine.VFX.VisualEffect> effects =
                        entity.Root.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true);
                    for (int i = 0; i < effects.Length; i++)
                    {
                        if (effects[i] != null &&
                            effects[i].name.IndexOf("vacuum", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            effect = effects[i];
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
            // Only a found effect is cached, so a miss is retried on the next call, which may then
            // create the effect.
            if (effect != null)
                entity.WeevilVacuumEffect = effect;
            return effect;
        }

        /// <summary>
        /// Tries each name in turn, first as a property and then as a field, both public and
        /// non-public instance members. The first name that exists wins even when its value is
        /// null, so later names are not tried. Any reflection exception returns null, the same
        /// result as a missing member.
        /// </summary>
        private static object GetRuntimeMember(object target, params string[] names)
        {
            if (target == null)
                return null;
            try
            {
                Type type = target.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo property = type.GetProperty(names[i],
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (property != null)
                        return property.GetValue(target, null);
                    FieldInfo field = type.GetField(names[i],
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                        return field.GetValue(target);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Only a parameterless instance method matches, because of Type.EmptyTypes. A missing
        /// method or a throwing call is silently ignored.
        /// </summary>
        private static void InvokeRuntimeMethod(object target, string name)
        {
            if (target == null)
                return;
            try
            {
                MethodInfo method = target.GetType().GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (method != null)
                    method.Invoke(target, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts every beetle ability visual into its idle state. Each ability class has its own try
        /// block, so a clone missing one component, or a failing call, does not skip the others.
        /// Non-beetle entities are left untouched.
        /// </summary>
        private static void ResetAbilityVisualDefaults(PlaybackEntity entity)
        {
            if (entity == null || entity.Root == null || entity.Descriptor.Kind != ReplayEntityKind.Beetle)
                return;
            try
            {
                Il2Cpp.BeetleClass_Cyborg cyborg =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_Cyborg>(true);
                if (cyborg != null)
                {
                    if (cyborg.laserAimLineEffect != null)
                        cyborg.laserAimLineEffect.gameObject.SetActive(false);
                    if (cyborg.laserEffect != null)
                    {
                        cyborg.laserEffect.Stop();
                        cyborg.laserEffect.enabled = false;
                    }
                }
            }
            catch
            {
            }
            try
            {
                Il2Cpp.BeetleClass_EarthBoring boring =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_EarthBoring>(true);
                if (boring != null)
                {
                    if (boring.activeHoleDecal != null)
                        boring.activeHoleDecal.gameObject.SetActive(false);
                    if (boring.activeHoleEffect != null)
                    {
                        boring.activeHoleEffect.Stop();
                        // Reinit after Stop clears the effect's particle state, so it starts empty
                        // if it is enabled again later.
                        boring.activeHoleEffect.Reinit();
                        boring.activeHoleEffect.enabled = false;
                    }
                }
            }
            catch
            {
            }
            try
            {
                Il2Cpp.BeetleClass_Firefly firefly =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_Firefly>(true);
                if (firefly != null && firefly.fireEffect != null)
                    firefly.fireEffect.SetActive(false);
            }
            catch
            {
            }
            try
            {
                Il2Cpp.BeetleClass_LongNosedWeevil weevil =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_LongNosedWeevil>(true);
                // createIfMissing is false here, so resetting never creates a vacuum effect that
                // the clone did not already have.
                UnityEngine.VFX.VisualEffect vacuum = GetWeevilVacuumEffect(entity, weevil, false);
                if (vacuum != null)
                {
                    vacuum.Stop();
                    vacuum.enabled = false;
                }
            }
            catch
            {
            }
            try
            {
                Il2Cpp.BeetleClass_Goliath goliath =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_Goliath>(true);
                if (goliath != null)
                {
                    // Both the wall prefab reference and the currently active wall get their
                    // collider disabled before they are deactivated.
                    if (goliath.wallPrefab != null)
                    {
                        if (goliath.wallPrefab.col != null)
                            goliath.wallPrefab.col.enabled = false;
                        goliath.wallPrefab.gameObject.SetActive(false);
                    }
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
                Il2Cpp.BeetleClass_Longhorn longhorn =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_Longhorn>(true);
                if (longhorn != null)
                {
                    if (longhorn.hornLineLeft != null)
                        longhorn.hornLineLeft.Detach();
                    if (longhorn.hornLineRight != null)
                        longhorn.hornLineRight.Detach();
                }
                // The entity's own Longhorn lines are hidden even when no Longhorn component is
                // found, because these calls sit outside the null check.
                SetLonghornLineVisible(entity.LonghornLeftLine, false);
                SetLonghornLineVisible(entity.LonghornRightLine, false);
            }
            catch
            {
            }
            try
            {
                Il2Cpp.BeetleClass_Bombardier bombardier =
                    entity.Root.GetComponentInChildren<Il2Cpp.BeetleClass_Bombardier>(true);
                if (bombardier != null && bombardier.chargingEffect != null)
                    bombardier.chargingEffect.enabled = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works only when the BeetleActor sits on the root itself, not on a child. A negative
        /// recorded BeetleType falls back to the enum default. The local player gets a synthetic id
        /// of ulong.MaxValue minus the replay id, clamped at zero; for example, ReplayId 3 gives
        /// 18446744073709551612. Other players use their recorded SteamId.
        /// </summary>
        private void ApplyCosmetics(PlaybackEntity entity)
        {
            Il2Cpp.BeetleActor actor = entity.Root != null ? entity.Root.GetComponent<Il2Cpp.BeetleActor>() : null;
            if (actor == null)
                return;
            ReplayEntityDescriptor descriptor = entity.Descriptor;
            Il2Cpp.BeetleType beetleType = descriptor.BeetleType >= 0
                ? (Il2Cpp.BeetleType)descriptor.BeetleType
                : default(Il2Cpp.BeetleType);
            Il2CppSteamworks.SteamId steamId = (Il2CppSteamworks.SteamId)(descriptor.IsLocalPlayer
                ? ulong.MaxValue - (uint)Mathf.Max(0, descriptor.ReplayId)
                : descriptor.SteamId);
            // The effects controller is rebound to this actor and its references are reassigned
            // first. The wing-trail step below hands this same controller to the wings.
            Il2Cpp.BeetleEffectsController effects = actor.EffectsController;
            try
            {
                if (effects != null)
                {
                    effects.actor = actor;
                    effects.AssignReferences();
                }
            }
            catch
            {
            }
            try
            {
                RefreshNativeCosmetics(actor.skinController, Il2Cpp.CosmeticType.Skin,
                    descriptor.SkinId, beetleType, steamId);
            }
            catch
            {
            }
            try
            {
                // Hat ids that do not resolve are dropped. OnRefresh is still called with the
                // resulting list, even when it is empty.
                Il2Cpp.BeetleHatController hats = entity.Root.GetComponentInChildren<Il2Cpp.BeetleHatController>(true);
                if (hats != null)
                {
                    Il2CppSystem.Collections.Generic.List<Il2Cpp.CosmeticDataSO> hatItems =
                        new Il2CppSystem.Collections.Generic.List<Il2Cpp.CosmeticDataSO>();
                    for (int i = 0; i < descriptor.HatIds.Count; i++)
                    {
                        Il2Cpp.CosmeticDataSO cosmetic = ResolveCosmetic(Il2Cpp.CosmeticType.Hat,
                            descriptor.HatIds[i], beetleType);
                        if (cosmetic != null)
                            hatItems.Add(cosmetic);
                    }
                    hats.OnRefresh(hatItems, (ulong)steamId);
                }
            }
            catch
            {
            }
            try
            {
                Il2Cpp.NetworkedBeetleWingTrailsController wings =
                    entity.Root.GetComponentInChildren<Il2Cpp.NetworkedBeetleWingTrailsController>(true);
                // The effects controller is handed over only when both objects exist. The wings
                // refresh through the shared cosmetic path either way.
                if (wings != null && effects != null)
                    wings.effectsController = effects;
                RefreshNativeCosmetics(wings, Il2Cpp.CosmeticType.WingTrail,
                    descriptor.WingTrailId, beetleType, steamId);
            }
            catch
            {
            }
            try
            {
                Il2Cpp.CosmeticDataSO cosmetic = ResolveCosmetic(Il2Cpp.CosmeticType.GoalEffect,
                    descriptor.GoalEffectId, beetleType);
                // The goal effect is applied only when the resolved cosmetic casts to
                // GoalEffectDataSO and the actor has an equipped goal-effect controller. Otherwise
                // the current selection stays.
                Il2Cpp.GoalEffectDataSO goalEffect = cosmetic != null
                    ? cosmetic.TryCast<Il2Cpp.GoalEffectDataSO>()
                    : null;
                if (goalEffect != null && actor.EquippedGoalEffectController != null)
                    actor.EquippedGoalEffectController.SelectedGoalEffect = goalEffect;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps a single resolved cosmetic in a list of zero or one item. OnRefresh is called even
        /// when nothing resolved, with an empty list.
        /// </summary>
        private void RefreshNativeCosmetics(
            Il2Cpp.NetworkedCosmeticsController controller,
            Il2Cpp.CosmeticType type,
            string cosmeticId,
            Il2Cpp.BeetleType beetleType,
            Il2CppSteamworks.SteamId steamId)
        {
            if (controller == null)
                return;
            Il2CppSystem.Collections.Generic.List<Il2Cpp.CosmeticDataSO> items =
                new Il2CppSystem.Collections.Generic.List<Il2Cpp.CosmeticDataSO>();
            Il2Cpp.CosmeticDataSO cosmetic = ResolveCosmetic(type, cosmeticId, beetleType);
            if (cosmetic != null)
                items.Add(cosmetic);
            controller.OnRefresh(items, (ulong)steamId);
        }

        /// <summary>
        /// Looks in the cache first. It then asks the CosmeticsManager category for this type, and
        /// as a last resort scans every loaded CosmeticDataSO for a matching Id.
        /// </summary>
        private Il2Cpp.CosmeticDataSO ResolveCosmetic(
            Il2Cpp.CosmeticType type,
            string id,
            Il2Cpp.BeetleType beetleType)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            // The key includes the beetle type, so the same id can cache different assets for
            // different beetles.
            string cacheKey = CosmeticCacheKey(type, beetleType, id);
            Il2Cpp.CosmeticDataSO cached;
            // Only non-null results are stored, so an unresolved id is looked up again on every
            // call.
            if (_cosmeticAssetCache.TryGetValue(cacheKey, out cached) && cached != null)
                return cached;

            try
            {
                Il2Cpp.CosmeticsManager manager = Il2Cpp.CosmeticsManager.Instance;
                if (manager != null && manager.CosmeticCategories != null)
                {
                    // If this lookup throws, the catch below sends control on to the full asset
                    // scan.
                    Il2Cpp.CosmeticCategorySO category = manager.CosmeticCategories[type];
                    if (category != null)
                    {
                        Il2Cpp.CosmeticDataSO resolved = category.GetCosmetic(id, beetleType);
                        if (resolved != null)
                            _cosmeticAssetCache[cacheKey] = resolved;
                        // Once a category exists, its answer is returned even when it is null, and
                        // the scan below is never reached for that call.
                        return resolved;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> objects =
                    UnityEngine.Resources.FindObjectsOfTypeAll(
                        Il2CppInterop.Runtime.Il2CppType.Of<Il2Cpp.CosmeticDataSO>());
                // The scan compares Id with ordinal equality and ignores the beetle type. The
                // first loaded asset with that id is cached under this beetle type's key.
                for (int i = 0; i < objects.Count; i++)
                {
                    Il2Cpp.CosmeticDataSO asset = objects[i] != null
                        ? objects[i].TryCast<Il2Cpp.CosmeticDataSO>()
                        : null;
                    if (asset != null && asset.Id == id)
                    {
                        _cosmeticAssetCache[cacheKey] = asset;
                        return asset;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// For example, type 1, beetle type 2 and id "abc" give "1:2:abc". A null id gives "1:2:".
        /// </summary>
        private static string CosmeticCacheKey(Il2Cpp.CosmeticType type, Il2Cpp.BeetleType beetleType, string id)
        {
            return ((int)type).ToString() + ":" + ((int)beetleType).ToString() + ":" + (id ?? string.Empty);
        }

        /// <summary>
        /// Rebuilds entity.Animators index for index with descriptor.Animators, adding null where
        /// nothing resolves so the indices stay aligned. Each slot tries, in order: the exact path
        /// (an empty path means the root), then an unclaimed animator whose object name matches the
        /// path's last segment, then the unclaimed animator at the same hierarchy index.
        /// </summary>
        private static void BindAnimators(PlaybackEntity entity)
        {
            entity.Animators.Clear();
            List<Animator> allAnimators = new List<Animator>();
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Animator> found =
                    entity.Root.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < found.Length; i++)
                    allAnimators.Add(found[i]);
            }
            catch
            {
            }

            // Claims are tracked by the native Pointer rather than by wrapper reference, so two
            // wrappers of one native Animator count as the same object.
            HashSet<IntPtr> consumed = new HashSet<IntPtr>();
            for (int i = 0; i < entity.Descriptor.Animators.Count; i++)
            {
                string path = entity.Descriptor.Animators[i].Path;
                // The exact-path result is not checked against consumed, so two descriptor slots
                // with the same path can share one Animator.
                Transform target = string.IsNullOrEmpty(path) ? entity.Root.transform : entity.Root.transform.Find(path);
                Animator animator = target != null ? target.GetComponent<Animator>() : null;
                if (animator == null)
                {
                    // For example, a missing path "Body/Model" searches for an object named
                    // "Model". A path without a slash is used whole.
                    string leaf = path ?? string.Empty;
                    int slash = leaf.LastIndexOf('/');
                    if (slash >= 0)
                        leaf = leaf.Substring(slash + 1);
                    for (int j = 0; j < allAnimators.Count; j++)
                    {
                        Animator candidate = allAnimators[j];
                        if (candidate == null || consumed.Contains(candidate.Pointer))
                            continue;
                        if (string.Equals(candidate.transform.name, leaf, StringComparison.OrdinalIgnoreCase))
                        {
                            animator = candidate;
                            break;
                        }
                    }
                }
                if (animator == null && i < allAnimators.Count &&
                    allAnimators[i] != null && !consumed.Contains(allAnimators[i].Pointer))
                {
                    animator = allAnimators[i];
                }
                if (animator != null)
                {
                    consumed.Add(animator.Pointer);
                    animator.enabled = true;
                    animator.applyRootMotion = false;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // Speed 0 stops the Animator from advancing on its own clock. AlwaysAnimate
                    // keeps it evaluating when off-screen, and root motion is off so the animation
                    // does not move the clone's transform.
                    animator.speed = 0f;
                }
                entity.Animators.Add(animator);
            }
        }

        /// <summary>
        /// Matches the first path segment exactly against root names in the active scene, then
        /// walks the remaining segments with Transform.Find. Several roots with the same name are
        /// tried in turn until one resolves the full path.
        /// </summary>
        private static GameObject FindSceneObject(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string[] parts = path.Split('/');
            Scene scene = SceneManager.GetActiveScene();
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> roots =
                scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null || roots[i].name != parts[0])
                    continue;
                Transform current = roots[i].transform;
                for (int j = 1; j < parts.Length && current != null; j++)
                    current = current.Find(parts[j]);
                if (current != null)
                    return current.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Searches every object under each root in the active scene, inactive ones included, for
        /// an exact, case-sensitive name match and returns the first hit. The cost grows with the
        /// size of the scene. Any exception returns null.
        /// </summary>
        private static GameObject FindSceneObjectByName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
                return null;
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> roots =
                    scene.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    if (roots[i] == null)
                        continue;
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Transform> transforms =
                        roots[i].GetComponentsInChildren<Transform>(true);
                    for (int j = 0; j < transforms.Length; j++)
                    {
                        if (transforms[j] != null && transforms[j].name == objectName)
                            return transforms[j].gameObject;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// True only for generic descriptors whose name contains one of the listed words, ignoring
        /// case. A null name is treated as empty and gives false. The substring test also matches
        /// names where a word is part of a longer one, such as anything containing "Controller".
        /// </summary>
        private static bool IsManagerOnlyDescriptor(ReplayEntityDescriptor descriptor)
        {
            if (descriptor == null || descriptor.Kind != ReplayEntityKind.Generic)
                return false;
            string name = descriptor.Name ?? string.Empty;
            return name.IndexOf("Manager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("ChatPanel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("NetworkEffectSpawner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("NetworkPrefabSpawner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("BunnySpawner", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
