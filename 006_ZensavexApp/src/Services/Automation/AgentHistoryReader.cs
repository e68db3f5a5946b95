/*
 * Gathers prompt-history lines from a default Claude home, any extra Claude config directories in
 * the request, and the Codex home, and returns them as a lazily enumerated snapshot. Opening only
 * checks which history files are readable and records each one's length and creation time. Each
 * enumeration reopens every file and reads just that recorded length. It parses each line as
 * Claude or Codex JSON and adds working directory and repository URL to Codex prompts from rollout
 * session files. A SHA-256 of the bytes read must match across enumerations, or
 * HistorySourceChangedException is thrown.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Zensavex.App.Services.AgentSessions;
using Zensavex.Application.Services.Automation.Setup;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Reads the complete Claude and Codex prompt-history files on a worker thread.
/// </summary>
public sealed class AgentHistoryReader : IAgentHistoryReader
{
    private const string HistoryFileName = "history.jsonl";
    /// <summary>
    /// Used both as the FileStream buffer and as the chunk size in Lines.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Case-insensitive on Windows and macOS, so Claude homes that differ only in case are
    /// deduplicated there; ordinal elsewhere.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Both home delegates are called on each Open, so a changed home is picked up by the next
    /// read.
    /// </summary>
    private readonly Func<string> _claudeHome;
    private readonly Func<string> _codexHome;
    /// <summary>
    /// Stored without a trailing separator, so Label can check that the character right after this
    /// prefix is a separator.
    /// </summary>
    private readonly string? _userHome;
    private readonly HistoryReadLimits _limits;
    private readonly ILogger _logger;

    public AgentHistoryReader(ILogger<AgentHistoryReader>? logger = null)
        : this(() => ClaudePaths.Home, () => CodexPaths.Home,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            HistoryReadLimits.Default, logger)
    {
    }

    internal AgentHistoryReader(Func<string> claudeHome, Func<string> codexHome, string? userHome,
        HistoryReadLimits limits, ILogger? logger = null)
    {
        _claudeHome = claudeHome ?? throw new ArgumentNullException(nameof(claudeHome));
        _codexHome = codexHome ?? throw new ArgumentNullException(nameof(codexHome));
        // Null, empty or whitespace turns off the "~" shortening in Label.
        _userHome = string.IsNullOrWhiteSpace(userHome)
            ? null
            : Path.TrimEndingDirectorySeparator(userHome);
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Runs on the thread pool; a token that is already cancelled keeps the work from starting.
    /// </summary>
    public Task<HistoryReadSnapshot> OpenAsync(HistoryReadRequest request, CancellationToken cancellationToken)
        => Task.Run(() => Open(request, cancellationToken), cancellationToken);

    private HistoryReadSnapshot Open(HistoryReadRequest request, CancellationToken ct)
    {
        var files = new List<SourceFile>();
        var skipped = ImmutableArray.CreateBuilder<string>();
        var codexHome = _codexHome();
        // Claude homes come first, then the Codex home, which never has a profile.
        foreach (var (directory, profile, source) in ClaudeHomes(request)
            .Select(x => (x.Directory, x.Profile, Source: "claude"))
            .Append((codexHome, null, "codex")))
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(directory, HistoryFileName);
            try
            {
                // Opened only to prove the file is readable and to capture its length; bytes
                // appended later lie beyond that length and are never read.
                using var stream = OpenFile(path);
                files.Add(new SourceFile(path, Label(path), source, profile, stream.Length,
                    File.GetCreationTimeUtc(path)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A missing or unreadable file is listed by label instead of failing the whole
                // read.
                skipped.Add(Label(path));
            }
        }

        // The rollout index is built eagerly, and only when a Codex history file was found.
        var meta = files.Any(f => f.Source == "codex")
            ? IndexRollouts(CodexPaths.SessionsRoot(codexHome), ct)
            : [];
        // Assigned in the return statement. Prompts runs only when enumerated after Open returns,
        // so snapshot is set by the time it is dereferenced.
        HistoryReadSnapshot? snapshot = null;
        // Lazy iterator; each enumeration reads every file again from the start.
        IEnumerable<HistoryPrompt> Prompts(CancellationToken token)
        {
            foreach (var file in files)
            {
                using var stream = OpenFrozen(file);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                foreach (var line in Lines(stream, file.Length, _limits.MaxLineBytes, token, hash, file.Label))
                {
                    // Null marks a line longer than MaxLineBytes.
                    if (line is null)
                    {
                        snapshot!.SkippedLines = true;
                        continue;
                    }

                    var item = file.Source == "claude" ? ParseClaude(line) : ParseCodex(line);
                    if (item is null)
                    {
                        // Empty lines are not counted as skipped, but any other line that fails to
                        // parse is.
                        if (line.Length > 0) snapshot!.SkippedLines = true;
                        continue;
                    }

                    // The profile is the request's directory string as given, not the normalized
                    // path.
                    if (file.Profile is not null)
                        item = item with { ClaudeConfigDirectory = file.Profile };
                    // The lookup ignores case, and ParseCodex has already put GUID ids into
                    // lowercase hyphenated form.
                    if (file.Source == "codex" && meta.TryGetValue(item.SessionId, out var value))
                        item = item with { ProjectPath = value.Cwd, RepositoryUrl = value.RepositoryUrl };
                    yield return item;
                }

                token.ThrowIfCancellationRequested();
                // Rechecks after the pass that the file still opens, is not shorter than recorded
                // and has the same creation time.
                using var second = OpenFrozen(file);
                var secondHash = hash.GetHashAndReset();
                // A position short of the recorded length means the file shrank during the read.
                // The hash comparison applies only from the second enumeration on, once
                // FirstPassHash is set.
                if (stream.Position < file.Length ||
                    file.FirstPassHash is not null &&
                    !secondHash.AsSpan().SequenceEqual(file.FirstPassHash))
                    throw new HistorySourceChangedException(file.Label);
                file.FirstPassHash = secondHash;
            }
        }

        return snapshot = new HistoryReadSnapshot(Prompts,
            ImmutableCollectionsMarshal.AsImmutableArray(files.Select(f => f.Label).ToArray()), skipped.ToImmutable());
    }

    /// <summary>
    /// The sharing flags let other processes keep writing, renaming or deleting the file while it
    /// is read.
    /// </summary>
    private static FileStream OpenFile(string path) => new(path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan);

    /// <summary>
    /// Growth is allowed because only the first Length bytes are read; a shorter file or a new
    /// creation time counts as a different file.
    /// </summary>
    private static FileStream OpenFrozen(SourceFile file)
    {
        try
        {
            var stream = OpenFile(file.Path);
            if (stream.Length >= file.Length && File.GetCreationTimeUtc(file.Path) == file.Created)
                return stream;
            stream.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        throw new HistorySourceChangedException(file.Label);
    }

    /// <summary>
    /// Splits the first length bytes on LF into UTF-8 strings and yields null for any line over
    /// maxBytes. With maxBytes 4, the chunk "abcdef\n" writes "abcd", finds count 6 greater than
    /// room 4, and yields null.
    /// </summary>
    private static IEnumerable<string> Lines(Stream stream, long length, int maxBytes,
        CancellationToken ct, IncrementalHash? hash = null, string? label = null)
    {
        var buffer = new byte[BufferSize];
        using var line = new MemoryStream();
        var oversized = false;

        while (length > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Capping each read at the remaining length keeps bytes appended after the snapshot
            // out of both the lines and the hash.
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            if (read <= 0) break;
            length -= read;
            // Hashes exactly the bytes consumed, so two passes over an unchanged prefix give equal
            // hashes.
            hash?.AppendData(buffer, 0, read);

            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n') continue;
                var count = i - start;
                // Clamped at zero for a line that already filled the limit in an earlier chunk.
                var room = Math.Max(0, maxBytes - (int)line.Length);
                line.Write(buffer, start, Math.Min(count, room));
                oversized |= count > room;
                // A trailing CR stays in the string; JSON parsing treats it as whitespace.
                yield return oversized ? null! : Decode(line);
                line.SetLength(0);
                oversized = false;
                start = i + 1;
            }

            // Bytes after the last LF in this chunk are carried into the next chunk.
            var rest = read - start;
            var space = Math.Max(0, maxBytes - (int)line.Length);
            line.Write(buffer, start, Math.Min(rest, space));
            oversized |= rest > space;
        }

        // A final line without a newline is still yielded; a file ending in LF yields nothing
        // more.
        if (line.Length > 0 || oversized)
            yield return oversized ? null! : Decode(line);
    }

    /// <summary>
    /// Reads the MemoryStream's buffer directly, up to Length. The BOM is trimmed from every line,
    /// not only the first.
    /// </summary>
    private static string Decode(MemoryStream line) => Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length)
        .TrimStart('\uFEFF');

    /// <summary>
    /// Yields the default home first, with a null profile, then the request's directories, each
    /// with its raw string as profile. Paths are normalized and deduplicated, so a request
    /// directory equal to the default home keeps the null profile.
    /// </summary>
    private IEnumerable<(string Directory, string? Profile)> ClaudeHomes(HistoryReadRequest request)
    {
        var seen = new HashSet<string>(PathComparer);
        foreach (var (raw, profile) in new[] { (_claudeHome(), (string?)null) }
                 .Concat((request.ClaudeConfigDirectories ?? []).Select(d => (d, (string?)d))))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string home;
            try
            {
                // GetFullPath resolves a relative entry against the process's current directory.
                home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw.Trim()));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if (seen.Add(home)) yield return (home, profile);
        }
    }

    /// <summary>
    /// Requires a non-blank "display" text and a "timestamp" in Unix milliseconds. Attachments are
    /// the count of properties in "pastedContents"; for example {"1":…,"2":…} gives 2.
    /// </summary>
    internal static HistoryPrompt? ParseClaude(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var text = String(root, "display")?.Trim();
            if (string.IsNullOrEmpty(text) ||
                Number(root, "timestamp") is not { } millis ||
                ToTime(millis, true) is not { } time) return null;
            var attachments = root.TryGetProperty("pastedContents", out var contents) && contents.ValueKind == JsonValueKind.Object
                ? contents.EnumerateObject().Count()
                : 0;
            var project = String(root, "project");
            // A missing sessionId becomes an empty string instead of null.
            return new HistoryPrompt("claude", string.IsNullOrWhiteSpace(project) ? null : project,
                null, String(root, "sessionId") ?? "", time, text, attachments, null);
        }
        catch (Exception ex) when (IsUnreadableLine(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a non-blank "text" and a "ts" in Unix seconds.
    /// </summary>
    internal static HistoryPrompt? ParseCodex(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var text = String(root, "text")?.Trim();
            if (string.IsNullOrEmpty(text) ||
                Number(root, "ts") is not { } seconds ||
                ToTime(seconds, false) is not { } time) return null;
            var sessionId = String(root, "session_id") ?? "";
            // For example an uppercase or braced GUID becomes the lowercase hyphenated form that
            // the rollout lookup expects.
            if (Guid.TryParse(sessionId, out var guid)) sessionId = guid.ToString();
            return new HistoryPrompt("codex", null, null, sessionId, time, text, 0, null);
        }
        catch (Exception ex) when (IsUnreadableLine(ex))
        {
            return null;
        }
    }

    // Malformed input reaches data readers wrapped in JsonException; direct
    // Utf8JsonReader misuse still reports InvalidOperationException. Genuine
    // programming defects remain outside this per-line containment.
    private static bool IsUnreadableLine(Exception ex) => ex is JsonException or InvalidOperationException;

    /// <summary>
    /// Maps session id to rollout metadata, and the first readable rollout for an id wins through
    /// TryAdd. A listing error is logged and the entries gathered so far are kept.
    /// </summary>
    private Dictionary<string, RolloutMeta> IndexRollouts(string root, CancellationToken ct)
    {
        var map = new Dictionary<string, RolloutMeta>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root)) return map;
        try
        {
            foreach (var day in CodexSessionLocator.EnumerateDayDirectories(root))
            foreach (var path in Directory.EnumerateFiles(day, "rollout-*.jsonl"))
            {
                ct.ThrowIfCancellationRequested();
                var sessionId = CodexSessionLocator.SessionIdFromFileName(path);
                // Files whose names yield no session id are ignored.
                if (sessionId is null) continue;
                if (ReadRolloutMeta(path, ct) is { } meta) map.TryAdd(sessionId, meta);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Agent history: Codex session metadata could not be listed ({Kind})", ex.GetType().Name);
        }

        return map;
    }

    private RolloutMeta? ReadRolloutMeta(string path, CancellationToken ct)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, BufferSize);
            // Reads at most MaxLineBytes + 1 bytes. An overlong first line becomes null and so
            // returns null below.
            var first = Lines(stream, Math.Min(stream.Length, _limits.MaxLineBytes + 1L),
                _limits.MaxLineBytes, ct)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(first)) return null;
            using var document = JsonDocument.Parse(first);
            var root = document.RootElement;
            // Only a first line of type "session_meta" with an object payload supplies metadata.
            if (root.ValueKind != JsonValueKind.Object || String(root, "type") != "session_meta" ||
                !root.TryGetProperty("payload", out var payload) ||
                payload.ValueKind != JsonValueKind.Object) return null;
            var cwd = String(payload, "cwd");
            var repositoryUrl = payload.TryGetProperty("git", out var git) && git.ValueKind == JsonValueKind.Object
                ? String(git, "repository_url")
                : null;
            return new RolloutMeta(string.IsNullOrWhiteSpace(cwd) ? null : cwd,
                string.IsNullOrWhiteSpace(repositoryUrl) ? null : repositoryUrl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException || IsUnreadableLine(ex))
        {
            return null;
        }
    }

    private string Label(string path) => Label(path, _userHome);

    /// <summary>
    /// With userHome "/home/u", "/home/u/.claude/history.jsonl" becomes "~/.claude/history.jsonl",
    /// while "/home/user2/x" stays unchanged because 's' follows the prefix.
    /// </summary>
    internal static string Label(string path, string? userHome)
    {
        if (userHome is not null && path.Length > userHome.Length &&
            path.StartsWith(userHome, ComparisonOfPaths) &&
            path[userHome.Length] is '/' or '\\')
            return "~" + path[userHome.Length..].Replace('\\', '/');
        return path;
    }

    private static StringComparison ComparisonOfPaths => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private static string? String(JsonElement obj, string name) => obj.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
        ? value.GetString()
        : null;

    /// <summary>
    /// Accepts JSON integers, fractional numbers truncated toward zero (1712.9 gives 1712) and
    /// strings that parse as long. NaN, infinity and other kinds give null.
    /// </summary>
    private static long? Number(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt64(out var integer)) return integer;
            return value.TryGetDouble(out var floating) && !double.IsNaN(floating) && !double.IsInfinity(floating)
                ? (long)floating
                : null;
        }
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Values beyond the DateTimeOffset range give null, so the line is dropped instead of failing.
    /// </summary>
    private static DateTimeOffset? ToTime(long value, bool milliseconds)
    {
        try
        {
            return milliseconds
                ? DateTimeOffset.FromUnixTimeMilliseconds(value)
                : DateTimeOffset.FromUnixTimeSeconds(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Length and Created are fixed when the snapshot is opened. FirstPassHash is set after the
    /// first complete enumeration and compared on later ones.
    /// </summary>
    private sealed record SourceFile(string Path, string Label, string Source, string? Profile,
        long Length, DateTime Created)
    {
        public byte[]? FirstPassHash { get; set; }
    }
    private sealed record RolloutMeta(string? Cwd, string? RepositoryUrl);
}
