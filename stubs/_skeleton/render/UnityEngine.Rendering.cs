// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.Rendering; their members live in the partial files of stubs/.
namespace UnityEngine.Rendering
{
    public partial class Placeholder__ { }
}
