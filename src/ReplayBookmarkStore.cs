/*
 * Tracks whether a replay file is starred and which bookmark times it carries, and moves that
 * state from legacy storage into the replay file itself. The legacy forms are sidecar files beside
 * the .bbr (a .stars file with one time per line and a .favorite file holding "1" or "0") and a
 * "STARRED " filename prefix; IsStarred reads these in order of precedence. SetStarred and
 * MigrateLegacyFile run the same sequence: merge the recorded and sidecar bookmarks, rewrite the
 * replay's metadata through ReplayFileCodec, rename the file to add or strip the prefix, then
 * delete the sidecars. Bookmark times within 0.02 of each other count as the same throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BeetleballReplayMod;

internal static class ReplayBookmarkStore
{
    private const string SidecarSuffix = ".stars";
    private const string FavouriteSuffix = ".favorite";
    private const string StarredPrefix = "STARRED ";

    /// <summary>
    /// The suffix is appended to the full path, extension included, so "a.bbr" gives "a.bbr.stars".
    /// A renamed replay therefore no longer finds its old sidecars.
    /// </summary>
    public static string GetPath(string replayPath)
    {
        return replayPath + SidecarSuffix;
    }

    public static string GetFavouritePath(string replayPath)
    {
        return replayPath + FavouriteSuffix;
    }

    /// <summary>
    /// From format version 8 the file's own flag decides. Below that, a valid .favorite wins, then
    /// any sidecar bookmark or the filename prefix counts as starred. If the summary cannot be read
    /// at all, only the prefix is checked.
    /// </summary>
    public static bool IsStarred(string replayPath)
    {
        try
        {
            ReplayFileSummary summary = ReplayFileCodec.ReadSummary(replayPath);
            if (summary.FormatVersion >= 8)
            {
                return summary.Starred;
            }

            bool legacyStarred;
            if (TryReadLegacyFavourite(replayPath, out legacyStarred))
            {
                return legacyStarred;
            }

            return Read(replayPath).Count > 0 || HasStarredPrefix(replayPath);
        }
        catch
        {
            return HasStarredPrefix(replayPath);
        }
    }

    public static string SetStarred(string replayPath, bool starred)
    {
        // The summary and sidecar markers are read before anything changes. The metadata is
        // rewritten at the old path before the move, because the old path names no file after
        // RenameForStarState. Sidecars are then deleted under both names, and exceptions from any
        // step reach the caller.
        ReplayFileSummary summary = ReplayFileCodec.ReadSummary(replayPath);
        List<float> markers = MergeMarkers(summary.Bookmarks, Read(replayPath));
        RewriteStarMetadata(replayPath, summary, starred, markers);
        string newPath = RenameForStarState(replayPath, starred);
        DeleteLegacySidecars(replayPath);
        DeleteLegacySidecars(newPath);
        return newPath;
    }

    public static int MigrateLegacyFiles(string replayFolder)
    {
        if (string.IsNullOrEmpty(replayFolder) || !Directory.Exists(replayFolder))
        {
            return 0;
        }

        int migrated = 0;
        // Only top-level *.bbr files are scanned. A file that throws is skipped and not counted,
        // and so is one with no sidecars, which returns null.
        string[] files = Directory.GetFiles(replayFolder, "*.bbr", SearchOption.TopDirectoryOnly);
        for (int i = 0; i < files.Length; i++)
        {
            try
            {
                if (MigrateLegacyFile(files[i]) != null)
                {
                    migrated++;
                }
            }
            catch
            {
            }
        }

        return migrated;
    }

    public static string MigrateLegacyFile(string replayPath)
    {
        string markerPath = GetPath(replayPath);
        string starPath = GetFavouritePath(replayPath);
        // Without either sidecar the replay is left untouched; a filename prefix alone does not
        // trigger migration.
        if (!File.Exists(markerPath) && !File.Exists(starPath))
        {
            return null;
        }

        ReplayFileSummary summary = ReplayFileCodec.ReadSummary(replayPath);
        List<float> legacyMarkers = Read(replayPath);
        List<float> markers = MergeMarkers(summary.Bookmarks, legacyMarkers);
        bool starred;
        bool hasLegacyStar = TryReadLegacyFavourite(replayPath, out starred);
        if (!hasLegacyStar)
        {
            // Without a valid .favorite, the star state is the OR of the recorded flag, any
            // sidecar marker and the prefix. For example, no .favorite, Starred false and two
            // sidecar markers give starred, and the file gains the prefix.
            starred = summary.Starred || legacyMarkers.Count > 0 || HasStarredPrefix(replayPath);
        }

        RewriteStarMetadata(replayPath, summary, starred, markers);
        string newPath = RenameForStarState(replayPath, starred);
        DeleteLegacySidecars(replayPath);
        DeleteLegacySidecars(newPath);
        return newPath;
    }

    public static List<float> Read(string replayPath)
    {
        var values = new List<float>();
        try
        {
            string path = GetPath(replayPath);
            if (!File.Exists(path))
            {
                return values;
            }

            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                float value;
                // Lines that fail invariant-culture parsing, negative values, and values within
                // 0.02 of one already kept are dropped, and the result is sorted. Lines "1.00",
                // "1.01", "-2", "x", "0.5" give [0.5, 1.0]; a missing sidecar gives an empty list.
                if (float.TryParse(lines[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                    value >= 0.0f &&
                    !ContainsNear(values, value))
                {
                    values.Add(value);
                }
            }

            values.Sort();
        }
        catch
        {
        }

        return values;
    }

    /// <summary>
    /// Both overloads only delete the sidecars for this path; their second argument is not read.
    /// </summary>
    public static void Write(string replayPath, ReplayData data)
    {
        DeleteLegacySidecars(replayPath);
    }

    public static void Write(string replayPath, IList<float> markers)
    {
        DeleteLegacySidecars(replayPath);
    }

    public static void MergeInto(string replayPath, ReplayData data)
    {
        if (data == null)
        {
            return;
        }

        // Sidecar markers are appended as Bookmark events at the end of data.Events, unless a
        // bookmark event already lies within 0.02. The event list is not re-sorted here.
        List<float> markers = Read(replayPath);
        for (int i = 0; i < markers.Count; i++)
        {
            bool duplicate = false;
            for (int j = 0; j < data.Events.Count; j++)
            {
                if (data.Events[j].Kind == ReplayEventKind.Bookmark &&
                    Math.Abs(data.Events[j].Time - markers[i]) <= 0.02f)
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                data.Events.Add(new ReplayEvent
                {
                    Time = markers[i],
                    Kind = ReplayEventKind.Bookmark
                });
            }
        }
    }

    /// <summary>
    /// Returns true only for a readable .favorite whose trimmed text is exactly "1" or "0". Other
    /// content, a missing file or a read error return false with starred false, so callers fall
    /// back to other signals.
    /// </summary>
    private static bool TryReadLegacyFavourite(string replayPath, out bool starred)
    {
        starred = false;
        try
        {
            string path = GetFavouritePath(replayPath);
            if (!File.Exists(path))
            {
                return false;
            }

            string value = File.ReadAllText(path).Trim();
            if (value == "1")
            {
                starred = true;
                return true;
            }

            if (value == "0")
            {
                starred = false;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Values from first take precedence over near values from second: first [1.0] and second
    /// [1.015, 3.0] give [1.0, 3.0]. A null list counts as empty, and the result is sorted.
    /// </summary>
    private static List<float> MergeMarkers(IList<float> first, IList<float> second)
    {
        var markers = new List<float>((first != null ? first.Count : 0) +
                                      (second != null ? second.Count : 0));
        if (first != null)
        {
            for (int i = 0; i < first.Count; i++)
            {
                if (!ContainsNear(markers, first[i]))
                {
                    markers.Add(first[i]);
                }
            }
        }

        if (second != null)
        {
            for (int i = 0; i < second.Count; i++)
            {
                if (!ContainsNear(markers, second[i]))
                {
                    markers.Add(second[i]);
                }
            }
        }

        markers.Sort();
        return markers;
    }

    private static void RewriteStarMetadata(string replayPath, ReplayFileSummary summary, bool starred, IList<float> markers)
    {
        // From version 7 the star flag and markers are rewritten in place by RewriteMetadata.
        // Older files are decoded fully, upgraded to CurrentFormatVersion, given the markers as
        // Bookmark events and written back whole.
        if (summary.FormatVersion >= 7)
        {
            ReplayFileCodec.RewriteMetadata(replayPath, starred, markers);
            return;
        }

        ReplayData data = ReplayFileCodec.Read(replayPath);
        data.FormatVersion = ReplayData.CurrentFormatVersion;
        data.Starred = starred;
        AddMarkers(data, markers);
        ReplayFileCodec.Rewrite(replayPath, data);
    }

    private static void AddMarkers(ReplayData data, IList<float> markers)
    {
        if (data == null || markers == null)
        {
            return;
        }

        for (int i = 0; i < markers.Count; i++)
        {
            bool duplicate = false;
            for (int j = 0; j < data.Events.Count; j++)
            {
                if (data.Events[j].Kind == ReplayEventKind.Bookmark &&
                    Math.Abs(data.Events[j].Time - markers[i]) <= 0.02f)
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                data.Events.Add(new ReplayEvent
                {
                    Time = markers[i],
                    Kind = ReplayEventKind.Bookmark
                });
            }
        }
    }

    private static bool HasStarredPrefix(string replayPath)
    {
        // The case-insensitive check looks at the file name only; the folder part is ignored.
        return (Path.GetFileName(replayPath) ?? string.Empty)
            .StartsWith(StarredPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string RenameForStarState(string replayPath, bool starred)
    {
        string folder = Path.GetDirectoryName(replayPath) ?? string.Empty;
        string fileName = Path.GetFileName(replayPath) ?? string.Empty;
        // Every leading prefix is removed, in any case, before at most one is added back. "starred
        // STARRED m.bbr" becomes "m.bbr" when unstarring and "STARRED m.bbr" when starring.
        while (fileName.StartsWith(StarredPrefix, StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName.Substring(StarredPrefix.Length);
        }

        if (starred)
        {
            fileName = StarredPrefix + fileName;
        }

        string destination = Path.Combine(folder, fileName);
        // An ordinally equal path means no move; a destination that differs only in case still
        // reaches File.Move.
        if (string.Equals(replayPath, destination, StringComparison.Ordinal))
        {
            return replayPath;
        }

        // Refuses to overwrite an existing replay; File.Move would otherwise throw with a less
        // specific message. A name that differs only in case may be this same file.
        if (File.Exists(destination) && !string.Equals(replayPath, destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Replay filename already exists: " + destination);
        }

        File.Move(replayPath, destination);
        return destination;
    }

    private static void DeleteLegacySidecars(string replayPath)
    {
        if (string.IsNullOrEmpty(replayPath))
        {
            return;
        }

        string markerPath = GetPath(replayPath);
        string starPath = GetFavouritePath(replayPath);
        // Missing files are skipped; a failing delete throws to the caller.
        if (File.Exists(markerPath))
        {
            File.Delete(markerPath);
        }

        if (File.Exists(starPath))
        {
            File.Delete(starPath);
        }
    }

    /// <summary>
    /// Linear scan with an inclusive tolerance of 0.02.
    /// </summary>
    private static bool ContainsNear(IList<float> values, float value)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (Math.Abs(values[i] - value) <= 0.02f)
            {
                return true;
            }
        }

        return false;
    }
}
