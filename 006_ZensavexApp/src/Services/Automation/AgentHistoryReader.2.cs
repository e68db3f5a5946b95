using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services.Automation.Setup;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Mines YOUR past prompts from the Claude Code and Codex histories.
///
/// Both agents keep a chronological, append-only <c>history.jsonl</c> recording
/// everything you typed, including sessions run OUTSIDE Zensavex (the CLI is a
/// terminal program and terminals are Zensavex's whole job):
/// <list type="bullet">
///   <item><c>~/.claude/history.jsonl</c> — <c>{display, timestamp (ms), project, sessionId}</c></item>
///   <item><c>~/.codex/history.jsonl</c> — <c>{session_id, ts (seconds), text}</c>, and nothing else.
///   Locating confirmed it carries no project/cwd field, so project attribution comes from the
///   session rollout's first line: <c>~/.codex/sessions/YYYY/MM/DD/rollout-*-{session_id}.jsonl</c>
///   → <c>session_meta.payload.cwd</c> (probe: a resumed session's rollout holds ONLY a fresh
///   <c>session_meta</c> and the real one lives in exactly one other day directory).</item>
/// </list>
///
/// The reader is deliberately isolated from both agents' private data: it reads
/// ONLY those two <c>history.jsonl</c> files and one small header line per linked
/// Codex rollout — never transcripts, auth, or databases.
///
/// Correctness rules (locating, operator-reviewed):
///   * Codex's <c>ts</c> is SECONDS; Claude's <c>timestamp</c> is MILLISECONDS.
///   * Claude lines with empty or missing display are dead text and are skipped.
///   * Lines are parsed tolerantly per line, exactly like the transcript scanners:
///     a truncated tail or a corrupt byte loses that one line, never the file.
///   * Missing files are normal (no history on that agent): they yield an empty
///     result, never an error.
/// </summary>
public sealed class AgentHistoryReader : IAgentHistoryReader
{
    private const string HistoryFileName = "history.jsonl";
    private const int BufferSize = 64 * 1024;

    private readonly Func<string> _claudeHome;
    private readonly Func<string> _codexHome;
    private readonly string? _userHome;
    private readonly HistoryReadLimits _limits;
    private readonly ILogger _logger;

    // Cache invalidation is mtime+length, same discipline as the transcript
    // readers: a file unchanged since the last pass is not reparsed.
    private readonly ConcurrentDictionary<string, ParsedFile> _files = new(PathComparer);
    // Link resolution is memoised: a rollout's cwd (and repository url) never
    // change (probe: exactly one link per session, immutable first line), so
    // each rollout is opened at most once per process.
    private readonly ConcurrentDictionary<string, RolloutMeta?> _rollouts = new(PathComparer);

    public AgentHistoryReader(ILogger<AgentHistoryReader>? logger = null)
        : this(() => ClaudePaths.Home,
               () => App.Services.AgentSessions.CodexPaths.Home,
               Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
               HistoryReadLimits.Default,
               logger)
    {
    }

    internal AgentHistoryReader(
        Func<string> claudeHome,
        Func<string> codexHome,
        string? userHome,
        HistoryReadLimits limits,
        ILogger? logger = null)
    {
        _claudeHome = claudeHome ?? throw new ArgumentNullException(nameof(claudeHome));
        _codexHome = codexHome ?? throw new ArgumentNullException(nameof(codexHome));
        // Trailing separators are trimmed so Label can test that the character right after the
        // home prefix is a separator.
        _userHome = string.IsNullOrWhiteSpace(userHome) ? null : Path.TrimEndingDirectorySeparator(userHome);
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Reads BOTH agents' histories off the UI thread and returns one merged,
    /// chronological list. A missing agent is exactly its absence-note, not an
    /// error — the build then mines only the remaining source.
    /// </summary>
    public Task<HistoryReadResult> ReadAsync(HistoryReadRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The token is passed to Task.Run as well, so a request cancelled before scheduling never
        // starts the read.
        return Task.Run(() => Read(request, cancellationToken), cancellationToken);
    }

    private HistoryReadResult Read(HistoryReadRequest request, CancellationToken ct)
    {
        var prompts = new List<HistoryPrompt>();
        var resolved = ImmutableArray.CreateBuilder<string>();
        var absent = ImmutableArray.CreateBuilder<string>();
        var truncated = false;

        // Each distinct Claude home is parsed and cached separately, and its prompts are
        // concatenated before the global sort.
        foreach (var home in ClaudeHomes(request))
        {
            ct.ThrowIfCancellationRequested();
            var file = Path.Combine(home, HistoryFileName);
            var parsed = Parse(file, "claude", ct);
            if (parsed is null)
            {
                absent.Add(Label(file));
                continue;
            }

            resolved.Add(Label(file));
            truncated |= parsed.Truncated;
            prompts.AddRange(parsed.Prompts);
        }

        var codexHome = _codexHome();
        var codexFile = Path.Combine(codexHome, HistoryFileName);
        // Codex has only one home. Its absence is reported by label and is never treated as an
        // error.
        var codex = Parse(codexFile, "codex", ct);
        if (codex is not null)
        {
            resolved.Add(Label(codexFile));
            truncated |= codex.Truncated;
            prompts.AddRange(JoinRollouts(codex.Prompts, App.Services.AgentSessions.CodexPaths.SessionsRoot(codexHome), ct));
        }
        else
        {
            absent.Add(Label(codexFile));
        }

        // Chronological is the build contract; ties break by source then
        // session id so the order is deterministic across ConcurrentDictionary
        // enumeration and the per-file/ two-home concatenation above.
        var ordered = prompts
            .OrderBy(p => p.At)
            .ThenBy(p => p.Source, StringComparer.Ordinal)
            .ThenBy(p => p.SessionId, StringComparer.Ordinal)
            .ToImmutableArray();
        return new HistoryReadResult(ordered, resolved.ToImmutable(), absent.ToImmutable(), truncated);
    }

    private IEnumerable<string> ClaudeHomes(HistoryReadRequest request)
    {
        var seen = new HashSet<string>(PathComparer);
        // The primary home comes first, so its labels precede extra config directories. Blank,
        // malformed or duplicate paths are dropped before any file is opened.
        foreach (var candidate in new[] { _claudeHome() }.Concat(request.ClaudeConfigDirectories ?? []))
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;

            string fullPath;
            try
            {
                // Trimming and making the path absolute lets "dir", "dir/" and a relative form of
                // the same folder dedupe to one entry.
                fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.Trim()));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if (!seen.Add(fullPath)) continue;
            yield return fullPath;
        }
    }

    /// <summary>
    /// Parses one <c>history.jsonl</c> exactly like the transcript scanners:
    /// a cheap mtime+length gate (unchanged file → copy cache), then a full
    /// tolerant re-read when the file grew or was rewritten.
    /// </summary>
    private ParsedFile? Parse(string path, string source, CancellationToken ct)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;

            var length = info.Length;
            var modified = info.LastWriteTimeUtc;
            // The cache hit requires both length and write time to match. A rewrite that keeps the
            // same size and timestamp is served from cache, and a cached ParsedFile is returned as
            // the same instance.
            if (_files.TryGetValue(path, out var cached) && cached.Length == length && cached.Modified == modified)
                return cached;

            var fresh = ParseFile(path, source, length, modified, ct);
            // The entry is replaced only after a full successful parse. An I/O failure or
            // cancellation leaves the previous entry in place.
            _files[path] = fresh;
            return fresh;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type is logged, never the path, so no profile path reaches the
            // log.
            _logger.LogWarning("Agent history: a history file could not be read ({Kind})", ex.GetType().Name);
            return null;
        }
    }

    private ParsedFile ParseFile(string path, string source, long length, DateTime modified, CancellationToken ct)
    {
        // Newest-first retention inside the file: a ring buffer that, once
        // full, drops the oldest entry first. Only the MaxPromptsPerFile
        // newest survive to the merge — memory stays bounded on a years-old
        // history, and distillation would have dropped those lines anyway.
        var prompts = new Queue<HistoryPrompt>();
        var truncated = false;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, BufferSize);

        // History files are append-only and time-ordered, so oldest-first
        // reading would waste the whole window before the newest lines start.
        // Over the cap: skip to the last MaxTailBytes and read only those
        // (the seek point's partial line is dropped below).
        var skippedHead = false;
        if (stream.Length > _limits.MaxTailBytes)
        {
            // Example: with a 10 MB file and a 2 MB cap, reading starts at byte 8 MB and only the
            // newest 2 MB are parsed.
            stream.Seek(stream.Length - _limits.MaxTailBytes, SeekOrigin.Begin);
            skippedHead = true;
            // A tail read means the result is incomplete, so the flag is raised even when fewer
            // than MaxPromptsPerFile prompts survive.
            truncated = true;
        }

        // Encoding detection is enabled only for a read from offset zero: after a seek into the
        // middle, the first bytes are arbitrary UTF-8 and must not be taken for a byte-order mark.
        using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: !skippedHead, bufferSize: BufferSize);
        // The seek point almost always lands inside a line, so that fragment is discarded rather
        // than parsed. A seek landing exactly on a line boundary loses one whole line, which the
        // truncated flag already covers.
        if (skippedHead) reader.ReadLine(); // the partial line the seek point landed inside

        var lines = 0;
        while (reader.ReadLine() is { } line)
        {
            // Cancellation is checked once per 1024 lines (the mask tests the low ten bits of the
            // counter), which keeps the token check off the per-line hot path.
            if ((++lines & 1023) == 0) ct.ThrowIfCancellationRequested();
            if (line.Length == 0) continue;
            if (line.Length > _limits.MaxLineChars) continue; // a pasted blob, never a realistic entry — skip, never buffer

            var prompt = source == "claude" ? ParseClaude(line) : ParseCodex(line);
            if (prompt is null) continue;
            prompts.Enqueue(prompt);
            // The queue holds at most MaxPromptsPerFile entries after each step. With a cap of 3
            // and prompts A..E, the survivors are C, D, E in file order.
            if (prompts.Count > _limits.MaxPromptsPerFile)
            {
                prompts.Dequeue();
                truncated = true;
            }
        }

        return new ParsedFile(length, modified, [.. prompts], truncated);
    }

    /// <summary>
    /// One Claude line. Display is either a typed prompt or a slash command —
    /// both are things you asked the agent (probe: <c>/effort</c>,
    /// <c>/model</c>, <c>/clear</c> are runtime inventory, not intent).
    /// Empty/missing display is dead text and is skipped.
    /// </summary>
    internal static HistoryPrompt? ParseClaude(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Trimmed text is stored, so an entry of only whitespace counts as empty and is
            // skipped.
            var display = String(root, "display")?.Trim();
            if (string.IsNullOrEmpty(display)) return null;

            var stamp = Number(root, "timestamp");
            if (stamp is not { } ms) return null;
            var at = ToTime(ms, milliseconds: true);
            if (at is not { } time) return null;

            // PastedCount is only the number of pasted entries; their contents are never read.
            var pasted = root.TryGetProperty("pastedContents", out var pastedElement)
                && pastedElement.ValueKind == JsonValueKind.Object
                    ? pastedElement.EnumerateObject().Count()
                    : 0;

            var project = String(root, "project");
            return new HistoryPrompt(
                "claude",
                ProjectPath: string.IsNullOrWhiteSpace(project) ? null : project,
                RepositoryUrl: null,
                SessionId: String(root, "sessionId") ?? "",
                At: time,
                Text: display,
                PastedCount: pasted);
        }
        catch (Exception ex) when (IsUnreadableLine(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// One Codex line — <c>{session_id, ts, text}</c> and nothing else
    /// (locating, operator-reviewed). Project is attributed later from
    /// the rollout link; <see cref="ReadRolloutMeta"/> handles the
    /// rollout's own first line.
    /// </summary>
    internal static HistoryPrompt? ParseCodex(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var text = String(root, "text")?.Trim();
            if (string.IsNullOrEmpty(text)) return null;

            var stamp = Number(root, "ts");
            if (stamp is not { } seconds) return null;
            var at = ToTime(seconds, milliseconds: false);
            if (at is not { } time) return null;

            var session = String(root, "session_id") ?? "";
            // Codex sessions are full UUIDs, but a decoder/storage variance
            // (probe noted messages.session_id could be a decimal blob) must
            // never make a prompt fail to join a rollout: normalise only
            // what parses as a guid, keep the rest verbatim.
            if (Guid.TryParse(session, out var guid)) session = guid.ToString();

            return new HistoryPrompt(
                "codex",
                ProjectPath: null,
                RepositoryUrl: null,
                SessionId: session,
                At: time,
                Text: text,
                PastedCount: 0);
        }
        catch (Exception ex) when (IsUnreadableLine(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// InvalidOperationException covers value-kind mismatches that JsonElement accessors throw on
    /// unexpected shapes.
    /// </summary>
    private static bool IsUnreadableLine(Exception ex) => ex is JsonException or InvalidOperationException;

    /// <summary>
    /// Links each Codex prompt to its session's rollout (probe, proven: a
    /// resumed session also writes a session_meta at the TOP of the rollout
    /// being resumed INTO, so "last session_meta wins" is NOT the rule — the
    /// first line is the session's own). Only sessions the user actually used
    /// are linked, and each rollout is opened at most once per process: an
    /// enumerated file-name index (directory enumeration only, filename
    /// convention) stops a scan as soon as every wanted session is found.
    /// </summary>
    private IEnumerable<HistoryPrompt> JoinRollouts(
        ImmutableArray<HistoryPrompt> prompts,
        string sessionsRoot,
        CancellationToken ct)
    {
        var wanted = prompts
            .Select(p => p.SessionId)
            .Where(id => id.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? files = null;

        if (wanted.Count > 0 && Directory.Exists(sessionsRoot))
        {
            try
            {
                files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Early exit once every wanted session has been found.
                foreach (var day in App.Services.AgentSessions.CodexSessionLocator.EnumerateDayDirectories(sessionsRoot))
                {
                    ct.ThrowIfCancellationRequested();
                    foreach (var file in Directory.EnumerateFiles(day, "rollout-*.jsonl", SearchOption.TopDirectoryOnly))
                    {
                        var id = App.Services.AgentSessions.CodexSessionLocator.SessionIdFromFileName(file);
                        // The first file seen for an id wins. Ids compare case-insensitively,
                        // matching the guid normalisation in ParseCodex.
                        if (id is not null && wanted.Contains(id)) files.TryAdd(id, file);
                    }

                    // The count comparison is valid because TryAdd never overwrites an id, so a
                    // session found in two day directories counts once. If the ids never all turn
                    // up, every day directory is scanned.
                    if (files.Count == wanted.Count) break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A listing failure keeps whatever matches were collected before it, so prompts
                // may still be partly linked.
                _logger.LogWarning("Agent history: the Codex sessions folder could not be listed ({Kind})", ex.GetType().Name);
            }
        }

        foreach (var prompt in prompts)
        {
            // If files is null, either no prompt had a session id, the sessions root was missing,
            // or listing failed. Every prompt then passes through unlinked.
            if (files is not null
                && files.TryGetValue(prompt.SessionId, out var rollout)
                && _rollouts.GetOrAdd(rollout, ReadRolloutMeta) is { } meta)
            {
                yield return prompt with { ProjectPath = meta.Cwd, RepositoryUrl = meta.RepositoryUrl };
            }
            else
            {
                yield return prompt; // unlinked (rollout pruned/unfound): Global candidate
            }
        }
    }

    /// <summary>
    /// Reads the rollout identity from its first line only: a
    /// <c>session_meta</c> whose payload carries the <c>cwd</c> and,
    /// optionally, <c>git.repository_url</c>.
    /// </summary>
    private static RolloutMeta? ReadRolloutMeta(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, BufferSize);
            using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true, bufferSize: BufferSize);

            var firstLine = reader.ReadLine();
            // A blank first line means no identity, so the prompt stays unlinked.
            if (string.IsNullOrWhiteSpace(firstLine)) return null;

            using var doc = JsonDocument.Parse(firstLine);
            var root = doc.RootElement;
            // Only the first line is trusted. A rollout that does not open with a session_meta
            // object yields no link.
            if (root.ValueKind != JsonValueKind.Object
                || String(root, "type") != "session_meta"
                || !root.TryGetProperty("payload", out var payload)
                || payload.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var cwd = String(payload, "cwd");
            var repositoryUrl = payload.TryGetProperty("git", out var git) && git.ValueKind == JsonValueKind.Object
                ? String(git, "repository_url")
                : null;
            return new RolloutMeta(
                string.IsNullOrWhiteSpace(cwd) ? null : cwd,
                string.IsNullOrWhiteSpace(repositoryUrl) ? null : repositoryUrl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException || IsUnreadableLine(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// User-relative disk path for DTO/log labels: <c>~</c> replaces the
    /// profile root, preserving the contract that no profile path ever rides
    /// a history DTO. Case-sensitivity follows the OS, like every Codex path
    /// comparison in this codebase.
    /// </summary>
    private string Label(string path) => Label(path, _userHome);

    internal static string Label(string path, string? userHome)
    {
        if (userHome is not null
            && path.Length > userHome.Length
            && path.StartsWith(userHome, ComparisonOfPaths)
            && (path[userHome.Length] is '/' or '\\'))
        {
            return "~" + path[userHome.Length..].Replace('\\', '/');
        }

        return path;
    }

    private static StringComparison ComparisonOfPaths =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    // ---- per-file cache entries ---------------------------------------------

    private sealed record ParsedFile(long Length, DateTime Modified, ImmutableArray<HistoryPrompt> Prompts, bool Truncated);

    private sealed record RolloutMeta(string? Cwd, string? RepositoryUrl);

    // ---- JSON plumbing -------------------------------------------------------

    private static string? String(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static long? Number(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt64(out var whole)) return whole;
            // Fractional numbers are truncated toward zero. A double outside the long range makes
            // the cast's result unspecified, and ToTime then rejects any out-of-range value.
            return value.TryGetDouble(out var f) && !double.IsNaN(f) && !double.IsInfinity(f) ? (long)f : null;
        }
        // Belt and braces: some writers emit big ints as JSON strings.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Epoch → <see cref="DateTimeOffset"/>, guarded (Codex <c>ts</c> is
    /// seconds, Claude <c>timestamp</c> is milliseconds): a value outside
    /// the representable range drops the line instead of throwing.
    /// </summary>
    private static DateTimeOffset? ToTime(long value, bool milliseconds)
    {
        try
        {
            // The valid range ends at year 9999. For example, a millisecond stamp mistakenly read
            // as seconds throws and is turned into null.
            return milliseconds ? DateTimeOffset.FromUnixTimeMilliseconds(value) : DateTimeOffset.FromUnixTimeSeconds(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
