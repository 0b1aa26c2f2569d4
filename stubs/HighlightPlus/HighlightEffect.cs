// Stand-in for the HighlightPlus outline library (not the real library): HighlightEffect keeps its target, profile,
// outline colour and highlighted flag; nothing is drawn.
using UnityEngine;

namespace Il2CppHighlightPlus
{
    public partial class HighlightProfile : ScriptableObject
    {
        public Color outlineColor = Color.white;
    }

    public partial class HighlightEffect
    {
        public Transform target;
        public HighlightProfile profile;
        public Color outlineColor = Color.white;
        public bool highlighted;
        public int refreshCount;

        public void SetTarget(Transform transform) => target = transform;

        public void ProfileLoad(HighlightProfile profile)
        {
            this.profile = profile;
            if (profile != null) outlineColor = profile.outlineColor;
        }

        public void Refresh(bool discardCachedMeshes = false) => refreshCount++;

        public void SetHighlighted(bool state) => highlighted = state;
    }
}
