/*
 * Tests the replay browser opened with F8. Each test gets a fresh temporary user-data folder and
 * fills its replay folder with copies of one recording. BrowserReplayFixture makes that recording
 * once for the whole class, and AddVariant derives edited copies with an earlier start time.
 * OpenBrowser starts the HostSession only after the files are in place. The assertions match exact
 * drawn-control lines from Screen(): rows are 64 pixels apart, and the helpers turn a row index
 * into the label and click coordinates the layout uses.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace BeetleballReplayMod.Tests
{
    /// <summary>
    /// Only the file's bytes are kept; the session that recorded them is disposed as soon as the
    /// constructor ends.
    /// </summary>
    public sealed class BrowserReplayFixture
    {
        public BrowserReplayFixture()
        {
            using var session = new HostSession();
            Bytes = File.ReadAllBytes(session.RecordMatch());
        }

        public byte[] Bytes { get; }
    }

    public class BrowserTests : IClassFixture<BrowserReplayFixture>, IDisposable
    {
        private readonly BrowserReplayFixture _recorded;
        /// <summary>
        /// A new GUID per test instance keeps the tests' replay folders apart.
        /// </summary>
        private readonly string _userData = Path.Combine(Path.GetTempPath(), "bbr-browser-" + Guid.NewGuid().ToString("N"));
        private HostSession _session;

        public BrowserTests(BrowserReplayFixture recorded)
        {
            _recorded = recorded;
            // The replay folder must exist before files are added and before any session opens.
            Directory.CreateDirectory(Folder);
        }

        private string Folder => Path.Combine(_userData, "BeetleballReplays");

        /// <summary>
        /// Null-conditional because tests that never call OpenBrowser leave _session unset.
        /// </summary>
        public void Dispose() => _session?.Dispose();

        private string AddOriginal(string name = "a.bbr")
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, _recorded.Bytes);
            return path;
        }

        /// <summary>
        /// Copies the recording to tmp.bbr only to read it with the codec, then deletes it so it is
        /// not listed. Moving the start time back by daysEarlier days orders the variant after
        /// newer files: with 1 day it lands on row 1 below the unchanged a.bbr.
        /// </summary>
        private ReplayData AddVariant(string name, int daysEarlier, Action<ReplayData> change)
        {
            ReplayData data = ReplayFileCodec.Read(AddOriginal("tmp.bbr"));
            File.Delete(Path.Combine(Folder, "tmp.bbr"));
            data.StartedUtcTicks -= TimeSpan.FromDays(daysEarlier).Ticks;
            change(data);
            ReplayFileCodec.Write(Path.Combine(Folder, name), data);
            return data;
        }

        private string OpenBrowser()
        {
            _session = new HostSession(_userData);
            _session.Run("key F8");
            // Waits until no drawn text contains the "·   ..." sequence, then returns the screen.
            _session.WaitFor(() => !_session.Screen().Contains("·   ...", StringComparison.Ordinal));
            return _session.Screen();
        }

        /// <summary>
        /// Map name, three spaces, then the start time in local time as yyyy-MM-dd HH:mm with
        /// invariant culture.
        /// </summary>
        private static string Title(ReplayData data) =>
            "Map_Test   " + new DateTime(data.StartedUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Row y is 264 + 64·row + yOffset, so row 1 with offset 5 gives 333. Numbers are printed
        /// without decimals, as the screen dump shows them.
        /// </summary>
        private static string Label(int row, string text, float x, float yOffset, float w, float h) =>
            string.Format(CultureInfo.InvariantCulture, "Label \"{0}\" at ({1:0},{2:0},{3:0},{4:0})", text, x, 264 + 64 * row + yOffset, w, h);

        /// <summary>
        /// x 558 hits the star button and x 900 hits the row body. y = 293 + 64·row, so row 0 gives
        /// 293, inside the star button that spans y 264 to 322.
        /// </summary>
        private static string Click(int row, bool star = false) => (star ? "click 558 " : "click 900 ") + (293 + 64 * row);

        [Fact]
        public void F8_ListsFilesNewestFirstWithSummaries_UnreadableLast_OtherBuildMarked()
        {
            // Expected order: a.bbr (newest), b.bbr (1 day earlier), c.bbr (2 days earlier), then
            // the unreadable junk.bbr last.
            AddOriginal();
            ReplayData otherBuild = AddVariant("b.bbr", 1, d => { d.GameVersion = "0.9"; d.MapBuildFingerprint = "deadbeef"; d.AuthorName = "Zed"; });
            ReplayData olderVersion = AddVariant("c.bbr", 2, d => d.GameVersion = "0.9");
            File.WriteAllText(Path.Combine(Folder, "junk.bbr"), "not a replay");

            string screen = OpenBrowser();

            Assert.Contains(Label(0, "0:21   ·   Blue 1 - 0 Red   ·   1v1   ·   by You (StagBeetle)", 604, 30, 770, 22), screen);
            Assert.Contains(Label(1, Title(otherBuild), 604, 5, 598, 26), screen);
            Assert.Contains(Label(1, "0:21   ·   Blue 1 - 0 Red   ·   1v1   ·   by Zed (StagBeetle)", 604, 30, 770, 22), screen);
            Assert.Contains(Label(1, "DIFFERENT BUILD", 1204, 5, 170, 26), screen);
            Assert.Contains(Label(2, Title(olderVersion), 604, 5, 598, 26), screen);
            // Splitting on the mark gives two pieces, so it appears exactly once. Only b.bbr,
            // which also has a different map fingerprint, is marked; c.bbr, with only a different
            // GameVersion, is not.
            Assert.Equal(2, screen.Split("DIFFERENT BUILD").Length);
            Assert.Contains(Label(3, "junk.bbr", 604, 5, 770, 26), screen);
            Assert.Contains(Label(3, "Unreadable: Not a Beetleball replay file.", 604, 30, 770, 22), screen);
        }

        [Fact]
        public void Search_KeepsRowsHoldingEveryWord_AndEscapeClearsIt()
        {
            AddOriginal();
            ReplayData zed = AddVariant("b.bbr", 1, d => d.AuthorName = "Zed");
            OpenBrowser();

            // Clicking at y 235 focuses the search box. F8 pressed while typing leaves the browser
            // open, and Return applies the query. Both files come from the same recording and
            // differ only in author, so the uppercase ZED keeping only Zed's row shows that
            // matching ignores case.
            _session.Run("click 900 235", "text cyborg ZED", "key F8", "key Return");
            string screen = _session.Screen();
            Assert.Contains("Button \"Search: cyborg ZED\" at (532,218,718,34)", screen);
            Assert.Contains(Label(0, Title(zed), 604, 5, 598, 26), screen);
            Assert.DoesNotContain("by You", screen);

            // Escape both empties the typed query and drops the filter, so both rows come back.
            _session.Run("click 900 235", "text q", "key Escape");
            screen = _session.Screen();
            Assert.Contains("Button \"Search players, maps, beetles...\" at (532,218,718,34)", screen);
            Assert.Contains("by You", screen);
            Assert.Contains("by Zed", screen);

            _session.Run("click 900 235", "text nobody", "key Return");
            Assert.Contains("No replays match the search.", _session.Screen());
        }

        [Fact]
        public void ClickOnReadableRow_LoadsItsReplay_UnreadableRowDoesNothing()
        {
            AddOriginal();
            File.WriteAllText(Path.Combine(Folder, "junk.bbr"), "not a replay");
            OpenBrowser();

            // junk.bbr is on row 1 below a.bbr. Clicking it loads nothing and the browser stays
            // open.
            _session.Run(Click(1));
            Assert.DoesNotContain("Loading replay", _session.Output);
            Assert.Contains("junk.bbr", _session.Screen());

            _session.Run(Click(0), "frames 2");
            Assert.Contains("Loading replay: a.bbr", _session.Output);
            // The REPLAYS heading is gone once a readable row has been loaded.
            Assert.DoesNotContain("REPLAYS", _session.Screen());
        }

        [Fact]
        public void Star_RenamesAndMarksTheFile_AndTogglesBackOnTheRenamedFile()
        {
            string path = AddOriginal();
            OpenBrowser();

            // Starring renames the file with a "STARRED " prefix and sets Starred inside it. A
            // second click acts on the renamed file, restores the old name and clears the flag.
            _session.Run(Click(0, star: true));
            string starred = Path.Combine(Folder, "STARRED a.bbr");
            Assert.True(ReplayFileCodec.ReadSummary(starred).Starred);
            Assert.Contains("Button \"★\" at (532,264,52,58)", _session.Screen());

            _session.Run(Click(0, star: true));
            Assert.False(File.Exists(starred));
            Assert.False(ReplayFileCodec.ReadSummary(path).Starred);
            Assert.Contains("Button \"☆\" at (532,264,52,58)", _session.Screen());
        }

        [Fact]
        public void Rebind_InSettings_ChangesTheBrowserKey()
        {
            OpenBrowser();

            // Opens settings, then the browser-key binding, which waits for the next key pressed.
            _session.Run("click 1323 235", "click 903 264");
            Assert.Contains("Button \"Press a key\" at (851,248,104,32)", _session.Screen());
            _session.Run("key F9", "frames 1");
            Assert.Contains("Button \"F9\" at (851,248,104,32)", _session.Screen());

            _session.Run("click 585 882");
            Assert.Contains("Close (F9)", _session.Screen());
            // With the browser key moved to F9, F8 leaves the open browser as it is and F9 closes
            // it.
            _session.Run("key F8");
            Assert.Contains("REPLAYS", _session.Screen());
            _session.Run("key F9");
            Assert.DoesNotContain("REPLAYS", _session.Screen());
        }
    }
}
