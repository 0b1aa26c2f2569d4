/*
 * Drives the whole mod through the example host: it records a match, opens the replay browser with
 * F8, picks a file and checks playback against the file's own data. Each test gets a HostSession
 * with a fresh user-data folder, disposed afterwards. Commands such as frames, key, hold, click,
 * drag and text advance or poke the host, while Screen and GUIHost.Drawn expose what was drawn.
 * The helpers find drawn rectangles, pick browser rows, wait for playback and compare entity and
 * camera transforms with values interpolated from the recorded frames.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    public class PlaybackTests : IDisposable
    {
        /// <summary>
        /// The session's constructor starts the host, so every test begins in a freshly started mod
        /// with an empty replay folder.
        /// </summary>
        private readonly HostSession _s = new();

        public void Dispose() => _s.Dispose();

        /// <summary>
        /// Read through the mod's Instance on every use rather than stored in a field.
        /// </summary>
        private static ReplayPlayback Playback => BeetleballReplayMod.Instance.Playback;

        /// <summary>
        /// Takes the last matching draw, so text drawn several times over the frames resolves to
        /// the most recent one. The match is an ordinal prefix test, so a glyph like ★ matches
        /// exactly.
        /// </summary>
        private static Rect Drawn(string text) => GUIHost.Drawn.Last(d => d.Text.StartsWith(text, StringComparison.Ordinal)).Rect;

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the machine's culture, so the
        /// host's command parser sees the same text everywhere.
        /// </summary>
        private void ClickAt(float x, float y) => _s.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", x, y));

        private string RecordWithBookmark()
        {
            // Holding Backspace for 0.6 s a few seconds into the 20 s match adds a bookmark. The
            // frames before and after cover the match plus a margin, as RecordMatch does.
            _s.Run("match Map_Test 20", "frames 240", "hold Backspace 0.6", "frames 1230");
            _s.WaitFor(() => _s.Output.Contains("Replay saved: "));
            // The folder starts empty, so Single finds the one saved file.
            return Directory.GetFiles(_s.ReplayFolder, "*.bbr").Single();
        }

        private void Pick(int row = 0)
        {
            // F8 is pressed only when the REPLAYS heading is not already drawn, so an open list is
            // used as it is.
            if (!GUIHost.Drawn.Any(d => d.Text == "REPLAYS")) _s.Run("key F8", "frames 5");
            // Rows are the drawn items whose text starts with the map name, taken in draw order;
            // row 1 is the second file.
            Rect rect = GUIHost.Drawn.Where(d => d.Text.StartsWith("Map_Test", StringComparison.Ordinal)).ElementAt(row).Rect;
            ClickAt(rect.center.x, rect.center.y);
        }

        private void WaitForPlayback()
        {
            _s.WaitFor(() => Playback.IsActive);
            Assert.True(Playback.IsActive);
        }

        /// <summary>
        /// Finds the last frame at or before the time and the next one, clamped to the final frame,
        /// then interpolates linearly. Example: frames at 2.0 and 2.5 with time 2.1 give a fraction
        /// of 0.2. On the final frame both ends coincide and the fraction is 0. The time must not
        /// lie before the first frame.
        /// </summary>
        private static Vector3 Recorded(ReplayData data, float time, Func<ReplayFrame, Vector3> value)
        {
            int i = data.Frames.FindLastIndex(f => f.Time <= time);
            ReplayFrame a = data.Frames[i], b = data.Frames[Math.Min(i + 1, data.Frames.Count - 1)];
            return Vector3.Lerp(value(a), value(b), b.Time > a.Time ? (time - a.Time) / (b.Time - a.Time) : 0f);
        }

        /// <summary>
        /// Positions and directions must agree within 0.02 units; the message shows both vectors on
        /// failure.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.02f, "expected " + expected + ", was " + actual);

        private static void FollowsRecording(ReplayData data)
        {
            float t = Playback.CurrentTime;
            foreach (ReplayEntityDescriptor entity in data.Entities)
                Near(Recorded(data, t, f => f.Entities.Single(e => e.ReplayId == entity.ReplayId).Position), Playback.GetEntityRoot(entity.ReplayId).transform.position);
            Near(Recorded(data, t, f => f.Camera.Position), Camera.main.transform.position);
            // Rotation is compared through the forward direction it produces, so two quaternions
            // of opposite sign describing the same rotation still pass.
            Near(Recorded(data, t, f => (Quaternion)f.Camera.Rotation * Vector3.forward), Camera.main.transform.rotation * Vector3.forward);
            // Field of view is compared to one decimal place against the current frame, without
            // interpolation.
            Assert.Equal(Playback.CurrentFrame.Camera.FieldOfView, Camera.main.fieldOfView, 1);
        }

        [Fact]
        public void PickedFile_LoadsItsMapAndFollowsTheRecordedFrames()
        {
            string file = _s.RecordMatch();
            ReplayData data = ReplayFileCodec.Read(file);

            Pick();
            _s.Run("frames 1");
            // One frame after the pick, the log names the file and the screen shows the reading
            // label while the data loads in the background.
            Assert.Contains("Loading replay: " + Path.GetFileName(file), _s.Output);
            Assert.Contains("Label \"Reading replay data...\"", _s.Screen());
            WaitForPlayback();
            Assert.Contains("Replay map loaded: Map_Test", _s.Output);
            Assert.Equal("Map_Test", SceneManager.GetActiveScene().name);

            _s.Run("frames 60");
            FollowsRecording(data);
            Vector3 before = Camera.main.transform.position;
            _s.Run("frames 90");
            FollowsRecording(data);
            // Ninety frames of playback must move the camera, so a frozen camera fails even if it
            // matched once.
            Assert.NotEqual(before, Camera.main.transform.position);
            Assert.Contains("beetle Replay_StagBeetle", _s.Screen());
        }

        [Fact]
        public void PlaybackHud_CarriesFrameScoreAndTimerAndSplashesTheGoal()
        {
            _s.RecordMatch();
            Pick();
            WaitForPlayback();
            PlayerHUD hud = UnityEngine.Object.FindObjectOfType<PlayerHUD>();
            (string, string, string) Shown() => (hud.blueScoreText.text, hud.redScoreText.text, hud.timerText.text);
            (string, string, string) FromFrame(ReplayFrame f) => (f.BlueScore.ToString(), f.RedScore.ToString(), "0:" + f.MatchSecondsRemaining.ToString("00"));
            Transform Splash() => hud.transform.Find("ReplayGoalSplash");

            // After 480 frames R pauses and one more frame redraws the HUD, which still shows 0-0
            // and no splash.
            _s.Run("frames 480", "key R", "frames 1");
            Assert.Equal(("0", "0"), (Shown().Item1, Shown().Item2));
            Assert.Equal(FromFrame(Playback.CurrentFrame), Shown());
            Assert.Null(Splash());

            // R resumes, 150 frames pass the goal, and R pauses again. The HUD then shows 1-0 and
            // the splash is active.
            _s.Run("key R", "frames 150", "key R", "frames 1");
            Assert.Equal(("1", "0"), (Shown().Item1, Shown().Item2));
            Assert.Equal(FromFrame(Playback.CurrentFrame), Shown());
            Assert.True(Splash().gameObject.activeSelf);
            Assert.Equal("BLUE GOAL!", Splash().GetComponent<UnityEngine.UI.Text>().text);
            Assert.Contains("text ReplayGoalSplash: \"BLUE GOAL!\"", _s.Screen());

            // Two hundred more frames, with playback still paused by the last R, are expected to
            // hide the splash.
            _s.Run("frames 200");
            Assert.False(Splash().gameObject.activeSelf);
        }

        [Fact]
        public void Timeline_PauseSeekStepMarkersBarAndSpeeds()
        {
            ReplayData data = ReplayFileCodec.Read(RecordWithBookmark());
            float goal = data.Events.Single(e => e.Kind == ReplayEventKind.Goal).Time;
            float bookmark = data.Events.Single(e => e.Kind == ReplayEventKind.Bookmark).Time;
            Pick();
            WaitForPlayback();
            _s.Run("frames 60");
            Assert.Contains("Label \"" + ReplayBrowserUI.FormatTime(data.Duration) + "\"", _s.Screen());
            // The timeline bar is the one Box 16 high, and the goal marker is the one Box 4 wide.
            Rect bar = GUIHost.Drawn.Single(d => d.Kind == "Box" && d.Rect.height == 16f).Rect;
            // Markers sit at bar x plus time over duration times width. Example: a goal at 10 of
            // 20 s on a bar at x 100 that is 400 wide lands at 300.
            Assert.Equal(bar.x + goal / data.Duration * bar.width, GUIHost.Drawn.Single(d => d.Kind == "Box" && d.Rect.width == 4f).Rect.center.x, 0.5f);
            Assert.Equal(bar.x + bookmark / data.Duration * bar.width, Drawn("★").center.x, 0.5f);

            // R pauses; 30 frames later the time has not moved and the button reads Play.
            _s.Run("key R");
            float t = Playback.CurrentTime;
            _s.Run("frames 30");
            Assert.Equal((t, true), (Playback.CurrentTime, Playback.IsPaused));
            Assert.Contains("Label \"Play\"", _s.Screen());
            Assert.Contains("Label \"" + ReplayBrowserUI.FormatTime(t) + "\"", _s.Screen());
            _s.Run("key RightArrow");
            Assert.Equal(t + 5f, Playback.CurrentTime, 3);
            // Starting about a second in, RightArrow adds 5 s; two LeftArrow steps would go below
            // zero and stop at 0.
            _s.Run("key LeftArrow", "key LeftArrow");
            Assert.Equal(0f, Playback.CurrentTime);

            // Alt with an arrow steps one recorded frame, from either Alt key. Two steps forward
            // and one back from 0 land on frame 1.
            _s.Run("key LeftAlt+RightArrow", "key LeftAlt+RightArrow", "key RightAlt+LeftArrow");
            Assert.Equal(data.Frames[1].Time, Playback.CurrentTime);
            // Shift with an arrow jumps to the next or previous marker, first the bookmark and
            // then the later goal.
            _s.Run("key LeftShift+RightArrow");
            Assert.Equal(bookmark, Playback.CurrentTime);
            _s.Run("key RightShift+RightArrow");
            Assert.Equal(goal, Playback.CurrentTime);
            _s.Run("key LeftShift+LeftArrow");
            Assert.Equal(bookmark, Playback.CurrentTime);

            // A click at a quarter of the bar lands on the bookmark. After M, the same click seeks
            // to exactly a quarter of the duration.
            ClickAt(bar.x + bar.width * 0.25f, bar.center.y);
            Assert.Equal(bookmark, Playback.CurrentTime);
            _s.Run("key M", "frames 1");
            ClickAt(bar.x + bar.width * 0.25f, bar.center.y);
            Assert.Equal(data.Duration * 0.25f, Playback.CurrentTime, 3);
            // A drag from the bar's middle to a tenth of its width seeks to a tenth of the
            // duration.
            _s.Run(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2} {1}", bar.x + bar.width * 0.5f, bar.center.y, bar.x + bar.width * 0.1f));
            Assert.Equal(data.Duration * 0.1f, Playback.CurrentTime, 3);

            Rect custom = Drawn("Set speed");
            ClickAt(custom.center.x, custom.center.y);
            // After typing .5 and Return, the speed is expected to be 1.5 with the custom flag
            // set. M and R follow, and R resumes playback.
            _s.Run("text .5", "key Return", "key M", "key R");
            t = Playback.CurrentTime;
            _s.Run("frames 60");
            Assert.Equal((1.5f, true), (Playback.Speed, Playback.CustomSpeedActive));
            // Sixty frames at 1.5x are expected to advance playback by 1.5 s.
            Assert.Equal(t + 1.5f, Playback.CurrentTime, 2);
            // Comma leaves the custom speed for plain 1x.
            _s.Run("key Comma");
            Assert.Equal((1f, false), (Playback.Speed, Playback.CustomSpeedActive));
            // Three Period presses raise the speed to 4x, and the label shows it.
            _s.Run("key Period", "key Period", "key Period");
            Assert.Equal(4f, Playback.Speed);
            Assert.Contains("Label \"Speed 4x\"", _s.Screen());

            // At 4x, 400 frames run past the end. Playback stops at the exact duration and pauses,
            // and Comma then lowers the speed one step to 2x.
            _s.Run("frames 400");
            Assert.Equal((data.Duration, true), (Playback.CurrentTime, Playback.IsPaused));
            _s.Run("key Comma");
            Assert.Equal(2f, Playback.Speed);
        }

        [Fact]
        public void HoldingBackspace_StarsThePlayingFile()
        {
            string file = _s.RecordMatch();
            Pick();
            WaitForPlayback();
            // A 0.3 s hold is too short to star, so the file keeps its name.
            _s.Run("hold Backspace 0.3", "frames 5");
            Assert.True(File.Exists(file));

            // A 0.6 s hold stars the file: the playback label shows ★, the file is renamed with
            // the STARRED prefix, and the browser then shows a filled star and no hollow one.
            _s.Run("hold Backspace 0.6");
            Assert.Contains("Label \"★\"", _s.Screen());
            Assert.Contains("Replay file starred", _s.Output);
            Assert.True(File.Exists(Path.Combine(_s.ReplayFolder, "STARRED " + Path.GetFileName(file))));
            Assert.False(File.Exists(file));
            _s.Run("key F8", "frames 5");
            Assert.Contains("Button \"★\"", _s.Screen());
            Assert.DoesNotContain("Button \"☆\"", _s.Screen());
        }

        [Fact]
        public void PauseMenuExit_ReturnsToTheStartSceneAlsoAfterSwitchingReplays()
        {
            string first = _s.RecordMatch();
            // The copy gives the browser a second row with the same map, so a second pick loads
            // another file.
            File.Copy(first, Path.Combine(_s.ReplayFolder, "second.bbr"));
            Pick();
            WaitForPlayback();
            _s.Run("frames 30");
            Pick(1);
            WaitForPlayback();
            string[] loaded = _s.Output.Split('\n').Where(l => l.Contains("Loading replay: ")).ToArray();
            // Two distinct loading lines and two map loads show that the switch really reloaded.
            Assert.Equal(2, loaded.Distinct().Count());
            Assert.Equal(2, _s.Output.Split("Replay map loaded: Map_Test").Length - 1);

            // Escape opens the pause menu; exit is expected to end playback, return to MainMenu
            // and leave no beetle actors.
            _s.Run("key Escape", "frames 1");
            Assert.Contains("pause menu: open", _s.Screen());
            _s.Run("exit", "frames 2");
            Assert.False(Playback.IsActive);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<BeetleActor>());
        }

        [Fact]
        public void PickingDuringMatch_LeavesItCountsDownThenLoads()
        {
            string file = _s.RecordMatch();
            _s.Run("match Map_Test 20", "frames 120");
            // Picking during a live match leaves it for MainMenu and shows a countdown from 3,
            // without loading or playing yet.
            Pick();
            _s.Run("frames 2");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Contains("Label \"Replay loading in 3...\"", _s.Screen());
            Assert.False(Playback.IsLoading || Playback.IsActive);
            // After 120 more frames the countdown reads 1, and playback then starts on the picked
            // file's map.
            _s.Run("frames 120");
            Assert.Contains("Label \"Replay loading in 1...\"", _s.Screen());
            WaitForPlayback();
            Assert.Contains("Loading replay: " + Path.GetFileName(file), _s.Output);
            Assert.Equal("Map_Test", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void BrokenFile_IsReportedAndTheBrowserOpensAgain()
        {
            string file = _s.RecordMatch();
            byte[] bytes = File.ReadAllBytes(file);
            // Keeping only the first half of the bytes makes the full read fail.
            File.WriteAllBytes(file, bytes.Take(bytes.Length / 2).ToArray());
            Pick();
            // The host is run until the failure is logged, since the read happens in the
            // background.
            _s.WaitFor(() => _s.Output.Contains("Could not load replay: "));
            // Two more frames let the browser reopen over MainMenu, with playback neither loading
            // nor active.
            _s.Run("frames 2");

            Assert.Contains("Could not load replay: ", _s.Output);
            Assert.False(Playback.IsLoading || Playback.IsActive);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Contains("Label \"REPLAYS\"", _s.Screen());
        }
    }
}
