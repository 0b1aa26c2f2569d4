// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.VFX; their members live in the partial files of stubs/.
namespace UnityEngine.VFX
{
    public partial class VisualEffect : UnityEngine.Behaviour { }
}
