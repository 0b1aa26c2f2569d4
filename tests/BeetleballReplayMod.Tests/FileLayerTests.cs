/*
 * Exercises the replay file layer directly on disk: full and summary reads, refusal of damaged
 * files, starring by rename, migration of legacy sidecar files, goal and final-score recovery, and
 * map build compatibility. xUnit builds a new instance for each test, so each test gets its own
 * temporary folder, created in the constructor and deleted recursively in Dispose. Replay builds
 * one small but fully populated replay. WriteReplay writes it into that folder through the codec,
 * and the file tests then read it back, damage it or rename it.
 */
using System;
using System.IO;
using System.Linq;
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    public class FileLayerTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps folders from parallel or repeated runs apart, so files from
        /// one test never show up in another test's directory listing.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bbr-file-" + Guid.NewGuid().ToString("N"));

        public FileLayerTests() => Directory.CreateDirectory(_folder);

        /// <summary>
        /// Deleting recursively also removes renamed STARRED files and any sidecars a test left
        /// behind.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// With no states the frame keeps an empty entity list, as the second frame of Replay does.
        /// </summary>
        private static ReplayFrame Frame(float time, int blue, int red, params ReplayEntityState[] states)
        {
            var frame = new ReplayFrame { Time = time, BlueScore = blue, RedScore = red };
            frame.Entities.AddRange(states);
            return frame;
        }

        /// <summary>
        /// Only the format version can vary, so tests can write files that claim an older or
        /// unsupported format. Every other field is fixed, so reads can be checked value by value.
        /// </summary>
        private static ReplayData Replay(int version = ReplayData.CurrentFormatVersion)
        {
            var data = new ReplayData
            {
                FormatVersion = version, GameVersion = "1.2", MapScene = "Map_Snow", AuthorName = "Ann",
                MapBuildFingerprint = "abc123", SampleRate = 30, Duration = 20f, FinalBlueScore = 1, Starred = true
            };
            var beetle = new ReplayEntityDescriptor { ReplayId = 1, Kind = ReplayEntityKind.Beetle, PlayerName = "Ann", IsLocalPlayer = true, RecordedTeam = 1 };
            beetle.HatIds.Add("hat_top");
            var mesh = new ReplayRuntimeMeshDescriptor { Path = "Body/Wing" };
            mesh.Vertices.Add(new ReplayVector3(1f, 2f, 3f));
            // One triangle whose three indices all point at the single vertex is enough for the
            // mesh to round-trip; only the vertex's z of 3 is checked later.
            mesh.Triangles.AddRange(new[] { 0, 0, 0 });
            beetle.RuntimeMeshes.Add(mesh);
            data.Entities.Add(beetle);
            data.Entities.Add(new ReplayEntityDescriptor { ReplayId = 2, Kind = ReplayEntityKind.Ball });
            var state = new ReplayEntityState { ReplayId = 1, Position = new ReplayVector3(4f, 5f, 6f), Team = 1, RenderRotationValid = true };
            // The sample sets both a current and a next-state hash; the read-back checks the
            // next-state hash 88.
            state.Animations.Add(new ReplayAnimatorSample { Valid = true, FullPathHash = 77, InTransition = true, NextFullPathHash = 88 });
            state.AnimatorParameters.Add(0.5f);
            data.Frames.Add(Frame(0f, 0, 0, state));
            data.Frames.Add(Frame(10f, 1, 0));
            // Only the second frame gets a valid camera, so the check of camera y 9 and field of
            // view 60 reads frame 1.
            data.Frames[1].Camera = new ReplayCameraState { Valid = true, Position = new ReplayVector3(0f, 9f, 0f), FieldOfView = 60f };
            // Events are added out of time order, goal at 10 before bookmark at 5. The full read
            // is expected to keep this order, while the summary lists the bookmark time 5 on its
            // own.
            data.Events.Add(new ReplayEvent { Time = 10f, Kind = ReplayEventKind.Goal, Int0 = 1, Int1 = 2, String0 = "splash" });
            data.Events.Add(new ReplayEvent { Time = 5f, Kind = ReplayEventKind.Bookmark });
            return data;
        }

        private string WriteReplay(string name, ReplayData data)
        {
            string path = Path.Combine(_folder, name);
            ReplayFileCodec.Write(path, data);
            return path;
        }

        [Fact]
        public void WrittenReplay_ReadsBackInFullAndAsSummary()
        {
            string path = WriteReplay("a.bbr", Replay());

            ReplayData data = ReplayFileCodec.Read(path);
            ReplayEntityDescriptor beetle = data.Entities[0];
            // One tuple compares five descriptor fields at once, reaching into hats and runtime
            // mesh vertices to prove nested lists survive the round trip.
            Assert.Equal(("Ann", true, "hat_top", 1, 3f), (beetle.PlayerName, beetle.IsLocalPlayer, beetle.HatIds.Single(), beetle.RecordedTeam, beetle.RuntimeMeshes[0].Vertices[0].z));
            Assert.Equal(ReplayEntityKind.Ball, data.Entities[1].Kind);
            ReplayEntityState state = data.Frames[0].Entities.Single();
            Assert.Equal((5f, 88, 0.5f), (state.Position.y, state.Animations[0].NextFullPathHash, state.AnimatorParameters[0]));
            Assert.Equal((1, 9f, 60f), (data.Frames[1].BlueScore, data.Frames[1].Camera.Position.y, data.Frames[1].Camera.FieldOfView));
            Assert.Equal(new[] { ReplayEventKind.Goal, ReplayEventKind.Bookmark }, data.Events.Select(e => e.Kind));
            Assert.Equal("splash", data.Events[0].String0);
            Assert.Equal((true, "Ann", "abc123", "Map_Snow"), (data.Starred, data.AuthorName, data.MapBuildFingerprint, data.MapScene));

            ReplayFileSummary summary = ReplayFileCodec.ReadSummary(path);
            // The summary reports the stored Duration of 20 even though the last frame is at 10,
            // and the blue score 1 from the replay's final score, with counts taken from the
            // written lists.
            Assert.Equal((2, 2, 2, 1, 20f), (summary.FrameCount, summary.EntityCount, summary.EventCount, summary.BlueScore, summary.Duration));
            Assert.Equal(new[] { 5f }, summary.Bookmarks);
            // FileSize is expected to equal the length of the file on disk.
            Assert.Equal((true, "Ann", "abc123", new FileInfo(path).Length), (summary.Starred, summary.AuthorName, summary.MapBuildFingerprint, summary.FileSize));
        }

        [Fact]
        public void DamagedFiles_AreRefusedWithTheirError()
        {
            string badMagic = WriteReplay("magic.bbr", Replay());
            byte[] bytes = File.ReadAllBytes(badMagic);
            // Flipping every bit of the first byte breaks the file's leading marker, and even the
            // summary read rejects it.
            bytes[0] ^= 0xFF;
            File.WriteAllBytes(badMagic, bytes);
            Assert.Equal("Not a Beetleball replay file.", Assert.Throws<InvalidDataException>(() => ReplayFileCodec.ReadSummary(badMagic)).Message);

            // Writing a file that claims format version 15 succeeds, but the full read is expected
            // to refuse it and name the version in the message.
            string future = WriteReplay("future.bbr", Replay(15));
            Assert.Equal("Unsupported replay format version 15.", Assert.Throws<InvalidDataException>(() => ReplayFileCodec.Read(future)).Message);

            string truncated = WriteReplay("cut.bbr", Replay());
            byte[] whole = File.ReadAllBytes(truncated);
            // With the last 30 bytes cut off, the summary still reports both frames, while the
            // full read runs into the missing bytes and throws EndOfStreamException.
            File.WriteAllBytes(truncated, whole.Take(whole.Length - 30).ToArray());
            Assert.Equal(2, ReplayFileCodec.ReadSummary(truncated).FrameCount);
            Assert.Throws<EndOfStreamException>(() => ReplayFileCodec.Read(truncated));
        }

        [Fact]
        public void SetStarred_RenamesWithPrefixAndIsStarredReadsItBack()
        {
            ReplayData unstarred = Replay();
            // The flag is cleared so that the starting file is unstarred both by name and by
            // contents.
            unstarred.Starred = false;
            string path = WriteReplay("match.bbr", unstarred);
            Assert.False(ReplayBookmarkStore.IsStarred(path));

            string starred = ReplayBookmarkStore.SetStarred(path, true);
            // Starring renames the file in the same folder with the STARRED prefix, and the old
            // path disappears.
            Assert.Equal(Path.Combine(_folder, "STARRED match.bbr"), starred);
            Assert.False(File.Exists(path));
            Assert.True(ReplayBookmarkStore.IsStarred(starred));
            // The renamed file must still decode in full.
            Assert.Equal(2, ReplayFileCodec.Read(starred).Frames.Count);

            // Unstarring strips the prefix and gives back exactly the original path.
            string back = ReplayBookmarkStore.SetStarred(starred, false);
            Assert.Equal(path, back);
            Assert.False(ReplayBookmarkStore.IsStarred(back));

            // Rewriting metadata with starred false and no bookmark times is expected to drop the
            // bookmark event at 5 that Replay wrote.
            ReplayFileCodec.RewriteMetadata(back, false, Array.Empty<float>());
            Assert.DoesNotContain(ReplayFileCodec.Read(back).Events, e => e.Kind == ReplayEventKind.Bookmark);
        }

        [Theory]
        [InlineData(14)]
        [InlineData(6)]
        [InlineData(2)]
        public void MigrateLegacyFiles_FoldsSidecarsIntoTheFileAndDeletesThem(int version)
        {
            // The theory runs migration on files written with three older format versions.
            ReplayData data = Replay(version);
            data.Starred = false;
            string path = WriteReplay("old.bbr", data);
            // This file has no sidecars. Although its Starred flag is set, it is expected to keep
            // its name and not to be counted as migrated.
            WriteReplay("plain.bbr", Replay());
            // The bookmark sidecar holds 12.5, 5.01 and an unparseable line. Migration is expected
            // to end with bookmarks at only 5 and 12.5: the existing 5 stays, 5.01 adds no third
            // entry and the bad line adds nothing.
            File.WriteAllText(ReplayBookmarkStore.GetPath(path), "12.5\n5.01\nnot a time\n");
            File.WriteAllText(ReplayBookmarkStore.GetFavouritePath(path), "1\n");

            // One file is migrated, the one that had sidecars.
            Assert.Equal(1, ReplayBookmarkStore.MigrateLegacyFiles(_folder));

            string migrated = Path.Combine(_folder, "STARRED old.bbr");
            // Both sidecars are gone, and old.bbr now carries the STARRED prefix from its
            // favourite sidecar. Ordinal sorting places "STARRED old.bbr" first because uppercase
            // S sorts before lowercase p.
            Assert.Equal(new[] { "STARRED old.bbr", "plain.bbr" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            ReplayFileSummary summary = ReplayFileCodec.ReadSummary(migrated);
            Assert.True(summary.Starred);
            // The times are sorted before comparing because the test fixes only which bookmarks
            // exist, not their order.
            Assert.Equal(new[] { 5f, 12.5f }, summary.Bookmarks.OrderBy(t => t));
            Assert.Equal(new[] { 5f, 12.5f }, ReplayFileCodec.Read(migrated).Events.Where(e => e.Kind == ReplayEventKind.Bookmark).Select(e => e.Time).OrderBy(t => t));
        }

        [Fact]
        public void EnsureGoalEvents_AddsGoalForScoreRiseWithoutGoalEvent()
        {
            var data = new ReplayData();
            data.Entities.Add(new ReplayEntityDescriptor { ReplayId = 7, Kind = ReplayEntityKind.Ball });
            data.Entities.Add(new ReplayEntityDescriptor { ReplayId = 8, Kind = ReplayEntityKind.Ball });
            data.Frames.Add(Frame(0f, 0, 0));
            data.Frames.Add(Frame(10f, 1, 0,
                new ReplayEntityState { ReplayId = 7, Position = new ReplayVector3(0f, 0f, 0f) },
                new ReplayEntityState { ReplayId = 8, Position = new ReplayVector3(30f, 0f, 0f) }));
            data.Frames.Add(Frame(20f, 1, 1));
            // Red's score rise at 20 already has a goal event half a second later. Only blue's
            // rise from 0 to 1 at 10 lacks one, so one added goal is expected.
            data.Events.Add(new ReplayEvent { Time = 20.5f, Kind = ReplayEventKind.Goal, Int0 = (int)TeamType.Red });
            // The explosion one second after blue's rise supplies the new goal's ULong0 of 42 and
            // position x of 29. Ball 8 at x 30 lies 1 away from it and ball 7 at the origin lies
            // 29 away; the goal is expected to name ball 8.
            data.Events.Add(new ReplayEvent { Time = 11f, Kind = ReplayEventKind.GoalExplosion, ULong0 = 42, ULong1 = 43, Position = new ReplayVector3(29f, 0f, 0f) });

            Assert.Equal(1, ReplayGoalRecovery.EnsureGoalEvents(data));

            ReplayEvent goal = data.Events[0];
            // The expected goal sits at the frame time 10 where the score first rose, with blue in
            // Int0 and red in Int1.
            Assert.Equal((10f, ReplayEventKind.Goal, (int)TeamType.Blue, (int)TeamType.Red, 42UL, 8, 29f),
                (goal.Time, goal.Kind, goal.Int0, goal.Int1, goal.ULong0, goal.ReplayEntityId, goal.Position.x));
            // The inserted goal comes first, so the event list is expected to end up in time
            // order.
            Assert.Equal(new[] { 10f, 11f, 20.5f }, data.Events.Select(e => e.Time));
        }

        [Fact]
        public void RecoverFinalScore_TakesTheHighestTotal()
        {
            var data = new ReplayData();
            data.Frames.Add(Frame(0f, 0, 0));
            data.Frames.Add(Frame(10f, 2, 1));
            // The last frame drops back to 0-0, so the final score cannot come from it. The frame
            // at 10 has the highest total, 3, and gives 2-1.
            data.Frames.Add(Frame(20f, 0, 0));

            ReplayGoalRecovery.RecoverFinalScore(data);

            Assert.Equal((2, 1), (data.FinalBlueScore, data.FinalRedScore));
        }

        [Fact]
        public void BuildCompatibility_IsExactDifferentOrUnknown()
        {
            // The engine's application info and build scene list are saved here and restored in
            // finally, so later tests see them unchanged.
            string version = Application.version, dataPath = Application.dataPath;
            var buildPaths = Enumerable.Range(0, SceneManager.sceneCountInBuildSettings).Select(SceneUtility.GetScenePathByBuildIndex).ToArray();
            string scene = "Map_" + Guid.NewGuid().ToString("N");
            try
            {
                // The data path points at the test folder and the random map is the second build
                // scene. A file named level1 is written there before the fingerprint is taken.
                EngineHost.SetApplicationInfo("1.2", _folder);
                EngineHost.SetBuildScenes("MainMenu", scene);
                File.WriteAllText(Path.Combine(_folder, "level1"), "level content");
                string current = ReplayBuildCompatibility.GetCurrentMapFingerprint(scene);
                // The fingerprint is expected to be 64 lowercase hex digits, a 256-bit hash.
                Assert.Matches("^[0-9a-f]{64}$", current);

                // An uppercase copy of the current fingerprint still counts as Exact, so case is
                // ignored.
                Assert.Equal(ReplayMapCompatibility.Exact, ReplayBuildCompatibility.Check(new ReplayFileSummary { MapScene = scene, MapBuildFingerprint = current.ToUpperInvariant() }));
                // A fingerprint that differs from the current one gives Different.
                Assert.Equal(ReplayMapCompatibility.Different, ReplayBuildCompatibility.Check(new ReplayFileSummary { MapScene = scene, MapBuildFingerprint = new string('0', 64) }));
                // A summary without a fingerprint gives Unknown.
                Assert.Equal(ReplayMapCompatibility.Unknown, ReplayBuildCompatibility.Check(new ReplayFileSummary { MapScene = scene }));
                // A scene that is not in the build also gives Unknown, even with a matching
                // fingerprint.
                Assert.Equal(ReplayMapCompatibility.Unknown, ReplayBuildCompatibility.Check(new ReplayFileSummary { MapScene = "Map_NotInBuild", MapBuildFingerprint = current }));
            }
            finally
            {
                EngineHost.SetApplicationInfo(version, dataPath);
                EngineHost.SetBuildScenes(buildPaths);
            }
        }
    }
}
