// Stand-in for TextMesh Pro (not the real library): TMP_InputField keeps whether it has keyboard focus (set by the host).
namespace Il2CppTMPro
{
    public partial class TMP_InputField
    {
        public bool isFocused;
    }
}
