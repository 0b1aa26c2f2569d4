// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppInterop.Runtime.InteropTypes.Arrays; their members live in the partial files of stubs/.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class Il2CppArrayBase<T> { }
    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> { }
    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> { }
}
