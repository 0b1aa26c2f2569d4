// Stand-in for the game's cosmetics (not the real game): cosmetic assets and categories, the cosmetics manager, the
// networked controllers that wear them (skins, hats, wing trails) and the shop buttons with their purchase sounds.
// Plain state holders: wearing a cosmetic records it, nothing is rendered.
using System.Collections.Generic;
using UnityEngine;

namespace Il2Cpp
{
    public enum CosmeticType { Skin, Hat, WingTrail, GoalEffect }

    public partial class CosmeticDataSO
    {
        public string Id = string.Empty;
        public string DisplayName = string.Empty;

        // Whether a beetle of the type can wear it; only skins belong to one beetle type.
        public virtual bool FitsBeetle(BeetleType beetleType) => true;
    }

    public partial class GoalEffectDataSO : CosmeticDataSO
    {
        public FMODSoundPlayer Sound;
    }

    public partial class BeetleSkinDataSO
    {
        public partial class AttachmentOverrideData
        {
            public GameObject AttachmentVisual;
        }

        public BeetleType BeetleType;
        public bool ShouldOverrideAttachment;
        public AttachmentOverrideData AttachmentOverride;

        public override bool FitsBeetle(BeetleType beetleType) => BeetleType == beetleType;
    }

    public partial class CosmeticCategorySO
    {
        public CosmeticType Type;
        public int MaxEquipped = 1;
        public Il2CppSystem.Collections.Generic.List<CosmeticDataSO> Cosmetics = new Il2CppSystem.Collections.Generic.List<CosmeticDataSO>();

        public Il2CppSystem.Collections.Generic.List<CosmeticDataSO> GetAllCosmetics() => new Il2CppSystem.Collections.Generic.List<CosmeticDataSO>(Cosmetics);

        public CosmeticDataSO GetCosmetic(string id, BeetleType beetleType)
        {
            foreach (CosmeticDataSO cosmetic in Cosmetics)
            {
                if (cosmetic != null && cosmetic.Id == id && cosmetic.FitsBeetle(beetleType)) return cosmetic;
            }
            return null;
        }

        public bool CosmeticExists(string id, BeetleType beetleType) => GetCosmetic(id, beetleType) != null;
    }

    public partial class CosmeticsManager
    {
        public static CosmeticsManager Instance { get; private set; }

        public Dictionary<CosmeticType, CosmeticCategorySO> CosmeticCategories = new Dictionary<CosmeticType, CosmeticCategorySO>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public partial class NetworkedCosmeticsController
    {
        public Il2CppSystem.Collections.Generic.List<CosmeticDataSO> Equipped = new Il2CppSystem.Collections.Generic.List<CosmeticDataSO>();
        public ulong OwnerSteamId;

        // Wears the given cosmetics (for the player with that Steam id) in place of the ones worn before.
        public virtual void OnRefresh(Il2CppSystem.Collections.Generic.List<CosmeticDataSO> cosmetics, ulong steamId)
        {
            Equipped = new Il2CppSystem.Collections.Generic.List<CosmeticDataSO>(cosmetics);
            OwnerSteamId = steamId;
        }
    }

    public partial class NetworkedBeetleWingTrailsController : NetworkedCosmeticsController
    {
        public BeetleEffectsController effectsController;

        public override void OnRefresh(Il2CppSystem.Collections.Generic.List<CosmeticDataSO> cosmetics, ulong steamId)
        {
            base.OnRefresh(cosmetics, steamId);
            if (effectsController != null) effectsController.WingTrail = Equipped.Count > 0 ? Equipped[0] : null;
        }
    }

    public partial class BeetleHatController
    {
        public Il2CppSystem.Collections.Generic.List<string> _equippedIds = new Il2CppSystem.Collections.Generic.List<string>();

        public void OnRefresh(Il2CppSystem.Collections.Generic.List<CosmeticDataSO> hats, ulong steamId)
        {
            _equippedIds = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (CosmeticDataSO hat in hats)
            {
                if (hat != null) _equippedIds.Add(hat.Id);
            }
        }
    }

    public partial class ShopButton
    {
        public FMODSoundPlayer purchaseSound;
    }

    public partial class ItemPurchaseButton
    {
        public FMODSoundPlayer purchaseSuccessSound;
    }
}
