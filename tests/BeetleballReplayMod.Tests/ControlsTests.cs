/*
 * Tests replay playback controls through HostSession's key, hold, scroll, text and click commands.
 * PlayReplay records a match, loads it from the F8 browser and plays 30 frames. The helpers find
 * controls in GUIHost.Drawn by text prefix: After picks the first control of a kind drawn after a
 * label, such as a slider track or number box, and Slide clicks a fraction of the way along a
 * track. The tests then read camera, renderer, nametag and ReplayPlayback state after each input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2Cpp;
using UnityEngine;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    public class ControlsTests : IDisposable
    {
        private readonly HostSession _s = new();
        public void Dispose() => _s.Dispose();

        private static ReplayPlayback Playback => BeetleballReplayMod.Instance.Playback;
        private static Camera Cam => Playback.Camera;

        private void PlayReplay()
        {
            _s.RecordMatch();
            _s.Run("key F8", "frames 5");
            Click("Map_Test");
            _s.WaitFor(() => _s.Output.Contains("Replay map loaded"));
            _s.Run("frames 30");
        }

        /// <summary>
        /// First throws when no drawn control starts with the text.
        /// </summary>
        private static Rect Drawn(string text) => GUIHost.Drawn.First(d => d.Text.StartsWith(text, StringComparison.Ordinal)).Rect;

        private void Click(string text) => ClickAt(Drawn(text).center);

        private void ClickAt(Vector2 point) => _s.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", point.x, point.y));

        /// <summary>
        /// Takes the last label that matches, then the first control of that kind after it. If no
        /// label matches, FindLastIndex gives -1 and the search starts from the first drawn
        /// control.
        /// </summary>
        private static Rect After(string label, string kind)
        {
            var drawn = GUIHost.Drawn.ToList();
            int i = drawn.FindLastIndex(d => d.Text.StartsWith(label, StringComparison.Ordinal));
            return drawn.Skip(i + 1).First(d => d.Kind == kind).Rect;
        }

        /// <summary>
        /// Clicks at x = track.x + width·fraction on the track's middle line: a track at x 100, 200
        /// wide, with fraction 0.75 is clicked at x 250.
        /// </summary>
        private void Slide(string label, float fraction)
        {
            Rect track = After(label, "Box");
            ClickAt(new Vector2(track.x + track.width * fraction, track.center.y));
        }

        /// <summary>
        /// Single: the scene must hold exactly one DungBall.
        /// </summary>
        private static Transform Ball => UnityEngine.Object.FindObjectsOfType<DungBall>().Single().transform;
        private static Renderer BallRenderer => Ball.GetComponentInChildren<Renderer>(true);

        /// <summary>
        /// Records RecordedFreeLook in every Update, so the test can see the value while F is held,
        /// after which it is false again.
        /// </summary>
        private sealed class FreeLookProbe : MonoBehaviour
        {
            public readonly List<bool> Seen = new();
            private void Update() => Seen.Add(Playback.RecordedFreeLook);
        }

        [Fact]
        public void Cameras_FreeLookFreeCameraFocusLocksGoldSettingsAndPath()
        {
            PlayReplay();
            var probe = new GameObject("probe").AddComponent<FreeLookProbe>();
            // Holding F turns free look on only while the key is down; afterwards it is off and
            // the mode is still Recorded. Tapping F switches to the native spectator camera
            // instead.
            _s.Run("hold F 0.5", "frames 1");
            Assert.Contains(true, probe.Seen);
            Assert.Equal((false, ReplayCameraMode.Recorded), (Playback.RecordedFreeLook, Playback.CameraMode));

            _s.Run("key F", "frames 2");
            Assert.Contains("Native spectator camera", _s.Screen());
            float z = Cam.transform.position.z;
            _s.Run("hold W 1");
            // One second of W moves the camera forward 5 to 12 units at default speed.
            Assert.InRange(Cam.transform.position.z - z, 5f, 12f);
            _s.Run("key F", "frames 2");
            Assert.Contains("Recorded camera", _s.Screen());

            // Focusing the blue player, who holds the ball, moves focus to the ball.
            _s.Run("key P", "frames 60");
            Assert.Equal((ReplayCameraMode.Focus, "DungBall"), (Playback.CameraMode, Playback.FocusName));
            // Focus keeps the camera about 5 units from the ball.
            Assert.InRange(Vector3.Distance(Cam.transform.position, Ball.position), 4.5f, 5.5f);

            // U opens the focus offset editor. The X slider at 0.75 gives 5. The Y box is cleared
            // with backspaces and set to 2, and U closes the editor.
            _s.Run("key U", "frames 1");
            Slide("X  sideways", 0.75f);
            ClickAt(After("Y  vertical", "Button").center);
            _s.Run("text \b\b\b\b2", "key Return", "key U", "frames 2");
            Assert.Equal(new Vector3(5f, 2f, 0f), Playback.FocusCameraOffset);
            Vector3 fromBall = Cam.transform.position - Ball.position;
            // The camera's x and y offset from the ball, rounded to 0.1, match the set offset.
            Assert.Equal((5f, 2f), (MathF.Round(fromBall.x, 1), MathF.Round(fromBall.y, 1)));
            _s.Run("key N", "frames 2");
            // N turns on looking at the ball, within 1 degree.
            Assert.True(Vector3.Angle(Cam.transform.forward, Ball.position - Cam.transform.position) < 1f);
            // Pressing N again turns it off. O moves focus to the next player.
            _s.Run("key N", "key O", "frames 1");
            Assert.Equal("Player 1", Playback.FocusName);
            _s.Run("key M", "frames 1");
            Click("Disable auto ball switch: OFF");
            // With auto ball switch disabled, focusing the ball holder keeps focus on that player
            // instead of moving it to the ball.
            _s.Run("key M", "key O", "frames 1");
            Assert.Equal("You", Playback.FocusName);

            _s.Run("key F", "frames 1", "key F", "hold D 3");
            // After three seconds of strafing, the camera points more than 40 degrees away from
            // the ball.
            Assert.True(Vector3.Angle(Cam.transform.forward, Ball.position - Cam.transform.position) > 40f);
            // B turns on the soft ball lock, which within 60 frames turns the camera to within 10
            // degrees of the ball.
            _s.Run("key B", "frames 60");
            Assert.True(Playback.SoftBallLock);
            Assert.True(Vector3.Angle(Cam.transform.forward, Ball.position - Cam.transform.position) < 10f);
            _s.Run("key B", "key J", "frames 1");
            // J turns on gold-only: the ball stays visible only if its size is 5 or more. Pressing
            // J again shows it in any case.
            Assert.Equal((true, Ball.GetComponent<DungBall>().Size >= 5), (Playback.GoldBallsOnly, BallRenderer.enabled));
            _s.Run("key J", "frames 1");
            Assert.True(BallRenderer.enabled);

            _s.Run("key M", "frames 1");
            Slide("Replay FOV", 0.2f);
            Slide("Camera move speed", 1f);
            Click("Smoothing...");
            Slide("Camera look smoothing", 0.5f);
            Click("High");
            // The slider fractions give FOV 60, movement speed 4 and look smoothing 0.5, and the
            // button sets interpolation smoothing to High.
            Assert.Equal((60f, 4f, 0.5f, ReplayInterpolationSmoothing.High), (Cam.fieldOfView, Playback.CameraMovementSpeed, Playback.CameraLookSmoothing, Playback.InterpolationSmoothing));
            _s.Run("key M", "key F", "frames 2", "key F", "frames 2");
            z = Cam.transform.position.z;
            _s.Run("hold W 1");
            // At speed 4 one second of W moves 30 to 45 units, against 5 to 12 earlier.
            Assert.InRange(Cam.transform.position.z - z, 30f, 45f);
            _s.Run("key M", "frames 1");
            Click("Wheel: focus distance");
            _s.Run("key M", "frames 1", "scroll -1");
            // After the toggle the wheel changes camera speed: one notch down divides it by 1.18,
            // so 4 becomes about 3.390.
            Assert.Equal(4f / 1.18f, Playback.CameraMovementSpeed, 3);

            _s.Run("key M", "frames 1");
            Click("Pathing");
            Click("Capture current A");
            Vector3 a = Cam.transform.position;
            // Holding S moves the camera back, so B ends up at a lower z than A.
            _s.Run("key M", "hold S 1", "key M", "frames 1");
            Click("Pathing");
            Click("Capture current B");
            Vector3 b = Cam.transform.position;
            Click("Go");
            _s.Run("frames 34");
            Assert.True(Playback.CameraPathRunning);
            // After 34 frames the path is still running and the camera is at least 10 units from
            // each end along z.
            Assert.InRange(Cam.transform.position.z, b.z + 10f, a.z - 10f);
            _s.Run("frames 60");
            Assert.False(Playback.CameraPathRunning);
            // Another 60 frames finish the path, and the camera stops within 0.01 of B.
            Assert.True(Vector3.Distance(b, Cam.transform.position) < 0.01f);
        }

        /// <summary>
        /// Single throws unless exactly one renderer has that name.
        /// </summary>
        private static Renderer Renderer(string name) => UnityEngine.Object.FindObjectsOfType<Renderer>().Single(r => r.name == name);

        [Fact]
        public void GreenScreen_HidesSceneryAgainstGreenAndRestores()
        {
            PlayReplay();
            Renderer floor = Renderer("Cube"), arch = Renderer("GoalArch"), goal = Renderer("RedGoal");
            // Objects under roots named Replay_ are the replay's own and must stay visible on the
            // green screen.
            var replayObjects = UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.transform.root.name.StartsWith("Replay_", StringComparison.Ordinal)).ToList();
            CameraClearFlags flags = Cam.clearFlags;
            _s.Run("key G", "frames 1");
            Assert.Equal((CameraClearFlags.SolidColor, new Color(0f, 1f, 0f, 1f)), (Cam.clearFlags, Cam.backgroundColor));
            // The floor is hidden, while the goal arch and the goal stay until their own toggles
            // change.
            Assert.Equal((false, true, true), (floor.enabled, arch.enabled, goal.enabled));
            Assert.NotEmpty(replayObjects);
            Assert.All(replayObjects, r => Assert.True(r.enabled));

            _s.Run("key M", "frames 1");
            Click("Scenery: ON");
            Click("Goals: SHOWN");
            Assert.Equal((false, false), (arch.enabled, goal.enabled));
            _s.Run("key M", "key G", "frames 1");
            // Turning green screen off restores the original clear flags and enables all three
            // renderers, even with the Scenery and Goals toggles still set.
            Assert.Equal((flags, true, true, true), (Cam.clearFlags, floor.enabled, arch.enabled, goal.enabled));
        }

        /// <summary>
        /// Bar is on when the "Cycle UI" text is drawn. Names counts the nametag children that are
        /// active themselves.
        /// </summary>
        private (bool Bar, bool Hud, int Names) UiState()
        {
            Transform nametags = UnityEngine.Object.FindObjectOfType<PlayerNametagsController>().transform;
            int names = Enumerable.Range(0, nametags.childCount).Count(i => nametags.GetChild(i).gameObject.activeSelf);
            return (_s.Screen().Contains("Cycle UI"), UnityEngine.Object.FindObjectOfType<PlayerHUD>(true).gameObject.activeSelf, names);
        }

        [Fact]
        public void UiModes_HCyclesBarHudAndNametags()
        {
            PlayReplay();
            _s.Run("key O", "frames 1");
            var modes = new List<(bool, bool, int)> { UiState() };
            for (int i = 0; i < 4; i++)
            {
                _s.Run("key H", "frames 1");
                modes.Add(UiState());
            }
            // Four presses of H run through full UI, bar hidden, HUD hidden and nametags hidden,
            // then wrap back to full UI.
            Assert.Equal(new[] { (true, true, 2), (false, true, 2), (false, false, 2), (false, false, 0), (true, true, 2) }, modes);
        }

        /// <summary>
        /// Each pair is a menu button's text before and after one click. The test clicks each by
        /// its first text in this order.
        /// </summary>
        private static readonly (string Off, string On)[] MoreToggles =
        {
            ("Gold balls only: OFF", "Gold balls only: ON"), ("Hide inactive gold: OFF", "Hide inactive gold: ON"),
            ("Own Recorded name: HIDDEN", "Own Recorded name: SHOWN"), ("Class icons: OFF", "Class icons: ON"),
            ("Team outlines: ON", "Team outlines: OFF"), ("Goals: SHOWN", "Goals: HIDDEN"), ("Scenery: ON", "Scenery: OFF"),
            ("Disable auto ball switch: OFF", "Disable auto ball switch: ON"), ("Ball-only spectating: OFF", "Ball-only spectating: ON"),
            ("Player colours: NORMAL", "Player colours: SWAPPED"), ("Goal/map colours: NORMAL", "Goal/map colours: SWAPPED"),
            ("Blue Goal / Red Goal splash: ON", "Blue Goal / Red Goal splash: OFF"), ("Experimental early goal FX: OFF", "Experimental early goal FX: ON"),
            ("FOV stretching: RECORDED", "FOV stretching: REMOVED"), ("Wheel: focus distance", "Wheel: camera speed"),
        };

        /// <summary>
        /// Includes inactive nametags and sorts their texts, so the order does not depend on the
        /// hierarchy.
        /// </summary>
        private static string[] Nametags() => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(true).Where(t => t.name.StartsWith("ReplayNametag_", StringComparison.Ordinal)).Select(t => t.text).OrderBy(t => t).ToArray();

        [Fact]
        public void MoreMenu_TogglesNamesCosmeticsAndRapidChange()
        {
            PlayReplay();
            _s.Run("key M", "frames 1");
            foreach (var toggle in MoreToggles) Click(toggle.Off);
            Assert.All(MoreToggles, toggle => Assert.Contains("\"" + toggle.On + "\"", _s.Screen()));
            // With gold balls only on, the ball is hidden here. Outlines are all disabled, and the
            // swapped colours give the blue goal's net the red colour.
            Assert.False(BallRenderer.enabled);
            Assert.All(UnityEngine.Object.FindObjectsOfType<Il2CppHighlightPlus.HighlightEffect>(), outline => Assert.False(outline.enabled));
            Goal blueGoal = UnityEngine.Object.FindObjectsOfType<Goal>().Single(g => g.OwnerTeam == TeamType.Blue);
            Assert.Equal(blueGoal.colourData.redColour, blueGoal.net.material.color);
            Click("10 s");
            // Two backspaces erase the old "10" before typing 4.
            _s.Run("text \b\b4", "key Return", "frames 1");
            Assert.Equal(4f, Playback.InactiveGoldBallSeconds);

            Click("Player names...");
            Click("You");
            // Each Backspace press also types '\b' into the name, so three of them erase "You"
            // before "Ann" is typed.
            _s.Run("key Backspace", "key Backspace", "key Backspace", "text Ann", "key Return", "frames 1");
            Click("Back");
            Assert.Equal(new[] { "[Cyborg] Player 1", "[Stag] Ann" }, Nametags());

            Click("Cosmetics...");
            Click("Golden Stag");
            Click("Hats / capes");
            Click("Top Hat");
            Assert.Contains("Equipped   Top Hat", _s.Screen());
            ReplayEntityDescriptor ann = Playback.GetEditablePlayers()[0];
            Assert.Equal(("skin_stag_gold", "hat_top"), (ann.SkinId, ann.HatIds.Single()));
            // The chosen hat is stored on the player's descriptor and also equipped on the
            // entity's hat controller.
            Assert.Equal("hat_top", Playback.GetEntityRoot(ann.ReplayId).GetComponentInChildren<BeetleHatController>()._equippedIds.Single());

            Click("Back");
            Click("Rapid change...");
            Click("START RAPID CHANGES");
            _s.Run("frames 40");
            // After 40 frames rapid change has put on another hat. Stopping puts back the one
            // chosen before.
            Assert.Equal("hat_crown", ann.HatIds.Single());
            Click("STOP RAPID CHANGES");
            Assert.False(Playback.RapidCosmeticsEnabled);
            Assert.Equal("hat_top", ann.HatIds.Single());
        }

        [Fact]
        public void GoldOnlyAndEarlyGoalFx_FollowBallSizeAndGoalTrigger()
        {
            PlayReplay();
            _s.Run("key M", "frames 1");
            Click("Gold balls only: OFF");
            _s.Run("key M", "frames 1");
            GoalEffectObject redGoalEffect = UnityEngine.Object.FindObjectsOfType<Goal>().Single(g => g.OwnerTeam == TeamType.Red).effect;
            _s.WaitFor(() => Playback.CurrentTime >= 5.5f);
            Assert.False(BallRenderer.enabled);
            _s.WaitFor(() => Playback.CurrentTime >= 9.8f);
            // Gold-only hides the ball at 5.5 s and shows it by 9.8 s. The red goal effect starts
            // only between 9.8 and 10.1 s.
            Assert.Equal((true, false), (BallRenderer.enabled, redGoalEffect.IsPlaying));
            _s.WaitFor(() => Playback.CurrentTime >= 10.1f);
            Assert.True(redGoalEffect.IsPlaying);

            _s.Run("key M", "frames 1");
            Click("Experimental early goal FX: OFF");
            _s.Run("key M", "key LeftArrow");
            _s.WaitFor(() => Playback.CurrentTime >= 9.8f);
            // With early goal FX on, the red goal effect is already playing by 9.8 s after
            // LeftArrow.
            Assert.True(redGoalEffect.IsPlaying);
        }

        [Fact]
        public void Settings_RebindSampleRateAndReplayFolder()
        {
            _s.Run("key P", "frames 1", "key K", "frames 1", "key K", "frames 1");
            Click("Settings");
            ClickAt(After("Pause / play", "Button").center);
            _s.Run("key T", "frames 1");
            Click("60 Hz");
            // The preferences file already holds the new keys and the sample rate right after the
            // clicks, before settings is closed.
            string prefs = File.ReadAllText(Path.Combine(_s.UserData, "MelonPreferences.cfg"));
            Assert.Contains("ReplayMenuKey = \"K\"", prefs);
            Assert.Contains("PauseKey = \"T\"", prefs);
            Assert.Contains("RecordingSampleRate = 60", prefs);

            Click("Close");
            string replay = Path.GetFileName(_s.RecordMatch());
            Assert.Contains("Replay recording started at 60 Hz.", _s.Output);
            // A recording made after the change uses 60 Hz, both in the log and in the file's
            // SampleRate.
            Assert.Equal(60, ReplayFileCodec.Read(Path.Combine(_s.ReplayFolder, replay)).SampleRate);

            _s.Run("key K", "frames 1");
            Click("Settings");
            Click("Open replay folder");
            // A log file under the user-data folder; the test waits until it names the new replay.
            string listing = Path.Combine(_s.UserData, "stand-ins", "explorer.log");
            _s.WaitFor(() => File.Exists(listing) && File.ReadAllText(listing).Contains(replay));
            Assert.Contains(replay, File.ReadAllText(listing));
            Click("Back");
            Click("Map_Test");
            _s.WaitFor(() => Playback.IsActive);
            // The rebound T pauses the replay that is playing.
            _s.Run("key T", "frames 1");
            Assert.True(Playback.IsPaused);
        }

        [Fact]
        public void NumberBoxes_NonNumberLeavesValueUnchanged()
        {
            PlayReplay();
            _s.Run("key M", "frames 1");
            Click("Set speed");
            _s.Run("text \bx", "key Return", "frames 1");
            Click("10 s");
            _s.Run("text \b\b..", "key Return", "frames 1");
            Click("Pathing");
            ClickAt(After("Time", "Button").center);
            _s.Run("text \b--", "key Return", "frames 1");
            // Each box got backspaces then text that is not a number, and every value is
            // unchanged: speed 1 with no custom speed, 10 s and a path end time of 1.
            Assert.Equal((1f, false, 10f, 1f), (Playback.Speed, Playback.CustomSpeedActive, Playback.InactiveGoldBallSeconds, Playback.CameraPathEndTime));

            _s.Run("key M", "key P", "key U", "frames 1");
            Slide("X  sideways", 0.75f);
            ClickAt(After("X  sideways", "Button").center);
            _s.Run("text \b\b\b\b-.-", "key Return", "frames 1");
            // The X offset set to 5 by the slider stays 5 after "-.-" is typed into its box.
            Assert.Equal(new Vector3(5f, 0f, 0f), Playback.FocusCameraOffset);
        }
    }
}
