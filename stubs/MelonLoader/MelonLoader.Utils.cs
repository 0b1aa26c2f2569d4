// Stand-in skeleton (not the real library): the type declarations of namespace MelonLoader.Utils; their members live in the partial files of stubs/.
namespace MelonLoader.Utils
{
    public static partial class MelonEnvironment { }
}
