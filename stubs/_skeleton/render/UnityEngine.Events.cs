// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.Events; their members live in the partial files of stubs/.
namespace UnityEngine.Events
{
    public partial class Placeholder__ { }
}
