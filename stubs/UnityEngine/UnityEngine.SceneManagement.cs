// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.SceneManagement; their members live in the partial files of stubs/.
namespace UnityEngine.SceneManagement
{
    public partial struct Scene { }
    public static partial class SceneManager { }
    public static partial class SceneUtility { }
}
