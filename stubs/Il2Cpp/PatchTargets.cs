// Stand-in for the game's (Il2Cpp) methods that the mod patches with Harmony: not the real game.
// Each is a real, non-inlined method with the parameter names that the patches bind.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public partial class MatchStateController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeMatch()
        {
            MatchData match = MatchDataManager.Instance != null ? MatchDataManager.Instance.ActiveMatch : null;
            BlueTeamScore = RedTeamScore = 0;
            IsSuddenDeath = false;
            _secondsLeft = match != null ? match.matchDuration : 0;
            MatchSecondsRemaining.Value = Mathf.CeilToInt(_secondsLeft);
            IsMatchRunning = true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EndCustomMatch() { IsMatchRunning = false; }
    }
    public partial class MatchDataManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void CompleteMatch()
        {
            if (ActiveMatch != null) ActiveMatch.isComplete = true;
            if (MatchStateController.Instance != null) MatchStateController.Instance.IsMatchRunning = false;
        }
    }
    public partial class RhinoBeetleBallSpike
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeBallAbilitySpikeLocal(DungBall dungBall) { AttachedBall = dungBall; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeSmallSpikeLocal() { AttachedBall = null; }
    }
    public partial class BeetleClass_EarthBoring { [MethodImpl(MethodImplOptions.NoInlining)] public void GoThroughHole_ClientRpc(ulong holeId, float duration) { TransitTargetId = holeId; TransitDuration = duration; } }
    public static partial class GameEvents
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void InvokeGoalScored(GoalScoredData goalScoredData)
        {
            if (MatchStateController.Instance != null) MatchStateController.Instance.AddScore(goalScoredData.ScoringTeam);
            GoalScored?.Invoke(goalScoredData);
        }
    }
    public partial class NetworkEffectSpawner { [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnEffect_Local(EffectSpawnData spawnData, bool notifyReplayRecorder) { SpawnLocalCore(spawnData); } }
    public partial class DungBall { [MethodImpl(MethodImplOptions.NoInlining)] public void Explode(bool spawnDungBalls) { IsExploding = true; if (ModelRoot != null) ModelRoot.SetActive(false); } }
    public partial class ModifiersController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddModifierLocal(ModifierType type, float duration, ulong sourceClientId, bool sync, int stacks) { _active[type] = duration; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveModifierLocal(ModifierType type, bool sync) { _active.Remove(type); }
    }
    public partial class DungBallAttachmentsController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddAttachmentLocal(AttachmentType type, float duration, ulong creatorClientId, ulong creatorObjectId)
        {
            attachmentsDictionary.TryGetValue(type, out DungBallAttachmentSO attachment);
            if (attachment is DungBallAttachmentSO_Thruster thruster) { thruster.creatorClientId = creatorClientId; thruster._creatorCyborg = null; }
            ActiveAttachments[type] = attachment;
            _remaining[type] = duration;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveAttachmentLocal(AttachmentType type) { ActiveAttachments.Remove(type); _remaining.Remove(type); }
    }
    public partial class GoalEffectObject { [MethodImpl(MethodImplOptions.NoInlining)] public void PlayEffect(TeamType scoringTeam, TeamType goalTeam, Vector3 position, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId) { PlayEffectCore(position); } }
    public partial class BeetleFootingState_Jumping { [MethodImpl(MethodImplOptions.NoInlining)] public void Enter(BeetleActor context) { context.IsGrounded = false; } }
    public partial class BeetleFootingState_BallRollJump { [MethodImpl(MethodImplOptions.NoInlining)] public void Enter(BeetleActor context) { context.IsGrounded = false; } }
    public partial class LaunchPad { [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateEffect() { if (launchSound != null) launchSound.PlayEventNoParams(); } }
    public partial class PauseMenu { [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleMenu() { if (panelRoot != null) panelRoot.SetActive(!panelRoot.activeSelf); } }
    public partial class ExitMatchHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void ExitToMainMenu() { MatchStateController.IsInLobby = false; UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ExitRankedMatch() { ExitToMainMenu(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseLobby() { MatchStateController.LeaveLobby(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EndCustomMatch() { if (MatchStateController.Instance != null) MatchStateController.Instance.EndCustomMatch(); }
    }
    public partial class SpectatorActor
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate() { Move(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnRightClick_Handler() { UnlockTarget(); }
        // Right click releases the lock; the scroll wheel zooms a locked view.
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
        {
            if (Input.GetMouseButtonDown(1)) OnRightClick_Handler();
            if (_lockedTarget != null) LockedZoom -= Input.GetAxis("Mouse ScrollWheel") * lockedZoomScrollSpeed;
        }
    }
    public partial class PlayerCamera { [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { Follow(); } }
    public partial class PlayerNametagsController { [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { PositionNametags(); } }
}
