/*
 * These end-to-end tests drive a HostSession through text commands such as match, frames, hold,
 * key, exit and quit. They check the console output, on-screen labels and the .bbr files in the
 * replay folder, reading saved files back through ReplayFileCodec. They cover a full match saved
 * and starred by a Backspace bookmark, plus the too-short, quit and background-save paths. They
 * also check what survives a second session that reuses the first one's user data: the menu key
 * rebind, the launch hint count, legacy bookmark sidecar migration and the effect inventory
 * written only once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    public class StartTests
    {
        private static string SavedReplay(HostSession session)
        {
            // Saving may finish after the commands return, so this waits for the message and then
            // requires exactly one replay file.
            session.WaitFor(() => session.Output.Contains("Replay saved: "));
            return Directory.GetFiles(session.ReplayFolder, "*.bbr").Single();
        }

        [Fact]
        public void RecordedMatch_IsSavedAndReadsBackWithPositionsGoalScoreAndBackspaceBookmark()
        {
            using var session = new HostSession();
            Assert.Contains("Label \"Press F8 for Replay Mod Menu\"", session.Screen());

            session.Run("match Map_Test 20", "frames 60");
            Assert.Contains("Replay recording started", session.Output);
            Assert.Contains("Label \"REPLAY RECORDING\"", session.Screen());
            // Backspace places a bookmark, found near 1.5 s. The 1400 frames are about 23.3 s,
            // which runs past the 20-second match so the recording ends and is saved.
            session.Run("hold Backspace 1", "frames 1400");
            string path = SavedReplay(session);

            Assert.Contains("Replay bookmark saved", session.Output);
            Assert.Contains("Replay saved: " + path, session.Output);
            // Starred replays are saved with the "STARRED " prefix on the file name.
            Assert.StartsWith("STARRED ", Path.GetFileName(path));
            ReplayData data = ReplayFileCodec.Read(path);
            Assert.Equal(("Map_Test", 1, 0, true), (data.MapScene, data.FinalBlueScore, data.FinalRedScore, data.Starred));
            Assert.InRange(data.Duration, 21f, 23f);
            Assert.Equal((0f, data.Duration), (data.Frames[0].Time, data.Frames[^1].Time));
            // The 0.03–0.051 range allows 30 Hz samples plus uneven gaps of up to three 60 Hz
            // frames.
            Assert.All(data.Frames.Zip(data.Frames.Skip(1), (p, q) => q.Time - p.Time), gap => Assert.InRange(gap, 0.03f, 0.051f));

            float bookmark = data.Events.Single(e => e.Kind == ReplayEventKind.Bookmark).Time;
            Assert.InRange(bookmark, 1.3f, 1.7f);
            ReplayEvent goal = data.Events.Single(e => e.Kind == ReplayEventKind.Goal);
            Assert.Equal((int)TeamType.Blue, goal.Int0);
            Assert.InRange(goal.Time, 9.8f, 10.2f);
            Assert.All(data.Frames, f => Assert.Equal(f.Time < goal.Time ? 0 : 1, f.BlueScore));

            int[] beetles = data.Entities.Where(e => e.Kind == ReplayEntityKind.Beetle).Select(e => e.ReplayId).ToArray();
            int ball = data.Entities.Single(e => e.Kind == ReplayEntityKind.Ball).ReplayId;
            Assert.Equal(2, beetles.Length);
            foreach (ReplayFrame frame in data.Frames)
            {
                ReplayVector3 a = frame.Entities.Single(s => s.ReplayId == beetles[0]).Position, b = frame.Entities.Single(s => s.ReplayId == beetles[1]).Position;
                // The beetle circles the origin at radius 5 in the xz plane; for example x = 3, z
                // = 4 gives 5.
                Assert.Equal(5f, (float)Math.Sqrt(a.x * a.x + a.z * a.z), 2);
                // The two beetles mirror each other through the origin, so their positions sum to
                // zero on each axis after rounding to two decimals.
                Assert.Equal((0f, 0f, 0f), ((float)Math.Round(a.x + b.x, 2), (float)Math.Round(a.y + b.y, 2), (float)Math.Round(a.z + b.z, 2)));
            }
            float[] ballZ = data.Frames.Where(f => f.Time < goal.Time).Select(f => f.Entities.Single(s => s.ReplayId == ball).Position.z).ToArray();
            // Before the goal the ball's z never decreases, and it ends between 24 and 25, just
            // short of the 25 reached at the goal.
            Assert.True(ballZ.Zip(ballZ.Skip(1), (p, q) => q >= p).All(up => up));
            Assert.InRange(ballZ.Last(), 24f, 25f);
        }

        [Fact]
        public void RecordingUnderASecond_IsNotSaved_QuitDuringAMatchSavesIt_QuitWaitsForABackgroundSave()
        {
            using var session = new HostSession();
            // 30 frames is half a second, under the one-second minimum, so exit discards the
            // recording.
            session.Run("match Map_Test 20", "frames 30", "exit", "frames 60");
            Assert.Contains("Replay was too short and was not saved.", session.Output);
            Assert.Empty(Directory.GetFiles(session.ReplayFolder, "*.bbr"));

            // 180 frames is 3 s; quitting mid-match still saves, with the final score 0–0.
            session.Run("match Map_Test 20", "frames 180", "quit");
            string path = Directory.GetFiles(session.ReplayFolder, "*.bbr").Single();
            Assert.Contains("Replay saved: " + path, session.Output);
            ReplayData data = ReplayFileCodec.Read(path);
            Assert.Equal((0, 0), (data.FinalBlueScore, data.FinalRedScore));
            Assert.InRange(data.Duration, 2.8f, 3.1f);

            session.Run("match Map_Test 5");
            session.WaitFor(() => session.Output.Contains("compressing replay in the background"));
            session.Run("quit");
            // Quit must wait for the background save, so both files exist and no .writing
            // temporary file is left.
            Assert.Equal(2, Directory.GetFiles(session.ReplayFolder, "*.bbr").Length);
            Assert.Empty(Directory.GetFiles(session.ReplayFolder, "*.writing"));
        }

        [Fact]
        public void Restart_KeepsARebindInThePreferences_MigratesLegacySidecars_EffectInventoryWrittenOnce()
        {
            // Clears the static flag so the first session writes the inventory.
            typeof(EffectInventory).GetField("_written", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            using var first = new HostSession();
            Assert.True(File.Exists(Path.Combine(first.ReplayFolder, "Beetleball_Effect_Inventory.txt")));
            first.Run("key P");
            Assert.Contains("Label \"Press a key to bind to the replay mod menu.\"", first.Screen());
            first.Run("key F9");
            string preferences = File.ReadAllText(Path.Combine(first.UserData, "MelonPreferences.cfg"));
            Assert.Contains("ReplayMenuKey = \"F9\"", preferences);
            // The count is 1 after the first launch and rises to 2 on the second.
            Assert.Contains("LaunchHintCount = 1", preferences);
            first.Run("match Map_Test 2", "frames 400");
            // Splitting on the message and skipping the first piece counts its occurrences;
            // exactly one shows the match did not write it again.
            Assert.Single(first.Output.Split("Effect inventory written").Skip(1));

            var legacy = new ReplayData { MapScene = "Map_Test", SampleRate = 30, Duration = 5f };
            legacy.Frames.Add(new ReplayFrame { Time = 0f });
            legacy.Frames.Add(new ReplayFrame { Time = 5f });
            string legacyPath = Path.Combine(first.ReplayFolder, "legacy.bbr");
            ReplayFileCodec.Write(legacyPath, legacy);
            // The sidecar next to the legacy file holds one bookmark time, 3.5, as text.
            File.WriteAllText(ReplayBookmarkStore.GetPath(legacyPath), "3.5\n");

            // Sharing the first session's user data makes this a restart with the same preferences
            // and replay folder.
            using var second = new HostSession(first.UserData);
            Assert.Contains("Label \"Press F9 for Replay Mod Menu\"", second.Screen());
            Assert.Contains("LaunchHintCount = 2", File.ReadAllText(Path.Combine(second.UserData, "MelonPreferences.cfg")));
            second.WaitFor(() => second.Output.Contains("Embedded legacy"));
            Assert.Contains("Embedded legacy star sidecars into 1 replay file(s).", second.Output);
            // Migration embeds the bookmark, marks the file starred by renaming it with the
            // prefix, and deletes the sidecar.
            string migrated = Path.Combine(second.ReplayFolder, "STARRED legacy.bbr");
            Assert.False(File.Exists(ReplayBookmarkStore.GetPath(legacyPath)));
            ReplayFileSummary summary = ReplayFileCodec.ReadSummary(migrated);
            Assert.True(summary.Starred);
            Assert.Equal(new[] { 3.5f }, summary.Bookmarks);
        }
    }
}
