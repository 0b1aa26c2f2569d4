// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppTarantula.Time; their members live in the partial files of stubs/.
namespace Il2CppTarantula.Time
{
    public partial class Placeholder__ { }
}
