// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppFMODUnity; their members live in the partial files of stubs/.
namespace Il2CppFMODUnity
{
    public static partial class RuntimeManager { }
    public partial class StudioEventEmitter : UnityEngine.MonoBehaviour { }
    public partial class StudioListener : UnityEngine.MonoBehaviour { }
    public partial struct EventReference { }
    public static partial class RuntimeUtils { }
}
