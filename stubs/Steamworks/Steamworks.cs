// Stand-in for the Steam client library (not the real Steam API): the local user's id and name and friends' names
// looked up from a table; plain settable state, empty unless a host sets it.
using System.Collections.Generic;

namespace Il2CppSteamworks
{
    public partial struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
    }

    public static partial class SteamClient
    {
        public static SteamId SteamId { get; set; }
        public static string Name { get; set; }
    }

    public partial struct Friend
    {
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public SteamId Id;

        public Friend(SteamId steamid) { Id = steamid; }

        public string Name => Id.Value == SteamClient.SteamId.Value && SteamClient.Name != null ? SteamClient.Name
            : Names.TryGetValue(Id.Value, out string name) ? name : null;
    }
}
