/*
 * Applies the extended visual state of replay entities during playback. It hides beetles and balls
 * during earth-boring transits, syncs the recorded modifier and attachment masks onto the live
 * controllers, builds copies of the thruster and spiky attachment visuals, drives the Tiger
 * held-ball trail, hides Atlas proxy spike renderers, and captures and restores ragdoll bind
 * poses. ApplyExtendedVisualState takes an interpolated pair of states a and b: discrete flags and
 * masks come from a, while effect strengths are lerped by alpha. PlaybackEntity holds the shared
 * state (last applied masks, owned visual copies, cached renderer lists, bind pose lists), so
 * helpers compare against it to skip repeated work and to undo their own changes. Game calls sit
 * in empty catches, so one failing component does not stop the rest of the frame.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.VFX;

namespace BeetleballReplayMod;


internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Hides or shows an entity that is travelling underground in an earth-boring transit. Balls
    /// are toggled through their model object, and beetles through forceRenderingOff on every
    /// renderer under the model.
    /// </summary>
    private void ApplyEarthBoringTransitVisibility(PlaybackEntity entity, BeetleActor beetle, DungBall ball, ReplayEntityState state)
    {
        // Only entity and state are required; beetle and ball may each be null, and each branch
        // below checks its own.
        if (entity == null || state == null)
            return;

        // An interval from the driven transit table that covers the current time hides the entity
        // no matter what the recorded flags say.
        EarthBoringTransitInterval transit = FindActiveEarthBoringTransit(_earthBoringTransitsByTarget, entity.Descriptor.ReplayId, CurrentTime);
        // Once any driven interval exists for this target, the recorded EarthBoringTransitHidden
        // flag is ignored. For example, an entity with intervals but none active now stays visible
        // even if the flag is set.
        bool hasDrivenTransit = _earthBoringTransitsByTarget.ContainsKey(entity.Descriptor.ReplayId);
        bool transitHidden = transit != null ||
                             (!hasDrivenTransit && (state.PresentationFlags & ReplayPresentationFlags.EarthBoringTransitHidden) != 0);
        if (ball != null)
        {
            try
            {
                if (transit != null && _animateEarthBoringBallTransit)
                {
                    // Worked example: a 1.0 s transit gives emerge = min(0.14, 0.45) = 0.14 s, and
                    // a 0.2 s transit gives 0.09 s. The 0.02 floor keeps emerge above zero even
                    // for degenerate intervals.
                    float duration = Mathf.Max(0.02f, transit.EndTime - transit.StartTime);
                    float emerge = Mathf.Min(0.14f, duration * 0.45f);
                    float elapsed = Mathf.Max(0f, CurrentTime - transit.StartTime);
                    // During the first emerge seconds the ball stays visible and is moved toward
                    // the sink point. After that it is hidden for the rest of the interval.
                    if (elapsed < emerge)
                    {
                        // The division is floored at 0.01, so a very short emerge phase cannot
                        // divide by zero.
                        float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, emerge));
                        // Smoothstep 3t² − 2t³ eases in and out: t = 0.25 becomes 0.15625, and t =
                        // 0.5 stays 0.5.
                        t = t * t * (3f - 2f * t);
                        // The sink point lies 1.35 units below the hole, so the ball slides from
                        // its transit start position down past the hole opening.
                        Vector3 sinkTarget = transit.HolePosition - Vector3.up * 1.35f;
                        entity.Root.transform.position = Vector3.Lerp(transit.StartPosition, sinkTarget, t);
                        transitHidden = false;
                    }
                    else
                    {
                        transitHidden = true;
                    }
                }

                GameObject ballModel = ball.ModelRoot;
                // SetActive is called only when activeSelf differs from the wanted visibility, so
                // frames with no change make no call.
                if (ballModel != null && ballModel.activeSelf == transitHidden)
                    ballModel.SetActive(!transitHidden);
            }
            catch
            {
            }
        }
        // Beetle renderers change only when the hidden state flips.
        // entity.EarthBoringTransitHidden records the last applied state, so repeated frames with
        // the same result return here.
        if (beetle == null || entity.EarthBoringTransitHidden == transitHidden)
            return;

        if (transitHidden)
        {
            // The two lists are parallel: entry i of the defaults list is the forceRenderingOff
            // value that renderer i had before being hidden. Clearing both together keeps them
            // aligned.
            entity.EarthBoringTransitRenderers.Clear();
            entity.EarthBoringTransitRendererDefaults.Clear();
            try
            {
                // The animator's object is used as the model root when there is one; otherwise the
                // whole beetle object is used.
                GameObject model = beetle.Animator != null
                    ? beetle.Animator.gameObject
                    : beetle.gameObject;
                // Passing true includes inactive children, so their forceRenderingOff is also set
                // and they stay hidden if they are activated mid-transit.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null)
                        continue;
                    entity.EarthBoringTransitRenderers.Add(renderer);
                    // The prior value is saved rather than assuming false, so a renderer that was
                    // already forced off stays off after the restore.
                    entity.EarthBoringTransitRendererDefaults.Add(renderer.forceRenderingOff);
                    renderer.forceRenderingOff = true;
                }
            }
            catch
            {
            }
        }
        else
        {
            for (int i = 0; i < entity.EarthBoringTransitRenderers.Count; i++)
            {
                Renderer renderer = entity.EarthBoringTransitRenderers[i];
                // Renderers destroyed since capture compare equal to null and are skipped. The
                // count check keeps a shorter defaults list from throwing.
                if (renderer != null && i < entity.EarthBoringTransitRendererDefaults.Count)
                    renderer.forceRenderingOff = entity.EarthBoringTransitRendererDefaults[i];
            }
            entity.EarthBoringTransitRenderers.Clear();
            entity.EarthBoringTransitRendererDefaults.Clear();
        }

        entity.EarthBoringTransitHidden = transitHidden;
        // Whenever visibility flips, the cached outline team is reset to int.MinValue, so it no
        // longer matches any team value stored earlier.
        entity.LastPlayerOutlineTeam = int.MinValue;
    }

    /// <summary>
    /// Returns true when every recorded animation layer of the beetle's own animator is invalid in
    /// this state. Any exception, or any missing animator, descriptor entry or sample, gives false.
    /// </summary>
    private static bool IsLegacyEarthBoringUnderground(PlaybackEntity entity, ReplayEntityState state)
    {
        try
        {
            BeetleActor beetle = entity.Root.GetComponent<BeetleActor>();
            Animator animator = beetle != null ? beetle.Animator : null;
            if (animator == null)
                return false;

            // Matches by native Pointer, so two interop wrapper objects for the same native
            // animator are treated as the same.
            int animatorIndex = -1;
            for (int i = 0; i < entity.Animators.Count; i++)
            {
                if (entity.Animators[i] != null && entity.Animators[i].Pointer == animator.Pointer)
                {
                    animatorIndex = i;
                    break;
                }
            }
            // The found index is also used in Descriptor.Animators, which lines up with
            // entity.Animators by position, so it must be in range there too.
            if (animatorIndex < 0 || animatorIndex >= entity.Descriptor.Animators.Count)
                return false;

            // state.Animations holds the layers of all animators back to back, in descriptor
            // order. With animators of 2 and 3 layers, index 1 starts at entry 2 and covers
            // entries 2 to 4. Negative counts add nothing.
            int firstLayerIndex = 0;
            for (int i = 0; i < animatorIndex; i++)
                firstLayerIndex += Mathf.Max(0, entity.Descriptor.Animators[i].LayerCount);

            int layerCount = Mathf.Max(0, entity.Descriptor.Animators[animatorIndex].LayerCount);
            // An animator with no layers, or a state with too few samples, is not treated as
            // underground.
            if (layerCount == 0 || firstLayerIndex + layerCount > state.Animations.Count)
                return false;

            for (int i = 0; i < layerCount; i++)
            {
                // A single valid layer means the animator was sampled, so the beetle is not
                // considered underground.
                if (state.Animations[firstLayerIndex + i].Valid)
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stretches a line transform from its current position to endPosition: the local z scale is
    /// set to the world distance and the forward axis is turned toward the end.
    /// </summary>
    private static void PositionCyborgAimLine(Transform line, Vector3 endPosition)
    {
        if (line == null)
            return;

        Vector3 delta = endPosition - line.position;
        float distance = delta.magnitude;
        // At distances of 0.0001 or less nothing is changed, which avoids dividing by a near-zero
        // length and keeps the previous scale and rotation.
        if (distance <= 0.0001f)
            return;

        Vector3 scale = line.localScale;
        scale.z = distance;
        line.localScale = scale;
        line.rotation = Quaternion.LookRotation(delta / distance, Vector3.up);
    }

    /// <summary>
    /// Per-frame entry for the extended visuals. Flags and masks are read from a, and
    /// EffectStrength is lerped. For example, 0.2 to 0.6 at alpha 0.5 gives 0.4.
    /// </summary>
    private void ApplyExtendedVisualState(PlaybackEntity entity, ReplayEntityState a, ReplayEntityState b, float alpha)
    {
        ApplyAuthoritativeMasks(entity, a);
        ApplySlipperyDecal(entity, Mathf.Lerp(a.EffectStrength, b.EffectStrength, alpha), a.ExtendedFlags);
        ApplyProjectileVisuals(entity, a.ExtendedFlags);
        ApplyRhinoWallSpikeVisuals(entity, a);

        // Ball-only visuals need a DungBall on the root and beetle-only visuals need a
        // BeetleActor. An entity with neither still runs the four shared helpers above.
        DungBall ball = entity.Root.GetComponent<DungBall>();
        if (ball != null)
            ApplyBallRollingVisuals(entity, ball, a, b, alpha);

        BeetleActor beetleActor = entity.Root.GetComponent<BeetleActor>();
        if (beetleActor != null)
        {
            ApplyGoliathWall(entity, (a.ExtendedFlags & ReplayExtendedFlags.GoliathWall) != 0);
            ApplyLonghornAntennae(entity, a);
            ApplyBombardierCharge(entity, a, Mathf.Lerp(a.EffectStrength, b.EffectStrength, alpha));
            ApplyTigerHeldBallTrail(entity, a);
        }

        // These are written after all helpers have run, so during this call the helpers still see
        // the previous frame's LastExtendedFlags.
        entity.LastExtendedFlags = a.ExtendedFlags;
        entity.ExtendedInitialized = true;
    }

    /// <summary>
    /// Makes the live ModifiersController and DungBallAttachmentsController match the recorded
    /// masks by adding what is missing and removing what is extra. The two try blocks are
    /// independent, so a modifier failure still lets the attachments sync.
    /// </summary>
    private void ApplyAuthoritativeMasks(PlaybackEntity entity, ReplayEntityState state)
    {
        try
        {
            ModifiersController modifiers = entity.Root.GetComponentInChildren<ModifiersController>(true);
            // The mask is normalized before it is compared with LastModifierMask. An unchanged
            // mask skips the loop entirely.
            uint desired = NormalizeModifierMask(state.ModifierMask);
            if (modifiers != null && desired != entity.LastModifierMask)
            {
                // Bit i stands for ModifierType value i, for i from 0 to 29. For example, desired
                // 0b101 asks for types 0 and 2 and for the absence of every other type.
                for (int i = 0; i <= 29; i++)
                {
                    ModifierType type = (ModifierType)i;
                    bool want = (desired & (1u << i)) != 0;
                    bool have = false;
                    try
                    {
                        have = modifiers.HasModifier(type);
                    }
                    catch
                    {
                        // If the query throws for one type, only that type is skipped; the rest of
                        // the loop still syncs.
                        continue;
                    }

                    if (want && !have)
                        modifiers.AddModifierLocal(type, 3600f, 0uL, false, 1);
                    else if (!want && have)
                        modifiers.RemoveModifierLocal(type, false);
                }
                // The mask is stored even if some types were skipped by an exception, so those
                // types are not retried until the recorded mask changes.
                entity.LastModifierMask = desired;
            }
        }
        catch
        {
        }

        try
        {
            DungBallAttachmentsController attachments = entity.Root.GetComponentInChildren<DungBallAttachmentsController>(true);
            if (attachments != null && state.AttachmentMask != entity.LastAttachmentMask)
            {
                // Bits 0 to 2 map to AttachmentType by value. Thruster is skipped here because
                // EnsureThrusterAttachmentPresentation shows it with its own copy.
                for (int i = 0; i <= 2; i++)
                {
                    DungBallAttachmentsController.AttachmentType type = (DungBallAttachmentsController.AttachmentType)i;
                    if (type == DungBallAttachmentsController.AttachmentType.Thruster)
                        continue;
                    bool want = (state.AttachmentMask & (1u << i)) != 0;
                    bool have = false;
                    try
                    {
                        have = attachments.HasAttachment(type);
                    }
                    catch
                    {
                        continue;
                    }

                    if (want && !have)
                        attachments.AddAttachmentLocal(type, 3600f, 0UL, 0uL);
                    else if (!want && have)
                        attachments.RemoveAttachmentLocal(type);
                }
                // Cached as with modifiers, so the controllers are touched only when the recorded
                // attachment mask changes.
                entity.LastAttachmentMask = state.AttachmentMask;
            }

            // The thruster helper runs for every ball even when attachments is null, because it
            // only reads the controller as one of several prefab sources. The spiky helper reads
            // the controller's dictionary, so it needs a non-null controller.
            if (entity.Descriptor.Kind == ReplayEntityKind.Ball)
                EnsureThrusterAttachmentPresentation(entity, attachments, state);
            if (attachments != null)
                EnsureSpikyAttachmentPresentation(entity, attachments, state);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows the Cyborg thruster on a ball while its attachment bit is set: a copy of the thruster
    /// visual is parented to the ball, turned along the creator's recorded thruster direction and
    /// pushed back until its front touches the ball's surface. When the bit clears, the copy is
    /// destroyed.
    /// </summary>
    private void EnsureThrusterAttachmentPresentation(PlaybackEntity entity, DungBallAttachmentsController attachments, ReplayEntityState state)
    {
        // The bit position is the integer value of AttachmentType.Thruster.
        bool want = (state.AttachmentMask & (1u << (int)DungBallAttachmentsController.AttachmentType.Thruster)) != 0;
        if (!want)
        {
            // Only a copy this entity created is destroyed. Every thruster cache field is then
            // reset, including the creator id (-1), so the next time the bit is set the creator is
            // resolved again and a new copy is built.
            if (entity.OwnsThrusterFallbackVisual && entity.ThrusterAttachmentVisual != null)
                UnityEngine.Object.Destroy(entity.ThrusterAttachmentVisual);
            entity.ThrusterAttachmentVisual = null;
            entity.ThrusterAttachmentRenderers.Clear();
            entity.OwnsThrusterFallbackVisual = false;
            entity.ThrusterAttachmentPrefabPointer = 0;
            entity.ThrusterCreatorReplayId = -1;
            entity.ThrusterDirectionValid = false;
            return;
        }

        GameObject prefab = ResolveCyborgThrusterVisualPrefab(entity, attachments, state);
        // With no resolvable prefab, any existing copy is left as it is and is not moved this
        // frame.
        if (prefab == null)
            return;
        // A different prefab (a skin override) replaces the copy made from the previous one.
        if (entity.ThrusterAttachmentVisual == null || entity.ThrusterAttachmentPrefabPointer != prefab.Pointer)
        {
            if (entity.OwnsThrusterFallbackVisual && entity.ThrusterAttachmentVisual != null)
                UnityEngine.Object.Destroy(entity.ThrusterAttachmentVisual);
            // The copy is parented to the ball root, so it follows the ball between the placements
            // below.
            entity.ThrusterAttachmentVisual = UnityEngine.Object.Instantiate(prefab, entity.Root.transform);
            entity.ThrusterAttachmentVisual.SetActive(true);
            entity.OwnsThrusterFallbackVisual = true;
            entity.ThrusterAttachmentPrefabPointer = prefab.Pointer;
            entity.ThrusterAttachmentRenderers.Clear();
            // The renderers are cached once per copy for FindRendererSupport.
            entity.ThrusterAttachmentRenderers.AddRange(entity.ThrusterAttachmentVisual.GetComponentsInChildren<Renderer>(true));
        }

        // The recorder stores the creator's thruster direction in the ball's effect position; a
        // zero direction keeps the last valid one.
        if (state.EffectPosition.sqrMagnitude > 0.000001f)
        {
            entity.ThrusterDirection = ((Vector3)state.EffectPosition).normalized;
            entity.ThrusterDirectionValid = true;
        }
        // Until a nonzero direction has been recorded, the copy stays where it was instantiated.
        if (!entity.ThrusterDirectionValid)
            return;

        Transform visual = entity.ThrusterAttachmentVisual.transform;
        Vector3 center = entity.Root.transform.position;
        DungBall ball = entity.Root.GetComponent<DungBall>();
        // The radius falls back to 0.5 when the root has no DungBall.
        float radius = ball != null ? Mathf.Max(0f, ball.Radius) : 0.5f;
        visual.rotation = Quaternion.LookRotation(entity.ThrusterDirection);
        // The copy is first placed at the ball centre with its final rotation, so the renderer
        // bounds are measured from the centre along the thruster direction.
        visual.position = center;
        float reach = FindRendererSupport(entity.ThrusterAttachmentRenderers, center, entity.ThrusterDirection);
        // reach is how far the visual extends forward of its pivot along the direction. Moving the
        // pivot back by radius + reach puts its front on the ball's surface, opposite the
        // direction. For example, radius 0.5 and reach 0.3 put the pivot 0.8 behind the centre.
        visual.position = center - entity.ThrusterDirection * (radius + reach);
    }

    /// <summary>
    /// Shows the spiky attachment on a ball while its bit is set: a copy of the attachment's visual
    /// is parented to the ball and sized to the ball's diameter whenever the size changes. When the
    /// bit clears, the copy is destroyed.
    /// </summary>
    private void EnsureSpikyAttachmentPresentation(PlaybackEntity entity, DungBallAttachmentsController attachments, ReplayEntityState state)
    {
        // The prefab is looked up only while the bit is set. A failed or missing lookup leaves it
        // null, which takes the removal path below.
        bool want = (state.AttachmentMask & (1u << (int)DungBallAttachmentsController.AttachmentType.Spiky)) != 0;
        GameObject prefab = null;
        if (want)
        {
            try
            {
                DungBallAttachmentSO spiky = attachments.attachmentsDictionary[DungBallAttachmentsController.AttachmentType.Spiky];
                prefab = spiky != null ? spiky.attachmentVisualPrefab : null;
            }
            catch
            {
            }
        }

        if (prefab == null)
        {
            if (entity.OwnsSpikyFallbackVisual && entity.SpikyAttachmentVisual != null)
                UnityEngine.Object.Destroy(entity.SpikyAttachmentVisual);
            entity.SpikyAttachmentVisual = null;
            entity.OwnsSpikyFallbackVisual = false;
            entity.LastSpikyVisualPointer = 0;
            entity.LastSpikyBallSize = int.MinValue;
            return;
        }

        // A new copy is built when there is none or the prefab has changed. Resetting
        // LastSpikyBallSize forces the scale to be recomputed below.
        if (entity.SpikyAttachmentVisual == null || entity.LastSpikyVisualPointer != prefab.Pointer)
        {
            if (entity.OwnsSpikyFallbackVisual && entity.SpikyAttachmentVisual != null)
                UnityEngine.Object.Destroy(entity.SpikyAttachmentVisual);
            entity.SpikyAttachmentVisual = UnityEngine.Object.Instantiate(prefab, entity.Root.transform);
            entity.SpikyAttachmentVisual.SetActive(true);
            entity.SpikyAttachmentVisual.transform.localPosition = Vector3.zero;
            entity.OwnsSpikyFallbackVisual = true;
            entity.LastSpikyVisualPointer = prefab.Pointer;
            entity.LastSpikyBallSize = int.MinValue;
        }

        // The copy is rescaled only when the recorded BallSize changes. The size itself comes from
        // the live ball radius, not from BallSize.
        if (state.BallSize == entity.LastSpikyBallSize)
            return;
        DungBall ball = entity.Root.GetComponent<DungBall>();
        float diameter = ball != null ? Mathf.Max(0.01f, ball.Radius * 2f) : 1f;
        float parentScale = Mathf.Max(0.0001f, entity.Root.transform.lossyScale.x);
        // Dividing by the root's lossy x scale makes the world size equal the diameter. For
        // example, radius 0.75 gives diameter 1.5, and with root scale 2 the local scale is 0.75.
        // Only the x axis is used.
        entity.SpikyAttachmentVisual.transform.localScale = Vector3.one * (diameter / parentScale);
        entity.LastSpikyBallSize = state.BallSize;
    }

    /// <summary>
    /// Chooses the thruster visual from these sources in order: the creator skin's attachment
    /// override, the cached prefab, the replay controller's dictionary, the network spawner's ball
    /// prefab, any loaded thruster asset, and any loaded GameObject with the exact name. Skin
    /// overrides are returned without caching, so each creator's skin is respected. Every other
    /// result is kept in _cyborgThrusterVisualPrefab.
    /// </summary>
    private GameObject ResolveCyborgThrusterVisualPrefab(
        PlaybackEntity ballEntity,
        DungBallAttachmentsController replayController,
        ReplayEntityState ballState)
    {
        ReplayEntityDescriptor creator = ResolveThrusterCreator(ballEntity, ballState);
        // The skin path is tried only when a creator is found and it has a non-empty skin id.
        // Failures fall through to the default sources.
        if (creator != null && !string.IsNullOrEmpty(creator.SkinId))
        {
            try
            {
                CosmeticDataSO cosmetic = ResolveCosmetic(CosmeticType.Skin, creator.SkinId, (BeetleType)creator.BeetleType);
                BeetleSkinDataSO skin = cosmetic != null ? cosmetic.TryCast<BeetleSkinDataSO>() : null;
                if (skin != null &&
                    skin.ShouldOverrideAttachment &&
                    skin.AttachmentOverride != null &&
                    skin.AttachmentOverride.AttachmentVisual != null)
                {
                    return skin.AttachmentOverride.AttachmentVisual;
                }
            }
            catch
            {
            }
        }

        // Once any default prefab has been found, later calls return it without searching again.
        if (_cyborgThrusterVisualPrefab != null)
            return _cyborgThrusterVisualPrefab;

        DungBallAttachmentSO thruster = null;
        try
        {
            if (replayController != null && replayController.attachmentsDictionary != null)
                thruster = replayController.attachmentsDictionary[DungBallAttachmentsController.AttachmentType.Thruster];
        }
        catch
        {
        }

        if (thruster == null)
        {
            try
            {
                NetworkPrefabSpawner spawner = NetworkPrefabSpawner.Instance;
                DungBall ballPrefab = spawner != null ? spawner.dungBallPrefab : null;
                DungBallAttachmentsController prefabAttachments = ballPrefab != null
                    ? ballPrefab.GetComponent<DungBallAttachmentsController>()
                    : null;
                if (prefabAttachments != null && prefabAttachments.attachmentsDictionary != null)
                    thruster = prefabAttachments.attachmentsDictionary[DungBallAttachmentsController.AttachmentType.Thruster];
            }
            catch
            {
            }
        }

        if (thruster == null)
        {
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> all = UnityEngine.Resources
                    .FindObjectsOfTypeAll(Il2CppType.Of<DungBallAttachmentSO_Thruster>());
                for (int i = 0; i < all.Count; i++)
                {
                    DungBallAttachmentSO_Thruster candidate = all[i] != null
                        ? all[i].TryCast<DungBallAttachmentSO_Thruster>()
                        : null;
                    if (candidate == null || candidate.attachmentVisualPrefab == null)
                        continue;
                    thruster = candidate;
                    break;
                }
            }
            catch
            {
            }
        }

        // Only a thruster asset with a visual prefab replaces the cache. Without one, the cache
        // keeps whatever it held.
        if (thruster != null && thruster.attachmentVisualPrefab != null)
            _cyborgThrusterVisualPrefab = thruster.attachmentVisualPrefab;

        // The name search is the last resort, and the result may still be null, which callers
        // treat as nothing to show.
        if (_cyborgThrusterVisualPrefab == null)
        {
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> objects = UnityEngine.Resources
                    .FindObjectsOfTypeAll(Il2CppType.Of<GameObject>());
                for (int i = 0; i < objects.Count; i++)
                {
                    GameObject candidate = objects[i] != null ? objects[i].TryCast<GameObject>() : null;
                    if (candidate == null)
                        continue;
                    // Ordinal comparison: the name must match exactly, including case.
                    if (!string.Equals(candidate.name, "CyborgBeetle_BallThrusterVisual", StringComparison.Ordinal))
                        continue;
                    _cyborgThrusterVisualPrefab = candidate;
                    break;
                }
            }
            catch
            {
            }
        }

        return _cyborgThrusterVisualPrefab;
    }

    /// <summary>
    /// Finds the beetle descriptor taken as the thruster's creator. The id is tried from the cache,
    /// then from the ball state's ability target, then from the ball holder. It is accepted only if
    /// it names a beetle descriptor with BeetleType 10; otherwise the nearest such beetle is
    /// searched for. The chosen id is cached on the ball entity.
    /// </summary>
    private ReplayEntityDescriptor ResolveThrusterCreator(
        PlaybackEntity ballEntity,
        ReplayEntityState ballState)
    {
        if (ballEntity == null)
            return null;

        int creatorReplayId = ballEntity.ThrusterCreatorReplayId;
        // The ability target is consulted only when nothing is cached yet.
        if (creatorReplayId < 0 && ballState != null && ballState.AbilityTargetReplayId >= 0)
            creatorReplayId = ballState.AbilityTargetReplayId;
        if (creatorReplayId < 0)
            creatorReplayId = FindBallHolder(ballEntity.Descriptor.ReplayId);

        // If the cached id no longer passes these checks, the code falls through to the distance
        // search, which replaces the cache when it finds a beetle.
        if (creatorReplayId >= 0 &&
            _descriptorsByReplayId.TryGetValue(creatorReplayId, out ReplayEntityDescriptor descriptorById) &&
            descriptorById.Kind == ReplayEntityKind.Beetle &&
            descriptorById.BeetleType == 10)
        {
            ballEntity.ThrusterCreatorReplayId = creatorReplayId;
            return descriptorById;
        }

        // The distance search needs the ball's own position, so a null state ends the search with
        // no creator.
        if (ballState == null)
            return null;

        float bestDistance = float.MaxValue;
        ReplayEntityDescriptor best = null;
        foreach (KeyValuePair<int, ReplayEntityDescriptor> pair in _descriptorsByReplayId)
        {
            ReplayEntityDescriptor descriptor = pair.Value;
            if (descriptor == null ||
                descriptor.Kind != ReplayEntityKind.Beetle ||
                descriptor.BeetleType != 10 ||
                !_statesA.TryGetValue(descriptor.ReplayId, out ReplayEntityState state))
            {
                continue;
            }

            // Squared distance gives the same ordering as true distance. Because equal distances
            // are skipped, the first beetle found wins ties.
            float distance = (state.Position - ballState.Position).sqrMagnitude;
            if (distance >= bestDistance)
                continue;

            bestDistance = distance;
            best = descriptor;
        }

        if (best != null)
            ballEntity.ThrusterCreatorReplayId = best.ReplayId;
        return best;
    }

    /// <summary>
    /// Drives the Tiger beetle's held-ball trail effect: it is kept on the held ball while the
    /// beetle holds one, and started or stopped only when that status changes.
    /// </summary>
    private void ApplyTigerHeldBallTrail(PlaybackEntity entity, ReplayEntityState state)
    {
        if (entity == null || entity.Root == null || state == null)
            return;

        BeetleClass_Tiger tiger = null;
        try
        {
            tiger = entity.Root.GetComponentInChildren<BeetleClass_Tiger>(true);
        }
        catch
        {
        }
        if (tiger == null || tiger.ballTrailVFX == null)
            return;

        VisualEffect trail = tiger.ballTrailVFX;
        // The HasBall flag counts only if FindHeldBall also returns a ball id; otherwise the
        // beetle is treated as not holding.
        bool holdsBall = (state.Flags & ReplayEntityFlags.HasBall) != 0;
        int ballReplayId = holdsBall ? FindHeldBall(entity.Descriptor.ReplayId) : -1;
        if (ballReplayId < 0)
            holdsBall = false;

        // While holding, the trail is moved to the ball every frame and its SizeCoefficient is set
        // to the ball diameter (1 when the ball has no DungBall).
        if (holdsBall && _entities.TryGetValue(ballReplayId, out PlaybackEntity ballEntity) && ballEntity.Root != null)
        {
            try
            {
                trail.transform.position = ballEntity.Root.transform.position;
                DungBall ball = ballEntity.Root.GetComponent<DungBall>();
                float diameter = ball != null ? Mathf.Max(0.01f, ball.Radius * 2f) : 1f;
                trail.SetFloat("SizeCoefficient", diameter);
            }
            catch
            {
            }
        }

        // Registered on every call, before the change check below.
        RegisterReplayTimedVisualEffect(trail);
        // Start and stop run only on transitions, tracked by TigerHeldBallTrailActive.
        if (entity.TigerHeldBallTrailActive == holdsBall)
            return;

        try
        {
            if (holdsBall)
            {
                if (!trail.gameObject.activeSelf)
                    trail.gameObject.SetActive(true);
                trail.enabled = true;
                trail.SetBool("Decaying", false);
                // Reinit before Play starts the effect fresh instead of continuing earlier
                // particles.
                trail.Reinit();
                trail.Play();
            }
            else
            {
                // On release, Decaying is set and the effect is stopped, reinitialized and
                // disabled.
                trail.SetBool("Decaying", true);
                trail.Stop();
                trail.Reinit();
                trail.enabled = false;
            }
        }
        catch
        {
        }

        // The status is stored even if the VFX calls threw, so a failed transition is not retried
        // until the status flips again.
        entity.TigerHeldBallTrailActive = holdsBall;
    }

    /// <summary>
    /// Returns how far the enabled renderers' world bounding boxes reach from pivot along
    /// direction. For each box this is the projection of its centre plus its half-extent along the
    /// direction, Σ|dᵢ|·eᵢ. Example: direction (0,0,1), a box centre 0.2 ahead with z extent 0.1
    /// gives 0.3. An empty or fully disabled list returns 0, and the result is never negative.
    /// </summary>
    private static float FindRendererSupport(List<Renderer> renderers, Vector3 pivot, Vector3 direction)
    {
        float max = 0f;
        for (int i = 0; i < renderers.Count; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled)
                continue;

            Bounds bounds = renderer.bounds;
            Vector3 extents = bounds.extents;
            float centerProjection = Vector3.Dot(bounds.center - pivot, direction);
            float radius = Mathf.Abs(direction.x) * extents.x +
                           Mathf.Abs(direction.y) * extents.y +
                           Mathf.Abs(direction.z) * extents.z;
            max = Mathf.Max(max, centerProjection + radius);
        }
        return Mathf.Max(0f, max);
    }

    /// <summary>
    /// Acts only on entities with an Atlas horn projectile. It disables the renderers under
    /// RhinoBeetleBallSpike children, under transforms whose names match the proxy rule, and those
    /// whose ancestors or meshes match it. Only the latter two groups are recorded in
    /// AtlasProxyRenderers for ApplyAtlasProxyVisibility.
    /// </summary>
    private static void SuppressAtlasProxySpikeCopy(PlaybackEntity entity)
    {
        if (entity == null || entity.Root == null)
            return;

        NetworkProjectile_AtlasHorn atlasProjectile = null;
        try
        {
            atlasProjectile = entity.Root.GetComponentInChildren<NetworkProjectile_AtlasHorn>(true);
        }
        catch
        {
        }
        if (atlasProjectile == null)
            return;

        try
        {
            RhinoBeetleBallSpike[] rhinoSpikes = entity.Root
                .GetComponentsInChildren<RhinoBeetleBallSpike>(true);
            for (int i = 0; i < rhinoSpikes.Length; i++)
            {
                RhinoBeetleBallSpike spike = rhinoSpikes[i];
                // A spike component on the root itself is skipped, so this step never disables
                // every renderer of the entity.
                if (spike == null || spike.gameObject == entity.Root)
                    continue;
                Renderer[] renderers = spike.gameObject.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                {
                    if (renderers[j] != null)
                        renderers[j].enabled = false;
                }
            }

            Transform[] transforms = entity.Root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                if (transform == null || transform == entity.Root.transform)
                    continue;

                string name = (transform.name ?? string.Empty).ToLowerInvariant();
                if (!IsAtlasRhinoProxyName(name))
                    continue;

                Renderer[] ownedRenderers = transform.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < ownedRenderers.Length; j++)
                {
                    Renderer renderer = ownedRenderers[j];
                    if (renderer == null)
                        continue;
                    renderer.enabled = false;
                    // The Contains check keeps the list free of duplicates across the two
                    // name-based passes.
                    if (!entity.AtlasProxyRenderers.Contains(renderer))
                        entity.AtlasProxyRenderers.Add(renderer);
                }
            }

            Renderer[] allRenderers = entity.Root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < allRenderers.Length; i++)
            {
                Renderer renderer = allRenderers[i];
                if (renderer == null || !IsAtlasRhinoProxyRenderer(renderer, entity.Root.transform))
                    continue;
                renderer.enabled = false;
                if (!entity.AtlasProxyRenderers.Contains(renderer))
                    entity.AtlasProxyRenderers.Add(renderer);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Case-insensitive name test. It matches exactly "mud_spike_v03" or that prefix followed by an
    /// underscore, or any name that contains "rhino" or "fallback" together with "spike", "horn" or
    /// "proxy". For example, "RhinoHorn_LOD0" matches, while "rhinoceros" and "mud_spike_v031" do
    /// not.
    /// </summary>
    private static bool IsAtlasRhinoProxyName(string value)
    {
        string name = (value ?? string.Empty).ToLowerInvariant();
        if (name == "mud_spike_v03" || name.StartsWith("mud_spike_v03_"))
            return true;
        bool rhino = name.Contains("rhino") &&
                     (name.Contains("spike") || name.Contains("horn") || name.Contains("proxy"));
        bool fallback = name.Contains("fallback") &&
                        (name.Contains("spike") || name.Contains("horn") || name.Contains("proxy"));
        return rhino || fallback;
    }

    /// <summary>
    /// Walks up from the renderer, stopping before atlasRoot, and tests each transform name. If
    /// atlasRoot is not an ancestor, the walk runs to the scene root. It then tests the mesh names
    /// of a MeshFilter and of a SkinnedMeshRenderer.
    /// </summary>
    private static bool IsAtlasRhinoProxyRenderer(Renderer renderer, Transform atlasRoot)
    {
        if (renderer == null)
            return false;

        for (Transform cursor = renderer.transform;
             cursor != null && cursor != atlasRoot;
             cursor = cursor.parent)
        {
            if (IsAtlasRhinoProxyName(cursor.name))
                return true;
        }

        try
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null &&
                IsAtlasRhinoProxyName(filter.sharedMesh.name))
                return true;

            SkinnedMeshRenderer skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null && skinned.sharedMesh != null &&
                IsAtlasRhinoProxyName(skinned.sharedMesh.name))
                return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Disables every recorded proxy renderer again on each call, so anything that re-enabled one
    /// is undone. The state contents are not read; the state only has to be non-null.
    /// </summary>
    private static void ApplyAtlasProxyVisibility(PlaybackEntity entity, ReplayEntityState state)
    {
        if (entity == null || state == null || entity.AtlasProxyRenderers.Count == 0)
            return;

        for (int i = 0; i < entity.AtlasProxyRenderers.Count; i++)
        {
            if (entity.AtlasProxyRenderers[i] != null)
                entity.AtlasProxyRenderers[i].enabled = false;
        }
    }

    /// <summary>
    /// Captures the bind pose once per entity into six parallel lists indexed like
    /// ragdoll.rigidbodies. A null body slot gets a NaN x position, which RestoreRagdollBindPose
    /// treats as a slot to skip.
    /// </summary>
    private static void EnsureRagdollBindPose(PlaybackEntity entity, BeetleActor beetle)
    {
        if (entity == null || beetle == null || entity.RagdollBindPoseCaptured)
            return;

        try
        {
            Ragdoll ragdoll = beetle.Ragdoll != null ? beetle.Ragdoll.ragdoll : null;
            if (ragdoll == null || ragdoll.rigidbodies == null)
                return;

            entity.RagdollBindLocalPositions.Clear();
            entity.RagdollBindLocalRotations.Clear();
            entity.RagdollBindRootPositions.Clear();
            entity.RagdollBindRootRotations.Clear();
            entity.RagdollBindDepths.Clear();
            entity.RagdollBindApplicationOrder.Clear();
            for (int i = 0; i < ragdoll.rigidbodies.Length; i++)
            {
                Rigidbody body = ragdoll.rigidbodies[i];
                entity.RagdollBindLocalPositions.Add(body != null
                    ? body.transform.localPosition
                    : new Vector3(float.NaN, 0f, 0f));
                entity.RagdollBindLocalRotations.Add(body != null
                    ? body.transform.localRotation
                    : Quaternion.identity);
                // Positions and rotations relative to the entity root at capture time are stored
                // alongside the local ones.
                entity.RagdollBindRootPositions.Add(body != null
                    ? entity.Root.transform.InverseTransformPoint(body.transform.position)
                    : new Vector3(float.NaN, 0f, 0f));
                entity.RagdollBindRootRotations.Add(body != null
                    ? Quaternion.Inverse(entity.Root.transform.rotation) * body.transform.rotation
                    : Quaternion.identity);
                // depth counts the ancestors between the body's parent and the entity root, capped
                // at 64. A body parented directly to the root, or a null slot, has depth 0.
                int depth = 0;
                for (Transform parent = body != null ? body.transform.parent : null;
                     parent != null && parent != entity.Root.transform && depth < 64;
                     depth++, parent = parent.parent)
                {
                }
                entity.RagdollBindDepths.Add(depth);
                entity.RagdollBindApplicationOrder.Add(i);
            }
            // Body transforms are child transforms, so order ancestors before descendants.
            entity.RagdollBindApplicationOrder.Sort((left, right) =>
                entity.RagdollBindDepths[left].CompareTo(entity.RagdollBindDepths[right]));
            // The captured flag is set only on success. On an exception every list is cleared and
            // the flag stays false, so the next call tries again.
            entity.RagdollBindPoseCaptured = true;
        }
        catch
        {
            entity.RagdollBindLocalPositions.Clear();
            entity.RagdollBindLocalRotations.Clear();
            entity.RagdollBindRootPositions.Clear();
            entity.RagdollBindRootRotations.Clear();
            entity.RagdollBindDepths.Clear();
            entity.RagdollBindApplicationOrder.Clear();
        }
    }

    /// <summary>
    /// Puts each body back to its captured local position and rotation by index, up to the shorter
    /// of the body array and the captured list. Only local values are written, so the order of the
    /// loop does not change the result.
    /// </summary>
    private static void RestoreRagdollBindPose(PlaybackEntity entity, Ragdoll ragdoll)
    {
        if (entity == null || ragdoll == null || ragdoll.rigidbodies == null || !entity.RagdollBindPoseCaptured)
            return;

        int count = Mathf.Min(ragdoll.rigidbodies.Length, entity.RagdollBindLocalPositions.Count);
        for (int i = 0; i < count; i++)
        {
            Rigidbody body = ragdoll.rigidbodies[i];
            Vector3 position = entity.RagdollBindLocalPositions[i];
            if (body == null || float.IsNaN(position.x))
                continue;

            // A kinematic body with gravity and collisions off and zero velocities is not moved by
            // physics, so it stays in the restored pose.
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;
            body.transform.localPosition = position;
            if (i < entity.RagdollBindLocalRotations.Count)
                body.transform.localRotation = entity.RagdollBindLocalRotations[i];
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// True only when at least one of the first min(bodyCount, samples) samples has a real position
    /// and none of them lies too far out. A bodyCount of 0 or an empty sample list gives false.
    /// </summary>
    private static bool IsRecordedRagdollPoseSane(ReplayEntityState state, int bodyCount)
    {
        if (state == null || state.RagdollSamples.Count == 0)
            return false;

        int count = Mathf.Min(bodyCount, state.RagdollSamples.Count);
        bool hasBody = false;
        for (int i = 0; i < count; i++)
        {
            ReplayVector3 position = state.RagdollSamples[i].LocalPosition;
            // A NaN x marks a sample with no body; such samples neither count as a body nor get
            // range-checked.
            if (float.IsNaN(position.x))
                continue;
            hasBody = true;

            // Reject poses with a body more than eight meters from its local origin.
            if (position.sqrMagnitude > 64f)
                return false;
        }
        return hasBody;
    }

}
