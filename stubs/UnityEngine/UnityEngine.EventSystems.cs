// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine.EventSystems; their members live in the partial files of stubs/.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UnityEngine.Behaviour { }
}
