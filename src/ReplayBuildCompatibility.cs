/*
 * Decides whether a replay's map was recorded against the same installed map data as the running
 * game. GetCurrentMapFingerprint hashes the game version, the normalized scene name and the
 * contents of the scene's build data files into one SHA-256 hex string, cached per scene. The two
 * Check overloads compare that string with the fingerprint stored in a replay summary or in full
 * replay data. CheckBrowserFast compares only game version strings and reads no files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BeetleballReplayMod;

internal static class ReplayBuildCompatibility
{
    /// <summary>
    /// Keyed by normalized scene name, ignoring case, and kept for the life of the process. Empty
    /// results are never stored, so a failed fingerprint is retried on the next call.
    /// </summary>
    private static readonly Dictionary<string, string> Fingerprints =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static ReplayMapCompatibility Check(ReplayFileSummary summary)
    {
        // Unknown when nothing was recorded or the current fingerprint cannot be built; otherwise
        // a case-insensitive match gives Exact and anything else gives Different. MapScene is
        // preferred, with MapId as the fallback.
        if (summary == null || string.IsNullOrEmpty(summary.MapBuildFingerprint))
        {
            return ReplayMapCompatibility.Unknown;
        }

        string current = GetCurrentMapFingerprint(!string.IsNullOrEmpty(summary.MapScene) ?
            summary.MapScene : summary.MapId);
        if (string.IsNullOrEmpty(current))
        {
            return ReplayMapCompatibility.Unknown;
        }

        return string.Equals(current, summary.MapBuildFingerprint, StringComparison.OrdinalIgnoreCase) ?
            ReplayMapCompatibility.Exact :
            ReplayMapCompatibility.Different;
    }

    public static ReplayMapCompatibility CheckBrowserFast(ReplayFileSummary summary)
    {
        if (summary == null)
        {
            return ReplayMapCompatibility.Unknown;
        }

        string recorded = summary.GameVersion ?? string.Empty;
        string current = Application.version ?? string.Empty;
        // Never returns Different: a matching non-empty version gives Exact, and everything else,
        // a mismatch included, gives Unknown.
        return !string.IsNullOrEmpty(recorded) &&
               string.Equals(recorded, current, StringComparison.OrdinalIgnoreCase) ?
            ReplayMapCompatibility.Exact :
            ReplayMapCompatibility.Unknown;
    }

    /// <summary>
    /// Same rules as the summary overload, applied to fully loaded replay data.
    /// </summary>
    public static ReplayMapCompatibility Check(ReplayData data)
    {
        if (data == null || string.IsNullOrEmpty(data.MapBuildFingerprint))
        {
            return ReplayMapCompatibility.Unknown;
        }

        string current = GetCurrentMapFingerprint(!string.IsNullOrEmpty(data.MapScene) ?
            data.MapScene : data.MapId);
        if (string.IsNullOrEmpty(current))
        {
            return ReplayMapCompatibility.Unknown;
        }

        return string.Equals(current, data.MapBuildFingerprint, StringComparison.OrdinalIgnoreCase) ?
            ReplayMapCompatibility.Exact :
            ReplayMapCompatibility.Different;
    }

    public static string GetCurrentMapFingerprint(string sceneName)
    {
        sceneName = NormalizeSceneName(sceneName);
        if (string.IsNullOrEmpty(sceneName))
        {
            return string.Empty;
        }

        string cached;
        if (Fingerprints.TryGetValue(sceneName, out cached))
        {
            return cached;
        }

        try
        {
            // The data files are named by the scene's build index, so index 3 hashes level3,
            // level3.resS and sharedassets3.assets under Application.dataPath.
            int buildIndex = FindBuildIndex(sceneName);
            if (buildIndex < 0)
            {
                return string.Empty;
            }

            string dataPath = Application.dataPath;
            using (SHA256 sha = SHA256.Create())
            using (var material = new MemoryStream())
            {
                WriteFingerprintPart(material, Application.version ?? string.Empty);
                WriteFingerprintPart(material, sceneName);
                AddFileDigest(material, sha, Path.Combine(dataPath, "level" + buildIndex));
                AddFileDigest(material, sha, Path.Combine(dataPath, "level" + buildIndex + ".resS"));
                AddFileDigest(material, sha, Path.Combine(dataPath, "sharedassets" + buildIndex + ".assets"));
                // Rewinds the stream, because ComputeHash reads from the current position and the
                // writes left it at the end.
                material.Position = 0;

                string fingerprint = ToHex(sha.ComputeHash(material));
                Fingerprints[sceneName] = fingerprint;
                return fingerprint;
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the first build scene whose file name without extension matches, ignoring case, or
    /// -1 when none does.
    /// </summary>
    private static int FindBuildIndex(string sceneName)
    {
        int count = SceneManager.sceneCountInBuildSettings;
        for (int i = 0; i < count; i++)
        {
            string path = SceneUtility.GetScenePathByBuildIndex(i);
            string candidate = Path.GetFileNameWithoutExtension(path);
            if (string.Equals(candidate, sceneName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private static string NormalizeSceneName(string sceneName)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return string.Empty;
        }

        // Trims the name and strips folder and extension, so " Assets/Scenes/Map_Snow.unity "
        // becomes "Map_Snow".
        string value = Path.GetFileNameWithoutExtension(sceneName.Trim());
        // "snowman" is an alias for the Snow map scene.
        if (value.Equals("snowman", StringComparison.OrdinalIgnoreCase))
        {
            return "Map_Snow";
        }

        return value;
    }

    private static void AddFileDigest(Stream output, SHA256 sha, string path)
    {
        // Each file adds its name, then either "missing" or its byte length and content hash, so
        // an absent file still gives a stable fingerprint. The shared sha instance can be reused
        // because each ComputeHash call starts a new hash.
        WriteFingerprintPart(output, Path.GetFileName(path));
        if (!File.Exists(path))
        {
            WriteFingerprintPart(output, "missing");
            return;
        }

        var info = new FileInfo(path);
        WriteFingerprintPart(output, info.Length.ToString());
        // FileShare.ReadWrite lets the read proceed while the game holds the file open.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                         FileShare.ReadWrite, 1024 * 256,
                                         FileOptions.SequentialScan))
        {
            WriteFingerprintPart(output, ToHex(sha.ComputeHash(file)));
        }
    }

    private static void WriteFingerprintPart(Stream output, string value)
    {
        // The zero byte after each part keeps part boundaries distinct, so "ab"+"c" and "a"+"bc"
        // hash differently.
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        output.Write(bytes, 0, bytes.Length);
        output.WriteByte(0);
    }

    private static string ToHex(byte[] bytes)
    {
        // Lowercase, two digits per byte, so a SHA-256 digest gives 64 characters.
        var text = new StringBuilder(bytes.Length * 2);
        for (int i = 0; i < bytes.Length; i++)
        {
            text.Append(bytes[i].ToString("x2"));
        }

        return text.ToString();
    }
}
