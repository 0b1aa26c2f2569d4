// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppTMPro; their members live in the partial files of stubs/.
namespace Il2CppTMPro
{
    public partial class TMP_InputField : UnityEngine.MonoBehaviour { }
}
