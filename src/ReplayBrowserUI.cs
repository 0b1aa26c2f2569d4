/*
 * Browses recorded replays in an in-game IMGUI panel. Toggle and Refresh scan the replay folder
 * for .bbr files, reading each summary, star and map compatibility on the calling thread, sort
 * them and start a background task that fills in team counts entry by entry. Draw, called on each
 * GUI pass, shows either the paged, filtered list or the settings page, and returns the path of a
 * clicked replay (null otherwise) for the caller to play. HandleInput feeds typed characters into
 * the search while it is being edited. The draw thread and the background task share the entries'
 * summaries, coordinated by a scan generation counter and each summary's volatile TeamCountsReady
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BeetleballReplayMod;

internal sealed class ReplayBrowserUI
{
    /// <summary>
    /// Recording sample rates offered on the settings page, in Hz.
    /// </summary>
    private static readonly int[] SampleRates = { 10, 20, 30, 60 };
    /// <summary>
    /// Static, so the found font and the next search time are shared by every instance and every
    /// style.
    /// </summary>
    private static Font _fredokaFont;
    private static float _nextFontSearchAt;
    private readonly string _replayFolder;
    /// <summary>
    /// Each Refresh replaces this with a new list rather than clearing it, so a background task
    /// still reading the old list never sees it change.
    /// </summary>
    private List<Entry> _entries = new List<Entry>();
    /// <summary>
    /// Bumped by each Refresh; a background scan whose generation no longer matches stops.
    /// </summary>
    private int _scanGeneration;
    private string _search = string.Empty;
    private bool _editingSearch;
    private bool _showSettings;
    /// <summary>
    /// Zero-based page of the filtered list, clamped on each draw.
    /// </summary>
    private int _page;
    private GUIStyle _panelStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _detailStyle;
    private GUIStyle _centerStyle;
    private GUIStyle _markStyle;
    private GUIStyle _buttonStyle;
    private GUIStyle _toggleOnStyle;
    private GUIStyle _fieldStyle;
    private GUIStyle _rowStyle;
    private GUIStyle _starStyle;
    /// <summary>
    /// Styles are built on the first visible Draw and kept afterwards.
    /// </summary>
    private bool _stylesReady;

    public ReplayBrowserUI(string replayFolder)
    {
        _replayFolder = replayFolder;
    }

    public bool Visible { get; private set; }

    // While the search box is being edited, every key of the frame belongs to it, so the caller
    // skips its hotkeys (including the one that closes the browser).
    public bool HandleInput()
    {
        // False means the caller should handle its own hotkeys this frame.
        if (!Visible || !_editingSearch)
            return false;
        string input = Input.inputString;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // Backspace removes the last character and does nothing on an empty search.
            if (c == '\b')
            {
                if (_search.Length > 0)
                    _search = _search.Substring(0, _search.Length - 1);
            }
            else if (c >= 32 && c != 127 && _search.Length < 32)
            {
                _search += c;
            }
            // Every character, even a dropped one, sends the list back to its first page.
            _page = 0;
        }
        // Enter keeps the search; Escape clears it. Both end the editing.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            _editingSearch = false;
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            _editingSearch = false;
            _search = string.Empty;
            _page = 0;
        }
        return true;
    }

    public void Toggle()
    {
        if (Visible)
        {
            Hide();
            return;
        }
        Visible = true;
        // The folder is rescanned on every open, so files added outside the game show up too.
        Refresh();
    }

    /// <summary>
    /// Editing and the settings page are both reset, so the next open shows the list with the
    /// search not being edited.
    /// </summary>
    public void Hide()
    {
        Visible = false;
        _editingSearch = false;
        _showSettings = false;
    }

    // Rescans the folder while the browser is open. A hidden browser rescans when it opens.
    public void Refresh()
    {
        if (!Visible)
            return;
        // A new generation stops the previous background team scan, which held the old list.
        int generation = Interlocked.Increment(ref _scanGeneration);
        List<Entry> entries = new List<Entry>();
        string[] files;
        try
        {
            // Creating the folder first makes a missing folder an empty list; any failure to list
            // is logged and also gives an empty list.
            Directory.CreateDirectory(_replayFolder);
            files = Directory.GetFiles(_replayFolder, "*.bbr", SearchOption.TopDirectoryOnly);
        }
        catch (Exception error)
        {
            MelonLogger.Warning("Could not list replays: " + error.Message);
            files = new string[0];
        }
        for (int i = 0; i < files.Length; i++)
        {
            Entry entry = new Entry { Path = files[i] };
            try
            {
                entry.Summary = ReplayFileCodec.ReadSummary(files[i]);
                entry.Starred = ReplayBookmarkStore.IsStarred(files[i]);
                // The version comparison is cheap; only replays it cannot vouch for are checked
                // against the installed map files (hashed once per map).
                entry.Compatibility = ReplayBuildCompatibility.CheckBrowserFast(entry.Summary);
                if (entry.Compatibility != ReplayMapCompatibility.Exact)
                    entry.Compatibility = ReplayBuildCompatibility.Check(entry.Summary);
            }
            catch (Exception error)
            {
                // An unreadable file is still listed, marked as such, and cannot be played.
                entry.Summary = null;
                entry.Error = error.Message;
            }
            entries.Add(entry);
        }
        // Newest first; unreadable files last, by name.
        entries.Sort((a, b) =>
        {
            if (a.Summary == null || b.Summary == null)
                return a.Summary == null && b.Summary == null
                    ? string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase)
                    : (a.Summary == null ? 1 : -1);
            return b.Summary.StartedUtc.CompareTo(a.Summary.StartedUtc);
        });
        // The same list instance is given to the background task, which fills in counts on its
        // summaries.
        _entries = entries;
        // Team counts need the compressed payload, so they are read in the background and each
        // row shows them once its TeamCountsReady is set.
        Task.Run(() => ReadTeamCounts(entries, generation));
    }

    /// <summary>
    /// Only the list page can return a path; the settings page and a hidden browser return null.
    /// </summary>
    public string Draw()
    {
        if (!Visible)
            return null;
        if (!_stylesReady)
            InitializeStyles();

        // Up to 900 by 760, shrinking to keep 16 and 18 px margins: on an 800 by 600 screen the
        // panel is 768 by 564 at (16, 18).
        float width = Mathf.Min(900f, Screen.width - 32f);
        float height = Mathf.Min(760f, Screen.height - 36f);
        Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        GUI.Box(panel, string.Empty, _panelStyle);
        if (_showSettings)
        {
            DrawSettings(panel);
            return null;
        }
        return DrawList(panel);
    }

    /// <summary>
    /// The font comes from FindFredokaFont and is null if it has not been found yet, in which case
    /// the style uses the default font.
    /// </summary>
    public static GUIStyle NewTextStyle(int fontSize, Color colour, FontStyle style, TextAnchor alignment)
    {
        GUIStyle result = new GUIStyle();
        result.font = FindFredokaFont();
        result.fontSize = fontSize;
        result.fontStyle = style;
        result.alignment = alignment;
        result.wordWrap = true;
        result.normal.textColor = colour;
        return result;
    }

    /// <summary>
    /// Draws a rounded rectangle into a small texture and uses it as a nine-slice background:
    /// radius 16 gives a 34 by 34 texture.
    /// </summary>
    public static GUIStyle RoundedStyle(Color fill, Color border, int radius)
    {
        // A radius below 1 is raised to 1, so the texture is at least 4 by 4.
        radius = Mathf.Max(1, radius);
        int size = radius * 2 + 2;
        Texture2D texture = new Texture2D(size, size);
        texture.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance from the pixel centre into the shape: the nearest point of the inner
                // square (the corner circles' centres) minus the radius.
                float px = x + 0.5f, py = y + 0.5f;
                // Example with radius 10 (size 22): pixel (0,0) has its centre 9.5 px from the
                // nearest inner point on both axes, so inside is about -3.4 and the corner is
                // transparent; pixel (11,11) lies in the inner square, inside is 10, so it gets
                // the fill colour.
                float dx = px - Mathf.Clamp(px, radius, size - radius);
                float dy = py - Mathf.Clamp(py, radius, size - radius);
                float inside = radius - (float)Math.Sqrt(dx * dx + dy * dy);
                // The outermost 1.5 px is the border; the edge fades over one pixel.
                Color colour = inside < 1.5f ? border : fill;
                // Alpha is kept in full at inside 0.5 or more and falls to zero at -0.5 or less.
                colour.a *= Mathf.Clamp01(inside + 0.5f);
                texture.SetPixel(x, y, colour);
            }
        }
        texture.Apply();
        // HideAndDontSave and DontDestroyOnLoad keep the texture through scene loads, so styles
        // built once stay drawable.
        UnityEngine.Object.DontDestroyOnLoad(texture);
        GUIStyle style = new GUIStyle();
        style.normal = new GUIStyleState();
        style.normal.background = texture;
        // The corners keep their size however large the drawn rect is.
        style.border = new RectOffset(radius, radius, radius, radius);
        return style;
    }

    /// <summary>
    /// Returns the cached font once found; otherwise the first loaded font whose name contains
    /// "Fredoka" in any case, or null.
    /// </summary>
    public static Font FindFredokaFont()
    {
        if (_fredokaFont != null)
            return _fredokaFont;
        // Text styles are built every frame, so a font that is not loaded yet is searched for at
        // most once a second.
        if (Time.realtimeSinceStartup < _nextFontSearchAt)
            return null;
        _nextFontSearchAt = Time.realtimeSinceStartup + 1f;
        try
        {
            Il2CppReferenceArray<UnityEngine.Object> fonts = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Font>());
            for (int i = 0; i < fonts.Count; i++)
            {
                Font font = fonts[i] != null ? fonts[i].TryCast<Font>() : null;
                if (font != null && font.name.IndexOf("Fredoka", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _fredokaFont = font;
                    break;
                }
            }
        }
        catch { }
        return _fredokaFont;
    }

    // Whole seconds as m:ss; negative times read as 0:00.
    public static string FormatTime(float seconds)
    {
        // Example: 125.7 s becomes 125 and reads "2:05"; minutes are not capped, so 3600 s reads
        // "60:00".
        int total = Mathf.Max(0, Mathf.FloorToInt(seconds));
        return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs on a thread-pool thread; it checks the generation before each entry and skips
    /// unreadable ones.
    /// </summary>
    private void ReadTeamCounts(List<Entry> entries, int generation)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (Volatile.Read(ref _scanGeneration) != generation)
                return;
            ReplayFileSummary summary = entries[i].Summary;
            if (summary == null)
                continue;
            try
            {
                ReplayTeamCounts counts = ReplayFileCodec.ReadTeamCounts(summary.Path);
                summary.BluePlayers = counts.Blue;
                summary.RedPlayers = counts.Red;
                summary.AuthorName = counts.Author;
                summary.AuthorClassIndex = counts.AuthorClassIndex;
                summary.SearchIndex = counts.SearchIndex;
                // Set last, so the draw thread never sees half-written counts.
                Volatile.Write(ref summary.TeamCountsReady, true);
            }
            catch
            {
                // The row keeps showing its header details; the team counts stay pending.
            }
        }
    }

    /// <summary>
    /// Filters the entries by the search, draws the current page and the footer, and returns the
    /// path of the clicked row or null.
    /// </summary>
    private string DrawList(Rect panel)
    {
        string picked = null;
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f), "REPLAYS", _titleStyle);

        Rect searchRect = new Rect(panel.x + 22f, panel.y + 58f, panel.width - 182f, 34f);
        // While editing, the text shows a trailing "|" as a caret; otherwise a hint, or the
        // current search.
        string searchText = _editingSearch
            ? _search + "|"
            : (_search.Length == 0 ? "Search players, maps, beetles..." : "Search: " + _search);
        // Clicking the search box switches editing on and off.
        if (GUI.Button(searchRect, searchText, _editingSearch ? _toggleOnStyle : _fieldStyle))
            _editingSearch = !_editingSearch;
        if (GUI.Button(new Rect(panel.xMax - 152f, panel.y + 58f, 130f, 34f), "Settings", _buttonStyle))
        {
            _showSettings = true;
            _editingSearch = false;
        }

        List<Entry> shown = new List<Entry>();
        for (int i = 0; i < _entries.Count; i++)
            if (Matches(_entries[i]))
                shown.Add(_entries[i]);

        float listTop = panel.y + 104f;
        // Rows are 64 px apart between the list top and the footer: with a 760 px panel, (760 - 64
        // - 104 + 6) / 64 gives 9 rows, and 19 matches make 3 pages.
        int pageSize = Mathf.Max(1, (int)((panel.yMax - 64f - listTop + 6f) / 64f));
        int pageCount = Mathf.Max(1, (shown.Count + pageSize - 1) / pageSize);
        // Clamped on each draw, so a narrower search never leaves the page past the last one.
        _page = Mathf.Clamp(_page, 0, pageCount - 1);
        if (shown.Count == 0)
        {
            GUI.Label(new Rect(panel.x + 36f, listTop + 20f, panel.width - 72f, 44f),
                _entries.Count == 0 ? "No replays yet. Finished matches are saved automatically." : "No replays match the search.",
                _centerStyle);
        }
        int first = _page * pageSize;
        int last = Mathf.Min(shown.Count, first + pageSize);
        for (int i = first; i < last; i++)
        {
            Rect row = new Rect(panel.x + 22f, listTop + (i - first) * 64f, panel.width - 44f, 58f);
            // DrawRow returns false for unreadable rows, so Summary is non-null whenever a path is
            // picked.
            if (DrawRow(shown[i], row))
                picked = shown[i].Summary.Path;
        }

        float footerY = panel.yMax - 54f;
        BeetleballReplayMod mod = BeetleballReplayMod.Instance;
        // Shown only while a replay is playing; the browser is hidden before the exit confirmation
        // is requested.
        if (mod != null && mod.Playback != null && mod.Playback.IsActive
            && GUI.Button(new Rect(panel.x + 22f, footerY, 126f, 32f), "Exit replay", _buttonStyle))
        {
            Hide();
            mod.RequestExitConfirmation();
        }
        if (pageCount > 1)
        {
            float centre = panel.x + panel.width * 0.5f;
            if (GUI.Button(new Rect(centre - 100f, footerY, 42f, 32f), "<", _buttonStyle))
                _page = Mathf.Max(0, _page - 1);
            GUI.Label(new Rect(centre - 50f, footerY, 100f, 32f), (_page + 1).ToString() + " / " + pageCount.ToString(), _centerStyle);
            if (GUI.Button(new Rect(centre + 58f, footerY, 42f, 32f), ">", _buttonStyle))
                _page = Mathf.Min(pageCount - 1, _page + 1);
        }
        // The close label shows the current ReplayMenu binding, or "F8" when no mod instance
        // exists.
        string closeKey = mod != null ? mod.GetBinding("ReplayMenu").ToString() : "F8";
        if (GUI.Button(new Rect(panel.xMax - 134f, footerY, 112f, 32f), "Close (" + closeKey + ")", _buttonStyle))
            Hide();
        return picked;
    }

    // Draws one replay row and returns true when its play button was clicked.
    private bool DrawRow(Entry entry, Rect row)
    {
        ReplayFileSummary summary = entry.Summary;
        bool readable = summary != null;
        // An unreadable row draws both its star and play buttons disabled.
        GUI.enabled = readable;
        if (GUI.Button(new Rect(row.x, row.y, 52f, row.height), entry.Starred ? "★" : "☆", _starStyle))
        {
            try
            {
                // The entry changes only after SetStarred succeeds; on failure the row keeps its
                // star and path and a warning is logged.
                string newPath = ReplayBookmarkStore.SetStarred(summary.Path, !entry.Starred);
                // Starring renames the file, so the row follows the new name.
                entry.Starred = !entry.Starred;
                entry.Path = newPath;
                summary.Path = newPath;
            }
            catch (Exception error)
            {
                MelonLogger.Warning("Could not change the replay star: " + error.Message);
            }
        }
        Rect play = new Rect(row.x + 58f, row.y, row.width - 58f, row.height);
        bool clicked = GUI.Button(play, string.Empty, _rowStyle);
        // Restored before the labels, so the rest of the GUI is not drawn disabled.
        GUI.enabled = true;

        if (!readable)
        {
            GUI.Label(new Rect(play.x + 14f, row.y + 5f, play.width - 28f, 26f), System.IO.Path.GetFileName(entry.Path), _labelStyle);
            GUI.Label(new Rect(play.x + 14f, row.y + 30f, play.width - 28f, 22f), "Unreadable: " + entry.Error, _detailStyle);
            return false;
        }

        // Falls back to the scene name when the summary has no map id.
        string map = !string.IsNullOrEmpty(summary.MapId) ? summary.MapId : summary.MapScene;
        string title = map + "   " + summary.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        GUI.Label(new Rect(play.x + 14f, row.y + 5f, play.width - 200f, 26f), title, _labelStyle);
        if (entry.Compatibility == ReplayMapCompatibility.Different)
            GUI.Label(new Rect(play.xMax - 184f, row.y + 5f, 170f, 26f), "DIFFERENT BUILD", _markStyle);

        // Shows "..." until the background read has set TeamCountsReady, then counts such as
        // "2v2".
        string teams = Volatile.Read(ref summary.TeamCountsReady)
            ? summary.BluePlayers.ToString() + "v" + summary.RedPlayers.ToString()
            : "...";
        string detail = FormatTime(summary.Duration)
            + "   ·   Blue " + summary.BlueScore.ToString() + " - " + summary.RedScore.ToString() + " Red"
            + "   ·   " + teams;
        // The author part appears only when known, with the class name only when the index names
        // an existing class.
        if (!string.IsNullOrEmpty(summary.AuthorName))
        {
            string className = ClassName(summary.AuthorClassIndex);
            detail += "   ·   by " + summary.AuthorName + (className != null ? " (" + className + ")" : string.Empty);
        }
        GUI.Label(new Rect(play.x + 14f, row.y + 30f, play.width - 28f, 22f), detail, _detailStyle);
        return clicked;
    }

    private void DrawSettings(Rect panel)
    {
        BeetleballReplayMod mod = BeetleballReplayMod.Instance;
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f), "SETTINGS", _titleStyle);
        float column = (panel.width - 84f - 10f) * 0.5f;
        float leftX = panel.x + 42f;
        GUI.Label(new Rect(leftX, panel.y + 58f, panel.width - 84f, 24f), "KEY BINDINGS (click, then press a key)", _labelStyle);
        // Two columns, filled top to bottom: left first.
        int perColumn = (BeetleballReplayMod.BindingIds.Length + 1) / 2;
        if (mod != null)
        {
            for (int i = 0; i < BeetleballReplayMod.BindingIds.Length; i++)
            {
                string id = BeetleballReplayMod.BindingIds[i];
                float x = leftX + (i / perColumn) * (column + 10f);
                float y = panel.y + 88f + (i % perColumn) * 38f;
                GUI.Label(new Rect(x, y, column - 110f, 32f), BeetleballReplayMod.BindingLabels[i], _labelStyle);
                // The button of the binding being rebound reads "Press a key"; clicking any
                // binding starts rebinding it.
                bool waiting = mod.RebindingAction == id;
                if (GUI.Button(new Rect(x + column - 104f, y, 104f, 32f), waiting ? "Press a key" : mod.GetBinding(id).ToString(), ToggleStyle(waiting)))
                    mod.BeginRebind(id);
            }
        }

        // The sample-rate section starts below the taller, left column of bindings.
        float rateY = panel.y + 88f + perColumn * 38f + 10f;
        GUI.Label(new Rect(leftX, rateY, panel.width - 84f, 24f), "RECORDING SAMPLE RATE (from the next recording)", _labelStyle);
        // The four rate buttons share the width left after the 6 px gaps between them.
        float rateWidth = (panel.width - 84f - 6f * (SampleRates.Length - 1)) / SampleRates.Length;
        for (int i = 0; i < SampleRates.Length; i++)
        {
            // The rate currently set in the mod is drawn with the highlighted style.
            bool selected = mod != null && mod.RecordingSampleRate == SampleRates[i];
            if (GUI.Button(new Rect(leftX + i * (rateWidth + 6f), rateY + 28f, rateWidth, 34f), SampleRates[i].ToString() + " Hz", ToggleStyle(selected))
                && mod != null)
                mod.SetRecordingSampleRate(SampleRates[i]);
        }

        if (GUI.Button(new Rect(leftX, rateY + 80f, panel.width - 84f, 34f), "Open replay folder", _buttonStyle) && mod != null)
            mod.OpenReplayFolder();

        if (GUI.Button(new Rect(panel.x + 22f, panel.yMax - 54f, 126f, 32f), "Back", _buttonStyle))
            _showSettings = false;
        if (GUI.Button(new Rect(panel.xMax - 134f, panel.yMax - 54f, 112f, 32f), "Close", _buttonStyle))
            Hide();
    }

    // Every space-separated word of the search must appear in the map, author, file name or the
    // players and beetles of the replay (those once its team counts are read).
    private bool Matches(Entry entry)
    {
        // An empty or all-space search shows every entry.
        if (_search.Trim().Length == 0)
            return true;
        ReplayFileSummary summary = entry.Summary;
        string text = System.IO.Path.GetFileName(entry.Path);
        // An unreadable entry can only match on its file name.
        if (summary != null)
        {
            text += " " + summary.MapId + " " + summary.MapScene + " " + summary.AuthorName;
            if (Volatile.Read(ref summary.TeamCountsReady))
                text += " " + summary.SearchIndex;
        }
        text = text.ToLowerInvariant();
        string[] words = _search.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
            if (text.IndexOf(words[i], StringComparison.Ordinal) < 0)
                return false;
        return true;
    }

    /// <summary>
    /// Returns the name of the beetle class at the index, or null when the classes are not loaded,
    /// the index is out of range or any error occurs.
    /// </summary>
    private static string ClassName(int index)
    {
        try
        {
            Il2CppReferenceArray<BeetleActor> classes = BeetleClassesSO.Data != null ? BeetleClassesSO.Data.BeetleClasses : null;
            if (classes != null && index >= 0 && index < classes.Length && classes[index] != null)
                return classes[index].name;
        }
        catch { }
        return null;
    }

    private GUIStyle ToggleStyle(bool enabled)
    {
        return enabled ? _toggleOnStyle : _buttonStyle;
    }

    /// <summary>
    /// The panel uses radius 16; every button style goes through ButtonStyle with radius 10.
    /// </summary>
    private void InitializeStyles()
    {
        _panelStyle = RoundedStyle(new Color(0.030f, 0.040f, 0.055f, 0.95f), new Color(0.16f, 0.21f, 0.28f, 1f), 16);
        _titleStyle = NewTextStyle(16, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter);
        _labelStyle = NewTextStyle(15, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
        _detailStyle = NewTextStyle(13, new Color(0.84f, 0.88f, 0.92f), FontStyle.Normal, TextAnchor.MiddleLeft);
        _centerStyle = NewTextStyle(13, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter);
        _markStyle = NewTextStyle(12, new Color(1f, 0.42f, 0.24f, 1f), FontStyle.Normal, TextAnchor.MiddleRight);
        _buttonStyle = ButtonStyle(new Color(0.10f, 0.14f, 0.19f, 1f), new Color(0.28f, 0.37f, 0.48f, 1f), 13, Color.white);
        _toggleOnStyle = ButtonStyle(new Color(0.10f, 0.48f, 0.72f, 1f), new Color(0.43f, 0.82f, 1f, 1f), 13, Color.white);
        _fieldStyle = ButtonStyle(new Color(0.15f, 0.21f, 0.29f, 1f), new Color(0.28f, 0.68f, 1f, 1f), 13, new Color(0.84f, 0.88f, 0.92f));
        _rowStyle = ButtonStyle(new Color(0.075f, 0.095f, 0.125f, 0.98f), new Color(0.18f, 0.24f, 0.32f, 1f), 13, Color.white);
        _starStyle = ButtonStyle(new Color(0.075f, 0.095f, 0.125f, 0.98f), new Color(0.18f, 0.24f, 0.32f, 1f), 26, new Color(1f, 0.84f, 0.08f, 1f));
        _stylesReady = true;
    }

    /// <summary>
    /// Only the normal state gets the rounded background and text colour; the text is centred.
    /// </summary>
    private static GUIStyle ButtonStyle(Color fill, Color border, int fontSize, Color text)
    {
        GUIStyle style = RoundedStyle(fill, border, 10);
        style.font = FindFredokaFont();
        style.fontSize = fontSize;
        style.normal.textColor = text;
        style.alignment = TextAnchor.MiddleCenter;
        return style;
    }

    // One listed file. Summary is null when the file could not be read; Error then says why.
    private sealed class Entry
    {
        /// <summary>
        /// Changes when the file is starred or unstarred, since that renames it.
        /// </summary>
        public string Path;
        public ReplayFileSummary Summary;
        public string Error;
        public bool Starred;
        /// <summary>
        /// Left at its default value for an unreadable file.
        /// </summary>
        public ReplayMapCompatibility Compatibility;
    }
}
