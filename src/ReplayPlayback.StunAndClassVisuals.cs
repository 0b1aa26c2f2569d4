/*
 * Drives per-frame visuals for replay entities that would otherwise be moved by physics or
 * gameplay code: a stunned beetle's ragdoll or fallback spin, the render rotation, the slippery
 * decal, projectile and rhino spike effects, ball rolling effects, the Goliath wall and the
 * Longhorn horns. Each method takes a PlaybackEntity and one or two recorded states (with an
 * interpolation alpha where two are given) and finds components under the entity's Root.
 * Per-entity bookkeeping fields such as LegacyStunPoseInitialized, LastSlipperyDecalActive,
 * ProjectileVisualsStarted, RollingVisualsActive and LastAbilityState let later calls tell a first
 * application from a continuation. Stun and Longhorn timing read the shared _data, _frameIndex and
 * CurrentTime to find when the current state began. Most work sits inside try blocks whose empty
 * catch ends the method, leaving whatever was already set.
 */
using System;
using Il2Cpp;
using Il2CppNuiN.SpleenTween;
using MelonLoader;
using UnityEngine;
using UnityEngine.VFX;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Poses a stunned beetle between recorded states a and b. When the recording carries a usable
    /// ragdoll pose, each rigidbody is placed kinematically by turning its bind-pose offset from an
    /// anchor body as one rigid shape. Otherwise RestoreRagdollBindPose is called and the render
    /// transform is spun procedurally. Nothing happens unless a is flagged Stunned.
    /// </summary>
    private void ApplyRecordedRagdollPose(PlaybackEntity entity, BeetleActor beetle, ReplayEntityState a, ReplayEntityState b, float alpha)
    {
        if (entity == null || beetle == null || a == null || (a.Flags & ReplayEntityFlags.Stunned) == 0)
        {
            return;
        }

        try
        {
            // A null Ragdoll wrapper leaves ragdoll null, which fails the check below and sends
            // control to the fallback path.
            Ragdoll ragdoll = beetle.Ragdoll != null ? beetle.Ragdoll.ragdoll : null;
            // The recorded path needs format version 14 or later, a rigidbody array, a pose that
            // IsRecordedRagdollPoseSane accepts for that body count, and bind positions already
            // captured for this entity.
            if (_data != null && _data.FormatVersion >= 14 && ragdoll != null && ragdoll.rigidbodies != null &&
                IsRecordedRagdollPoseSane(a, ragdoll.rigidbodies.Length) && entity.RagdollBindRootPositions.Count > 0)
            {
                // count is the shortest of the three lists, so each index below it is valid in all
                // of them; e.g. 12 bodies, 10 samples and 12 bind positions give 10.
                int count = Mathf.Min(ragdoll.rigidbodies.Length, Mathf.Min(a.RagdollSamples.Count, entity.RagdollBindRootPositions.Count));
                int anchor = -1;
                // The anchor is the first body whose recorded sample and bind position are both
                // present; a NaN x marks a missing entry in either list.
                for (int i = 0; i < count; i++)
                {
                    if (!float.IsNaN(a.RagdollSamples[i].LocalPosition.x) && !float.IsNaN(entity.RagdollBindRootPositions[i].x))
                    {
                        anchor = i;
                        break;
                    }
                }

                // With no anchor, control falls through to the bind-pose restore and procedural
                // spin below.
                if (anchor >= 0)
                {
                    ReplayRagdollSample sampleA = a.RagdollSamples[anchor];
                    Vector3 recordedAnchorPosition = sampleA.LocalPosition;
                    Quaternion recordedAnchorRotation = sampleA.LocalRotation;
                    // b's sample is blended in only if it exists and is not NaN; otherwise the
                    // anchor holds a's pose for the whole interval.
                    if (anchor < b.RagdollSamples.Count && !float.IsNaN(b.RagdollSamples[anchor].LocalPosition.x))
                    {
                        recordedAnchorPosition = Vector3.Lerp(recordedAnchorPosition, b.RagdollSamples[anchor].LocalPosition, alpha);
                        recordedAnchorRotation = Quaternion.Slerp(recordedAnchorRotation, b.RagdollSamples[anchor].LocalRotation, alpha);
                    }

                    // playbackDelta takes the anchor's bind rotation to its recorded rotation, so
                    // applying it to every body keeps the bind-pose shape and turns it around the
                    // anchor.
                    Quaternion playbackDelta = recordedAnchorRotation * Quaternion.Inverse(entity.RagdollBindRootRotations[anchor]);
                    Vector3 bindAnchorPosition = entity.RagdollBindRootPositions[anchor];
                    // Bodies are written in RagdollBindApplicationOrder; out-of-range indices and
                    // bodies with no bind position are skipped.
                    int orderCount = Mathf.Min(count, entity.RagdollBindApplicationOrder.Count);
                    for (int orderIndex = 0; orderIndex < orderCount; orderIndex++)
                    {
                        int i = entity.RagdollBindApplicationOrder[orderIndex];
                        if (i < 0 || i >= count)
                        {
                            continue;
                        }
                        Rigidbody rigidbody = ragdoll.rigidbodies[i];
                        Vector3 bindLocal = entity.RagdollBindRootPositions[i];
                        if (rigidbody == null || float.IsNaN(bindLocal.x))
                        {
                            continue;
                        }
                        // Example: recorded anchor (0,1,0), bind anchor (0,0.5,0), body bind
                        // (0,0.5,0.3) and an identity delta give (0,1,0.3) in Root-local space.
                        Vector3 desiredLocal = recordedAnchorPosition + playbackDelta * (bindLocal - bindAnchorPosition);
                        Quaternion desiredLocalRotation = playbackDelta * entity.RagdollBindRootRotations[i];
                        // Kinematic with gravity and collisions off and zeroed velocities, the
                        // body is not pushed away from the written pose by the physics step.
                        rigidbody.isKinematic = true;
                        rigidbody.useGravity = false;
                        rigidbody.detectCollisions = false;
                        // The desired values are Root-local, so they are converted to world space
                        // through the Root transform.
                        rigidbody.transform.position = entity.Root.transform.TransformPoint(desiredLocal);
                        rigidbody.transform.rotation = entity.Root.transform.rotation * desiredLocalRotation;
                        rigidbody.linearVelocity = Vector3.zero;
                        rigidbody.angularVelocity = Vector3.zero;
                    }
                    // Clearing the flag makes the procedural spin recompute its start time, base
                    // rotation and axis if this path later becomes unusable.
                    entity.LegacyStunPoseInitialized = false;
                    return;
                }
            }

            RestoreRagdollBindPose(entity, ragdoll);

            BeetleRenderRotation renderRotation = entity.Root.GetComponentInChildren<BeetleRenderRotation>(true);
            if (renderRotation == null)
            {
                return;
            }

            // Spin parameters are fixed once per stun so the rotation stays continuous; the base
            // rotation is the render transform's local rotation at that moment.
            if (!entity.LegacyStunPoseInitialized)
            {
                entity.LegacyStunStartTime = FindStunStartTime(entity.Descriptor.ReplayId);
                entity.LegacyStunBaseRotation = renderRotation.transform.localRotation;
                Vector3 angularVelocity = a.AngularVelocity;
                // A nearly still beetle gets an axis derived from its replay id, so an entity
                // spins the same way on every playback. Example: id 3 gives seed 1.854,
                // Repeat(1.854, 0.4) = 0.254 and Repeat(3.152, 0.5) = 0.152, so the axis is
                // (0.804, 0.402, 0.7) before normalizing.
                if (angularVelocity.sqrMagnitude < 0.01f)
                {
                    float seed = Mathf.Abs(entity.Descriptor.ReplayId * 0.6180339f);
                    angularVelocity = new Vector3(
                        0.55f + Mathf.Repeat(seed, 0.4f),
                        0.25f + Mathf.Repeat(seed * 1.7f, 0.5f),
                        0.7f
                    ).normalized;
                }
                entity.LegacyStunAxis = angularVelocity.normalized;
                entity.LegacyStunPoseInitialized = true;
            }

            // Age counts from the first frame of the current unbroken stun, clamped at zero when
            // the playhead sits before it.
            float stunAge = Mathf.Max(0f, CurrentTime - entity.LegacyStunStartTime);
            // Speed in degrees per second comes from the recorded angular velocity; under 120 it
            // becomes 420, then it is clamped to 180..900. E.g. 2 rad/s is about 115 deg/s, so 420
            // is used; 20 rad/s is about 1146 and clamps to 900.
            float spinSpeed = a.AngularVelocity.magnitude * Mathf.Rad2Deg;
            if (spinSpeed < 120f)
            {
                spinSpeed = 420f;
            }
            spinSpeed = Mathf.Clamp(spinSpeed, 180f, 900f);
            Quaternion spin = Quaternion.AngleAxis(stunAge * spinSpeed, entity.LegacyStunAxis);
            // The wobble axis is perpendicular to the spin axis and up; a nearly vertical spin
            // axis gives a near-zero cross product, so world right is used.
            Vector3 secondaryAxis = Vector3.Cross(entity.LegacyStunAxis, Vector3.up);
            if (secondaryAxis.sqrMagnitude < 0.01f)
            {
                secondaryAxis = Vector3.right;
            }
            // The tumble swings up to 24 degrees each way, following sin(8.5 × age).
            Quaternion tumble = Quaternion.AngleAxis(Mathf.Sin(stunAge * 8.5f) * 24f, secondaryAxis.normalized);
            renderRotation.transform.localRotation = entity.LegacyStunBaseRotation * spin * tumble;
            renderRotation.SetVelocity(0f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Walks backward from the current frame while the entity stays Stunned and returns the time of
    /// the earliest frame in that run. A frame where the entity is missing or not stunned ends the
    /// walk, so if the current frame is not stunned its own time is returned. With no data,
    /// CurrentTime is returned.
    /// </summary>
    private float FindStunStartTime(int replayId)
    {
        if (_data == null || _data.Frames.Count == 0)
        {
            return CurrentTime;
        }

        // Clamping keeps an out-of-range _frameIndex reading a real frame.
        int current = Mathf.Clamp(_frameIndex, 0, _data.Frames.Count - 1);
        float firstStunned = _data.Frames[current].Time;
        for (int i = current; i >= 0; i--)
        {
            ReplayFrame frame = _data.Frames[i];
            ReplayEntityState state = null;
            // Linear search per frame, so cost grows with stun length times entity count.
            for (int j = 0; j < frame.Entities.Count; j++)
            {
                if (frame.Entities[j].ReplayId == replayId)
                {
                    state = frame.Entities[j];
                    break;
                }
            }

            if (state == null || (state.Flags & ReplayEntityFlags.Stunned) == 0)
            {
                break;
            }
            firstStunned = frame.Time;
        }
        return firstStunned;
    }

    /// <summary>
    /// Writes the recorded render rotation to the BeetleRenderRotation transform; b is blended in
    /// only when its rotation is valid too, otherwise a's is held.
    /// </summary>
    private static void ApplyRecordedRenderRotation(PlaybackEntity entity, ReplayEntityState a, ReplayEntityState b, float alpha)
    {
        if (entity == null || entity.Root == null || !a.RenderRotationValid)
        {
            return;
        }

        try
        {
            BeetleRenderRotation renderRotation = entity.Root.GetComponentInChildren<BeetleRenderRotation>(true);
            if (renderRotation == null)
            {
                return;
            }

            Quaternion rotation = a.RenderRotation;
            if (b.RenderRotationValid)
            {
                rotation = Quaternion.Slerp(a.RenderRotation, b.RenderRotation, alpha);
            }

            renderRotation.transform.localRotation = rotation;
            renderRotation.SetVelocity(0f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows, sizes and hides the slippery decal from the SlipperyDecal extended flag. The visible
    /// size is the recorded size times the smaller of a grow-in eased from the first-seen time and
    /// a shrink-out eased toward the last-seen time. LastSlipperyDecalActive and
    /// LastSlipperyDecalSize remember what was applied, so UpdateDecalSize runs only on a change.
    /// </summary>
    private void ApplySlipperyDecal(PlaybackEntity entity, float size, ReplayExtendedFlags flags)
    {
        try
        {
            SlipperyDecal decal = entity.Root.GetComponentInChildren<SlipperyDecal>(true);
            if (decal == null)
            {
                return;
            }

            bool active = (flags & ReplayExtendedFlags.SlipperyDecal) != 0;
            if (!active)
            {
                // The projector is disabled only on the active-to-inactive edge; resetting the
                // size to NaN makes the next activation always push a size.
                if (entity.LastSlipperyDecalActive && decal.decalProjector != null)
                {
                    decal.decalProjector.enabled = false;
                }
                entity.LastSlipperyDecalActive = false;
                entity.LastSlipperyDecalSize = float.NaN;
                return;
            }

            // Floors of 0.01 keep the size positive and stop the progress division below from
            // dividing by zero.
            float desiredSize = Mathf.Max(0.01f, size);
            float tween = 1f;
            float tweenDuration = Mathf.Max(0.01f, decal.scaleTweenDuration);
            float enabledAt;
            // Grow-in progress is time since first seen over the duration, clamped to 0..1 and
            // passed through the decal's ease.
            if (_slipperyFirstSeenTimes.TryGetValue(entity.Descriptor.ReplayId, out enabledAt))
            {
                tween = Mathf.Min(tween, SpleenExt.GetEase(Mathf.Clamp01((CurrentTime - enabledAt) / tweenDuration), decal.scaleTweenEase));
            }
            float disabledAt;
            // Shrink-out progress is time left until last seen over the duration, reaching 0 at
            // disabledAt. E.g. duration 0.5 and 0.25 s left gives 0.5 before easing.
            if (_slipperyLastSeenTimes.TryGetValue(entity.Descriptor.ReplayId, out disabledAt))
            {
                tween = Mathf.Min(tween, SpleenExt.GetEase(Mathf.Clamp01((disabledAt - CurrentTime) / tweenDuration), decal.scaleTweenEase));
            }
            // E.g. desired size 2 with tween 0.5 gives 1; the 0.001 floor keeps a tiny nonzero
            // size at tween 0.
            float visibleSize = Mathf.Max(0.001f, desiredSize * Mathf.Clamp01(tween));
            if (decal.decalProjector != null)
            {
                decal.decalProjector.gameObject.SetActive(true);
                decal.decalProjector.enabled = true;
            }
            // This write has its own try so a failure here still lets the size update below run.
            try
            {
                decal.DecalSize.m_InternalValue = visibleSize;
            }
            catch
            {
            }

            // Changes under 0.001 are ignored, so a steady size does not call UpdateDecalSize
            // every frame.
            if (!entity.LastSlipperyDecalActive ||
                float.IsNaN(entity.LastSlipperyDecalSize) ||
                Mathf.Abs(entity.LastSlipperyDecalSize - visibleSize) > 0.001f)
            {
                // After a reset the previous size passed in is 0.001, the same floor used for
                // visibleSize.
                float previous = float.IsNaN(entity.LastSlipperyDecalSize)
                    ? 0.001f
                    : entity.LastSlipperyDecalSize;
                decal.UpdateDecalSize(previous, visibleSize);
                entity.LastSlipperyDecalSize = visibleSize;
            }

            entity.LastSlipperyDecalActive = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts a projectile's visuals once: enables renderers, clears and enables trails, plays
    /// particle systems other than the projectile's destroy particles, and plays visual effects.
    /// Entities without the NetworkProjectile flag or component are left as they are.
    /// </summary>
    private static void ApplyProjectileVisuals(PlaybackEntity entity, ReplayExtendedFlags flags)
    {
        if ((flags & ReplayExtendedFlags.NetworkProjectile) == 0 || entity.ProjectileVisualsStarted)
        {
            return;
        }

        try
        {
            NetworkProjectile projectile = entity.Root.GetComponentInChildren<NetworkProjectile>(true);
            if (projectile == null)
            {
                return;
            }

            Renderer[] renderers = entity.Root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }
                renderers[i].gameObject.SetActive(true);
                renderers[i].enabled = true;
            }

            TrailRenderer[] trails = entity.Root.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++)
            {
                if (trails[i] == null)
                {
                    continue;
                }
                // Clearing drops existing trail points before the trail is enabled.
                trails[i].Clear();
                trails[i].enabled = true;
            }

            ParticleSystem[] particles = entity.Root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem particle = particles[i];
                // Particle systems listed as destroy particles are not started here.
                if (particle == null || IsDestroyParticle(projectile, particle))
                {
                    continue;
                }
                particle.Play(true);
            }

            VisualEffect[] visualEffects = entity.Root.GetComponentsInChildren<VisualEffect>(true);
            for (int i = 0; i < visualEffects.Length; i++)
            {
                if (visualEffects[i] == null)
                {
                    continue;
                }
                visualEffects[i].enabled = true;
                visualEffects[i].Play();
            }

            // Set only after every loop finishes; an exception leaves it false so the next call
            // retries.
            entity.ProjectileVisualsStarted = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows a rhino wall spike and recolors it with its target ball's material on every call, then
    /// starts its particles and visual effects once. It shares ProjectileVisualsStarted with
    /// ApplyProjectileVisuals as the once-only guard.
    /// </summary>
    private void ApplyRhinoWallSpikeVisuals(PlaybackEntity entity, ReplayEntityState state)
    {
        if (entity == null || entity.Root == null)
        {
            return;
        }

        try
        {
            RhinoBeetleBallSpike spike = entity.Root.GetComponentInChildren<RhinoBeetleBallSpike>(true);
            if (spike == null)
            {
                return;
            }

            Renderer[] renderers = entity.Root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
            }

            // Reapply the recorded target ball's material, since the ball may
            // respawn while the wall spike is already active.
            if (state != null && state.AbilityTargetReplayId >= 0 &&
                _statesA.TryGetValue(state.AbilityTargetReplayId, out ReplayEntityState targetState) &&
                _entities.TryGetValue(state.AbilityTargetReplayId, out PlaybackEntity target) &&
                target.Root != null)
            {
                DungBall ball = target.Root.GetComponent<DungBall>();
                // The target's BallSize from this frame's state A picks the material: 5 or more
                // selects ScoreableMat, lower selects DefaultMat.
                Material material = ball != null && ball.Data != null
                    ? (targetState.BallSize >= 5 ? ball.Data.ScoreableMat : ball.Data.DefaultMat)
                    : null;
                if (material != null)
                {
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        if (renderers[i] != null)
                        {
                            renderers[i].sharedMaterial = material;
                        }
                    }
                }
            }

            // Renderers and material are reapplied each call; only starting the effects is
            // guarded.
            if (entity.ProjectileVisualsStarted)
            {
                return;
            }

            // Unlike the projectile path, every particle system is played here, with no
            // destroy-particle check.
            ParticleSystem[] particles = entity.Root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                if (particles[i] != null)
                {
                    particles[i].Play(true);
                }
            }

            VisualEffect[] visualEffects = entity.Root.GetComponentsInChildren<VisualEffect>(true);
            for (int i = 0; i < visualEffects.Length; i++)
            {
                if (visualEffects[i] == null)
                {
                    continue;
                }
                visualEffects[i].enabled = true;
                visualEffects[i].Play();
            }

            entity.ProjectileVisualsStarted = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches by the underlying native Pointer, so two wrapper objects for one component compare
    /// equal. Returns false when the list is null or any error occurs.
    /// </summary>
    private static bool IsDestroyParticle(NetworkProjectile projectile, ParticleSystem particle)
    {
        try
        {
            if (projectile.destroyParticles == null)
            {
                return false;
            }
            for (int i = 0; i < projectile.destroyParticles.Count; i++)
            {
                ParticleSystem destroyParticle = projectile.destroyParticles[i];
                if (destroyParticle != null && destroyParticle.Pointer == particle.Pointer)
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Mirrors a ball's rolling effects from recorded flags. Rolling VFX are parameterized each
    /// frame, played on the edge into rolling, and stopped and reinitialized on the edge out. Mesh
    /// effect renderers show the blended effect strength, and RollingVisualsActive holds the
    /// previous rolling state for edge detection.
    /// </summary>
    private static void ApplyBallRollingVisuals(PlaybackEntity entity, DungBall ball, ReplayEntityState a, ReplayEntityState b, float alpha)
    {
        bool rolling = (a.ExtendedFlags & ReplayExtendedFlags.BallRolling) != 0;
        bool spawning = (a.ExtendedFlags & ReplayExtendedFlags.BallRollingSpawning) != 0;
        // Strength, velocity and effect rotation are interpolated between a and b; strength is
        // clamped to 0..1.
        float effectStrength = Mathf.Clamp01(Mathf.Lerp(a.EffectStrength, b.EffectStrength, alpha));
        Vector3 velocity = Vector3.Lerp(a.Velocity, b.Velocity, alpha);
        Quaternion rotation = Quaternion.Slerp(a.EffectRotation, b.EffectRotation, alpha);

        try
        {
            if (ball.meshEffectParent != null)
            {
                ball.meshEffectParent.rotation = rotation;
            }

            if (ball.rollingVFX != null)
            {
                for (int i = 0; i < ball.rollingVFX.Length; i++)
                {
                    VisualEffect vfx = ball.rollingVFX[i];
                    if (vfx == null)
                    {
                        continue;
                    }
                    vfx.enabled = rolling;
                    if (rolling)
                    {
                        vfx.SetBool("Spawning", spawning);
                        // SpawnRate is the interpolated speed; e.g. velocity (3,0,4) gives 5.
                        vfx.SetFloat("SpawnRate", velocity.magnitude);
                        vfx.SetBool("IsMax", ball.IsMaxSize);
                        // Play is called only on entering rolling, so a running effect is not
                        // restarted each frame.
                        if (!entity.RollingVisualsActive)
                        {
                            vfx.Play();
                        }
                    }
                    else if (entity.RollingVisualsActive)
                    {
                        // Stop and Reinit run once, on the first frame after rolling ends.
                        vfx.SetBool("Spawning", false);
                        vfx.Stop();
                        vfx.Reinit();
                    }
                }
            }

            if (ball.meshEffects != null)
            {
                for (int i = 0; i < ball.meshEffects.Length; i++)
                {
                    MeshRenderer renderer = ball.meshEffects[i];
                    if (renderer == null)
                    {
                        continue;
                    }

                    // Mesh effects show only while rolling with strength above 0.001.
                    renderer.enabled = rolling && effectStrength > 0.001f;
                    if (renderer.enabled)
                    {
                        // Prefers the ball's own effect material field, the gold one at max size,
                        // and falls back to the matching global material on ball.Data.
                        Material material = ball.IsMaxSize ? ball._effectMaterialGoldInstance : ball._effectMaterialInstance;
                        if (material == null && ball.Data != null)
                        {
                            material = ball.IsMaxSize
                                ? ball.Data.MeshEffectMaterialGoldGlobal
                                : ball.Data.MeshEffectMaterialGlobal;
                        }
                        if (material != null)
                        {
                            // When the ball.Data fallback is used, the blend value is written on
                            // that shared material object.
                            renderer.material = material;
                            material.SetFloat(DungBall.ShaderPropertyDecalBlend, effectStrength);
                        }
                    }
                }
            }

            // Stored only after both loops finish, so an exception keeps the previous state for
            // the next edge check.
            entity.RollingVisualsActive = rolling;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows or hides the Goliath's wall as visuals only. The prefab object is deactivated, the
    /// internal wall flag is written, the wall's collider is disabled, and the wall object is
    /// toggled with material tweens started on activation. While active, the Goliath's LateUpdate
    /// is called.
    /// </summary>
    private static void ApplyGoliathWall(PlaybackEntity entity, bool active)
    {
        try
        {
            BeetleClass_Goliath goliath = entity.Root.GetComponentInChildren<BeetleClass_Goliath>(true);
            if (goliath == null)
            {
                return;
            }

            if (goliath.wallPrefab != null)
            {
                goliath.wallPrefab.gameObject.SetActive(false);
            }
            try { goliath._isWall.m_InternalValue = active; } catch { }
            // Active reads ActiveWall, inactive reads _activeWall; with no wall found nothing
            // further changes.
            GoliathWall wall = active ? goliath.ActiveWall : goliath._activeWall;
            if (wall == null)
            {
                return;
            }

            // Hide the wall's collider and manage only the visual wall here.
            if (wall.col != null)
            {
                wall.col.enabled = false;
            }
            // Toggling only on change keeps ActivateMaterialTweens from restarting every frame.
            if (wall.gameObject.activeSelf != active)
            {
                wall.gameObject.SetActive(active);
                if (active)
                {
                    try
                    {
                        wall.ActivateMaterialTweens();
                    }
                    catch
                    {
                    }
                }
            }
            if (active)
            {
                // Reuse the Goliath's own placement routine for the active wall.
                try
                {
                    goliath.LateUpdate();
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds the Longhorn horns from the recorded ability state and target. Anchors are placed
    /// on either side of the target and DriveLonghornHorn moves the horns from a start time found
    /// in the recording. LastAbilityState, LastAbilityTarget and LastLonghornAlternate carry the
    /// previous call's values for change detection.
    /// </summary>
    private void ApplyLonghornAntennae(PlaybackEntity entity, ReplayEntityState state)
    {
        BeetleClass_Longhorn longhorn = null;
        try
        {
            longhorn = entity.Root.GetComponentInChildren<BeetleClass_Longhorn>(true);
        }
        catch
        {
        }
        if (longhorn == null)
        {
            return;
        }

        int abilityState = state.AbilityState;
        bool alternate = (state.ExtendedFlags & ReplayExtendedFlags.LonghornAlternateHorn) != 0;

        // Anchors must exist before their positions are written further down.
        EnsureLonghornAnchors(entity);

        LonghornHorn hornLeft = ResolveLonghornHorn(entity, longhorn, false);
        LonghornHorn hornRight = ResolveLonghornHorn(entity, longhorn, true);
        ResolveLonghornPresentation(entity, hornLeft, false);
        ResolveLonghornPresentation(entity, hornRight, true);

        // State 0 hides both lines and resets the travel duration to NaN so the next active state
        // recomputes it.
        if (abilityState == 0)
        {
            SetLonghornLineVisible(entity.LonghornLeftLine, false);
            SetLonghornLineVisible(entity.LonghornRightLine, false);
            entity.LastAbilityState = 0;
            entity.LastAbilityTarget = state.AbilityTargetReplayId;
            entity.LastLonghornAlternate = alternate;
            entity.LonghornTravelDuration = float.NaN;
            return;
        }

        // Re-aim at the recorded target ball's current position
        Vector3 target = state.EffectPosition;
        if (state.AbilityTargetReplayId >= 0 && _entities.TryGetValue(state.AbilityTargetReplayId, out PlaybackEntity targetEntity)
            && targetEntity.Root != null)
        {
            target = targetEntity.Root.transform.position;
        }
        // A target near the origin is treated as missing and replaced by a point 2 units ahead of
        // the beetle.
        if (target.sqrMagnitude < 0.0001f)
        {
            target = entity.Root.transform.position + entity.Root.transform.forward * 2f;
        }

        Vector3 toTarget = target - entity.Root.transform.position;
        // The spread direction comes from the left-to-right horn bases, else the horizontal
        // perpendicular of the target direction, else the root's right axis.
        Vector3 separationAxis = Vector3.zero;
        try
        {
            if (entity.LonghornLeftBase != null && entity.LonghornRightBase != null)
            {
                separationAxis = entity.LonghornRightBase.position - entity.LonghornLeftBase.position;
            }
        }
        catch
        {
        }
        if (separationAxis.sqrMagnitude < 0.0001f)
        {
            separationAxis = Vector3.Cross(
                Vector3.up,
                toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : entity.Root.transform.forward);
        }
        if (separationAxis.sqrMagnitude < 0.0001f)
        {
            separationAxis = entity.Root.transform.right;
        }
        if (abilityState == 4 && entity.ExtendedInitialized &&
            entity.LastAbilityState == 4 &&
            state.AbilityTargetReplayId == entity.LastAbilityTarget)
        {
            // Keep the known horn side for the rest of the same throw.
            alternate = entity.LastLonghornAlternate;
        }
        // Anchors sit half the pull separation to each side of the target, at least 0.03; e.g.
        // separation 0.4 puts them 0.2 either side.
        float virtualHornHalf = Mathf.Max(0.03f, longhorn.pullAntennaeSeparation * 0.5f);
        Vector3 axisStep = separationAxis.normalized * virtualHornHalf;
        entity.LonghornLeftAnchor.transform.position = target - axisStep;
        entity.LonghornRightAnchor.transform.position = target + axisStep;

        // A restart happens on first use or when state, target or horn side changes; going from 2
        // to 3 on the same target counts as continuous and keeps the start time and duration.
        bool restart = !entity.ExtendedInitialized || abilityState != entity.LastAbilityState ||
            state.AbilityTargetReplayId != entity.LastAbilityTarget || alternate != entity.LastLonghornAlternate;
        bool continuousStep = entity.ExtendedInitialized && entity.LastAbilityState == 2 &&
            abilityState == 3 &&
            state.AbilityTargetReplayId == entity.LastAbilityTarget;
        if (restart && !continuousStep)
        {
            entity.LonghornStateStartTime = FindAbilityStateStartTime(entity.Descriptor.ReplayId, abilityState);
            // Travel duration is distance over the matching speed: state 4 uses hornTravelSpeed,
            // state 1 pullHornTravelSpeed, others 0. E.g. 6 units at speed 12 gives 0.5 s.
            entity.LonghornTravelDuration = abilityState == 4
                ? toTarget.magnitude / Mathf.Max(0.01f, longhorn.hornTravelSpeed)
                : (abilityState == 1
                    ? toTarget.magnitude / Mathf.Max(0.01f, longhorn.pullHornTravelSpeed)
                    : 0f);
            SetLonghornLineVisible(entity.LonghornLeftLine, false);
            SetLonghornLineVisible(entity.LonghornRightLine, false);
        }
        // Fills a NaN start time or duration even when no restart was detected, such as a duration
        // reset by state 0.
        if (float.IsNaN(entity.LonghornStateStartTime))
        {
            entity.LonghornStateStartTime = FindAbilityStateStartTime(entity.Descriptor.ReplayId, abilityState);
        }
        if (float.IsNaN(entity.LonghornTravelDuration))
        {
            entity.LonghornTravelDuration = abilityState == 4
                ? toTarget.magnitude / Mathf.Max(0.01f, longhorn.hornTravelSpeed)
                : (abilityState == 1
                    ? toTarget.magnitude / Mathf.Max(0.01f, longhorn.pullHornTravelSpeed)
                    : 0f);
        }

        // Only state 1 passes a travel time; states 2 and 3 pass 0 and use the pull wobble
        // multiplier.
        if (abilityState >= 1 &&
            abilityState <= 3)
        {
            // Drive both horns together as one action.
            float travel = abilityState == 1
                ? entity.LonghornTravelDuration
                : 0f;
            float wobbleMultiplier = abilityState >= 2
                ? longhorn.pullAntennaeWobbleMult
                : 1f;
            DriveLonghornHorn(entity, hornLeft, entity.LonghornLeftAnchor.transform,
                travel, wobbleMultiplier, entity.LonghornStateStartTime, false, false);
            DriveLonghornHorn(entity, hornRight, entity.LonghornRightAnchor.transform,
                travel, wobbleMultiplier, entity.LonghornStateStartTime, true, false);
        }
        else if (abilityState == 4)
        {
            // State 4 drives one horn chosen by alternate and hides the other side's line.
            LonghornHorn throwingHorn = alternate ? hornRight : hornLeft;
            GameObject throwingAnchor = alternate ? entity.LonghornRightAnchor : entity.LonghornLeftAnchor;
            DriveLonghornHorn(entity, throwingHorn, throwingAnchor.transform, entity.LonghornTravelDuration, 1f,
                entity.LonghornStateStartTime, alternate, true);
            SetLonghornLineVisible(alternate ? entity.LonghornLeftLine : entity.LonghornRightLine, false);
        }
        entity.LastAbilityState = abilityState;
        entity.LastAbilityTarget = state.AbilityTargetReplayId;
        entity.LastLonghornAlternate = alternate;
    }

    /// <summary>
    /// Returns the left or right horn: the class field first, then from the hierarchy a lone horn,
    /// a horn whose name contains the side ignoring case, or the horn farthest along the root's
    /// right axis for right and least far for left. Returns null when none is found or on an error
    /// before any match.
    /// </summary>
    private static LonghornHorn ResolveLonghornHorn(PlaybackEntity entity, BeetleClass_Longhorn longhorn, bool right)
    {
        LonghornHorn horn = null;
        try
        {
            horn = right ? longhorn.hornLineRight : longhorn.hornLineLeft;
        }
        catch
        {
        }
        if (horn != null)
        {
            return horn;
        }

        try
        {
            // Fall back to the horns in the hierarchy, matched by name and then
            // by lateral position.
            LonghornHorn[] horns = entity.Root.GetComponentsInChildren<LonghornHorn>(true);
            if (horns == null || horns.Length == 0)
            {
                return null;
            }
            if (horns.Length == 1)
            {
                return horns[0];
            }
            // Substring match, so the first matching horn in hierarchy order wins.
            string sideToken = right ? "right" : "left";
            for (int i = 0; i < horns.Length; i++)
            {
                if (horns[i] != null && horns[i].name.IndexOf(sideToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return horns[i];
                }
            }

            Vector3 axis = entity.Root.transform.right;
            float best = right ? float.NegativeInfinity : float.PositiveInfinity;
            for (int i = 0; i < horns.Length; i++)
            {
                if (horns[i] == null)
                {
                    continue;
                }
                // side is the horn's offset projected on the root's right axis; e.g. offsets +0.2
                // and -0.2 give the first as right and the second as left.
                float side = Vector3.Dot(horns[i].transform.position - entity.Root.transform.position, axis);
                if ((right && side > best) || (!right && side < best))
                {
                    best = side;
                    horn = horns[i];
                }
            }
        }
        catch
        {
        }
        return horn;
    }
}
