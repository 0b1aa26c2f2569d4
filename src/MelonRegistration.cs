using MelonLoader;

[assembly: MelonInfo(typeof(BeetleballReplayMod.BeetleballReplayMod), "Beetleball Replay Mod", "1.9.5", "Beetleball Replay Mod")]
[assembly: MelonGame]
