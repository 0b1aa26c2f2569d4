/*
 * Tests here drive ReplayRecorder directly against a scripted host session and check the
 * ReplayData it produces. StartMatch runs the match command and attaches recorders that listen for
 * goals. Record then advances the host one 60 Hz frame at a time and ticks every recorder after
 * each frame. Finish produces the data, which the tests check against the example's known motion:
 * ball z rises 2.5 per second until a goal near 10 s, and the blue beetle's x follows 5·cos(t).
 * Dispose detaches each recorder from GameEvents.GoalScored before disposing the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    public class RecorderTests : IDisposable
    {
        private readonly HostSession _session = new();
        /// <summary>
        /// Holds every recorder StartMatch created, so Record ticks all of them and Dispose can
        /// unsubscribe each one.
        /// </summary>
        private readonly List<ReplayRecorder> _recorders = new();

        public void Dispose()
        {
            // GoalScored is reached through the type rather than this test's session, so a
            // recorder left subscribed would keep receiving goals after the test ends.
            foreach (ReplayRecorder recorder in _recorders) GameEvents.GoalScored -= recorder.RecordGoal;
            _session.Dispose();
        }

        // The example's match (beetles and ball spawned, controller initialized) and recorders started on it
        // that hear the game's goals.
        private ReplayRecorder[] StartMatch(float seconds, params int[] rates)
        {
            _session.Run("match Map_Test " + seconds);
            foreach (int rate in rates)
            {
                var recorder = new ReplayRecorder(rate);
                recorder.Start(MatchStateController.Instance);
                GameEvents.GoalScored += recorder.RecordGoal;
                _recorders.Add(recorder);
            }
            // The returned order follows the rates argument, so index 1 in a call with rates 30,
            // 120, 0 is the recorder asked for 120.
            return _recorders.ToArray();
        }

        private void Record(float seconds)
        {
            // Runs seconds × 60 host frames, rounded; for example 1.5 s gives 90. Recorders tick
            // after each frame, so every sample sees that frame's state.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
            {
                _session.Host.Frame();
                foreach (ReplayRecorder recorder in _recorders) recorder.Tick();
            }
        }

        /// <summary>
        /// Matches the descriptor by network object id; Single throws if the entity was described
        /// zero times or more than once.
        /// </summary>
        private static ReplayEntityDescriptor Entity(ReplayData data, Component component) =>
            data.Entities.Single(e => e.NetworkObjectId == component.GetComponent<NetworkObject>().NetworkObjectId);

        /// <summary>
        /// Gives the time gaps between neighbouring frames; frames at 0, 0.033 and 0.067 yield two
        /// gaps.
        /// </summary>
        private static IEnumerable<float> Gaps(ReplayData data) => data.Frames.Zip(data.Frames.Skip(1), (a, b) => b.Time - a.Time);

        /// <summary>
        /// Returns null when the frame holds no state for the entity, and the despawn test relies
        /// on that.
        /// </summary>
        private static ReplayEntityState State(ReplayFrame frame, ReplayEntityDescriptor entity) => frame.Entities.SingleOrDefault(s => s.ReplayId == entity.ReplayId);

        [Fact]
        public void RecordedMatch_FollowsBallBeetlesScoreTimerGoalAndBookmark()
        {
            ReplayRecorder recorder = StartMatch(20f, 30)[0];
            DungBall ball = UnityEngine.Object.FindObjectOfType<DungBall>();
            BeetleActor blue = UnityEngine.Object.FindObjectsOfType<BeetleActor>().Single(b => b.Team == TeamType.Blue);
            Record(5f);
            Assert.True(recorder.AddBookmark());
            Record(6f);
            ReplayData data = recorder.Finish();

            Assert.False(recorder.IsRecording);
            Assert.Equal((30, "Map_Test"), (data.SampleRate, data.MapScene));
            // Each gap must lie between one 30 Hz interval and three 60 Hz frames, with 1 ms of
            // slack, i.e. about 0.0323 to 0.0510 s.
            Assert.All(Gaps(data), gap => Assert.InRange(gap, 1f / 30f - 0.001f, 3f / 60f + 0.001f));
            Assert.Equal(data.Frames[^1].Time, data.Duration, 3);
            ReplayEntityDescriptor ballEntity = Entity(data, ball), blueEntity = Entity(data, blue);
            Assert.Equal(ReplayEntityKind.Ball, ballEntity.Kind);
            // Frame 0 and frames within 0.02 s of the goal at 10 s are skipped, because the ball
            // reset and the score change may land on either side there.
            foreach (ReplayFrame frame in data.Frames.Skip(1).Where(f => Math.Abs(f.Time - 10f) > 0.02f))
            {
                bool beforeGoal = frame.Time < 10f;
                // Before the goal the ball's z is 2.5·t, so t = 4 gives 10; after the goal it is
                // back at 0.
                Assert.Equal(beforeGoal ? 2.5f * frame.Time : 0f, State(frame, ballEntity).Position.z, 0.02f);
                Assert.Equal(Mathf.Cos(frame.Time) * 5f, State(frame, blueEntity).Position.x, 0.02f);
                Assert.Equal((beforeGoal ? 0 : 1, 0), (frame.BlueScore, frame.RedScore));
            }
            Assert.Equal(15, data.Frames.First(f => f.Time >= 5.5f).MatchSecondsRemaining);
            Assert.Equal((1, 0), (data.FinalBlueScore, data.FinalRedScore));

            ReplayEvent goal = data.Events.Single(e => e.Kind == ReplayEventKind.Goal);
            // The goal event carries the scoring team in Int0, the conceding team in Int1 and the
            // ball's replay id.
            Assert.Equal(((int)TeamType.Blue, (int)TeamType.Red, ballEntity.ReplayId), (goal.Int0, goal.Int1, goal.ReplayEntityId));
            Assert.Equal(10f, goal.Time, 0.05f);
            // 25 is the ball's z at the goal: 2.5 per second × 10 s.
            Assert.Equal(25f, goal.Position.z, 0.05f);
            Assert.Equal(5f, data.Events.Single(e => e.Kind == ReplayEventKind.Bookmark).Time, 0.02f);
            // Adding a bookmark also marks the replay starred.
            Assert.True(data.Starred);
        }

        [Fact]
        public void Recording_ClampsRate_DropsDespawnedEntity_AndSkipsTheGoalReplay()
        {
            // Three recorders on a 4 s match; per the next check, 120 is clamped to 60 and 0 to 10
            // samples per second.
            ReplayRecorder[] recorders = StartMatch(4f, 30, 120, 0);
            BeetleActor red = UnityEngine.Object.FindObjectsOfType<BeetleActor>().Single(b => b.Team == TeamType.Red);
            Record(1f);
            ReplayData fast = recorders[1].Finish(), slow = recorders[2].Finish();
            Assert.Equal((60, 10), (fast.SampleRate, slow.SampleRate));
            // One second at 10 Hz gives 10 samples, or 11 if both endpoints are sampled.
            Assert.InRange(slow.Frames.Count, 10, 11);

            ulong redId = red.GetComponent<NetworkObject>().NetworkObjectId;
            // After despawning, the entity keeps its descriptor but gets no further states, as
            // checked below.
            red.GetComponent<NetworkObject>().Despawn();
            Record(1.5f);
            // While a goal replay is being presented, the recorder must not advance replay time,
            // so this second adds nothing to Duration.
            MatchStateController.Instance.IsPresentingGoalReplay = true;
            Record(1f);
            Assert.True(recorders[0].AddBookmark());
            // A second bookmark at the same point is refused.
            Assert.False(recorders[0].AddBookmark());
            MatchStateController.Instance.IsPresentingGoalReplay = false;
            Record(0.5f);
            ReplayData data = recorders[0].Finish();

            ReplayEntityDescriptor redEntity = data.Entities.Single(e => e.NetworkObjectId == redId);
            Assert.All(data.Frames, f => Assert.Equal(f.Time < 1f, State(f, redEntity) != null));
            // 3 s is the 1 + 1.5 + 0.5 seconds recorded outside the goal-replay presentation.
            Assert.Equal(3f, data.Duration, 0.05f);
            // No gap exceeds three frames, so the skipped second leaves no hole in frame times.
            Assert.InRange(Gaps(data).Max(), 0f, 3f / 60f + 0.001f);
            float goalTime = data.Events.Single(e => e.Kind == ReplayEventKind.Goal).Time;
            float bookmark = data.Events.Single(e => e.Kind == ReplayEventKind.Bookmark).Time;
            // A bookmark added during the presentation lands on the last frame recorded before the
            // goal.
            Assert.Equal(data.Frames.Last(f => f.Time < goalTime).Time, bookmark);
        }

        [Fact]
        public void EffectInventory_IsWrittenOnceAfterAWriteSucceeds()
        {
            // Clears the private static flag so WriteOnce writes again no matter what earlier
            // tests did.
            typeof(EffectInventory).GetField("_written", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            string missing = Path.Combine(_session.UserData, "missing");
            // A folder that doesn't exist is not created, and the failed write must leave the flag
            // unset so the match below still writes the file.
            EffectInventory.WriteOnce(missing);
            Assert.False(Directory.Exists(missing));

            _session.Run("match Map_Test 5");
            string path = Path.Combine(_session.ReplayFolder, "Beetleball_Effect_Inventory.txt");
            string text = File.ReadAllText(path);
            Assert.Contains("NETWORK EFFECTS" + Environment.NewLine + "0 | Tiger_ConsumeBallShotAura", text);
            Assert.Contains("  MeshRenderer | Model | Model", text.Substring(text.IndexOf("BALL PREFAB EFFECT COMPONENTS")));

            File.Delete(path);
            _session.Run("exit");
            // Once a write has succeeded, exiting does not write the deleted file again.
            Assert.False(File.Exists(path));
        }
    }
}
