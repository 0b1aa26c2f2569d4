// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.UI; their members live in the partial files of stubs/.
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.Behaviour { }
    public partial class Text : Graphic { }
    public partial class Slider : UnityEngine.Behaviour { }
    public partial class CanvasScaler : UnityEngine.Behaviour { }
}
