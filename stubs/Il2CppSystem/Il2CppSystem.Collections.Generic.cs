// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppSystem.Collections.Generic; their members live in the partial files of stubs/.
namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> { }
}
