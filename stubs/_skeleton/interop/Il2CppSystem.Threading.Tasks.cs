// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppSystem.Threading.Tasks; their members live in the partial files of stubs/.
namespace Il2CppSystem.Threading.Tasks
{
    public partial class Placeholder__ { }
}
