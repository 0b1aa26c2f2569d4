// Stand-in skeleton (not the real library): the type declarations of namespace Unity.Netcode; their members live in the partial files of stubs/.
namespace Unity.Netcode
{
    public partial class NetworkObject : UnityEngine.MonoBehaviour { }
    public partial class NetworkBehaviour : UnityEngine.MonoBehaviour { }
    public partial class NetworkManager : UnityEngine.MonoBehaviour { }
    public partial class NetworkVariable<T> { }
    public partial class NetworkList<T> { }
    public partial class NetworkPrefab { }
    public partial class NetworkConfig { }
}
