// Stand-in skeleton (not the real library): the type declarations of namespace Il2Cpp; their members live in the partial files of stubs/.
namespace Il2Cpp
{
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
