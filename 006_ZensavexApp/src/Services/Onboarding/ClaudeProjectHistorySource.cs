using System.Text.Json;
using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// Lifts project sightings from Claude Code's own bookkeeping — the global
/// configuration file and each history file — so a new Claude install opens
/// straight onto a populated sidebar.
///
/// The result is a starting sidebar rather than a mirror of the agent, so a
/// history line that is missing or unreadable is not a defect.
/// </summary>
internal sealed class ClaudeProjectHistorySource : IProjectHistorySource
{
    /// <summary>Refusal threshold for the global configuration file; a
    /// configuration file past it is read as nothing rather than as a set of
    /// projects.</summary>
    internal const long DefaultMaxGlobalConfigBytes = 32L * 1024 * 1024;

    /// <summary>Longest single record this source will reconstruct.</summary>
    internal const int DefaultMaxHistoryLineBytes = 1024 * 1024;

    /// <summary>History read in chunks this size, fetching the newest chunk
    /// first.</summary>
    internal const int ChunkBytes = 64 * 1024;

    private const string HistoryFileName = "history.jsonl";

    /// <summary>
    /// Windows and macOS file systems are usually case-insensitive, so two spellings of one home
    /// there count as a single home. Elsewhere case is significant.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    private readonly string _userHome;

    /// <summary>Production constructor: takes the home from the
    /// platform.</summary>
    public ClaudeProjectHistorySource()
        : this(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
    {
    }

    /// <summary>Size cap for the global configuration file.</summary>
    internal long MaxGlobalConfigBytes { get; init; } = DefaultMaxGlobalConfigBytes;

    /// <summary>Longest history line reconstructed.</summary>
    internal int MaxHistoryLineBytes { get; init; } = DefaultMaxHistoryLineBytes;

    /// <summary>Pause before the single retry when the configuration file does
    /// not parse, as when a reader lands mid-write and sees a truncated
    /// document.</summary>
    internal TimeSpan ParseRetryDelay { get; init; } = TimeSpan.FromMilliseconds(200);

    internal ClaudeProjectHistorySource(string userHome) => _userHome = userHome;

    /// <inheritdoc />
    public ProjectHistoryKind Kind => ProjectHistoryKind.Claude;

    /// <inheritdoc />
    public ProjectHistoryReadSummary Read(
        ProjectHistoryReadRequest request,
        Action<ProjectSighting> onSighting,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(onSighting);

        var tally = new Tally();
        foreach (var (home, configFile) in Homes(request))
        {
            // Between homes is a seam. A home's configuration read can block
            // for up to the parse retry delay, so a cancelled pass must not be
            // handed the next home.
            if (cancellationToken.IsCancellationRequested) break;

            ReadGlobalConfig(configFile, onSighting, tally, cancellationToken);
            if (cancellationToken.IsCancellationRequested) break;
            ReadHistory(Path.Combine(home, HistoryFileName), onSighting, tally, cancellationToken);
        }

        return new ProjectHistoryReadSummary(tally.Read, tally.Skipped);
    }

    private IEnumerable<(string Home, string ConfigFile)> Homes(ProjectHistoryReadRequest request)
    {
        var ownHome = Path.Combine(_userHome, ".claude");
        var seen = new HashSet<string>(PathComparer);

        // A null list is read as empty. An entry that is blank or only whitespace stands for the
        // injected user's own .claude directory.
        foreach (var requested in request.ClaudeConfigDirectories ?? Array.Empty<string>())
        {
            var expanded = string.IsNullOrWhiteSpace(requested) ? null : ExpandHome(requested.Trim());
            var candidate = expanded ?? ownHome;
            string home;
            try
            {
                // Normalising to a full path with no trailing separator lets "~/x", "~/x/" and an
                // absolute spelling of the same place collapse to one entry in the seen set.
                home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path the platform cannot resolve is dropped quietly and is not counted as
                // skipped.
                continue;
            }

            if (!seen.Add(home)) continue;

            // A redirected home is asked about the same way it was asked
            // about; reading the default home's file as well would report a
            // different account's projects.
            var isOwn = expanded is null || PathComparer.Equals(home, Path.TrimEndingDirectorySeparator(Path.GetFullPath(ownHome)));
            // Only the user's own home pairs with the .claude.json file that sits next to the
            // .claude directory. A redirected home gets its own configuration file.
            yield return (home, isOwn ? Path.Combine(_userHome, ".claude.json") : ClaudePaths.GlobalConfigFileFor(expanded));
        }
    }

    /// <summary>Resolves a home spelled with a leading tilde against the
    /// injected home, so a source constructed over one home never touches
    /// another.</summary>
    private string ExpandHome(string path)
    {
        // Only a bare "~" or "~/" or "~\" is expanded. "~name" and every other path are returned
        // unchanged, so no other user's home is ever resolved.
        if (path.Length == 0 || path[0] != '~' ||
            (path.Length > 1 && path[1] != '/' && path[1] != '\\'))
        {
            return path;
        }

        // For "~/work" the result is the home joined with "work". A bare "~" or "~/" gives the
        // home itself.
        return path.Length > 2 ? Path.Combine(_userHome, path[2..]) : _userHome;
    }

    private void ReadGlobalConfig(
        string path,
        Action<ProjectSighting> onSighting,
        Tally tally,
        CancellationToken cancellationToken)
    {
        // One retry covers a configuration file caught mid-rewrite. Anything
        // beyond that is not transient and only costs the wait.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            byte[]? bytes;
            try
            {
                bytes = ReadCapped(path, MaxGlobalConfigBytes);
            }
            catch (FileNotFoundException)
            {
                // A missing configuration file just means this home has none, so it counts as
                // neither read nor skipped.
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                tally.Skipped++;
                return;
            }

            // A null means the file was over MaxGlobalConfigBytes. It is counted as skipped and
            // not parsed.
            if (bytes is null)
            {
                tally.Skipped++;
                return;
            }

            // Sightings are buffered until the whole document has parsed. A truncated file that
            // throws halfway through therefore reports no projects at all, not a partial list.
            var found = new List<ProjectSighting>();
            try
            {
                ParseGlobalConfig(bytes, (project, ms) =>
                    found.Add(new ProjectSighting(project, FromUnixMs(ms), ProjectHistoryKind.Claude)));
            }
            catch (JsonException)
            {
                // WaitOne returns true as soon as cancellation is signalled. A cancelled pass
                // therefore skips the retry and counts the file as skipped without waiting out the
                // full delay.
                if (attempt == 0 && !cancellationToken.WaitHandle.WaitOne(ParseRetryDelay)) continue;
                tally.Skipped++;
                return;
            }
            catch (InvalidOperationException)
            {
                tally.Skipped++;
                return;
            }

            tally.Read++;
            foreach (var sighting in found) onSighting(sighting);
            return;
        }
    }

    /// <summary>
    /// Reads the top-level <c>projects</c> object of Claude's global
    /// configuration. The file is read through its projects map alone —
    /// nothing else in it is considered, and the surrounding structure is
    /// skipped without being materialised, so the streamable token reader
    /// keeps the parse cheap however the rest of the file is shaped.
    /// </summary>
    /// <remarks>Internal so that a miniature file can be inspected leaf by
    /// leaf. Only <paramref name="onValueRead"/> observes reads, and it is a
    /// test seam; nothing production passes it, so it costs nothing here.</remarks>
    internal static void ParseGlobalConfig(
        ReadOnlySpan<byte> json,
        Action<string, long?> onProject,
        Action<string>? onValueRead = null)
    {
        var reader = new Utf8JsonReader(WithoutBom(json), isFinalBlock: true, default);

        // A document whose root is not an object yields no projects and is not treated as an
        // error.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return;

        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            if (!reader.ValueTextEquals("projects"u8))
            {
                reader.Skip();
                continue;
            }

            // The projects value is skipped here when it is not an object, and scanning goes on
            // with the next top-level member.
            reader.Read();
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                reader.Skip();
                continue;
            }

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var project = PropertyNameOrNull(ref reader);
                reader.Read();

                long? lastActive = null;
                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                    {
                        var isStart = reader.ValueTextEquals("lastStartTime"u8);
                        var isModified = reader.ValueTextEquals("lastSessionModified"u8);
                        reader.Read();

                        // Only numeric timestamps count. A string or null under either key is
                        // skipped, not failed.
                        if (!(isStart || isModified) || reader.TokenType != JsonTokenType.Number)
                        {
                            reader.Skip();
                            continue;
                        }

                        onValueRead?.Invoke(isStart ? "lastStartTime" : "lastSessionModified");
                        // The later of lastStartTime and lastSessionModified wins. With values
                        // 1000 and 2500, lastActive is 2500. A number that does not fit in Int64
                        // is ignored.
                        if (reader.TryGetInt64(out var ms) && (lastActive is null || ms > lastActive))
                        {
                            lastActive = ms;
                        }
                    }
                }
                else
                {
                    reader.Skip();
                }

                // A project whose name is blank or cannot be decoded is passed over. Its value has
                // already been consumed, so the loop stays in step.
                if (!string.IsNullOrWhiteSpace(project)) onProject(project!, lastActive);
            }

            // The inner loop stops on any token that is not a property name. Anything other than
            // the closing brace here means a cut-off or malformed map, and that triggers the
            // retry.
            if (reader.TokenType != JsonTokenType.EndObject)
            {
                throw new JsonException("The projects object did not end.");
            }
        }
    }

    private void ReadHistory(
        string path,
        Action<ProjectSighting> onSighting,
        Tally tally,
        CancellationToken cancellationToken)
    {
        // History.jsonl may be appended to by another session under this same
        // account, so it is held read-only and shareable from the very first
        // byte -- never FileShare.None.
        FileStream? stream;
        try
        {
            // bufferSize 1 turns off FileStream's own buffering. Reads are already done in 64 KiB
            // chunks through random seeks.
            stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.RandomAccess);
        }
        catch (FileNotFoundException)
        {
            return;
        }
        catch (DirectoryNotFoundException)
        {
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tally.Skipped++;
            return;
        }

        // A project offered again is only offered once more when it carries
        // a strictly later timestamp than the one already reported.
        var reported = new Dictionary<string, long?>(StringComparer.Ordinal);

        try
        {
            using (stream)
            {
                ReadLinesBackwards(stream, MaxHistoryLineBytes, line =>
                {
                    if (!TryParseHistoryLine(line, out var project, out var ms) ||
                        string.IsNullOrWhiteSpace(project))
                    {
                        return;
                    }

                    if (reported.TryGetValue(project!, out var earlier) &&
                        (ms is null || (earlier is not null && ms <= earlier)))
                    {
                        return;
                    }

                    // A line with no timestamp keeps the timestamp already known, so a later dated
                    // line is still compared against the real value.
                    reported[project!] = ms ?? earlier;
                    onSighting(new ProjectSighting(project!, FromUnixMs(ms), ProjectHistoryKind.Claude));
                }, cancellationToken);
            }

            // A history file cut short by cancellation still counts as read.
            tally.Read++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tally.Skipped++;
        }
    }

    /// <summary>
    /// Walks a file's bytes newest-first, one line at a time, in bounded
    /// memory: the file is read from its tail backwards in fixed chunks and a
    /// completed line is handed over the instant its start is known.
    /// </summary>
    /// <remarks>
    /// Only complete lines are handed over, and a single line past
    /// <paramref name="maxLineBytes"/> is dropped whole rather than cut or
    /// carried forward: truncated JSON is not a truncated project name but a
    /// garbled one.
    /// </remarks>
    internal static void ReadLinesBackwards(
        Stream stream,
        int maxLineBytes,
        LineHandler onLine,
        CancellationToken cancellationToken)
    {
        var chunk = new byte[ChunkBytes];
        var carry = new byte[ChunkBytes];
        var carryLength = 0;
        var dropping = false;

        // The length is taken once at the start. Bytes appended during the walk are never read, so
        // chunk reads never run past this snapshot.
        var position = stream.Length;
        while (position > 0)
        {
            if (cancellationToken.IsCancellationRequested) return;

            var length = (int)Math.Min(ChunkBytes, position);
            position -= length;
            stream.Seek(position, SeekOrigin.Begin);
            stream.ReadExactly(chunk, 0, length);

            var data = chunk.AsSpan(0, length);
            var end = length;
            // Scanning runs right to left inside the chunk. Each newline closes the line that
            // starts just after it, joined with whatever carry the later chunk left behind.
            var newline = data[..end].LastIndexOf((byte)'\n');
            while (newline >= 0)
            {
                DeliverCarry(data[(newline + 1)..end]);
                end = newline;
                newline = data[..end].LastIndexOf((byte)'\n');
            }

            // Bytes before the first newline in this chunk are the tail end of a line that begins
            // in an earlier chunk. They are put in front of the carry.
            Carry(data[..end]);
        }

        // The file's first line has no newline ahead of it, so whatever is still carried when the
        // walk ends is delivered as that line.
        DeliverCarry(default);

        void Deliver(ReadOnlySpan<byte> line)
        {
            // CRLF endings lose their CR. Blank lines, including the empty piece after a trailing
            // newline, are never delivered.
            if (line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
            if (line.IsEmpty) return;
            onLine(line);
        }

        void DeliverCarry(ReadOnlySpan<byte> prefix)
        {
            if (!dropping && prefix.Length + carryLength <= maxLineBytes)
            {
                if (carryLength == 0)
                {
                    Deliver(prefix);
                }
                else
                {
                    var joined = new byte[prefix.Length + carryLength];
                    prefix.CopyTo(joined);
                    carry.AsSpan(0, carryLength).CopyTo(joined.AsSpan(prefix.Length));
                    Deliver(joined);
                }
            }

            carryLength = 0;
            // Every newline ends the dropped state, so one oversized line never affects the lines
            // next to it.
            dropping = false;
        }

        void Carry(ReadOnlySpan<byte> part)
        {
            if (dropping) return;

            if (part.Length + carryLength > maxLineBytes)
            {
                // A line already past the bound is dropped outright; the
                // bytes held so far can never be made part of a deliverable
                // line, and discarding them keeps memory at the bound.
                dropping = true;
                carryLength = 0;
                return;
            }

            // The carry grows at least by doubling but never past maxLineBytes. The earlier check
            // already guarantees the joined length fits inside that cap.
            if (part.Length + carryLength > carry.Length)
            {
                var grown = new byte[Math.Min(
                    Math.Max(carry.Length * 2, part.Length + carryLength),
                    maxLineBytes)];
                // The new part goes in front of the existing bytes, because it comes earlier in
                // the file. The old bytes are shifted right by part.Length.
                carry.AsSpan(0, carryLength).CopyTo(grown.AsSpan(part.Length));
                carry = grown;
            }
            else
            {
                // The source and destination ranges overlap here. Span CopyTo handles the overlap
                // as if it were a memmove.
                carry.AsSpan(0, carryLength).CopyTo(carry.AsSpan(part.Length));
            }

            part.CopyTo(carry);
            carryLength += part.Length;
        }
    }

    /// <summary>
    /// Reads just the <c>project</c> and <c>timestamp</c> members from a
    /// history record, skipping everything else as a structure rather than a
    /// tree.
    /// </summary>
    /// <returns>False when the bytes were not one JSON object or carried no
    /// project.</returns>
    /// <remarks>Internal so the failure contract can be exercised over loose
    /// bytes; see the note on <see cref="ParseGlobalConfig"/>.</remarks>
    internal static bool TryParseHistoryLine(
        ReadOnlySpan<byte> line,
        out string? project,
        out long? timestampMs,
        Action<string>? onValueRead = null)
    {
        project = null;
        timestampMs = null;

        try
        {
            var reader = new Utf8JsonReader(WithoutBom(line), isFinalBlock: true, default);

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return false;

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("project"u8))
                {
                    reader.Read();
                    if (reader.TokenType == JsonTokenType.String)
                    {
                        onValueRead?.Invoke("project");
                        project = reader.GetString();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
                else if (reader.ValueTextEquals("timestamp"u8))
                {
                    reader.Read();
                    if (reader.TokenType == JsonTokenType.Number)
                    {
                        onValueRead?.Invoke("timestamp");
                        timestampMs = reader.TryGetInt64(out var ms) ? ms : null;
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
                else
                {
                    // An unwanted value is read and then skipped. Skip on a scalar is a no-op,
                    // while on an object or array it moves to the matching end.
                    reader.Read();
                    reader.Skip();
                }
            }

            // Trailing garbage or a cut-off record makes the whole line fail, even if a project
            // was read earlier.
            if (reader.TokenType != JsonTokenType.EndObject) return false;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Clearing the outputs means a failure never leaks a partly read project.
            project = null;
            timestampMs = null;
            return false;
        }

        return !string.IsNullOrWhiteSpace(project);
    }

    /// <summary>
    /// Drops a leading UTF-8 byte-order mark, which <c>Utf8JsonReader</c>
    /// would otherwise treat as an error.
    /// </summary>
    internal static ReadOnlySpan<byte> WithoutBom(ReadOnlySpan<byte> json) =>
        json.StartsWith("\uFEFF"u8) ? json[3..] : json;

    private static string? PropertyNameOrNull(ref Utf8JsonReader reader)
    {
        try
        {
            return reader.GetString();
        }
        catch (InvalidOperationException)
        {
            // The member's name cannot be decoded; it is a corruption marker,
            // not a project this source can report.
            return null;
        }
    }

    /// <summary>
    /// Reads a file whole, or nothing when it is larger than the cap.
    /// </summary>
    private static byte[]? ReadCapped(string path, long cap)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 1, FileOptions.SequentialScan);

        if (stream.Length > cap) return null;

        // The buffer is sized from the length at the time the file was opened. A file that shrinks
        // while being read gives back only the bytes that were actually read.
        var bytes = new byte[(int)Math.Max(stream.Length, 0)];
        var read = 0;
        while (read < bytes.Length)
        {
            var n = stream.Read(bytes, read, bytes.Length - read);
            if (n == 0) break;
            read += n;
        }

        return read == bytes.Length ? bytes : bytes[..read];
    }

    internal static DateTimeOffset? FromUnixMs(long? ms)
    {
        // Zero and negative values are treated as having no time at all.
        if (ms is null or <= 0) return null;
        try
        {
            // A value outside the range DateTimeOffset can hold is also treated as having no time,
            // so it never throws.
            return DateTimeOffset.FromUnixTimeMilliseconds(ms.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Receives each history line, newest line first.</summary>
    internal delegate void LineHandler(ReadOnlySpan<byte> line);

    /// <summary>Mutable tally for one read, a class so that every increment
    /// lands on the same shared counts.</summary>
    private sealed class Tally
    {
        public int Read;
        public int Skipped;
    }
}
