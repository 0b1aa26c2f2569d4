// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppInterop.Runtime.Runtime; their members live in the partial files of stubs/.
namespace Il2CppInterop.Runtime.Runtime
{
    public partial class Placeholder__ { }
}
