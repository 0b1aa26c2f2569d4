// Stand-in skeleton (not the real library): the type declarations of namespace Il2Cpp; their members live in the partial files of stubs/.
namespace Il2Cpp
{
    public partial class GoalScoredData { }
    public partial class NetworkActor : Unity.Netcode.NetworkBehaviour { }
    public partial class BeetleActor : NetworkActor { }
    public partial class SpectatorActor : NetworkActor { }
    public partial class DungBall : Unity.Netcode.NetworkBehaviour { }
    public static partial class GameEvents { }
    public partial class MatchStateController : Unity.Netcode.NetworkBehaviour { }
    public partial class MatchDataManager : UnityEngine.MonoBehaviour { }
    public partial class DungBallAttachmentsController : Unity.Netcode.NetworkBehaviour { }
    public partial class ExitMatchHelper : UnityEngine.MonoBehaviour { }
    public partial class NetworkProjectile : Unity.Netcode.NetworkBehaviour { }
    public partial class BeetleClass : Unity.Netcode.NetworkBehaviour { }
    public partial class BeetleClass_Longhorn : BeetleClass { }
    public partial class BeetleClass_EarthBoring : BeetleClass { }
    public partial class BeetleClass_LongNosedWeevil : BeetleClass { }
    public partial class LonghornHorn : Unity.Netcode.NetworkBehaviour { }
    public partial class Ragdoll : UnityEngine.MonoBehaviour { }
    public partial class Goal : UnityEngine.MonoBehaviour { }
    public partial class RhinoBeetleBallSpike : Unity.Netcode.NetworkBehaviour { }
    public partial class ModifiersController : Unity.Netcode.NetworkBehaviour { }
    public partial class AbilityCharging : UnityEngine.MonoBehaviour { }
    public partial class BeetleFootingState { }
    public partial class BeetleFootingState_Jumping : BeetleFootingState { }
    public partial class BeetleFootingState_BallRollJump : BeetleFootingState { }
    public partial class LaunchPad : Unity.Netcode.NetworkBehaviour { }
    public partial class BeetleClass_Cyborg : BeetleClass { }
    public partial class BeetleClass_Ladybug : BeetleClass { }
    public partial class BeetleClass_Tiger : BeetleClass { }
    public partial class BeetleClass_Goliath : BeetleClass { }
    public partial class BeetleClass_Firefly : BeetleClass { }
    public partial class BeetleClass_Bombardier : BeetleClass { }
    public partial class BeetleClass_Potato : BeetleClass { }
    public partial class SlipperyDecal : UnityEngine.MonoBehaviour { }
    public partial class ICameraTarget : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
    public partial class MatchData
    {
        public partial class Player { }
    }
    public partial class BeetleRenderRotation : UnityEngine.MonoBehaviour { }
    public partial class BeetleClassesSO : UnityEngine.ScriptableObject { }
    public partial class NetworkPrefabSpawner : Unity.Netcode.NetworkBehaviour { }
    public partial class DungBallAttachmentSO : UnityEngine.ScriptableObject { }
    public partial class DungBallAttachmentSO_Thruster : DungBallAttachmentSO { }
    public partial class EarthBeetleRampSegment : UnityEngine.MonoBehaviour { }
    public partial class PlayerMatchStatsManager : Unity.Netcode.NetworkBehaviour { }
    public partial class EarthBeetleDecal : UnityEngine.MonoBehaviour { }
    public partial class BunnySpawner : Unity.Netcode.NetworkBehaviour { }
    public partial class BunnyPathJumper : Unity.Netcode.NetworkBehaviour { }
    public partial class NetworkProjectile_AtlasHorn : NetworkProjectile { }
    public partial class LobbyPlayerDataManager : Unity.Netcode.NetworkBehaviour { }
    public partial class GoliathWall : Unity.Netcode.NetworkBehaviour { }
    public partial class FungusBeetleMushroom : Unity.Netcode.NetworkBehaviour { }
    public static partial class SavedSettings { }
    public partial class NetworkEffectSpawner : Unity.Netcode.NetworkBehaviour
    {
        public partial struct EffectSpawnData { }
    }
    public partial class GoalReplayManager : UnityEngine.MonoBehaviour
    {
        public partial class ReplayObjectState { }
        public partial class ReplayModifierVisualState { }
        public partial class ReplayComponentVisualState { }
        public partial class ReplayAttachmentVisualState { }
        public partial class ReplayAnimatorLayerState { }
    }
    public partial class NetworkEffectSO : UnityEngine.ScriptableObject { }
    public partial class CosmeticDataSO : UnityEngine.ScriptableObject { }
    public partial class PauseMenu : UnityEngine.MonoBehaviour { }
    public partial class PlayerCamera : UnityEngine.MonoBehaviour { }
    public partial class PlayerNametagsController : UnityEngine.MonoBehaviour { }
    public partial class PlayerHUD : UnityEngine.MonoBehaviour { }
    public partial class FMODSoundPlayer : UnityEngine.MonoBehaviour { }
    public partial class BeetleEffectsController : UnityEngine.MonoBehaviour { }
    public partial class NetworkedLoopingFMODSound : Unity.Netcode.NetworkBehaviour { }
    public partial class BeetleAnimationEvents : UnityEngine.MonoBehaviour { }
    public partial class GoalEffectObject : UnityEngine.MonoBehaviour { }
    public partial class NetworkedCosmeticsController : Unity.Netcode.NetworkBehaviour { }
    public partial class PlayerInputManager : UnityEngine.MonoBehaviour { }
    public partial class TeamColourChanger : UnityEngine.MonoBehaviour { }
    public partial class ShopButton : UnityEngine.MonoBehaviour { }
    public partial class ItemPurchaseButton : UnityEngine.MonoBehaviour { }
    public partial class LoadingScreenManager : UnityEngine.MonoBehaviour { }
    public partial class NetworkedSpeakingState : Unity.Netcode.NetworkBehaviour { }
    public partial class CosmeticsManager : UnityEngine.MonoBehaviour { }
    public partial class CosmeticCategorySO : UnityEngine.ScriptableObject { }
    public partial class BeetleSpeakingVisualsController : UnityEngine.MonoBehaviour { }
    public partial class BeetleSkinDataSO : CosmeticDataSO { }
    public partial class BeetleHatController : UnityEngine.MonoBehaviour { }
    public partial class BeetleActorEffectsDataSO : UnityEngine.ScriptableObject { }
}
