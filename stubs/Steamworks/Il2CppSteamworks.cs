// Stand-in skeleton (not the real library): the type declarations of namespace Il2CppSteamworks; their members live in the partial files of stubs/.
namespace Il2CppSteamworks
{
    public partial struct SteamId { }
    public static partial class SteamClient { }
    public partial struct Friend { }
}
