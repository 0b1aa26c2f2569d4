/*
 * Harmony patches that hook game methods and forward events to the mod's singleton, in three
 * groups. Match start and end calls go to the mod itself. Spawns, despawns, spikes, burrow
 * transits, goals, effects, explosions, modifiers, attachments and sounds go to its Recorder.
 * Pause, exit, spectator, camera and nametag updates go to its Playback. Each patch reaches these
 * through null-conditional access, so it does nothing when the mod, recorder or playback is
 * absent, and it wraps its work in try/catch so a failure in the mod never throws out of the
 * game's method. Prefixes that return bool decide whether the game's own method runs at all.
 */
using Il2Cpp;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;


namespace BeetleballReplayMod;

/// <summary>
/// Runs as a Postfix, so the mod is told about the controller only after the game's InitializeMatch
/// has returned.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(MatchStateController), nameof(MatchStateController.InitializeMatch))]
internal static class MatchInitializePatch
{
    private static void Postfix(MatchStateController __instance)
    {
        // Exceptions are swallowed here, as in every patch below, so an error in the mod cannot
        // abort the game's caller.
        try
        {
            BeetleballReplayMod.Instance?.NotifyMatchInitialized(__instance);
        }
        catch
        {
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(MatchDataManager), nameof(MatchDataManager.CompleteMatch))]
internal static class MatchCompletePatch
{
    /// <summary>
    /// Runs before CompleteMatch, so the mod is notified while the match data is still in its
    /// pre-completion state. The argument 2f differs from the 1f used for custom-match endings;
    /// NotifyMatchEnding decides what the value means.
    /// </summary>
    private static void Prefix()
    {
        try
        {
            BeetleballReplayMod.Instance?.NotifyMatchEnding(2f);
        }
        catch
        {
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(MatchStateController), nameof(MatchStateController.EndCustomMatch))]
internal static class MatchEndCustomPatch
{
    /// <summary>
    /// Same notification as a completed match, but with 1f, and triggered before the controller's
    /// EndCustomMatch body runs.
    /// </summary>
    private static void Prefix()
    {
        try
        {
            BeetleballReplayMod.Instance?.NotifyMatchEnding(1f);
        }
        catch
        {
        }
    }
}

// --- REPLAY RECORDER PATCHES ---
[HarmonyLib.HarmonyPatch(typeof(Unity.Netcode.NetworkObject), nameof(Unity.Netcode.NetworkObject.InvokeBehaviourNetworkSpawn))]
internal static class NetworkObjectSpawnPatch
{
    /// <summary>
    /// Postfix on the behaviour spawn callback, so the recorder sees the object after its network
    /// behaviours have been told they spawned.
    /// </summary>
    private static void Postfix(Unity.Netcode.NetworkObject __instance)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.NotifyNetworkSpawn(__instance);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Unity.Netcode.NetworkObject), nameof(Unity.Netcode.NetworkObject.InvokeBehaviourNetworkDespawn))]
internal static class NetworkObjectDespawnPatch
{
    /// <summary>
    /// A Prefix rather than a Postfix, so the recorder is notified before the object's behaviours
    /// run their despawn logic.
    /// </summary>
    private static void Prefix(Unity.Netcode.NetworkObject __instance)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.NotifyNetworkDespawn(__instance);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.RhinoBeetleBallSpike), nameof(Il2Cpp.RhinoBeetleBallSpike.InitializeBallAbilitySpikeLocal))]
internal static class RhinoBallSpikeReplayPatch
{
    /// <summary>
    /// Ball spikes carry the dung ball they were initialised on, and that ball is forwarded with
    /// the spike.
    /// </summary>
    private static void Postfix(Il2Cpp.RhinoBeetleBallSpike __instance, Il2Cpp.DungBall dungBall)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.NotifyRhinoSpikeInitialized(__instance, dungBall);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.RhinoBeetleBallSpike), nameof(Il2Cpp.RhinoBeetleBallSpike.InitializeSmallSpikeLocal))]
internal static class RhinoSmallSpikeReplayPatch
{
    private static void Postfix(Il2Cpp.RhinoBeetleBallSpike __instance)
    {
        try
        {
            // Small spikes have no ball argument, so null is passed to the same recorder entry
            // point.
            BeetleballReplayMod.Instance?.Recorder?.NotifyRhinoSpikeInitialized(__instance, null);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.BeetleClass_EarthBoring), nameof(Il2Cpp.BeetleClass_EarthBoring.GoThroughHole_ClientRpc))]
internal static class EarthBoringTransitReplayPatch
{
    /// <summary>
    /// __0 and __1 are Harmony's positional names for the RPC's first two arguments, a ulong and a
    /// float, forwarded unchanged. Running as a Prefix reads the hole fields before the RPC body
    /// can change them.
    /// </summary>
    private static void Prefix(Il2Cpp.BeetleClass_EarthBoring __instance, ulong __0, float __1)
    {
        try
        {
            // The transit origin falls back in order: the active hole decal's position, then the
            // active hole's position, then the beetle's own position, and Vector3.zero only when
            // the instance itself is null.
            var origin = __instance != null ? __instance.transform.position : UnityEngine.Vector3.zero;
            if (__instance != null && __instance.activeHoleDecal != null)
            {
                origin = __instance.activeHoleDecal.transform.position;
            }
            else if (__instance != null && __instance.ActiveHole != null)
            {
                origin = __instance.ActiveHole.transform.position;
            }

            BeetleballReplayMod.Instance?.Recorder?.NotifyEarthBoringTransit(__instance, __0, __1, origin);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.GameEvents), nameof(Il2Cpp.GameEvents.InvokeGoalScored))]
internal static class GoalReplayPatch
{
    /// <summary>
    /// Prefix, so the goal is recorded before InvokeGoalScored raises the event to its subscribers.
    /// </summary>
    private static void Prefix(Il2Cpp.GoalScoredData goalScoredData)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.RecordGoal(goalScoredData);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.NetworkEffectSpawner), nameof(Il2Cpp.NetworkEffectSpawner.SpawnEffect_Local))]
internal static class NetworkEffectReplayPatch
{
    private static void Prefix(Il2Cpp.NetworkEffectSpawner.EffectSpawnData spawnData, bool notifyReplayRecorder)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.RecordNetworkEffect(spawnData);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.DungBall), nameof(Il2Cpp.DungBall.Explode))]
internal static class BallExplosionReplayPatch
{
    /// <summary>
    /// Recorded before Explode runs, while the ball instance is still in its pre-explosion state;
    /// spawnDungBalls is passed through.
    /// </summary>
    private static void Prefix(Il2Cpp.DungBall __instance, bool spawnDungBalls)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.RecordBallExplosion(__instance, spawnDungBalls);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.ModifiersController), nameof(Il2Cpp.ModifiersController.AddModifierLocal))]
internal static class ModifierAddReplayPatch
{
    private static void Prefix(Il2Cpp.ModifiersController __instance, Il2Cpp.ModifierType type, float duration)
    {
        try
        {
            // Additions pass true with the real duration. Removals below pass false and 0f through
            // the same recorder method.
            BeetleballReplayMod.Instance?.Recorder?.RecordModifier(__instance, type, true, duration);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.ModifiersController), nameof(Il2Cpp.ModifiersController.RemoveModifierLocal))]
internal static class ModifierRemoveReplayPatch
{
    private static void Prefix(Il2Cpp.ModifiersController __instance, Il2Cpp.ModifierType type)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.RecordModifier(__instance, type, false, 0f);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.DungBallAttachmentsController), nameof(Il2Cpp.DungBallAttachmentsController.AddAttachmentLocal))]
internal static class AttachmentAddReplayPatch
{
    /// <summary>
    /// Mirrors the modifier patches: add passes true and the duration, remove passes false and 0f.
    /// </summary>
    private static void Prefix(Il2Cpp.DungBallAttachmentsController __instance, Il2Cpp.DungBallAttachmentsController.AttachmentType type, float duration)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.RecordAttachment(__instance, type, true, duration);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.DungBallAttachmentsController), nameof(Il2Cpp.DungBallAttachmentsController.RemoveAttachmentLocal))]
internal static class AttachmentRemoveReplayPatch
{
    private static void Prefix(Il2Cpp.DungBallAttachmentsController __instance, Il2Cpp.DungBallAttachmentsController.AttachmentType type)
    {
        try
        {
            BeetleballReplayMod.Instance?.Recorder?.RecordAttachment(__instance, type, false, 0f);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.GoalEffectObject), nameof(Il2Cpp.GoalEffectObject.PlayEffect))]
internal static class GoalExplosionReplayPatch
{
    /// <summary>
    /// Postfix, so _activeGoalEffect is read after PlayEffect has run.
    /// </summary>
    private static void Postfix(Il2Cpp.GoalEffectObject __instance, Vector3 position, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId)
    {
        try
        {
            var effectData = __instance != null ? __instance._activeGoalEffect : null;
            // When no active effect is set, defaultEffect is recorded instead, so the recorder
            // still gets effect data for the explosion.
            if (effectData == null && __instance != null)
            {
                effectData = __instance.defaultEffect;
            }

            BeetleballReplayMod.Instance?.Recorder?.RecordGoalExplosion(__instance, effectData, position, lastTouchedBluePlayerClientId, lastTouchedRedPlayerClientId);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.BeetleFootingState_Jumping), nameof(Il2Cpp.BeetleFootingState_Jumping.Enter))]
internal static class JumpSoundReplayPatch
{
    private static void Prefix(Il2Cpp.BeetleActor context)
    {
        try
        {
            // Walks context, then EffectsController, then data, and yields a null sound if any
            // link is missing. A null context also gives a null transform and a zero position.
            var jumpSound = context != null && context.EffectsController != null && context.EffectsController.data != null
                ? context.EffectsController.data.JumpSound
                : null;
            BeetleballReplayMod.Instance?.Recorder?.RecordJumpSound(
                jumpSound,
                context != null ? context.transform : null,
                context != null ? context.transform.position : Vector3.zero);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.BeetleFootingState_BallRollJump), nameof(Il2Cpp.BeetleFootingState_BallRollJump.Enter))]
internal static class BallJumpSoundReplayPatch
{
    /// <summary>
    /// Ball-roll jumps reuse the exact extraction of the normal jump patch, so both states record
    /// the same JumpSound.
    /// </summary>
    private static void Prefix(Il2Cpp.BeetleActor context)
    {
        try
        {
            var jumpSound = context != null && context.EffectsController != null && context.EffectsController.data != null
                ? context.EffectsController.data.JumpSound
                : null;
            BeetleballReplayMod.Instance?.Recorder?.RecordJumpSound(
                jumpSound,
                context != null ? context.transform : null,
                context != null ? context.transform.position : Vector3.zero);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.LaunchPad), nameof(Il2Cpp.LaunchPad.ActivateEffect))]
internal static class LaunchPadSoundReplayPatch
{
    private static void Prefix(Il2Cpp.LaunchPad __instance)
    {
        try
        {
            // Pads without a launch sound are not recorded at all. The last two RecordSound
            // arguments are an empty string and 0f.
            if (__instance == null || __instance.launchSound == null)
            {
                return;
            }

            BeetleballReplayMod.Instance?.Recorder?.RecordSound(
                __instance.launchSound,
                __instance.transform,
                __instance.transform.position,
                string.Empty,
                0f);
        }
        catch { }
    }
}

[HarmonyLib.HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.ToggleMenu))]
internal static class ReplayNativePauseMenuPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the native ToggleMenu. With no mod instance, or if the
    /// check throws, the native menu is allowed.
    /// </summary>
    private static bool Prefix()
    {
        try
        {
            return BeetleballReplayMod.Instance == null || BeetleballReplayMod.Instance.ShouldAllowNativePauseMenuToggle();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Harmony runs this Postfix even when a false Prefix skipped the original, so it notifies
    /// only when the native toggle actually ran.
    /// </summary>
    private static void Postfix(bool __runOriginal)
    {
        try
        {
            if (__runOriginal) BeetleballReplayMod.Instance?.NotifyNativePauseMenuToggled();
        }
        catch
        {
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(ExitMatchHelper), nameof(ExitMatchHelper.ExitToMainMenu))]
internal static class ReplayNativeExitToMenuPatch
{
    /// <summary>
    /// While a replay is playing, leaving to the main menu exits the playback instead and
    /// suppresses the game's own exit. Otherwise, or on any error, the native exit runs. The three
    /// patches that follow apply the same rule to ranked exit, closing the lobby and ending a
    /// custom match.
    /// </summary>
    private static bool Prefix()
    {
        try
        {
            // Exit is called with true in every one of these exit interceptions.
            var playback = BeetleballReplayMod.Instance?.Playback;
            if (playback == null || !playback.IsActive)
            {
                return true;
            }

            playback.Exit(true);
            return false;
        }
        catch
        {
            return true;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(ExitMatchHelper), nameof(ExitMatchHelper.ExitRankedMatch))]
internal static class ReplayNativeRankedExitPatch
{
    private static bool Prefix()
    {
        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            if (playback == null || !playback.IsActive)
            {
                return true;
            }

            playback.Exit(true);
            return false;
        }
        catch
        {
            return true;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(ExitMatchHelper), nameof(ExitMatchHelper.CloseLobby))]
internal static class ReplayNativeCloseLobbyPatch
{
    private static bool Prefix()
    {
        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            if (playback == null || !playback.IsActive)
            {
                return true;
            }

            playback.Exit(true);
            return false;
        }
        catch
        {
            return true;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(ExitMatchHelper), nameof(ExitMatchHelper.EndCustomMatch))]
internal static class ReplayNativeEndCustomMatchPatch
{
    private static bool Prefix()
    {
        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            if (playback == null || !playback.IsActive)
            {
                return true;
            }

            playback.Exit(true);
            return false;
        }
        catch
        {
            return true;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(SpectatorActor), nameof(SpectatorActor.FixedUpdate))]
internal static class ReplaySpectatorFixedUpdatePatch
{
    /// <summary>
    /// For the spectator that playback owns, the native FixedUpdate movement is replaced entirely
    /// by RunNativeSpectatorMovement. Every other spectator keeps native behaviour.
    /// </summary>
    private static bool Prefix(SpectatorActor __instance)
    {
        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            if (playback == null || !playback.IsNativeReplaySpectator(__instance))
            {
                return true;
            }

            playback.RunNativeSpectatorMovement(__instance);
            return false;
        }
        catch
        {
            return false;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(SpectatorActor), nameof(SpectatorActor.OnRightClick_Handler))]
internal static class ReplaySpectatorRightClickPatch
{
    private static bool Prefix(SpectatorActor __instance)
    {
        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            if (playback == null || !playback.IsNativeReplaySpectator(__instance))
            {
                return true;
            }

            // The native right-click handler runs only when TryFocusBallFromView returns false, so
            // a successful ball focus consumes the click.
            return !playback.TryFocusBallFromView(__instance);
        }
        catch
        {
            return true;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(SpectatorActor), nameof(SpectatorActor.Update))]
internal static class ReplaySpectatorScrollPatch
{
    private static void Prefix(SpectatorActor __instance, out float __state)
    {
        // Harmony passes __state from this Prefix to the Postfix. Setting NaN first means the
        // Postfix receives NaN whenever playback is missing, throws, or
        // PrepareNativeSpectatorUpdate fails to assign a value.
        __state = float.NaN;

        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            playback?.PrepareNativeSpectatorUpdate(__instance, out __state);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hands back whatever the Prefix stored, so any change made before the native Update can be
    /// undone after it.
    /// </summary>
    private static void Postfix(SpectatorActor __instance, float __state)
    {
        try
        {
            BeetleballReplayMod.Instance?.Playback?.RestoreNativeSpectatorUpdate(__instance, __state);
        }
        catch
        {
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.LateUpdate))]
internal static class ReplayPlayerCameraLateUpdatePatch
{
    /// <summary>
    /// Native camera panning is skipped only when playback asks for it for this camera. Errors fall
    /// back to running the native LateUpdate.
    /// </summary>
    private static bool Prefix(PlayerCamera __instance)
    {
        try
        {
            var playback = BeetleballReplayMod.Instance?.Playback;
            return playback == null || !playback.ShouldSuppressCameraPanning(__instance);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// This Postfix has no __runOriginal check, so the ball hard lock is applied after every
    /// PlayerCamera LateUpdate, whether or not the Prefix skipped it.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            BeetleballReplayMod.Instance?.Playback?.ApplyBallHardLockAfterCamera();
        }
        catch
        {
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Unity.Cinemachine.CinemachineBrain), nameof(Unity.Cinemachine.CinemachineBrain.LateUpdate))]
internal static class ReplayCinemachineBrainLateUpdatePatch
{
    /// <summary>
    /// The hard lock is also applied after the Cinemachine brain's LateUpdate, so it is reapplied
    /// after either of the two camera updates.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            BeetleballReplayMod.Instance?.Playback?.ApplyBallHardLockAfterCamera();
        }
        catch
        {
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(PlayerNametagsController), nameof(PlayerNametagsController.LateUpdate))]
internal static class ReplayNametagLateUpdatePatch
{
    /// <summary>
    /// Runs after the native nametag layout, so the playback's layout is applied on top of the
    /// game's for that frame.
    /// </summary>
    private static void Postfix(PlayerNametagsController __instance)
    {
        try
        {
            BeetleballReplayMod.Instance?.Playback?.ApplyPostNativeNametagLayout(__instance);
        }
        catch
        {
        }
    }
}
