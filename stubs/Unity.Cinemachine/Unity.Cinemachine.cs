// Stand-in skeleton (not the real library): the type declarations of namespace Unity.Cinemachine; their members live in the partial files of stubs/.
namespace Unity.Cinemachine
{
    public partial class CinemachineBrain : UnityEngine.MonoBehaviour { }
    public partial class CinemachineCamera : UnityEngine.MonoBehaviour { }
}
