// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppInterop.Runtime.Injection; their members live in the partial files of stubs/.
namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector { }
}
