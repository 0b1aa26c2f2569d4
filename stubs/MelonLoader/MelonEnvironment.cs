// Stand-in for MelonLoader's MelonEnvironment (not the real loader): the UserData folder, set by the host.
using System.IO;

namespace MelonLoader.Utils
{
    public static partial class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
