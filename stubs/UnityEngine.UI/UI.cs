// Stand-in for UnityEngine.UI (not the real UI system): graphics, text, images, sliders and canvas scalers as plain
// state holders of what is set; nothing is laid out or drawn.
namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public Color color = Color.white;
    }

    public partial class Text
    {
        public string text = string.Empty;
    }

    public partial class Image : Graphic
    {
        public float fillAmount = 1f;
    }
}
