// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.InputSystem.UI; their members live in the partial files of stubs/.
namespace UnityEngine.InputSystem.UI
{
    public partial class Placeholder__ { }
}
