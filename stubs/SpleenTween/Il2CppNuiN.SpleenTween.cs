// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppNuiN.SpleenTween; their members live in the partial files of stubs/.
namespace Il2CppNuiN.SpleenTween
{
    public static partial class SpleenExt { }
}
