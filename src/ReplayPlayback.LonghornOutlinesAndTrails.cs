/*
 * Drives the replay-time look and sound of playback entities. This covers longhorn horn lines,
 * bombardier charge visuals, scope model hiding, ball and team outlines, wing trails and wind, the
 * glide sound loop, and suppression of leftover effects. Per-entity results are cached on
 * PlaybackEntity fields (resolved lines and bones, Last* values, glide instance flags), so
 * repeated per-frame calls can skip work that has not changed. DriveLonghornHorn calls
 * ResolveLonghornPresentation before drawing. SyncReplayGlideLoop decides when
 * StartReplayGlideLoop and StopReplayGlideLoop run, and those two agree, through
 * ReplayGlideUsesEmitter, on how an instance must be torn down. Most engine access sits in
 * try/catch blocks that swallow failures, so one broken component does not stop the rest of the
 * pass.
 */
using System;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppFMOD.Studio;
using Il2CppFMODUnity;
using Il2CppHighlightPlus;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2Cpp;
using Color = UnityEngine.Color;
using Component = UnityEngine.Component;
using HideFlags = UnityEngine.HideFlags;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Texture2D = UnityEngine.Texture2D;
using TextureFormat = UnityEngine.TextureFormat;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Slider = UnityEngine.UI.Slider;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Fills in the cached line and base bone for one side, keeping any value already cached and
    /// searching only for missing ones. Line sources are tried in order: the horn's _line field, a
    /// LineRenderer on the horn, one in its children (inactive included), then a newly built line.
    /// Results are written back only at the end, so an exception leaves the entity's cached fields
    /// as they were.
    /// </summary>
    private static void ResolveLonghornPresentation(PlaybackEntity entity, LonghornHorn horn, bool right)
    {
        if (entity == null || entity.Root == null)
        {
            return;
        }

        try
        {
            var line = right ? entity.LonghornRightLine : entity.LonghornLeftLine;
            var baseBone = right ? entity.LonghornRightBase : entity.LonghornLeftBase;

            if (horn != null)
            {
                if (line == null)
                {
                    // The field read has its own guard so that a failure here still lets the
                    // component searches below run.
                    try { line = horn._line; } catch { }
                    if (line == null)
                    {
                        line = horn.GetComponent<LineRenderer>();
                    }
                    if (line == null)
                    {
                        line = horn.GetComponentInChildren<LineRenderer>(true);
                    }
                }
                // The horn's own bone is used only when nothing is cached, so a bone found earlier
                // is kept.
                try { if (baseBone == null) baseBone = horn.hornBaseBone; } catch { }
            }

            if (baseBone == null)
            {
                // Falls back to a name-scored search under the entity root when the horn gives no
                // bone.
                baseBone = FindLonghornBaseBone(entity.Root.transform, right);
            }
            if (baseBone == null && horn != null)
            {
                baseBone = horn.transform;
            }
            if (baseBone == null)
            {
                // The root was checked non-null on entry, so after this step baseBone cannot be
                // null.
                baseBone = entity.Root.transform;
            }

            if (line == null)
            {
                // The new GameObject is hidden and never saved, and it is parented under the entity
                // root so it goes away with that root.
                var lineObject = new GameObject(right ? "Replay_Longhorn_Right_Line" : "Replay_Longhorn_Left_Line");
                lineObject.hideFlags = HideFlags.HideAndDontSave;
                lineObject.transform.SetParent(entity.Root.transform, false);
                line = lineObject.AddComponent<LineRenderer>();
                // The copied settings make the new line match an existing line renderer on the
                // same entity.
                var template = entity.Root.GetComponentInChildren<LineRenderer>(true);
                if (template != null)
                {
                    line.sharedMaterial = template.sharedMaterial;
                    line.widthMultiplier = template.widthMultiplier;
                    line.widthCurve = template.widthCurve;
                    line.colorGradient = template.colorGradient;
                    line.textureMode = template.textureMode;
                    line.alignment = template.alignment;
                    line.numCornerVertices = template.numCornerVertices;
                    line.numCapVertices = template.numCapVertices;
                }
                // With no template (the first line found may be the new line itself), or one with
                // zero width, the line gets explicit tapered widths so it stays visible.
                if (template == null || template == line || line.widthMultiplier <= 0.0001f)
                {
                    line.startWidth = 0.045f;
                    line.endWidth = 0.018f;
                }
            }

            // World space is required because DriveLonghornHorn writes world positions taken from
            // the bone and target transforms.
            line.useWorldSpace = true;
            line.forceRenderingOff = false;
            // The fallback material is built once per entity and shared by both sides, trying URP
            // Unlit first and then Sprites/Default. If neither shader exists, the line keeps no
            // material.
            if (line.sharedMaterial == null)
            {
                if (entity.LonghornFallbackMaterial == null)
                {
                    var shader = Shader.Find("Universal Render Pipeline/Unlit");
                    if (shader == null)
                    {
                        shader = Shader.Find("Sprites/Default");
                    }
                    if (shader != null)
                    {
                        entity.LonghornFallbackMaterial = new Material(shader);
                        entity.LonghornFallbackMaterial.hideFlags = HideFlags.HideAndDontSave;
                        entity.LonghornFallbackMaterial.color = new Color(0.080f, 0.045f, 0.025f, 1f);
                    }
                }
                if (entity.LonghornFallbackMaterial != null)
                {
                    line.sharedMaterial = entity.LonghornFallbackMaterial;
                }
            }

            // Cache the results per side so later frames skip the searches above.
            if (right)
            {
                entity.LonghornRightLine = line;
                entity.LonghornRightBase = baseBone;
            }
            else
            {
                entity.LonghornLeftLine = line;
                entity.LonghornLeftBase = baseBone;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scores every transform whose lowercased name contains "anten" or "horn" and returns the
    /// highest. A base/root name adds 30, an "anten" name adds 20, a matching side adds 50, and the
    /// opposite side subtracts 80. Example for right=true: "antenna_base_r" scores 30+20+50=100,
    /// and "horn_l" scores -80. Returns null when no name qualifies.
    /// </summary>
    private static Transform FindLonghornBaseBone(Transform root, bool right)
    {
        if (root == null)
        {
            return null;
        }

        Transform best = null;
        // Starting at int.MinValue means any candidate is accepted, so an opposite-side bone is
        // still returned when it is the only match.
        var bestScore = int.MinValue;
        try
        {
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child == null)
                {
                    continue;
                }
                var name = (child.name ?? string.Empty).ToLowerInvariant();
                if (name.IndexOf("anten") < 0 && name.IndexOf("horn") < 0)
                {
                    continue;
                }
                // Side markers are "right"/"left", a "_r"/".r" (or "_l"/".l") suffix, or a
                // space-separated " r " or " l ".
                var isRight = name.Contains("right") || name.EndsWith("_r") || name.EndsWith(".r") || name.Contains(" r ");
                var isLeft = name.Contains("left") || name.EndsWith("_l") || name.EndsWith(".l") || name.Contains(" l ");
                var score = 0;
                if (name.Contains("base") || name.Contains("root")) score += 30;
                if (name.Contains("anten")) score += 20;
                if ((right && isRight) || (!right && isLeft))
                {
                    score += 50;
                }
                if ((right && isLeft) || (!right && isRight))
                {
                    score -= 80;
                }
                // The strict comparison keeps the first transform found when scores tie.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = child;
                }
            }
        }
        catch { }
        // If the walk throws partway, the best match found so far is still returned.
        return best;
    }

    /// <summary>
    /// Showing reactivates the GameObject if needed. Hiding leaves the GameObject active but
    /// disables the renderer, forces rendering off and drops all points.
    /// </summary>
    private static void SetLonghornLineVisible(LineRenderer line, bool visible)
    {
        if (line == null)
        {
            return;
        }
        try
        {
            if (visible && !line.gameObject.activeSelf)
            {
                line.gameObject.SetActive(true);
            }
            line.forceRenderingOff = !visible;
            line.enabled = visible;
            if (!visible)
            {
                line.positionCount = 0;
            }
        }
        catch { }
    }

    /// <summary>
    /// Draws one horn for the current frame. The tip extends from the base bone toward the target
    /// over travelTime, measured from stateStartTime. The line is a curve of evenly spaced points
    /// whose inner points wobble and sag, and both effects fade to zero at the two ends. With
    /// settledTether, once the horn is fully extended, wobble and sag ease down over 0.22 seconds.
    /// </summary>
    private void DriveLonghornHorn(
        PlaybackEntity entity,
        LonghornHorn horn,
        Transform target,
        float travelTime,
        float wobbleMultiplier,
        float stateStartTime,
        bool right,
        bool settledTether)
    {
        if (entity == null || target == null)
        {
            return;
        }

        // Must run first, because the cached line and bone read on the next lines are filled in
        // there.
        ResolveLonghornPresentation(entity, horn, right);
        var line = right ? entity.LonghornRightLine : entity.LonghornLeftLine;
        var baseBone = right ? entity.LonghornRightBase : entity.LonghornLeftBase;
        if (line == null || baseBone == null)
        {
            return;
        }

        try
        {
            SetLonghornLineVisible(line, true);
            line.enabled = true;
            line.useWorldSpace = true;

            // The point count defaults to 24, and any value the horn supplies is clamped to
            // 8..128.
            var resolution = 24;
            try
            {
                if (horn != null)
                {
                    resolution = Mathf.Clamp(horn.resolution, 8, 128);
                }
            }
            catch { }
            line.positionCount = resolution;

            var start = baseBone.position;
            // Elapsed time is clamped at zero, so a start time later than CurrentTime gives
            // progress 0 rather than a negative value.
            var elapsed = Mathf.Max(0f, CurrentTime - stateStartTime);
            // A travelTime near zero counts as instant extension. Example: travelTime 0.5 and
            // elapsed 0.2 give progress 0.4, so the tip sits 40% of the way to the target.
            var progress = travelTime <= 0.0001f ? 1f : Mathf.Clamp01(elapsed / travelTime);
            var end = Vector3.Lerp(start, target.position, progress);
            var delta = end - start;
            // When the tip still coincides with the base (progress 0), the root's forward
            // direction stands in for the missing line direction.
            var forward = delta.sqrMagnitude > 0.000001f ? delta.normalized : entity.Root.transform.forward;
            // Lateral and vertical form a frame perpendicular to the line. If the line runs
            // parallel to the root's up axis, the cross product vanishes and the root's right axis
            // is used instead.
            var lateral = Vector3.Cross(forward, entity.Root.transform.up);
            if (lateral.sqrMagnitude < 0.000001f)
            {
                lateral = entity.Root.transform.right;
            }
            lateral.Normalize();
            var vertical = Vector3.Cross(forward, lateral).normalized;
            var length = delta.magnitude;
            var wobble = 0.035f;
            try
            {
                if (horn != null)
                {
                    wobble = Mathf.Max(0.005f, horn.wobble);
                }
            }
            catch { }
            // Example: travelTime 0.5 and elapsed 0.61 give a blend of 0.11/0.22 = 0.5. Wobble is
            // then min(wobble, 0.055) times 0.56, and sag drops to 0.03.
            var tetherBlend = settledTether && progress >= 1f ? Mathf.Clamp01((elapsed - travelTime) / 0.22f) : 0f;
            var effectiveWobble = settledTether
                ? (Mathf.Min(wobble, 0.055f) * Mathf.Lerp(1f, 0.12f, tetherBlend))
                : wobble;
            var wobbleRate = settledTether ? 4f : 8f;
            var sag = settledTether ? Mathf.Lerp(0.045f, 0.015f, tetherBlend) : 0.08f;

            for (var i = 0; i < resolution; i++)
            {
                var t = resolution <= 1 ? 1f : (float)i / (resolution - 1);
                var point = Vector3.Lerp(start, end, t);
                // The first and last points are left unmodified so the line stays attached at the
                // base and the tip. A zero-length line gets no offsets at all.
                if (i > 0 && i < resolution - 1 && delta.sqrMagnitude > 0.000001f)
                {
                    // sin(t*pi) is 0 at both ends and 1 at the middle, so offsets are largest
                    // mid-line.
                    var curve = Mathf.Sin(t * Mathf.PI);
                    // The phase advances with time and along the line. The 1.7 offset on the right
                    // side keeps the two horns from moving in step.
                    var phase = (CurrentTime * wobbleRate) + (t * 13f) + (right ? 1.7f : 0f);
                    // The 0.73 factor gives the vertical swing a different rate from the lateral
                    // one, so the motion does not repeat as a simple circle.
                    var offset = lateral * Mathf.Sin(phase) + vertical * Mathf.Cos(phase * 0.73f);
                    // Sag grows with length but is capped. Example: length 4 and sag 0.08 give
                    // 0.32, under the 0.45 cap, so the middle point drops 0.32.
                    var limitedSag = Mathf.Min(
                        settledTether ? 0.18f : 0.45f,
                        length * sag) * curve;
                    // A negative wobbleMultiplier is treated as zero rather than inverting the
                    // wobble.
                    point += offset * effectiveWobble * Mathf.Max(0f, wobbleMultiplier) * curve;
                    // Sag uses world up, so it droops toward the ground whatever the beetle's
                    // orientation.
                    point -= Vector3.up * limitedSag;
                }
                line.SetPosition(i, point);
            }
        }
        catch (Exception error)
        {
            // On any failure the line is hidden and a warning is logged. The next call tries again
            // from the start.
            SetLonghornLineVisible(line, false);
            MelonLogger.Warning("Longhorn replay line could not be driven: " + error.Message);
        }
    }

    /// <summary>
    /// Walks backward from the current frame while this entity's recorded AbilityState equals the
    /// requested state, and returns the time of the earliest frame in that unbroken run. The walk
    /// stops at the first frame where the entity is missing or in another state. Example: frames at
    /// 1.0, 1.1 and 1.2 with states 0, 3, 3, current index 2 and state 3 return 1.1. Missing data
    /// or state 0 returns CurrentTime.
    /// </summary>
    private float FindAbilityStateStartTime(int replayId, int abilityState)
    {
        if (_data == null || _data.Frames.Count == 0 || abilityState == 0)
        {
            return CurrentTime;
        }

        // The index is clamped so an out-of-range frame index cannot cause an out-of-range read.
        var index = Mathf.Clamp(_frameIndex, 0, _data.Frames.Count - 1);
        var startTime = _data.Frames[index].Time;
        for (var i = index; i >= 0; i--)
        {
            var frame = _data.Frames[i];
            ReplayEntityState entityState = null;
            for (var entityIndex = 0; entityIndex < frame.Entities.Count; entityIndex++)
            {
                if (frame.Entities[entityIndex].ReplayId == replayId)
                {
                    entityState = frame.Entities[entityIndex];
                    break;
                }
            }

            if (entityState == null || entityState.AbilityState != abilityState)
            {
                break;
            }

            startTime = frame.Time;
        }

        return startTime;
    }

    /// <summary>
    /// Lazily creates the two hidden target objects, once each, then reuses them. Unlike the horn
    /// lines, they are not parented under the entity root.
    /// </summary>
    private static void EnsureLonghornAnchors(PlaybackEntity entity)
    {
        if (entity.LonghornLeftAnchor == null)
        {
            entity.LonghornLeftAnchor = new GameObject("Replay_Longhorn_Left_Target");
            entity.LonghornLeftAnchor.hideFlags = HideFlags.HideAndDontSave;
        }

        if (entity.LonghornRightAnchor == null)
        {
            entity.LonghornRightAnchor = new GameObject("Replay_Longhorn_Right_Target");
            entity.LonghornRightAnchor.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    /// <summary>
    /// Enables the charging effect from the recorded flag and scales it between the component's min
    /// and max by strength, clamped to 0..1. Progress visuals update only when AbilityState
    /// changes.
    /// </summary>
    private static void ApplyBombardierCharge(PlaybackEntity entity, ReplayEntityState state, float strength)
    {
        try
        {
            var bombardier = entity.Root.GetComponentInChildren<BeetleClass_Bombardier>(true);
            if (bombardier == null)
            {
                return;
            }

            var charging = (state.ExtendedFlags & ReplayExtendedFlags.BombardierCharging) != 0;
            if (bombardier.chargingEffect != null)
            {
                bombardier.chargingEffect.enabled = charging;
                if (charging)
                {
                    var scale = Mathf.Lerp(bombardier.chargingEffectScaleMin, bombardier.chargingEffectScaleMax, Mathf.Clamp01(strength));
                    bombardier.chargingEffect.transform.localScale = Vector3.one * scale;
                }
            }

            if (state.AbilityState != entity.LastBombardierCharge)
            {
                // int.MinValue marks "not yet applied", so the first call passes the current state
                // as both previous and new.
                int previous = entity.LastBombardierCharge == int.MinValue ? state.AbilityState : entity.LastBombardierCharge;
                try
                {
                    bombardier.UpdateChargeProgressVisuals(previous, state.AbilityState);
                }
                catch
                {
                }
                // The state is recorded even if the visuals call threw, so a failing call is not
                // retried every frame.
                entity.LastBombardierCharge = state.AbilityState;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Skips work when already in the requested state. Unhiding restores each renderer's saved
    /// enabled flag, taken from ScopedRendererDefaults at the same index, rather than forcing it
    /// on.
    /// </summary>
    private static void SetScopeModelHidden(PlaybackEntity entity, bool hidden)
    {
        if (entity.ScopeHidden == hidden)
        {
            return;
        }

        for (var i = 0; i < entity.ScopedRenderers.Count; i++)
        {
            var renderer = entity.ScopedRenderers[i];
            if (renderer == null)
            {
                continue;
            }
            renderer.enabled = !hidden && entity.ScopedRendererDefaults[i];
        }
        entity.ScopeHidden = hidden;
    }

    /// <summary>
    /// Turns each ball's outline on only while chroma mode is enabled and map geometry blocks the
    /// camera's view of it. LastBallOutlineState caches 1 (on) or 0 (off) so outline calls happen
    /// only on a change.
    /// </summary>
    private void RefreshBallOutlines()
    {
        foreach (var entity in _entities.Values)
        {
            if (entity.Root == null || entity.Descriptor.Kind != ReplayEntityKind.Ball)
            {
                continue;
            }

            try
            {
                var ball = entity.Root.GetComponent<DungBall>();
                if (ball == null)
                {
                    continue;
                }
                // An inactive ball has its outline switched off only if it was on, and is then
                // recorded as off.
                if (!entity.Root.activeInHierarchy)
                {
                    if (entity.LastBallOutlineState == 1)
                    {
                        ball.SetOutlineEnabled(false);
                    }
                    entity.LastBallOutlineState = 0;
                    continue;
                }
                var occluded = _chroma.Enabled && IsBallOccludedByMap(ball);
                var state = occluded ? 1 : 0;
                if (entity.LastBallOutlineState == state)
                {
                    continue;
                }
                if (occluded)
                {
                    // The outline effect is refreshed before being enabled.
                    ball.RefreshOutlineEffect();
                }
                ball.SetOutlineEnabled(occluded);
                entity.LastBallOutlineState = state;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Shows a team-coloured outline on each beetle in team 1 or 2 when the setting is on, the
    /// beetle is active and it is not hidden in earth-boring transit. Cached values skip redundant
    /// work only while the live component still matches them.
    /// </summary>
    private void RefreshPlayerTeamOutlines()
    {
        foreach (var entity in _entities.Values)
        {
            if (entity.Root == null || entity.Descriptor.Kind != ReplayEntityKind.Beetle)
            {
                continue;
            }
            try
            {
                var beetle = entity.Root.GetComponent<BeetleActor>();
                var effects = beetle != null ? beetle.EffectsController : null;
                if (effects == null)
                {
                    continue;
                }

                // Team 0 is used when no current state exists, which keeps the outline hidden.
                var team = TryGetCurrentState(entity.Descriptor.ReplayId, out var state) ? state.Team : 0;
                // With swapped name colours, teams 1 and 2 are exchanged so the outline follows
                // the swapped display colours.
                if (_playerNameColoursSwapped)
                {
                    if (team == 1) team = 2;
                    else if (team == 2) team = 1;
                }
                var visible = _showPlayerTeamOutlines && !entity.EarthBoringTransitHidden && entity.Root.activeInHierarchy && (team == 1 || team == 2);

                // If the controller has no highlight effect, it is asked to refresh first. Failing
                // that, one is taken from the beetle's children and stored back on the controller.
                if (effects._highlightEffect == null)
                {
                    effects.RefreshHighlightEffectTeam();
                }
                if (effects._highlightEffect == null)
                {
                    effects._highlightEffect = entity.Root.GetComponentInChildren<HighlightEffect>(true);
                }
                var outline = effects._highlightEffect;

                // Checks the component itself, so an outline changed elsewhere is reapplied even
                // when the cached values match.
                var current = outline != null &&
                              outline.enabled == visible &&
                              (!visible || outline.highlighted);
                if (entity.LastPlayerOutlineEnabled == visible &&
                    entity.LastPlayerOutlineTeam == team &&
                    current)
                {
                    continue;
                }

                if (outline != null)
                {
                    if (visible)
                    {
                        // Team 1 gets the blue spectating profile and team 2 gets the red one.
                        var profile = team == 1
                            ? effects.highlightProfileBlueSpectating
                            : effects.highlightProfileRedSpectating;
                        outline.enabled = true;
                        outline.SetTarget(beetle.transform);
                        if (profile != null)
                        {
                            outline.ProfileLoad(profile);
                        }
                        if (effects.colourData != null)
                        {
                            outline.outlineColor = effects.colourData.GetTeamColour((TeamType)team);
                        }
                        outline.Refresh(true);
                        outline.SetHighlighted(true);
                    }
                    else
                    {
                        outline.SetHighlighted(false);
                        outline.enabled = false;
                    }
                }
                // The cache is updated even when no outline exists. In that case `current` stays
                // false, so the next call tries again.
                entity.LastPlayerOutlineEnabled = visible;
                entity.LastPlayerOutlineTeam = team;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Casts a ray from the camera toward the centre of the ball's renderer bounds, or toward the
    /// ball's transform when it has no renderer. The ray is 0.03 shorter than the distance so it
    /// stops just before the target, and triggers are ignored. A distance of 0.05 or less counts as
    /// not occluded. Any hit that is not a beetle, a ball or the spectator hierarchy counts as map
    /// occlusion.
    /// </summary>
    private bool IsBallOccludedByMap(DungBall ball)
    {
        if (_camera == null || ball == null)
        {
            return false;
        }

        var target = ball.transform.position;
        try
        {
            var renderer = ball.GetComponentInChildren<Renderer>(true);
            if (renderer != null)
            {
                target = renderer.bounds.center;
            }
        }
        catch { }

        var origin = _camera.transform.position;
        var delta = target - origin;
        var distance = delta.magnitude;
        if (distance <= 0.05f)
        {
            return false;
        }

        if (!Physics.Raycast(
                origin,
                delta / distance,
                out var hit,
                Mathf.Max(0f, distance - 0.03f),
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        var collider = hit.collider;
        if (collider == null)
        {
            return false;
        }
        var hitTransform = collider.transform;
        if (hitTransform == null)
        {
            return false;
        }

        // The ball cannot occlude itself or another visible playback item.
        if (hitTransform.GetComponentInParent<BeetleActor>() != null)
        {
            return false;
        }
        if (hitTransform.GetComponentInParent<DungBall>() != null)
        {
            return false;
        }
        if (_spectatorRoot != null &&
            (hitTransform == _spectatorRoot.transform || hitTransform.IsChildOf(_spectatorRoot.transform)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fluttering takes precedence: the glide trail is active only while gliding without
    /// fluttering. Each step has its own guard so one failure does not block the rest. Returns true
    /// if any trail or effect object was present to update.
    /// </summary>
    private static bool ApplyReplayWingTrailState(BeetleEffectsController effects, bool gliding, bool fluttering)
    {
        if (effects == null)
        {
            return false;
        }

        var glideTrailActive = gliding && !fluttering;
        var flutterTrailActive = fluttering;
        var changed = false;

        try
        {
            effects._glideTrailsActive.m_InternalValue = glideTrailActive;
        }
        catch
        {
        }

        try
        {
            effects._flutterTrailsActive.m_InternalValue = flutterTrailActive;
        }
        catch
        {
        }

        try
        {
            var left = effects._glideTrailL;
            var right = effects._glideTrailR;
            // Both trail renderers are shared by the two modes, so they emit while either is
            // active and are cleared only when both are off.
            var active = glideTrailActive || flutterTrailActive;
            if (left != null)
            {
                changed = true;
                left.enabled = true;
                left.emitting = active;
                if (!active)
                {
                    left.Clear();
                }
            }
            if (right != null)
            {
                changed = true;
                right.enabled = true;
                right.emitting = active;
                if (!active)
                {
                    right.Clear();
                }
            }
        }
        catch
        {
        }

        try { changed |= SetReplayWingVfx(effects._glideEffectL, glideTrailActive); } catch { }
        try { changed |= SetReplayWingVfx(effects._glideEffectR, glideTrailActive); } catch { }
        try { changed |= SetReplayWingVfx(effects._flutterEffectL, flutterTrailActive); } catch { }
        try { changed |= SetReplayWingVfx(effects._flutterEffectR, flutterTrailActive); } catch { }
        return changed;
    }

    /// <summary>
    /// Starting reinitialises before Play so the effect begins fresh. Stopping calls Stop and then
    /// Reinit, which discards live particles, before disabling. Returns true for any non-null
    /// effect, even if those calls threw.
    /// </summary>
    private static bool SetReplayWingVfx(UnityEngine.VFX.VisualEffect effect, bool active)
    {
        if (effect == null)
        {
            return false;
        }

        try
        {
            if (active)
            {
                effect.enabled = true;
                effect.Reinit();
                effect.Play();
            }
            else
            {
                effect.Stop();
                effect.Reinit();
                effect.enabled = false;
            }
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Keeps the wind aura enabled and feeds the beetle's velocity to the wind effect. While
    /// headbutting, a speed under WindThreshold+0.05 is replaced by the beetle's forward direction
    /// at that speed. Example: a threshold of 2 and a speed of 1 become forward*2.05. The check
    /// compares squared lengths.
    /// </summary>
    private static void UpdateReplayWindEffect(BeetleActor beetle, Vector3 velocity, bool headbutting)
    {
        if (beetle == null || beetle.EffectsController == null)
        {
            return;
        }
        var effects = beetle.EffectsController;

        try
        {
            if (effects._windAuraEffect != null)
            {
                effects._windAuraEffect.enabled = true;
            }
            if (headbutting && effects.data != null)
            {
                var minimumMagnitude = effects.data.WindThreshold + 0.05f;
                if (velocity.sqrMagnitude < minimumMagnitude * minimumMagnitude)
                {
                    velocity = beetle.transform.forward * minimumMagnitude;
                }
            }
            effects.UpdateWindEffect(velocity, beetle.transform.position, 0f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps one glide sound instance per entity in step with shouldPlay. The loop is restarted
    /// when the instance is invalid, stopped or stopping, or when querying it throws. While it
    /// plays, its pause state, 3D position and speed parameter are synced every call.
    /// </summary>
    private void SyncReplayGlideLoop(PlaybackEntity entity, BeetleActor beetle, bool shouldPlay, Vector3 velocity)
    {
        if (entity == null || entity.Root == null || beetle == null)
        {
            return;
        }

        if (beetle.LoopingSounds != null)
        {
            entity.GlideLoop = beetle.LoopingSounds.glideLoop;
        }

        if (!shouldPlay)
        {
            if (entity.GlideSoundPlaying || entity.ReplayGlideInstanceValid)
            {
                StopReplayGlideLoop(entity);
            }
            entity.GlideSoundPlaying = false;
            return;
        }

        // The wanted state is recorded before checking the emitter, so it stays true even when no
        // glide emitter exists.
        entity.GlideSoundPlaying = true;
        if (entity.GlideLoop == null)
        {
            return;
        }
        var start = !entity.ReplayGlideInstanceValid;
        PLAYBACK_STATE state = default;
        if (!start)
        {
            try
            {
                if (!entity.ReplayGlideInstance.isValid())
                {
                    start = true;
                }
                else
                {
                    entity.ReplayGlideInstance.getPlaybackState(ref state);
                    start = state == PLAYBACK_STATE.STOPPED || state == PLAYBACK_STATE.STOPPING;
                }
            }
            catch
            {
                start = true;
            }
        }
        if (start)
        {
            StartReplayGlideLoop(entity, IsPaused);
        }
        if (!entity.ReplayGlideInstanceValid)
        {
            return;
        }

        try
        {
            if (entity.ReplayGlidePaused != IsPaused)
            {
                entity.ReplayGlideInstance.setPaused(IsPaused);
                entity.ReplayGlidePaused = IsPaused;
            }
            entity.ReplayGlideInstance.set3DAttributes(RuntimeUtils.To3DAttributes(entity.Root.transform.position));
            var maximumSpeed = 1f;
            try
            {
                maximumSpeed = beetle.Stats.GlideSpeed;
            }
            catch
            {
            }
            // Speed is scaled by 0.28 relative to the beetle's GlideSpeed, or 1 if stats cannot be
            // read, and is not capped above. Example: speed 10 with GlideSpeed 7 gives 0.4.
            var normalisedGlideSpeed = maximumSpeed > 0.001f
                ? Mathf.Max(0f, velocity.magnitude * 0.28f / maximumSpeed)
                : 0f;
            var parameter = beetle.LoopingSounds != null ? beetle.LoopingSounds.glideLoopParam : string.Empty;
            if (!string.IsNullOrEmpty(parameter))
            {
                entity.ReplayGlideInstance.setParameterByName(parameter, normalisedGlideSpeed, false);
            }
        }
        catch
        {
            // After a failure the instance is stopped but GlideSoundPlaying stays true. Because
            // the instance is then marked invalid, the next call starts a new one.
            StopReplayGlideLoop(entity);
            entity.GlideSoundPlaying = true;
        }
    }

    /// <summary>
    /// Stops any existing instance first, then tries a direct FMOD instance positioned before it
    /// starts. If that instance is invalid or throws, the emitter is played and its own instance is
    /// borrowed. ReplayGlideUsesEmitter records which path won, so StopReplayGlideLoop tears it
    /// down the matching way. Success and failure are each logged only once per playback object.
    /// </summary>
    private void StartReplayGlideLoop(PlaybackEntity entity, bool paused)
    {
        if (entity == null || entity.GlideLoop == null || entity.Root == null)
        {
            return;
        }

        StopReplayGlideLoop(entity);

        try
        {
            entity.ReplayGlideInstance = RuntimeManager.CreateInstance(entity.GlideLoop.EventReference);
            entity.ReplayGlideInstance.set3DAttributes(RuntimeUtils.To3DAttributes(entity.Root.transform.position));
            entity.ReplayGlideInstance.start();
            entity.ReplayGlideInstance.setPaused(paused);
            entity.ReplayGlideInstanceValid = entity.ReplayGlideInstance.isValid();
            entity.ReplayGlideUsesEmitter = false;
            entity.ReplayGlidePaused = paused;
            if (entity.ReplayGlideInstanceValid)
            {
                if (!_reportedGlideLoopStart)
                {
                    _reportedGlideLoopStart = true;
                    MelonLogger.Msg("Replay glide loop started through a direct native FMOD instance.");
                }
                return;
            }
        }
        catch
        {
        }

        try
        {
            entity.GlideLoop.enabled = true;
            entity.GlideLoop.Play();
            entity.ReplayGlideInstance = entity.GlideLoop.EventInstance;
            entity.ReplayGlideInstanceValid = entity.ReplayGlideInstance.isValid();
            entity.ReplayGlideUsesEmitter = entity.ReplayGlideInstanceValid;
            if (entity.ReplayGlideInstanceValid)
            {
                entity.ReplayGlideInstance.set3DAttributes(RuntimeUtils.To3DAttributes(entity.Root.transform.position));
                entity.ReplayGlideInstance.setPaused(paused);
            }
            entity.ReplayGlidePaused = paused;
            if (entity.ReplayGlideInstanceValid && !_reportedGlideLoopStart)
            {
                _reportedGlideLoopStart = true;
                MelonLogger.Msg("Replay glide loop started through the native emitter fallback.");
            }
        }
        catch
        {
            entity.ReplayGlideInstanceValid = false;
            entity.ReplayGlideUsesEmitter = false;
            entity.ReplayGlidePaused = false;
        }
        if (!entity.ReplayGlideInstanceValid && !_reportedGlideLoopFailure)
        {
            _reportedGlideLoopFailure = true;
            MelonLogger.Warning("Replay glide state was present, but its native FMOD event could not be started.");
        }
    }

    /// <summary>
    /// A direct instance is stopped, with fadeout when the emitter allows it, and then released. An
    /// emitter-owned instance is stopped through the emitter instead. The flags are cleared even if
    /// stopping throws. With no valid instance, the emitter is still stopped in case it is playing.
    /// </summary>
    private static void StopReplayGlideLoop(PlaybackEntity entity)
    {
        if (entity == null)
        {
            return;
        }

        if (entity.ReplayGlideInstanceValid)
        {
            try
            {
                if (entity.ReplayGlideUsesEmitter && entity.GlideLoop != null)
                {
                    entity.GlideLoop.Stop();
                }
                else
                {
                    var mode = entity.GlideLoop != null && entity.GlideLoop.AllowFadeout
                        ? STOP_MODE.ALLOWFADEOUT
                        : STOP_MODE.IMMEDIATE;
                    entity.ReplayGlideInstance.stop(mode);
                    entity.ReplayGlideInstance.release();
                }
            }
            catch
            {
            }
            entity.ReplayGlideInstanceValid = false;
            entity.ReplayGlideUsesEmitter = false;
            entity.ReplayGlidePaused = false;
        }
        else if (entity.GlideLoop != null)
        {
            try
            {
                entity.GlideLoop.Stop();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Silences leftover effects on an entity. Trails are cleared and disabled, and playing
    /// particle systems are stopped and cleared. Visual effects are stopped, reinitialised and
    /// disabled. With preserveRolling, ball rolling visual effects are skipped and every mesh
    /// effect is left enabled.
    /// </summary>
    private static void SuppressTransientEffects(PlaybackEntity entity, bool preserveRolling)
    {
        for (var i = 0; i < entity.SuppressedTrails.Count; i++)
        {
            var trail = entity.SuppressedTrails[i];
            if (trail == null)
            {
                continue;
            }
            trail.Clear();
            trail.enabled = false;
        }

        for (var i = 0; i < entity.SuppressedParticles.Count; i++)
        {
            var particles = entity.SuppressedParticles[i];
            if (particles != null && particles.isPlaying)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        for (var i = 0; i < entity.SuppressedVisualEffects.Count; i++)
        {
            var effect = entity.SuppressedVisualEffects[i];
            if (preserveRolling && IsBallRollingEffect(entity, effect))
            {
                continue;
            }
            if (effect != null && effect.enabled)
            {
                effect.Stop();
                effect.Reinit();
                effect.enabled = false;
            }
        }

        for (var i = 0; i < entity.SuppressedMeshEffects.Count; i++)
        {
            var effect = entity.SuppressedMeshEffects[i];
            if (effect != null && !preserveRolling)
            {
                effect.enabled = false;
            }
        }
    }
}
