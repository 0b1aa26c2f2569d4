// Stand-in skeleton (not the real library): the type declarations of namespace Unity.Collections; their members live in the partial files of stubs/.
namespace Unity.Collections
{
    public partial class Placeholder__ { }
}
