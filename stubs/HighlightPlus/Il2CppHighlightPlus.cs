// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppHighlightPlus; their members live in the partial files of stubs/.
namespace Il2CppHighlightPlus
{
    public partial class HighlightEffect : UnityEngine.MonoBehaviour { }
}
