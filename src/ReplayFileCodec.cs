/*
 * Reads and writes replay files made of a plain binary header followed by one GZip-compressed
 * payload of entity descriptors, frames, events and, in older format versions, audio chunks. Every
 * reader first parses the header, then validates it, because the payload holds no section counts
 * and its loops take their lengths from the header. Fields added in later format versions sit
 * behind version checks, so WriteHeader/ReadHeader and WritePayload/ReadPayload/ReadTeamCounts
 * must keep the same field order. Full writes are staged in a sibling file and then renamed into
 * place, while metadata rewrites swap only the header and copy the compressed bytes unchanged. A
 * lighter pass decodes the descriptors and a few frames to get team sizes, the author and search
 * text without building the whole replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BeetleballReplayMod
{
    internal static class ReplayFileCodec
    {
        /// <summary>
        /// BinaryReader and BinaryWriter handle it as a little-endian uint at offset zero, and
        /// ReadHeader throws on any other value before it reads the version.
        /// </summary>
        private const uint Magic = 0x31524242; // BBR1
        /// <summary>
        /// Upper bounds for counts read from a file. Each count is checked before any list is sized
        /// from it, so a corrupt count raises InvalidDataException instead of causing a huge
        /// allocation or a very long loop.
        /// </summary>
        private const int MaxFrames = 1000000;
        /// <summary>
        /// Also bounds the number of per-state animator parameter floats in ReadPayload and
        /// ReadTeamCounts.
        /// </summary>
        private const int MaxEntities = 16384;
        private const int MaxEvents = 2000000;
        private const int MaxLegacyAudioChunks = 2000000;
        /// <summary>
        /// At two bytes per sample, a chunk at this limit makes ReadPayload skip 192000 bytes.
        /// </summary>
        private const int MaxLegacyAudioSamplesPerChunk = 96000;
        private const int MaxStatesPerFrame = 16384;
        /// <summary>
        /// Also bounds the number of ragdoll samples in each entity state from version 12.
        /// </summary>
        private const int MaxAnimators = 256;
        private const int MaxAnimationSamples = 2048;
        private const int MaxBookmarks = 65536;
        private const int MaxRuntimeMeshes = 32;
        private const int MaxRuntimeMeshVertices = 262144;
        /// <summary>
        /// A triangle index count is bounded at three per allowed vertex, which is 262144 * 3 =
        /// 786432 indices.
        /// </summary>
        private const int MaxRuntimeMeshTriangles = MaxRuntimeMeshVertices * 3;
        /// <summary>
        /// A 256 KiB buffer, used both for FileStream and for the BufferedStream placed over GZip.
        /// </summary>
        private const int IoBufferSize = 256 * 1024;
        /// <summary>
        /// Team codes as stored in RecordedTeam and in per-state Team. TeamNone means no team is
        /// known, so ReadTeamCounts does not record it.
        /// </summary>
        private const int TeamNone = 0;
        private const int TeamBlue = 1;
        private const int TeamRed = 2;

        /// <summary>
        /// Creates the parent directory when the path has one, writes the header and then the
        /// compressed payload to path + ".writing", and renames that file to path only after every
        /// stream is closed. If path already exists it throws IOException and leaves the staged
        /// file where it is. Rewrite handles replacing an existing replay.
        /// </summary>
        public static void Write(string path, ReplayData data)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // FileMode.Create truncates a staged file left by an earlier attempt, so no stale
            // bytes remain after the new payload.
            string writePath = path + ".writing";
            using (FileStream file = new FileStream(writePath, FileMode.Create, FileAccess.Write, FileShare.None, IoBufferSize, FileOptions.SequentialScan))
            {
                using (BinaryWriter writer = new BinaryWriter(file, Encoding.UTF8, true))
                {
                    // The header is written uncompressed. Readers parse it with a plain
                    // BinaryReader before they open the GZip stream at the current file position.
                    WriteHeader(writer, data);
                    // Flushing before GZip wraps the same FileStream keeps all header bytes ahead
                    // of the first compressed byte.
                    writer.Flush();
                    // Every wrapper is opened with leaveOpen true. Disposal runs from the inside
                    // out: the payload writer, then the buffer, which pushes its bytes into GZip,
                    // then GZip, which writes its final block. The FileStream is closed only by
                    // the outer using.
                    using (GZipStream gzip = new GZipStream(file, CompressionLevel.Fastest, true))
                    using (BufferedStream buffered = new BufferedStream(gzip, IoBufferSize))
                    using (BinaryWriter payloadWriter = new BinaryWriter(buffered, Encoding.UTF8, true))
                        WritePayload(payloadWriter, data);
                }
            }

            // This check runs after the staged file is closed, so a caller that passes an existing
            // path gets an exception instead of an overwrite.
            if (File.Exists(path))
                throw new IOException("Replay destination already exists: " + path);
            File.Move(writePath, path);
        }

        /// <summary>
        /// Replaces an existing replay with a freshly written one by building it at path +
        /// ".rewrite" and then swapping that file in. Leftovers from an interrupted run are deleted
        /// first, because Write throws when its destination, here the staged path, already exists.
        /// </summary>
        public static void Rewrite(string path, ReplayData data)
        {
            string stagedPath = path + ".rewrite";
            string writePath = stagedPath + ".writing";
            if (File.Exists(writePath))
                File.Delete(writePath);
            if (File.Exists(stagedPath))
                File.Delete(stagedPath);

            Write(stagedPath, data);
            try
            {
                // File.Replace is called with no backup and ignores metadata merge errors. If it
                // fails for any reason, for example because path does not exist yet, the catch
                // falls back to a move that overwrites the destination.
                File.Replace(stagedPath, path, null, true);
            }
            catch
            {
                File.Move(stagedPath, path, true);
            }
        }

        /// <summary>
        /// Changes only the starred flag and the bookmark list of a replay. It keeps the format
        /// version and every other header value, and copies the compressed payload byte for byte
        /// without decompressing it. The new header may differ in length, for example when the
        /// bookmark count changes; that does not matter because the payload simply follows the
        /// header. For files older than version 8 the starred flag is not written, and before
        /// version 9 the bookmarks are not written, because WriteHeader gates both on the kept
        /// version.
        /// </summary>
        public static void RewriteMetadata(string path, bool starred, IList<float> bookmarks)
        {
            string stagedPath = path + ".metadata";
            // A leftover staged file would make the FileMode.CreateNew open below throw, so it is
            // deleted first.
            if (File.Exists(stagedPath))
                File.Delete(stagedPath);

            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, IoBufferSize, FileOptions.SequentialScan))
            using (BinaryReader sourceReader = new BinaryReader(source, Encoding.UTF8, true))
            {
                // After ReadHeader returns, the source position sits right after the header, which
                // is where the compressed payload starts.
                ReplayFileSummary summary = ReadHeader(sourceReader);
                ValidateHeader(summary);
                using (FileStream destination = new FileStream(stagedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, IoBufferSize, FileOptions.SequentialScan))
                using (BinaryWriter destinationWriter = new BinaryWriter(destination, Encoding.UTF8, true))
                {
                    // The summary overload of WriteHeader keeps LegacyAudioChunkCount, because the
                    // copied payload still holds those chunks and ReadPayload must skip exactly
                    // that many.
                    WriteHeader(destinationWriter, summary, summary.FormatVersion, starred, bookmarks);
                    destinationWriter.Flush();
                    // Copies everything from the current position to the end, which is the
                    // untouched GZip payload, right after the new header.
                    source.CopyTo(destination, IoBufferSize);
                    // Flush(true) asks the OS to commit the staged file to disk before it replaces
                    // the original.
                    destination.Flush(true);
                }
            }

            ReplaceCompleteFile(stagedPath, path);
        }

        /// <summary>
        /// Swaps the staged file over path in the same way as Rewrite. File.Replace is tried first,
        /// and any failure falls back to a move that overwrites the destination.
        /// </summary>
        private static void ReplaceCompleteFile(string stagedPath, string path)
        {
            try
            {
                File.Replace(stagedPath, path, null, true);
            }
            catch
            {
                File.Move(stagedPath, path, true);
            }
        }

        /// <summary>
        /// Reads and validates only the uncompressed header, so listing a replay never touches its
        /// payload. FileShare.ReadWrite lets it open a file that another stream has open for
        /// writing. Team counts, author class index and search index are left at their defaults,
        /// because only ReadTeamCounts fills them.
        /// </summary>
        public static ReplayFileSummary ReadSummary(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, IoBufferSize, FileOptions.SequentialScan))
            using (BinaryReader reader = new BinaryReader(file, Encoding.UTF8, true))
            {
                ReplayFileSummary summary = ReadHeader(reader);
                // Path and FileSize are stored before validation. A header that fails validation
                // still throws, so callers never get a partly checked summary.
                summary.Path = path;
                summary.FileSize = file.Length;
                ValidateHeader(summary);
                return summary;
            }
        }

        /// <summary>
        /// Validates the header and then runs a partial payload scan. The private overload fills
        /// BluePlayers, RedPlayers, AuthorName, AuthorClassIndex and SearchIndex on the summary.
        /// Those values are copied into the result, with null strings replaced by empty ones. The
        /// payload is usually not read to its end before the streams close.
        /// </summary>
        public static ReplayTeamCounts ReadTeamCounts(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, IoBufferSize, FileOptions.SequentialScan))
            using (BinaryReader reader = new BinaryReader(file, Encoding.UTF8, true))
            {
                ReplayFileSummary summary = ReadHeader(reader);
                ValidateHeader(summary);
                using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress, true))
                using (BufferedStream buffered = new BufferedStream(gzip, IoBufferSize))
                using (BinaryReader payload = new BinaryReader(buffered, Encoding.UTF8, true))
                    ReadTeamCounts(payload, summary);
                ReplayTeamCounts counts = default(ReplayTeamCounts);
                counts.Blue = summary.BluePlayers;
                counts.Red = summary.RedPlayers;
                counts.Author = summary.AuthorName ?? string.Empty;
                counts.AuthorClassIndex = summary.AuthorClassIndex;
                counts.SearchIndex = summary.SearchIndex ?? string.Empty;
                return counts;
            }
        }

        /// <summary>
        /// Decodes a whole replay. Header fields are copied into a new ReplayData, list capacities
        /// are set from the validated counts, and ReadPayload fills entities, frames and events.
        /// Afterwards the author name is filled in when the header had none, and bookmark events
        /// are reconciled with the header's bookmark list.
        /// </summary>
        public static ReplayData Read(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, IoBufferSize, FileOptions.SequentialScan))
            using (BinaryReader reader = new BinaryReader(file, Encoding.UTF8, true))
            {
                ReplayFileSummary summary = ReadHeader(reader);
                ValidateHeader(summary);
                ReplayData data = new ReplayData
                {
                    FormatVersion = summary.FormatVersion,
                    GameVersion = summary.GameVersion,
                    MapBuildFingerprint = summary.MapBuildFingerprint,
                    StartedUtcTicks = summary.StartedUtc.Ticks,
                    MapId = summary.MapId,
                    MapScene = summary.MapScene,
                    AuthorName = summary.AuthorName,
                    GameMode = summary.GameMode,
                    SampleRate = summary.SampleRate,
                    Duration = summary.Duration,
                    FinalBlueScore = summary.BlueScore,
                    FinalRedScore = summary.RedScore,
                    Starred = summary.Starred
                };
                // These capacities come from header counts that ValidateHeader has already
                // bounded, so a corrupt header cannot cause an oversized allocation here.
                data.Entities.Capacity = summary.EntityCount;
                data.Frames.Capacity = summary.FrameCount;
                // Header bookmarks may be appended as events later, so they are counted in.
                // Math.Min keeps the capacity at MaxEvents; for example, 2000000 events plus 5
                // bookmarks gives a capacity of 2000000.
                data.Events.Capacity = Math.Min(MaxEvents, summary.EventCount + summary.Bookmarks.Count);
                using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress, true))
                using (BufferedStream buffered = new BufferedStream(gzip, IoBufferSize))
                using (BinaryReader payload = new BinaryReader(buffered, Encoding.UTF8, true))
                    ReadPayload(payload, data, summary);
                // A header with no author, which is every file before version 10 or an empty
                // field, takes the author from the first local-player beetle: PlayerName if it is
                // set, otherwise Name, otherwise an empty string.
                if (string.IsNullOrEmpty(data.AuthorName))
                {
                    for (int i = 0; i < data.Entities.Count; i++)
                    {
                        ReplayEntityDescriptor descriptor = data.Entities[i];
                        if (descriptor.Kind == ReplayEntityKind.Beetle && descriptor.IsLocalPlayer)
                        {
                            data.AuthorName = !string.IsNullOrEmpty(descriptor.PlayerName) ? descriptor.PlayerName : (descriptor.Name ?? string.Empty);
                            break;
                        }
                    }
                }
                // From version 9 the header list is the one RewriteMetadata keeps current, so a
                // payload bookmark event that it no longer holds was removed and is dropped.
                if (summary.FormatVersion >= 9)
                    data.Events.RemoveAll(e => e.Kind == ReplayEventKind.Bookmark && !summary.Bookmarks.Exists(t => Math.Abs(t - e.Time) <= 0.02f));
                // Adds any header bookmark that has no matching bookmark event within 0.02. For
                // example, a header time of 12.5 matches an event at 12.51 and adds nothing, while
                // 30.0 with no nearby event appends a new bookmark at the end of the list, not in
                // time order.
                for (int i = 0; i < summary.Bookmarks.Count; i++)
                    AddBookmarkIfMissing(data.Events, summary.Bookmarks[i]);
                return data;
            }
        }

        /// <summary>
        /// Writes the header of a new file from in-memory data, in exactly the order ReadHeader
        /// reads it. Fields newer than data.FormatVersion are left out. The three counts are the
        /// list sizes, which ReadPayload uses as loop lengths, so they must match what WritePayload
        /// writes next.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, ReplayData data)
        {
            writer.Write(Magic);
            writer.Write(data.FormatVersion);
            writer.Write(data.GameVersion ?? string.Empty);
            writer.Write(data.StartedUtcTicks);
            writer.Write(data.MapId ?? string.Empty);
            writer.Write(data.MapScene ?? string.Empty);
            writer.Write(data.GameMode);
            writer.Write(data.SampleRate);
            writer.Write(data.Duration);
            writer.Write(data.FinalBlueScore);
            writer.Write(data.FinalRedScore);
            writer.Write(data.Frames.Count);
            writer.Write(data.Entities.Count);
            writer.Write(data.Events.Count);
            if (data.FormatVersion >= 7)
                writer.Write(0);
            if (data.FormatVersion >= 8)
                writer.Write(data.Starred);
            if (data.FormatVersion >= 9)
            {
                // The bookmark list is taken from the bookmark events, in list order: first their
                // count, then each time. Read later treats this list as the authoritative set for
                // version 9 and later.
                int count = 0;
                for (int i = 0; i < data.Events.Count; i++)
                    if (data.Events[i].Kind == ReplayEventKind.Bookmark)
                        count++;
                writer.Write(count);
                for (int i = 0; i < data.Events.Count; i++)
                    if (data.Events[i].Kind == ReplayEventKind.Bookmark)
                        writer.Write(data.Events[i].Time);
            }
            if (data.FormatVersion >= 10)
                writer.Write(data.AuthorName ?? string.Empty);
            if (data.FormatVersion >= 11)
                writer.Write(data.MapBuildFingerprint ?? string.Empty);
        }

        /// <summary>
        /// Rebuilds the header of an existing file from its parsed summary, with only the starred
        /// flag and bookmarks replaced. Field order and version gates match ReadHeader and the
        /// other overload, so the copied payload still lines up.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, ReplayFileSummary summary, int formatVersion, bool starred, IList<float> bookmarks)
        {
            writer.Write(Magic);
            writer.Write(formatVersion);
            writer.Write(summary.GameVersion ?? string.Empty);
            writer.Write(summary.StartedUtc.Ticks);
            writer.Write(summary.MapId ?? string.Empty);
            writer.Write(summary.MapScene ?? string.Empty);
            writer.Write(summary.GameMode);
            writer.Write(summary.SampleRate);
            writer.Write(summary.Duration);
            writer.Write(summary.BlueScore);
            writer.Write(summary.RedScore);
            writer.Write(summary.FrameCount);
            writer.Write(summary.EntityCount);
            writer.Write(summary.EventCount);
            if (formatVersion >= 7)
                writer.Write(summary.LegacyAudioChunkCount);
            if (formatVersion >= 8)
                writer.Write(starred);
            if (formatVersion >= 9)
            {
                // The count is capped so that ReadHeader will accept the file: with 70000
                // bookmarks only the first 65536 are written, and a null list writes a count of
                // zero.
                int count = bookmarks != null ? Math.Min(bookmarks.Count, MaxBookmarks) : 0;
                writer.Write(count);
                for (int i = 0; i < count; i++)
                    writer.Write(bookmarks[i]);
            }
            if (formatVersion >= 10)
                writer.Write(summary.AuthorName ?? string.Empty);
            if (formatVersion >= 11)
                writer.Write(summary.MapBuildFingerprint ?? string.Empty);
        }

        /// <summary>
        /// Parses the header in write order and throws InvalidDataException on a wrong magic value.
        /// Fields newer than the file's version keep the summary's defaults. The version itself is
        /// not range-checked here; callers run ValidateHeader next.
        /// </summary>
        private static ReplayFileSummary ReadHeader(BinaryReader reader)
        {
            uint magic = reader.ReadUInt32();
            if (magic != Magic)
                throw new InvalidDataException("Not a Beetleball replay file.");

            int formatVersion = reader.ReadInt32();
            ReplayFileSummary s = new ReplayFileSummary
            {
                FormatVersion = formatVersion,
                GameVersion = reader.ReadString(),
                StartedUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                MapId = reader.ReadString(),
                MapScene = reader.ReadString(),
                GameMode = reader.ReadInt32(),
                SampleRate = reader.ReadInt32(),
                Duration = reader.ReadSingle(),
                BlueScore = reader.ReadInt32(),
                RedScore = reader.ReadInt32(),
                FrameCount = reader.ReadInt32(),
                EntityCount = reader.ReadInt32(),
                EventCount = reader.ReadInt32()
            };
            // Each block is read only when the version reaches it, so older headers are shorter
            // and the payload starts earlier in the file.
            if (formatVersion >= 7)
                s.LegacyAudioChunkCount = reader.ReadInt32();
            if (formatVersion >= 8)
                s.Starred = reader.ReadBoolean();
            if (formatVersion >= 9)
            {
                int bookmarkCount = reader.ReadInt32();
                // This count is checked here, not in ValidateHeader, because the list is sized and
                // filled in this method.
                if (bookmarkCount < 0 || bookmarkCount > MaxBookmarks)
                    throw new InvalidDataException("Invalid replay bookmark count.");
                s.Bookmarks.Capacity = bookmarkCount;
                for (int i = 0; i < bookmarkCount; i++)
                    s.Bookmarks.Add(reader.ReadSingle());
            }
            if (formatVersion >= 10)
                s.AuthorName = reader.ReadString();
            if (formatVersion >= 11)
                s.MapBuildFingerprint = reader.ReadString();
            return s;
        }

        /// <summary>
        /// Rejects versions below 2 or above ReplayData.CurrentFormatVersion, and any negative or
        /// over-limit count. All later capacity settings and loops depend on these checks; a frame
        /// count of -1, for example, fails here.
        /// </summary>
        private static void ValidateHeader(ReplayFileSummary summary)
        {
            if (summary.FormatVersion < 2 || summary.FormatVersion > ReplayData.CurrentFormatVersion)
                throw new InvalidDataException("Unsupported replay format version " + summary.FormatVersion + ".");
            if (summary.FrameCount < 0 || summary.FrameCount > MaxFrames)
                throw new InvalidDataException("Invalid replay frame count.");
            if (summary.EntityCount < 0 || summary.EntityCount > MaxEntities)
                throw new InvalidDataException("Invalid replay entity count.");
            if (summary.EventCount < 0 || summary.EventCount > MaxEvents)
                throw new InvalidDataException("Invalid replay event count.");
            if (summary.LegacyAudioChunkCount < 0 || summary.LegacyAudioChunkCount > MaxLegacyAudioChunks)
                throw new InvalidDataException("Invalid legacy replay audio chunk count.");
        }

        /// <summary>
        /// The data ReadTeamCounts keeps for each beetle descriptor, keyed by replay id, so that
        /// sampled frame states can be mapped back to a player identity.
        /// </summary>
        private sealed class SummaryPlayer
        {
            public ReplayEntityKind Kind;
            public string Identity;
            public string Name;
            public bool IsLocal;
            public int ClassIndex;
        }

        /// <summary>
        /// Walks the entity descriptors using the same layout as ReadPayload, but keeps only beetle
        /// identity, name, local flag, class, beetle type and recorded team. Any layout change in
        /// WritePayload must be mirrored here, or every later read is misaligned. If some beetle
        /// still has no team after the descriptors, early frames are sampled to read per-state
        /// teams. Finally, each identity is counted once toward blue or red.
        /// </summary>
        private static void ReadTeamCounts(BinaryReader reader, ReplayFileSummary summary)
        {
            Dictionary<int, SummaryPlayer> players = new Dictionary<int, SummaryPlayer>();
            HashSet<string> allPlayers = new HashSet<string>();
            Dictionary<string, int> teams = new Dictionary<string, int>();
            StringBuilder searchBuilder = new StringBuilder();
            for (int i = 0; i < summary.EntityCount; i++)
            {
                // The skipped reads are, in order, the network object id, prefab hash, name, scene
                // path, owner client id, skin, wing trail and goal effect strings, and the four
                // stat ints that ReadPayload stores.
                int replayId = reader.ReadInt32();
                reader.ReadUInt64();
                reader.ReadUInt32();
                ReplayEntityKind kind = (ReplayEntityKind)reader.ReadByte();
                reader.ReadString(); reader.ReadString();
                int classIndex = reader.ReadInt32();
                reader.ReadUInt64();
                ulong steamId = reader.ReadUInt64();
                string playerName = reader.ReadString();
                bool isLocal = reader.ReadBoolean();
                int beetleType = reader.ReadInt32();
                reader.ReadString(); reader.ReadString(); reader.ReadString();
                int hats = reader.ReadInt32();
                // The same limits as ReadPayload apply, so a file that a full Read would reject is
                // also rejected here.
                if (hats < 0 || hats > 64) throw new InvalidDataException("Invalid hat count.");
                for (int h = 0; h < hats; h++) reader.ReadString();
                reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32();
                int animators = reader.ReadInt32();
                if (animators < 0 || animators > MaxAnimators) throw new InvalidDataException("Invalid animator count.");
                for (int a = 0; a < animators; a++)
                {
                    reader.ReadString(); reader.ReadInt32();
                    int parameters = reader.ReadInt32();
                    if (parameters < 0 || parameters > 512) throw new InvalidDataException("Invalid animator parameter count.");
                    for (int p = 0; p < parameters; p++) { reader.ReadInt32(); reader.ReadInt32(); }
                }
                // From version 13 the descriptor carries runtime meshes, which are skipped whole:
                // a path, xyz vertices, uv pairs, then a flat triangle index list, each preceded
                // by its checked count.
                if (summary.FormatVersion >= 13)
                {
                    int runtimeMeshes = reader.ReadInt32();
                    if (runtimeMeshes < 0 || runtimeMeshes > MaxRuntimeMeshes) throw new InvalidDataException("Invalid runtime mesh count.");
                    for (int m = 0; m < runtimeMeshes; m++)
                    {
                        reader.ReadString();
                        int vertexCount = reader.ReadInt32();
                        if (vertexCount < 0 || vertexCount > MaxRuntimeMeshVertices) throw new InvalidDataException("Invalid runtime mesh vertex count.");
                        for (int v = 0; v < vertexCount; v++) { reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); }
                        int uvCount = reader.ReadInt32();
                        if (uvCount < 0 || uvCount > MaxRuntimeMeshVertices) throw new InvalidDataException("Invalid runtime mesh UV count.");
                        for (int u = 0; u < uvCount; u++) { reader.ReadSingle(); reader.ReadSingle(); }
                        int triangleIndices = reader.ReadInt32();
                        if (triangleIndices < 0 || triangleIndices > MaxRuntimeMeshTriangles) throw new InvalidDataException("Invalid runtime mesh triangle count.");
                        for (int t = 0; t < triangleIndices; t++) reader.ReadInt32();
                    }
                }
                // Files older than version 13 have no recorded team. TeamNone leaves the identity
                // without a team, which forces frame sampling below.
                int recordedTeam = summary.FormatVersion >= 13 ? reader.ReadInt32() : TeamNone;
                if (kind == ReplayEntityKind.Beetle)
                {
                    // A beetle's identity is "S" plus its nonzero Steam id, or otherwise "N" plus
                    // its player name. Descriptors that share an identity collapse into one entry
                    // in allPlayers and teams and are counted only once.
                    string identity = steamId != 0UL ? "S" + steamId : "N" + playerName;
                    players[replayId] = new SummaryPlayer { Kind = kind, Identity = identity, Name = playerName, IsLocal = isLocal, ClassIndex = classIndex };
                    if (isLocal)
                        summary.AuthorClassIndex = classIndex;
                    allPlayers.Add(identity);
                    if (recordedTeam != TeamNone)
                        teams[identity] = recordedTeam;
                    if (!string.IsNullOrEmpty(playerName))
                        searchBuilder.Append(' ').Append(playerName);
                    searchBuilder.Append(' ').Append(GetBeetleSearchName(beetleType));
                    // Headers before version 10 have no author field, so the first local beetle's
                    // player name is used.
                    if (summary.FormatVersion < 10 && isLocal && string.IsNullOrEmpty(summary.AuthorName))
                        summary.AuthorName = playerName;
                }
            }

            // Returns zero when every identity already has a team. Otherwise it returns SampleRate
            // * 10 frames clamped to 60..600 and then capped at FrameCount. For example, a rate of
            // 30 gives 300, a rate of 5 gives 60, a rate of 120 gives 600, and a replay with only
            // 40 frames gives 40.
            int sampleFrames = teams.Count >= allPlayers.Count ? 0 : Math.Min(summary.FrameCount, Math.Max(60, Math.Min(600, summary.SampleRate * 10)));
            for (int frame = 0; frame < sampleFrames; frame++)
            {
                // Skips the frame header: time, blue and red scores, remaining seconds, sudden
                // death and ping. When the camera flag is set, it also skips eight floats: a
                // position of three, a rotation of four and the field of view.
                reader.ReadSingle(); reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32();
                reader.ReadBoolean(); reader.ReadUInt64();
                if (reader.ReadBoolean()) for (int c = 0; c < 8; c++) reader.ReadSingle();
                int states = reader.ReadInt32();
                if (states < 0 || states > MaxStatesPerFrame) throw new InvalidDataException("Invalid entity state count.");
                for (int s = 0; s < states; s++)
                {
                    int replayId = reader.ReadInt32();
                    // The sixteen floats are position, rotation, scale, velocity and angular
                    // velocity (3+4+3+3+3). They are followed by ball size, the team int that is
                    // kept, a flags byte, four charge and cooldown floats, and four stat ints.
                    for (int c = 0; c < 16; c++) reader.ReadSingle();
                    reader.ReadInt32();
                    int team = reader.ReadInt32();
                    reader.ReadByte();
                    for (int c = 0; c < 4; c++) reader.ReadSingle();
                    for (int c = 0; c < 4; c++) reader.ReadInt32();
                    if (summary.FormatVersion >= 3) reader.ReadUInt64();
                    if (summary.FormatVersion >= 5)
                    {
                        // Version 5 adds three masks, four ability ints and eleven floats: the
                        // effect strength, two effect vectors and an effect rotation.
                        reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32();
                        for (int c = 0; c < 4; c++) reader.ReadInt32();
                        for (int c = 0; c < 11; c++) reader.ReadSingle();
                    }
                    if (summary.FormatVersion >= 7)
                    {
                        // Version 7 states carry a float and an int that WritePayload always
                        // writes as zeros.
                        reader.ReadSingle(); reader.ReadInt32();
                    }
                    // Version 12 adds an optional render rotation, a presentation flags byte and
                    // ragdoll samples of seven floats each: a local position and a local rotation.
                    if (summary.FormatVersion >= 12 && reader.ReadBoolean())
                        for (int c = 0; c < 4; c++) reader.ReadSingle();
                    if (summary.FormatVersion >= 12) reader.ReadByte();
                    if (summary.FormatVersion >= 12)
                    {
                        int ragdollSamples = reader.ReadInt32();
                        if (ragdollSamples < 0 || ragdollSamples > MaxAnimators) throw new InvalidDataException("Invalid ragdoll sample count.");
                        for (int r = 0; r < ragdollSamples; r++)
                        {
                            reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle();
                            reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle();
                        }
                    }
                    int animations = reader.ReadInt32();
                    if (animations < 0 || animations > MaxAnimationSamples) throw new InvalidDataException("Invalid animation count.");
                    for (int a = 0; a < animations; a++)
                    {
                        if (reader.ReadBoolean())
                        {
                            reader.ReadInt32(); reader.ReadSingle(); reader.ReadSingle();
                            if (reader.ReadBoolean()) { reader.ReadInt32(); reader.ReadSingle(); reader.ReadSingle(); }
                        }
                    }
                    int parameters = reader.ReadInt32();
                    if (parameters < 0 || parameters > MaxEntities) throw new InvalidDataException("Invalid parameter count.");
                    for (int p = 0; p < parameters; p++) reader.ReadSingle();
                    SummaryPlayer player;
                    // Only states whose replay id belongs to a beetle descriptor and whose team is
                    // not TeamNone are used. A later frame overwrites a team seen earlier for the
                    // same identity.
                    if (players.TryGetValue(replayId, out player) && team != TeamNone)
                        teams[player.Identity] = team;
                }
                // Sampling stops as soon as every identity has a team, so fully resolved replays
                // read as few frames as needed.
                if (allPlayers.Count > 0 && teams.Count >= allPlayers.Count)
                    break;
            }

            // Each identity counts once. For example, teams {1, 1, 2} give two blue and one red,
            // and any other team value counts toward neither.
            foreach (int team in teams.Values)
            {
                if (team == TeamBlue) summary.BluePlayers++;
                else if (team == TeamRed) summary.RedPlayers++;
            }
            // If no author was found yet, the name comes from a local beetle in the dictionary,
            // with null turned into an empty string.
            if (string.IsNullOrEmpty(summary.AuthorName))
            {
                foreach (SummaryPlayer player in players.Values)
                {
                    if (player.IsLocal) { summary.AuthorName = player.Name ?? string.Empty; break; }
                }
            }
            // The search text is space-separated and lower-cased invariantly. For example, an
            // unnamed beetle of type 2 adds " ladybug".
            summary.SearchIndex = searchBuilder.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Maps beetle type numbers 0 through 15 to space-separated search keywords. Any other
        /// value, negative ones included, falls back to "beetle".
        /// </summary>
        private static string GetBeetleSearchName(int beetleType)
        {
            switch (beetleType)
            {
                case 0: return "dung dungbeetle";
                case 1: return "goliath";
                case 2: return "ladybug";
                case 3: return "rhino rhinobeetle";
                case 4: return "earthboring earth boring ebb";
                case 5: return "bombardier";
                case 6: return "tiger tigerbeetle";
                case 7: return "click clickbeetle";
                case 8: return "fungus mushroom";
                case 9: return "firefly";
                case 10: return "cyborg";
                case 11: return "weevil longnosedweevil long nosed";
                case 12: return "potato potatobeetle";
                case 13: return "longhorn";
                case 14: return "atlas";
                case 15: return "bee";
                default: return "beetle";
            }
        }

        /// <summary>
        /// Writes the three payload sections back to back with no section counts: all entity
        /// descriptors, then all frames, then all events. Their lengths must equal the counts
        /// WriteHeader has already written. Version-gated fields follow data.FormatVersion,
        /// matching the gates in ReadPayload and ReadTeamCounts.
        /// </summary>
        private static void WritePayload(BinaryWriter writer, ReplayData data)
        {
            for (int i = 0; i < data.Entities.Count; i++)
            {
                ReplayEntityDescriptor e = data.Entities[i];
                writer.Write(e.ReplayId);
                writer.Write(e.NetworkObjectId);
                writer.Write(e.PrefabHash);
                writer.Write((byte)e.Kind);
                writer.Write(e.Name ?? string.Empty);
                writer.Write(e.ScenePath ?? string.Empty);
                writer.Write(e.ClassIndex);
                writer.Write(e.OwnerClientId);
                writer.Write(e.SteamId);
                writer.Write(e.PlayerName ?? string.Empty);
                writer.Write(e.IsLocalPlayer);
                writer.Write(e.BeetleType);
                writer.Write(e.SkinId ?? string.Empty);
                writer.Write(e.WingTrailId ?? string.Empty);
                writer.Write(e.GoalEffectId ?? string.Empty);
                // ReadPayload rejects more than 64 hats, 256 animators or 512 parameters per
                // animator, so larger lists here produce a file that cannot be read back.
                writer.Write(e.HatIds.Count);
                for (int h = 0; h < e.HatIds.Count; h++)
                    writer.Write(e.HatIds[h] ?? string.Empty);
                // The stats are written for every version, but readers keep them only from version
                // 10; older files lose them on read.
                writer.Write(e.Goals);
                writer.Write(e.Assists);
                writer.Write(e.Saves);
                writer.Write(e.Disrupts);
                writer.Write(e.Animators.Count);
                for (int an = 0; an < e.Animators.Count; an++)
                {
                    writer.Write(e.Animators[an].Path ?? string.Empty);
                    writer.Write(e.Animators[an].LayerCount);
                    writer.Write(e.Animators[an].Parameters.Count);
                    for (int p = 0; p < e.Animators[an].Parameters.Count; p++)
                    {
                        writer.Write(e.Animators[an].Parameters[p].NameHash);
                        writer.Write(e.Animators[an].Parameters[p].Type);
                    }
                }
                // From version 13, runtime meshes come after the animators, and the recorded team
                // comes last. ReadTeamCounts depends on that position.
                if (data.FormatVersion >= 13)
                {
                    writer.Write(e.RuntimeMeshes.Count);
                    for (int m = 0; m < e.RuntimeMeshes.Count; m++)
                    {
                        ReplayRuntimeMeshDescriptor mesh = e.RuntimeMeshes[m];
                        writer.Write(mesh.Path ?? string.Empty);
                        writer.Write(mesh.Vertices.Count);
                        for (int v = 0; v < mesh.Vertices.Count; v++)
                            WriteVector3(writer, mesh.Vertices[v]);
                        writer.Write(mesh.Uvs.Count);
                        for (int u = 0; u < mesh.Uvs.Count; u++)
                        {
                            // UVs are written as x then y pairs. Triangles are written as a flat
                            // index list, whose length is the index count, not the triangle count.
                            writer.Write(mesh.Uvs[u].x);
                            writer.Write(mesh.Uvs[u].y);
                        }
                        writer.Write(mesh.Triangles.Count);
                        for (int t = 0; t < mesh.Triangles.Count; t++) writer.Write(mesh.Triangles[t]);
                    }
                    writer.Write(e.RecordedTeam);
                }
            }

            for (int i = 0; i < data.Frames.Count; i++)
            {
                ReplayFrame frame = data.Frames[i];
                writer.Write(frame.Time);
                writer.Write(frame.BlueScore);
                writer.Write(frame.RedScore);
                writer.Write(frame.MatchSecondsRemaining);
                writer.Write(frame.SuddenDeath);
                writer.Write(frame.PingMs);

                // The camera pose is written only when the validity flag is true. Readers check
                // the flag first to know whether eight floats follow.
                writer.Write(frame.Camera.Valid);
                if (frame.Camera.Valid)
                {
                    WriteVector3(writer, frame.Camera.Position);
                    WriteQuaternion(writer, frame.Camera.Rotation);
                    writer.Write(frame.Camera.FieldOfView);
                }

                writer.Write(frame.Entities.Count);
                for (int e = 0; e < frame.Entities.Count; e++)
                {
                    ReplayEntityState s = frame.Entities[e];
                    writer.Write(s.ReplayId);
                    WriteVector3(writer, s.Position);
                    WriteQuaternion(writer, s.Rotation);
                    WriteVector3(writer, s.Scale);
                    WriteVector3(writer, s.Velocity);
                    WriteVector3(writer, s.AngularVelocity);
                    writer.Write(s.BallSize);
                    writer.Write(s.Team);
                    writer.Write((byte)s.Flags);
                    writer.Write(s.NormalAbilityCharge);
                    writer.Write(s.BallAbilityCharge);
                    writer.Write(s.GrabCooldown);
                    writer.Write(s.HeadbuttCooldown);
                    writer.Write(s.Goals);
                    writer.Write(s.Assists);
                    writer.Write(s.Saves);
                    writer.Write(s.Disrupts);
                    // Version 2 states have no per-state ping; ReadPayload gives them the frame
                    // ping instead.
                    if (data.FormatVersion >= 3)
                        writer.Write(s.PingMs);
                    if (data.FormatVersion >= 5)
                    {
                        writer.Write((uint)s.ExtendedFlags);
                        writer.Write(s.ModifierMask);
                        writer.Write(s.AttachmentMask);
                        writer.Write(s.AbilityState);
                        writer.Write(s.AbilityTargetReplayId);
                        writer.Write(s.NormalAbilitySegments);
                        writer.Write(s.BallAbilitySegments);
                        writer.Write(s.EffectStrength);
                        WriteVector3(writer, s.EffectPosition);
                        WriteVector3(writer, s.EffectNormal);
                        WriteQuaternion(writer, s.EffectRotation);
                    }
                    if (data.FormatVersion >= 7)
                    {
                        // These zero placeholders keep the version 7 layout in place. Both readers
                        // consume the pair and discard it.
                        writer.Write(0f);
                        writer.Write(0);
                    }
                    // Version 12 adds presentation data. The render rotation is written only when
                    // it is valid, and ragdoll samples are written as a count followed by position
                    // and rotation pairs.
                    if (data.FormatVersion >= 12)
                    {
                        writer.Write(s.RenderRotationValid);
                        if (s.RenderRotationValid)
                            WriteQuaternion(writer, s.RenderRotation);
                        writer.Write((byte)s.PresentationFlags);
                        writer.Write(s.RagdollSamples.Count);
                        for (int r = 0; r < s.RagdollSamples.Count; r++)
                        {
                            WriteVector3(writer, s.RagdollSamples[r].LocalPosition);
                            WriteQuaternion(writer, s.RagdollSamples[r].LocalRotation);
                        }
                    }
                    // Each animation sample is a validity flag. Hash, time and weight follow only
                    // when it is valid, and the next-state data follows only when it is also in
                    // transition. Readers branch on the same two flags.
                    writer.Write(s.Animations.Count);
                    for (int a = 0; a < s.Animations.Count; a++)
                    {
                        ReplayAnimatorSample anim = s.Animations[a];
                        writer.Write(anim.Valid);
                        if (anim.Valid)
                        {
                            writer.Write(anim.FullPathHash);
                            writer.Write(anim.NormalizedTime);
                            writer.Write(anim.LayerWeight);
                            writer.Write(anim.InTransition);
                            if (anim.InTransition)
                            {
                                writer.Write(anim.NextFullPathHash);
                                writer.Write(anim.NextNormalizedTime);
                                writer.Write(anim.TransitionNormalizedTime);
                            }
                        }
                    }
                    // The parameter count is written before the floats. Readers reject counts
                    // above MaxEntities.
                    writer.Write(s.AnimatorParameters.Count);
                    for (int p = 0; p < s.AnimatorParameters.Count; p++)
                        writer.Write(s.AnimatorParameters[p]);
                }
            }

            for (int i = 0; i < data.Events.Count; i++)
            {
                ReplayEvent evt = data.Events[i];
                writer.Write(evt.Time);
                writer.Write((byte)evt.Kind);
                writer.Write(evt.ReplayEntityId);
                writer.Write(evt.Int0);
                writer.Write(evt.Int1);
                writer.Write(evt.ULong0);
                writer.Write(evt.ULong1);
                writer.Write(evt.Float0);
                // Versions before 6 have no Float1 or Float2, and ReadPayload sets both to 1 for
                // those files.
                if (data.FormatVersion >= 6)
                {
                    writer.Write(evt.Float1);
                    writer.Write(evt.Float2);
                }
                WriteVector3(writer, evt.Position);
                WriteQuaternion(writer, evt.Rotation);
                writer.Write(evt.String0 ?? string.Empty);
                writer.Write(evt.String1 ?? string.Empty);
            }
        }

        /// <summary>
        /// Reads the payload in WritePayload's order, using the header's entity, frame, event and
        /// legacy audio counts as loop lengths. Every count read from inside the payload is checked
        /// before a list is sized from it. For older versions the missing fields get fallbacks:
        /// stats are zeroed before version 10, state ping copies the frame ping before version 3,
        /// and event Float1 and Float2 default to 1 before version 6. Legacy audio chunks at the
        /// end are read and thrown away.
        /// </summary>
        private static void ReadPayload(BinaryReader reader, ReplayData data, ReplayFileSummary summary)
        {
            for (int i = 0; i < summary.EntityCount; i++)
            {
                ReplayEntityDescriptor e = new ReplayEntityDescriptor
                {
                    ReplayId = reader.ReadInt32(),
                    NetworkObjectId = reader.ReadUInt64(),
                    PrefabHash = reader.ReadUInt32(),
                    Kind = (ReplayEntityKind)reader.ReadByte(),
                    Name = reader.ReadString(),
                    ScenePath = reader.ReadString(),
                    ClassIndex = reader.ReadInt32(),
                    OwnerClientId = reader.ReadUInt64(),
                    SteamId = reader.ReadUInt64(),
                    PlayerName = reader.ReadString(),
                    IsLocalPlayer = reader.ReadBoolean(),
                    BeetleType = reader.ReadInt32(),
                    SkinId = reader.ReadString(),
                    WingTrailId = reader.ReadString(),
                    GoalEffectId = reader.ReadString()
                };
                int hatCount = reader.ReadInt32();
                if (hatCount < 0 || hatCount > 64)
                    throw new InvalidDataException("Invalid hat count.");
                e.HatIds.Capacity = hatCount;
                for (int h = 0; h < hatCount; h++)
                    e.HatIds.Add(reader.ReadString());
                // The four stats are always read to stay aligned, but before version 10 they are
                // dropped and the descriptor keeps its defaults.
                int goals = reader.ReadInt32();
                int assists = reader.ReadInt32();
                int saves = reader.ReadInt32();
                int disrupts = reader.ReadInt32();
                if (summary.FormatVersion >= 10)
                {
                    e.Goals = goals;
                    e.Assists = assists;
                    e.Saves = saves;
                    e.Disrupts = disrupts;
                }
                int animatorDescriptorCount = reader.ReadInt32();
                if (animatorDescriptorCount < 0 || animatorDescriptorCount > MaxAnimators)
                    throw new InvalidDataException("Invalid animator descriptor count.");
                e.Animators.Capacity = animatorDescriptorCount;
                for (int an = 0; an < animatorDescriptorCount; an++)
                {
                    ReplayAnimatorDescriptor animatorDescriptor = new ReplayAnimatorDescriptor
                    {
                        Path = reader.ReadString(),
                        LayerCount = reader.ReadInt32()
                    };
                    int parameterCount = reader.ReadInt32();
                    if (parameterCount < 0 || parameterCount > 512)
                        throw new InvalidDataException("Invalid animator parameter count.");
                    animatorDescriptor.Parameters.Capacity = parameterCount;
                    for (int p = 0; p < parameterCount; p++)
                    {
                        animatorDescriptor.Parameters.Add(new ReplayAnimatorParameterDescriptor
                        {
                            NameHash = reader.ReadInt32(),
                            Type = reader.ReadInt32()
                        });
                    }
                    e.Animators.Add(animatorDescriptor);
                }
                if (summary.FormatVersion >= 13)
                {
                    int meshDescriptorCount = reader.ReadInt32();
                    if (meshDescriptorCount < 0 || meshDescriptorCount > MaxRuntimeMeshes) throw new InvalidDataException("Invalid runtime mesh count.");
                    for (int m = 0; m < meshDescriptorCount; m++)
                    {
                        ReplayRuntimeMeshDescriptor mesh = new ReplayRuntimeMeshDescriptor { Path = reader.ReadString() };
                        int vertexCount = reader.ReadInt32();
                        if (vertexCount < 0 || vertexCount > MaxRuntimeMeshVertices) throw new InvalidDataException("Invalid runtime mesh vertex count.");
                        mesh.Vertices.Capacity = vertexCount;
                        for (int v = 0; v < vertexCount; v++) mesh.Vertices.Add(ReadVector3(reader));
                        int uvCount = reader.ReadInt32();
                        if (uvCount < 0 || uvCount > MaxRuntimeMeshVertices) throw new InvalidDataException("Invalid runtime mesh UV count.");
                        mesh.Uvs.Capacity = uvCount;
                        for (int u = 0; u < uvCount; u++) mesh.Uvs.Add(new ReplayVector2(reader.ReadSingle(), reader.ReadSingle()));
                        int triangleIndices = reader.ReadInt32();
                        if (triangleIndices < 0 || triangleIndices > MaxRuntimeMeshTriangles) throw new InvalidDataException("Invalid runtime mesh triangle count.");
                        mesh.Triangles.Capacity = triangleIndices;
                        for (int t = 0; t < triangleIndices; t++) mesh.Triangles.Add(reader.ReadInt32());
                        e.RuntimeMeshes.Add(mesh);
                    }
                    e.RecordedTeam = reader.ReadInt32();
                }
                data.Entities.Add(e);
            }

            // Frames are decoded in file order and added in that order, so data.Frames keeps the
            // recorded order.
            for (int i = 0; i < summary.FrameCount; i++)
            {
                ReplayFrame frame = new ReplayFrame
                {
                    Time = reader.ReadSingle(),
                    BlueScore = reader.ReadInt32(),
                    RedScore = reader.ReadInt32(),
                    MatchSecondsRemaining = reader.ReadInt32(),
                    SuddenDeath = reader.ReadBoolean(),
                    PingMs = reader.ReadUInt64()
                };
                frame.Camera = new ReplayCameraState
                {
                    Valid = reader.ReadBoolean()
                };
                if (frame.Camera.Valid)
                {
                    ReplayCameraState camera = frame.Camera;
                    camera.Position = ReadVector3(reader);
                    camera.Rotation = ReadQuaternion(reader);
                    camera.FieldOfView = reader.ReadSingle();
                    frame.Camera = camera;
                }
                int stateCount = reader.ReadInt32();
                if (stateCount < 0 || stateCount > MaxStatesPerFrame)
                    throw new InvalidDataException("Invalid entity state count.");
                frame.Entities.Capacity = stateCount;
                for (int j = 0; j < stateCount; j++)
                {
                    ReplayEntityState s = new ReplayEntityState
                    {
                        ReplayId = reader.ReadInt32(),
                        Position = ReadVector3(reader),
                        Rotation = ReadQuaternion(reader),
                        Scale = ReadVector3(reader),
                        Velocity = ReadVector3(reader),
                        AngularVelocity = ReadVector3(reader),
                        BallSize = reader.ReadInt32(),
                        Team = reader.ReadInt32(),
                        Flags = (ReplayEntityFlags)reader.ReadByte(),
                        NormalAbilityCharge = reader.ReadSingle(),
                        BallAbilityCharge = reader.ReadSingle(),
                        GrabCooldown = reader.ReadSingle(),
                        HeadbuttCooldown = reader.ReadSingle(),
                        Goals = reader.ReadInt32(),
                        Assists = reader.ReadInt32(),
                        Saves = reader.ReadInt32(),
                        Disrupts = reader.ReadInt32()
                    };
                    // Files before version 10 carry per-state stat values that are discarded and
                    // set to zero here.
                    if (summary.FormatVersion < 10)
                    {
                        s.Goals = 0;
                        s.Assists = 0;
                        s.Saves = 0;
                        s.Disrupts = 0;
                    }
                    // Version 2 files store ping only per frame, so every state in a frame gets
                    // that frame's value.
                    if (summary.FormatVersion >= 3)
                        s.PingMs = reader.ReadUInt64();
                    else
                        s.PingMs = frame.PingMs;
                    if (summary.FormatVersion >= 5)
                    {
                        s.ExtendedFlags = (ReplayExtendedFlags)reader.ReadUInt32();
                        s.ModifierMask = reader.ReadUInt32();
                        s.AttachmentMask = reader.ReadUInt32();
                        s.AbilityState = reader.ReadInt32();
                        s.AbilityTargetReplayId = reader.ReadInt32();
                        s.NormalAbilitySegments = reader.ReadInt32();
                        s.BallAbilitySegments = reader.ReadInt32();
                        s.EffectStrength = reader.ReadSingle();
                        s.EffectPosition = ReadVector3(reader);
                        s.EffectNormal = ReadVector3(reader);
                        s.EffectRotation = ReadQuaternion(reader);
                    }
                    // The version 7 float and int are consumed only to keep the reader aligned;
                    // WritePayload writes them as zeros.
                    if (summary.FormatVersion >= 7)
                    {
                        reader.ReadSingle();
                        reader.ReadInt32();
                    }
                    if (summary.FormatVersion >= 12)
                    {
                        s.RenderRotationValid = reader.ReadBoolean();
                        if (s.RenderRotationValid) s.RenderRotation = ReadQuaternion(reader);
                        s.PresentationFlags = (ReplayPresentationFlags)reader.ReadByte();
                        int ragdollSampleCount = reader.ReadInt32();
                        if (ragdollSampleCount < 0 || ragdollSampleCount > MaxAnimators)
                            throw new InvalidDataException("Invalid ragdoll sample count.");
                        s.RagdollSamples.Capacity = ragdollSampleCount;
                        for (int r = 0; r < ragdollSampleCount; r++)
                            s.RagdollSamples.Add(new ReplayRagdollSample { LocalPosition = ReadVector3(reader), LocalRotation = ReadQuaternion(reader) });
                    }
                    int animationCount = reader.ReadInt32();
                    if (animationCount < 0 || animationCount > MaxAnimationSamples)
                        throw new InvalidDataException("Invalid animation sample count.");
                    s.Animations.Capacity = animationCount;
                    for (int a = 0; a < animationCount; a++)
                    {
                        bool valid = reader.ReadBoolean();
                        ReplayAnimatorSample sample = new ReplayAnimatorSample { Valid = valid };
                        if (valid)
                        {
                            sample.FullPathHash = reader.ReadInt32();
                            sample.NormalizedTime = reader.ReadSingle();
                            sample.LayerWeight = reader.ReadSingle();
                            sample.InTransition = reader.ReadBoolean();
                            if (sample.InTransition)
                            {
                                sample.NextFullPathHash = reader.ReadInt32();
                                sample.NextNormalizedTime = reader.ReadSingle();
                                sample.TransitionNormalizedTime = reader.ReadSingle();
                            }
                        }
                        s.Animations.Add(sample);
                    }
                    int parameterCount = reader.ReadInt32();
                    if (parameterCount < 0 || parameterCount > MaxEntities)
                        throw new InvalidDataException("Invalid animator parameter sample count.");
                    s.AnimatorParameters.Capacity = parameterCount;
                    for (int p = 0; p < parameterCount; p++)
                        s.AnimatorParameters.Add(reader.ReadSingle());
                    frame.Entities.Add(s);
                }
                data.Frames.Add(frame);
            }

            // Event kinds are cast from a byte without a range check, so an unknown kind value
            // passes through as an unnamed enum value.
            for (int i = 0; i < summary.EventCount; i++)
            {
                ReplayEvent evt = new ReplayEvent
                {
                    Time = reader.ReadSingle(),
                    Kind = (ReplayEventKind)reader.ReadByte(),
                    ReplayEntityId = reader.ReadInt32(),
                    Int0 = reader.ReadInt32(),
                    Int1 = reader.ReadInt32(),
                    ULong0 = reader.ReadUInt64(),
                    ULong1 = reader.ReadUInt64(),
                    Float0 = reader.ReadSingle(),
                    Float1 = 1f,
                    Float2 = 1f
                };
                if (summary.FormatVersion >= 6)
                {
                    evt.Float1 = reader.ReadSingle();
                    evt.Float2 = reader.ReadSingle();
                }
                evt.Position = ReadVector3(reader);
                evt.Rotation = ReadQuaternion(reader);
                evt.String0 = reader.ReadString();
                evt.String1 = reader.ReadString();
                data.Events.Add(evt);
            }
            // Legacy audio chunks are skipped. Each chunk has a float, an int, a ulong, an int, a
            // sample rate, a sample count, and then two bytes per sample. An 8192-byte scratch
            // buffer is allocated only when at least one chunk exists. For example, 96000 samples
            // means 192000 bytes, which takes at least 24 reads.
            if (summary.FormatVersion >= 7)
            {
                byte[] legacyAudioSamples = summary.LegacyAudioChunkCount > 0 ? new byte[8192] : null;
                for (int i = 0; i < summary.LegacyAudioChunkCount; i++)
                {
                    reader.ReadSingle();
                    reader.ReadInt32();
                    reader.ReadUInt64();
                    reader.ReadInt32();
                    int sampleRate = reader.ReadInt32();
                    // A rate outside 8000..192000 or a sample count outside 0..96000 fails the
                    // whole read.
                    if (sampleRate < 8000 || sampleRate > 192000)
                        throw new InvalidDataException("Invalid legacy replay audio sample rate.");
                    int samples = reader.ReadInt32();
                    if (samples < 0 || samples > MaxLegacyAudioSamplesPerChunk)
                        throw new InvalidDataException("Invalid legacy replay audio sample count.");
                    // checked() turns an overflow into an exception, although the sample limit
                    // keeps the product at or below 192000.
                    int remaining = checked(samples * 2);
                    while (remaining > 0)
                    {
                        // Stream.Read may return fewer bytes than requested, so the loop runs
                        // until the chunk is fully consumed. A return of zero means the data ended
                        // inside a chunk.
                        int read = reader.BaseStream.Read(legacyAudioSamples, 0, Math.Min(legacyAudioSamples.Length, remaining));
                        if (read <= 0) throw new EndOfStreamException("Legacy replay audio payload ended early.");
                        remaining -= read;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a bookmark event at the given time unless some bookmark event already lies within
        /// 0.02 of it on either side. The scan is linear over all events, once per header bookmark.
        /// </summary>
        private static void AddBookmarkIfMissing(List<ReplayEvent> events, float time)
        {
            for (int i = 0; i < events.Count; i++)
                if (events[i].Kind == ReplayEventKind.Bookmark && Math.Abs(events[i].Time - time) <= 0.02f)
                    return;
            events.Add(new ReplayEvent { Time = time, Kind = ReplayEventKind.Bookmark });
        }

        /// <summary>
        /// Vectors are stored as three floats in x, y, z order. ReadVector3 must consume them in
        /// the same order.
        /// </summary>
        private static void WriteVector3(BinaryWriter writer, ReplayVector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        private static ReplayVector3 ReadVector3(BinaryReader reader)
        {
            // C# evaluates arguments from left to right, so the three reads fill x, y and z in
            // stored order.
            return new ReplayVector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// Quaternions are stored as four floats in x, y, z, w order, with w last.
        /// </summary>
        private static void WriteQuaternion(BinaryWriter writer, ReplayQuaternion value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }

        private static ReplayQuaternion ReadQuaternion(BinaryReader reader)
        {
            // Left-to-right argument evaluation maps the four reads to x, y, z and w in the order
            // WriteQuaternion wrote them.
            return new ReplayQuaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
