/*
 * Tests how replay playback shows a dung ball. PlayEdited records a match through HostSession,
 * rewrites the recorded ReplayData on disk with a test-specific edit to the single ball's states
 * or events, then loads that file through the F8 browser before returning the ball's replay id.
 * Each test then advances playback frame by frame, with Host.Frame or PlayTo, and checks the
 * scale, presence and placement of the ball's model and child visuals at chosen replay times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2Cpp;
using UnityEngine;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    /// <summary>
    /// Each test gets its own HostSession, which Dispose closes after the test.
    /// </summary>
    public class BallPresentationTests : IDisposable
    {
        private readonly HostSession _s = new();

        public void Dispose() => _s.Dispose();

        private static ReplayPlayback Playback => BeetleballReplayMod.Instance.Playback;

        /// <summary>
        /// The edit must run before F8 opens the browser so that the loaded replay is the edited
        /// one. Single throws unless the recording holds exactly one Ball entity.
        /// </summary>
        private int PlayEdited(Action<ReplayData, int> edit)
        {
            string file = _s.RecordMatch();
            ReplayData data = ReplayFileCodec.Read(file);
            int ball = data.Entities.Single(e => e.Kind == ReplayEntityKind.Ball).ReplayId;
            edit(data, ball);
            File.Delete(file);
            ReplayFileCodec.Write(file, data);
            _s.Run("key F8", "frames 5");
            // Clicks the centre of the first drawn control whose text starts with the map name,
            // which is the recorded replay's row.
            Rect row = GUIHost.Drawn.First(d => d.Text.StartsWith("Map_Test", StringComparison.Ordinal)).Rect;
            _s.Run(FormattableString.Invariant($"click {row.center.x} {row.center.y}"));
            // Waits at most 600 frames for the load message; if it never comes, the IsActive
            // assertion below fails.
            for (int i = 0; i < 600 && !_s.Output.Contains("Replay map loaded"); i++) _s.Host.Frame();
            Assert.True(Playback.IsActive);
            return ball;
        }

        /// <summary>
        /// From is inclusive and to is exclusive: with 3 and 5, a frame at 3.0 is included and one
        /// at 5.0 is not.
        /// </summary>
        private static IEnumerable<ReplayEntityState> BallStates(ReplayData data, int ball, float from, float to) =>
            data.Frames.Where(f => f.Time >= from && f.Time < to).SelectMany(f => f.Entities).Where(e => e.ReplayId == ball);

        /// <summary>
        /// Advances whole frames, so CurrentTime can end up past the target by up to one frame's
        /// step.
        /// </summary>
        private void PlayTo(float time)
        {
            while (Playback.CurrentTime < time) _s.Host.Frame();
        }

        /// <summary>
        /// Includes inactive children. SingleOrDefault gives null when no name matches, which the
        /// tests use to check that a visual is gone, and it throws if two names match.
        /// </summary>
        private static Transform Visual(GameObject ball, string name) =>
            ball.GetComponentsInChildren<Transform>(true).SingleOrDefault(t => t.name.StartsWith(name, StringComparison.Ordinal));

        [Fact]
        public void GoldBall_ModelPulsesInTheLastSecondBeforeItsExplosionThenRestores()
        {
            const float explosion = 6f;
            int ball = PlayEdited((data, id) =>
            {
                // Size 6 for the whole replay, which the test name treats as a gold ball.
                foreach (ReplayEntityState state in BallStates(data, id, 0f, data.Duration)) state.BallSize = 6;
                // Inserts the explosion before the first event later than 6 s so the list stays
                // ordered by time; FindIndex returns -1 when there is no such event, and the event
                // is then appended. With events at 2, 5 and 8 s it goes in at index 2.
                data.Events.Insert(data.Events.FindIndex(e => e.Time > explosion) is int i && i >= 0 ? i : data.Events.Count,
                    new ReplayEvent { Time = explosion, Kind = ReplayEventKind.BallExplosion, ReplayEntityId = id, Int0 = 1 });
            });
            Transform model = Playback.GetEntityRoot(ball).GetComponent<DungBall>().ModelRoot.transform;
            Vector3 baseScale = model.localScale;

            var before = new List<float>();
            var during = new List<float>();
            // Samples after each frame: the window from 4 to 5 s should show no change in scale,
            // and the window from 5 to 6 s should show the pulse.
            while (Playback.CurrentTime < explosion + 0.5f)
            {
                _s.Host.Frame();
                float t = Playback.CurrentTime, deviation = (model.localScale - baseScale).magnitude;
                if (t > explosion - 2f && t < explosion - 1f) before.Add(deviation);
                else if (t > explosion - 1f && t < explosion) during.Add(deviation);
            }
            Assert.All(before, d => Assert.Equal(0f, d));
            // The pulse has to exceed 0.02 at least once and never go beyond 8% of the base
            // scale's length, plus a small tolerance for float error.
            Assert.Contains(during, d => d > 0.02f);
            Assert.All(during, d => Assert.True(d <= 0.08f * baseScale.magnitude + 1e-4f));
            // By 6.5 s, after the explosion, the scale is back to exactly its base value.
            Assert.Equal(baseScale, model.localScale);
        }

        [Fact]
        public void AttachmentBits_ShowSpikyAndThrusterVisualsOnTheBallWhileSet()
        {
            // Normalized, so this is (0.6, 0, 0.8).
            Vector3 direction = new Vector3(3f, 0f, 4f).normalized;
            int ball = PlayEdited((data, id) =>
            {
                foreach (ReplayEntityState state in BallStates(data, id, 0f, data.Duration)) state.Scale = new ReplayVector3(1.5f, 1.5f, 1.5f);
                // Bit 1 is set from 3 to 5 s and bit 2 from 4 to 6 s, so at 3.5 s only the spiky
                // visual should exist, at 4.5 s both, at 5.5 s only the thruster and at 6.5 s
                // neither.
                foreach (ReplayEntityState state in BallStates(data, id, 3f, 5f)) state.AttachmentMask |= 1u;
                foreach (ReplayEntityState state in BallStates(data, id, 4f, 6f))
                {
                    state.AttachmentMask |= 2u;
                    // The effect position lies 2 units along the chosen direction; the thruster is
                    // expected to face that way.
                    state.EffectPosition = new ReplayVector3(direction.x * 2f, 0f, direction.z * 2f);
                }
            });
            GameObject root = Playback.GetEntityRoot(ball);
            DungBall dungBall = root.GetComponent<DungBall>();

            PlayTo(3.5f);
            Transform spiky = Visual(root, "DungBall_SpikyVisual");
            Assert.True(spiky.gameObject.activeInHierarchy);
            // The spiky shell's world scale equals the ball's diameter.
            Assert.Equal(dungBall.Radius * 2f, spiky.lossyScale.x, 3);
            Assert.Null(Visual(root, "CyborgBeetle_BallThrusterVisual"));

            PlayTo(4.5f);
            Transform thruster = Visual(root, "CyborgBeetle_BallThrusterVisual");
            Assert.True(thruster.gameObject.activeInHierarchy);
            Assert.True(Vector3.Angle(direction, thruster.forward) < 0.5f);
            Vector3 offset = thruster.position - root.transform.position;
            // The thruster sits one radius behind the ball's centre, on the side opposite the
            // direction. A cross product near zero means the offset lies on that line.
            Assert.Equal(-dungBall.Radius, Vector3.Dot(offset, direction), 3);
            Assert.True(Vector3.Cross(offset, direction).magnitude < 0.001f);

            PlayTo(5.5f);
            Assert.Null(Visual(root, "DungBall_SpikyVisual"));
            Assert.NotNull(Visual(root, "CyborgBeetle_BallThrusterVisual"));
            PlayTo(6.5f);
            Assert.Null(Visual(root, "CyborgBeetle_BallThrusterVisual"));
        }
    }
}
