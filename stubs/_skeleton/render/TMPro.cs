// Stand-in skeleton (not the real library): the type declarations of namespace TMPro; their members live in the partial files of stubs/.
namespace TMPro
{
    public partial class Placeholder__ { }
}
