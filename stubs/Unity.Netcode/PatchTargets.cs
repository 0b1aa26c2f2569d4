// Stand-in for Unity Netcode's methods that the mod patches with Harmony: not the real library.
using System.Runtime.CompilerServices;

namespace Unity.Netcode
{
    public partial class NetworkObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void InvokeBehaviourNetworkSpawn() { SpawnBehaviours(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void InvokeBehaviourNetworkDespawn() { DespawnBehaviours(); }
    }
}
namespace Unity.Cinemachine
{
    public partial class CinemachineBrain { [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { } }
}
