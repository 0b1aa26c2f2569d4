// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppFacepunch.Steamworks; their members live in the partial files of stubs/.
namespace Il2CppFacepunch.Steamworks
{
    public partial class Placeholder__ { }
}
