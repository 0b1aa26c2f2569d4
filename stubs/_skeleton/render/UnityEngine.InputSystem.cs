// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.InputSystem; their members live in the partial files of stubs/.
namespace UnityEngine.InputSystem
{
    public partial class Placeholder__ { }
}
