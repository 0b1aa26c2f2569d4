// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppCinemachine; their members live in the partial files of stubs/.
namespace Il2CppCinemachine
{
    public partial class Placeholder__ { }
}
