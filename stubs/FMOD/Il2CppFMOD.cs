// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppFMOD; their members live in the partial files of stubs/.
namespace Il2CppFMOD
{
    public partial struct GUID { }
}
