// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.Rendering.Universal; their members live in the partial files of stubs/.
namespace UnityEngine.Rendering.Universal
{
    public partial class DecalProjector : UnityEngine.Behaviour { }
}
