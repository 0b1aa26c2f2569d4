// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppInterop.Runtime; their members live in the partial files of stubs/.
namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType { }
    public static partial class DelegateSupport { }
}
