namespace BeetleballReplayMod { internal partial class ReplayNativeUI { } internal partial class ReplayBrowserUI { } }
