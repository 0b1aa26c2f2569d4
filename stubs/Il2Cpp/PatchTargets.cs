// Stand-in for the game's (Il2Cpp) methods that the mod patches with Harmony: not the real game.
// Each is a real, non-inlined method with the parameter names that the patches bind.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public partial class MatchStateController { [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeMatch() { } [MethodImpl(MethodImplOptions.NoInlining)] public void EndCustomMatch() { } }
    public partial class MatchDataManager { [MethodImpl(MethodImplOptions.NoInlining)] public void CompleteMatch() { } }
    public partial class RhinoBeetleBallSpike
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeBallAbilitySpikeLocal(DungBall dungBall) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeSmallSpikeLocal() { }
    }
    public partial class BeetleClass_EarthBoring { [MethodImpl(MethodImplOptions.NoInlining)] public void GoThroughHole_ClientRpc(ulong holeId, float duration) { } }
    public static partial class GameEvents { [MethodImpl(MethodImplOptions.NoInlining)] public static void InvokeGoalScored(GoalScoredData goalScoredData) { } }
    public partial class NetworkEffectSpawner { [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnEffect_Local(EffectSpawnData spawnData, bool notifyReplayRecorder) { } }
    public partial class DungBall { [MethodImpl(MethodImplOptions.NoInlining)] public void Explode(bool spawnDungBalls) { } }
    public partial class ModifiersController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddModifierLocal(ModifierType type, float duration) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveModifierLocal(ModifierType type) { }
    }
    public partial class DungBallAttachmentsController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddAttachmentLocal(AttachmentType type, float duration) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveAttachmentLocal(AttachmentType type) { }
    }
    public partial class GoalEffectObject { [MethodImpl(MethodImplOptions.NoInlining)] public void PlayEffect(Vector3 position, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId) { } }
    public partial class BeetleFootingState_Jumping { [MethodImpl(MethodImplOptions.NoInlining)] public void Enter(BeetleActor context) { } }
    public partial class BeetleFootingState_BallRollJump { [MethodImpl(MethodImplOptions.NoInlining)] public void Enter(BeetleActor context) { } }
    public partial class LaunchPad { [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateEffect() { } }
    public partial class PauseMenu { [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleMenu() { } }
    public partial class ExitMatchHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void ExitToMainMenu() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ExitRankedMatch() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseLobby() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EndCustomMatch() { }
    }
    public partial class SpectatorActor
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRightClick_Handler() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    }
    public partial class PlayerCamera { [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { } }
    public partial class PlayerNametagsController { [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { } }
}
