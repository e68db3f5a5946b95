using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Where a codex install keeps its rollouts: <c>CODEX_HOME</c> when set, otherwise
/// <c>~/.codex</c>, so this finds the transcript that codex wrote.
/// </summary>
public static class CodexPaths
{
    public static string Home
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("CODEX_HOME");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex")
                : configured;
        }
    }

    public static string SessionsRoot(string home) => Path.Combine(home, "sessions");
}

/// <summary>
/// Finds the transcript a codex pane is writing.
///
/// <para>Codex stores rollouts under <c>$CODEX_HOME/sessions/YYYY/MM/DD/rollout-*.jsonl</c> —
/// GLOBAL to the install, not under the worktree. The <c>session_meta</c> record on a rollout's
/// FIRST line carries the <c>cwd</c> it ran in and its <c>session_id</c>, so "which session ran
/// here" is a scan of recent rollouts for a matching <c>cwd</c>.</para>
/// </summary>
public sealed class CodexSessionLocator : IAgentSessionLocator
{
    /// <summary>A pane runs in exactly one cwd for its life, so the first match down the
    /// newest-dated days is the answer — no need to rank them.</summary>
    internal const int MaxDayDirectories = 45;

    internal static readonly TimeSpan ScanBudget = TimeSpan.FromMilliseconds(750);

    /// <summary>Backstop against a runaway budget: a worktree under heavy multi-agent churn can
    /// run hundreds of rollouts per day, but the match is almost always in the newest few.</summary>
    internal const int MaxFilesRead = 120;

    private readonly string? _home;

    public CodexSessionLocator() { }

    /// <summary>
    /// A null home resolves CodexPaths.Home on every lookup, so a changed CODEX_HOME is picked up.
    /// </summary>
    internal CodexSessionLocator(string? home)
    {
        _home = home;
    }

    public string HarnessKind => "codex";

    public Task<AgentSessionRef?> FindLatestAsync(
        string worktreePath, string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
            return Task.FromResult<AgentSessionRef?>(null);

        // Passing the token to Task.Run means an already-cancelled token gives a cancelled task
        // rather than a null result.
        return Task.Run(() => Find(worktreePath, cancellationToken), cancellationToken);
    }

    private AgentSessionRef? Find(string worktreePath, CancellationToken cancellationToken)
    {
        try
        {
            var sessionsRoot = CodexPaths.SessionsRoot(_home ?? CodexPaths.Home);
            if (!Directory.Exists(sessionsRoot))
                return null;

            var stopwatch = Stopwatch.StartNew();
            var scanned = 0;
            foreach (var dayDirectory in EnumerateDayDirectories(sessionsRoot).Take(MaxDayDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Ordinal, not locale: rollout-2026-07-02T09-38-08-<uuid>.jsonl sorts newest
                // LAST by filename alone, and a culture collation is both slower and the wrong
                // notion of "newest".
                foreach (var rollout in Directory
                             .EnumerateFiles(dayDirectory, "rollout-*.jsonl", SearchOption.TopDirectoryOnly)
                             .OrderByDescending(f => f, StringComparer.Ordinal))
                {
                    // The count rises before the check, so at most 120 rollouts are opened.
                    // Hitting either limit returns null as "not found", even if an older day would
                    // have matched.
                    if (scanned++ >= MaxFilesRead || stopwatch.Elapsed > ScanBudget)
                        return null;

                    var meta = ReadSessionMeta(rollout);
                    if (meta is null || !RanInWorkspace(meta.Cwd, worktreePath))
                        continue;

                    // session_id is the current name; id is what a rollout written before that
                    // rename carries. Neither present means a record this build cannot address.
                    var id = meta.SessionId ?? SessionIdFromFileName(rollout);
                    // A filename without a UUID tail skips this rollout and the scan moves on to
                    // older ones.
                    if (string.IsNullOrEmpty(id))
                        continue;

                    // This is the file's last write time, not the session_meta timestamp.
                    return new AgentSessionRef("codex", id, File.GetLastWriteTimeUtc(rollout), rollout);
                }
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>sessions/YYYY/MM/DD</c>, newest first. Numeric children only, so nothing else under
    /// sessions enters the date order this walks.
    /// </summary>
    internal static IEnumerable<string> EnumerateDayDirectories(string sessionsRoot)
    {
        // Newest-first relies on NumericChildren's descending ordinal sort. That matches numeric
        // order only for equal-width names such as zero-padded MM and DD: "10" sorts above "09",
        // but "9" would sort above "10".
        foreach (var year in NumericChildren(sessionsRoot))
            foreach (var month in NumericChildren(year))
                foreach (var day in NumericChildren(month))
                    yield return day;
    }

    private static IEnumerable<string> NumericChildren(string parent)
    {
        string[] directories;
        // The listing sits inside the try and the yields sit outside it, because C# forbids yield
        // return in a try that has a catch. An unreadable level yields nothing instead of ending
        // the whole walk.
        try
        {
            directories = Directory.GetDirectories(parent);
        }
        catch (Exception)
        {
            yield break;
        }

        Array.Sort(directories, (a, b) => StringComparer.Ordinal.Compare(b, a));
        foreach (var directory in directories)
            if (int.TryParse(Path.GetFileName(directory), out _))
                yield return directory;
    }

    /// <summary>
    /// A codex session's <c>cwd</c> and <c>session_id</c> — the first line of the rollout,
    /// the payload of its <c>session_meta</c> record — or "this file did not record a
    /// codex session".
    /// </summary>
    internal static CodexSessionMeta? ReadSessionMeta(string rolloutPath)
    {
        try
        {
            // Write and Delete sharing let this open a rollout that codex is still appending to or
            // removing.
            using var stream = new FileStream(
                rolloutPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var firstLine = reader.ReadLine();
            return string.IsNullOrWhiteSpace(firstLine) ? null : ParseSessionMeta(firstLine);
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static CodexSessionMeta? ParseSessionMeta(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (!root.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String
                || !string.Equals(type.GetString(), "session_meta", StringComparison.Ordinal)
                || !root.TryGetProperty("payload", out var payload)
                || payload.ValueKind != JsonValueKind.Object)
                return null;

            var cwd = GetString(payload, "cwd");
            // Without a cwd the record cannot be matched to a worktree, so it counts as no
            // session.
            if (string.IsNullOrEmpty(cwd))
                return null;

            return new CodexSessionMeta(
                Cwd: cwd,
                SessionId: GetString(payload, "session_id") ?? GetString(payload, "id"),
                Id: GetString(payload, "id"),
                ThreadSource: GetString(payload, "thread_source"),
                Source: GetString(payload, "source"),
                Timestamp: ParseTimestamp(GetString(payload, "timestamp")
                                          ?? GetString(root, "timestamp")),
                ForkedFromId: GetString(payload, "forked_from_id"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? GetString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    private static DateTime? ParseTimestamp(string? raw)
    {
        // A string without an offset is read as UTC. One with an offset is converted, so "+02:00"
        // moves the time back two hours, and Kind is always Utc.
        if (raw is null
            || !DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ts))
            return null;
        return ts;
    }

    /// <summary>
    /// The session id a rollout carries in its filename, for the rollouts whose
    /// <c>session_meta</c> names none. The trailing 36 characters of
    /// <c>rollout-YYYY-MM-DDTHH-mm-ss-&lt;uuid&gt;.jsonl</c> are always the UUID.
    /// </summary>
    internal static string? SessionIdFromFileName(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        // Stems shorter than 36 characters are tried whole. The id comes back in lowercase D form
        // whatever case the filename used.
        var tail = stem.Length >= 36 ? stem[^36..] : stem;
        return Guid.TryParse(tail, out var guid) ? guid.ToString() : null;
    }

    /// <summary>
    /// Whether a session's recorded cwd lies within the given worktree.
    /// </summary>
    internal static bool RanInWorkspace(string sessionCwd, string worktreePath)
        => WorkspacePathMatcher.IsWithin(WorkspacePathMatcher.Normalize(sessionCwd), worktreePath);

    internal sealed record CodexSessionMeta(
        string Cwd,
        string? SessionId,
        string? Id = null,
        string? ThreadSource = null,
        string? Source = null,
        DateTime? Timestamp = null,
        string? ForkedFromId = null);
}
