// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppInterop.Runtime.InteropTypes; their members live in the partial files of stubs/.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase { }
}
