// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppSystem; their members live in the partial files of stubs/.
namespace Il2CppSystem
{
    public delegate T Func<T>();
    public partial struct Nullable<T> { }
    public partial class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
    public partial class Type : Object { }
}
