/*
 * Finds the most recent top-level, unarchived agent session recorded for a worktree by searching
 * two stores under one data directory, and returns whichever hit has the later activity time. A
 * thread-pool task first reads project JSON files to pick candidate projects, then reads their
 * session JSON files newest-written first. After that, a read-only SQLite query looks for the same
 * kind of session in the database file. Each store's lookup catches its own exceptions and returns
 * null, so a missing, locked or malformed store adds no result. No state is kept between calls.
 */
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;
using Microsoft.Data.Sqlite;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// OpenCode tags every session with the directory it was started in and every project with the
/// worktree it belongs to, so the newest root, unarchived session whose directory matches is
/// ours. The filesystem is the authority; an unreadable store degrades to "no snapshot".
/// </summary>
public sealed class OpenCodeSessionLocator : IAgentSessionLocator
{
    /// <summary>
    /// Null after the public constructor, so Find falls back to OpenCodePaths.DataDir; the internal
    /// constructor points the search at another directory.
    /// </summary>
    private readonly string? _dataDir;

    /// <summary>
    /// The cap is applied after all candidate files are sorted by last write time, so only the 2000
    /// most recently written files are opened, though every file is still listed.
    /// </summary>
    private const int MaxSessionFilesParsed = 2000;

    public OpenCodeSessionLocator() { }

    internal OpenCodeSessionLocator(string dataDir)
    {
        _dataDir = dataDir;
    }

    public string HarnessKind => "opencode";

    /// <summary>
    /// A null, empty or whitespace path returns a completed null without touching disk. Otherwise
    /// WaitAsync lets the caller's token end the wait while the search is still blocked in I/O; the
    /// background work then runs on until it next checks the token.
    /// </summary>
    public Task<AgentSessionRef?> FindLatestAsync(
        string worktreePath, string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            return Task.FromResult<AgentSessionRef?>(null);
        }

        return Task.Run(() => Find(worktreePath, cancellationToken), cancellationToken)
            .WaitAsync(cancellationToken);
    }

    /// <summary>
    /// When both stores return a hit, the later LastActivityUtc wins and a tie goes to SQLite. For
    /// example, a JSON hit at 10:00 beats a SQLite hit at 09:59.
    /// </summary>
    private AgentSessionRef? Find(string worktreePath, CancellationToken cancellationToken)
    {
        var dataDir = _dataDir ?? OpenCodePaths.DataDir;
        var fromJson = FindInJsonStore(dataDir, worktreePath, cancellationToken);
        // A cancellation noticed after the JSON pass skips the database and returns null, even if
        // the JSON pass found a match; the SQLite query itself takes no token.
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        var fromSqlite = FindInSqlite(dataDir, worktreePath);
        if (fromJson is null)
        {
            return fromSqlite;
        }

        if (fromSqlite is null)
        {
            return fromJson;
        }

        return fromSqlite.LastActivityUtc >= fromJson.LastActivityUtc ? fromSqlite : fromJson;
    }

    /// <summary>
    /// Because candidates are ordered by file write time, not by each session's stored updated
    /// time, the result is the most recently written file that qualifies, across all matching
    /// projects.
    /// </summary>
    private static AgentSessionRef? FindInJsonStore(
        string dataDir, string worktreePath, CancellationToken cancellationToken)
    {
        try
        {
            var wanted = WorkspacePathMatcher.Normalize(worktreePath);
            var candidates = new List<(FileInfo File, bool ByWorktree)>();

            foreach (var (projectId, byWorktree) in CandidateProjects(OpenCodePaths.ProjectsDir(dataDir), wanted))
            {
                var sessionsDir = OpenCodePaths.SessionsDir(dataDir, projectId);
                if (!Directory.Exists(sessionsDir))
                {
                    continue;
                }

                // Files directly in the sessions directory are preferred; the subtree is searched
                // only when there are none, so nested files are ignored whenever top-level ones
                // exist.
                var topLevel = SessionFiles(sessionsDir, SearchOption.TopDirectoryOnly);
                if (topLevel.Count == 0)
                {
                    topLevel = SessionFiles(sessionsDir, SearchOption.AllDirectories);
                }

                candidates.AddRange(topLevel.Select(f => (f, byWorktree)));
            }

            foreach (var (file, byWorktree) in candidates.OrderByDescending(c => c.File.LastWriteTimeUtc)
                         .Take(MaxSessionFilesParsed))
            {
                // The thrown cancellation is caught below, so a cancelled scan returns null
                // instead of propagating.
                cancellationToken.ThrowIfCancellationRequested();
                var session = ReadSession(file.FullName);
                // A non-null ParentId marks a child session, which is never returned.
                if (session is null || session.ParentId is not null || session.Archived)
                {
                    continue;
                }

                if (!BelongsToWorkspace(session.Directory, wanted, byWorktree))
                {
                    continue;
                }

                return new AgentSessionRef("opencode", session.Id, session.UpdatedUtc);
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A session with a recorded directory matches only when that directory normalizes to the
    /// wanted path. A session without one is accepted only when its project's worktree itself
    /// matched, not through a sandbox or the global project.
    /// </summary>
    private static bool BelongsToWorkspace(string? directory, string wanted, bool byWorktree)
    {
        if (directory is not null)
        {
            return WorkspacePathMatcher.Normalize(directory).Equals(wanted, WorkspacePathMatcher.PathComparison);
        }

        return byWorktree;
    }

    /// <summary>
    /// Lazily yields ids of projects whose worktree or any sandbox equals the wanted path;
    /// ByWorktree is true only for the worktree case. Unreadable project files are skipped, and
    /// because enumeration is lazy, directory errors surface inside FindInJsonStore's try.
    /// </summary>
    private static IEnumerable<(string Id, bool ByWorktree)> CandidateProjects(
        string projectsDir, string wantedNormalized)
    {
        if (!Directory.Exists(projectsDir))
        {
            yield break;
        }

        foreach (var file in Directory.EnumerateFiles(projectsDir, "*.json", SearchOption.TopDirectoryOnly))
        {
            var project = ReadProject(file);
            if (project is null)
            {
                continue;
            }

            // With no id in the JSON, a file named "abc.json" gives the id "abc".
            var id = string.IsNullOrEmpty(project.Id) ? Path.GetFileNameWithoutExtension(file) : project.Id;
            if (IsGlobalProject(project, id))
            {
                // OpenCode falls back to the global project for a directory that is not a git
                // repository, so its sessions can be anywhere. Every session carries its own
                // directory there, which BelongsToWorkspace narrows with the full worktree path.
                yield return (id, ByWorktree: false);
                continue;
            }

            var byWorktree = SamePath(project.Worktree, wantedNormalized);
            if (!byWorktree && !project.Sandboxes.Any(s => SamePath(s, wantedNormalized)))
            {
                continue;
            }

            yield return (id, byWorktree);
        }
    }

    /// <summary>
    /// True for an id of exactly "global" (case-sensitive) or for a worktree that is non-empty but
    /// normalizes to an empty string, since ReadProject already rejects empty worktrees.
    /// </summary>
    private static bool IsGlobalProject(OpenCodeProject project, string projectId) =>
        string.Equals(projectId, "global", StringComparison.Ordinal)
        || WorkspacePathMatcher.Normalize(project.Worktree).Length == 0;

    private static bool SamePath(string path, string wantedNormalized) =>
        WorkspacePathMatcher.Normalize(path).Equals(wantedNormalized, WorkspacePathMatcher.PathComparison);

    /// <summary>
    /// Returns null for a non-object root, a missing, empty or non-string worktree, or any read or
    /// parse error. Non-string and empty sandbox entries are dropped, and a missing or non-array
    /// sandboxes gives an empty list.
    /// </summary>
    internal static OpenCodeProject? ReadProject(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var worktree = GetString(root, "worktree");
            if (string.IsNullOrEmpty(worktree))
            {
                return null;
            }

            var sandboxes = new List<string>();
            if (root.TryGetProperty("sandboxes", out var sb) && sb.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in sb.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } s)
                    {
                        sandboxes.Add(s);
                    }
                }
            }

            return new OpenCodeProject(GetString(root, "id"), worktree, sandboxes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on any read or parse error or a non-object root. A non-integer time.updated
    /// such as 1.5 fails TryGetInt64, so the file's last write time is used instead. Empty
    /// directory and parentID strings become null, so an empty parentID still counts as a root
    /// session.
    /// </summary>
    internal static OpenCodeSessionInfo? ReadSession(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var fileId = GetString(root, "id") is { Length: > 0 } id ? id : Path.GetFileNameWithoutExtension(path);
            // Reached only when the JSON has no usable id and the file name without extension is
            // empty, as for a file named ".json".
            if (string.IsNullOrEmpty(fileId))
            {
                return null;
            }

            DateTime? updated = null;
            var archived = false;
            if (root.TryGetProperty("time", out var time) && time.ValueKind == JsonValueKind.Object)
            {
                if (time.TryGetProperty("updated", out var u) && u.TryGetInt64(out var ms))
                {
                    updated = FromEpochMilliseconds(ms);
                }

                // Only a numeric time.archived counts; a null or string value leaves the session
                // unarchived.
                archived = time.TryGetProperty("archived", out var a) && a.ValueKind == JsonValueKind.Number;
            }

            return new OpenCodeSessionInfo(
                fileId,
                GetString(root, "directory") is { Length: > 0 } dir ? dir : null,
                GetString(root, "parentID") is { Length: > 0 } parent ? parent : null,
                updated ?? File.GetLastWriteTimeUtc(path),
                archived);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static List<FileInfo> SessionFiles(string dir, SearchOption option) =>
        new DirectoryInfo(dir).EnumerateFiles("*.json", option).ToList();

    /// <summary>
    /// Newer OpenCode versions keep sessions in SQLite. Every name below is verified against the
    /// live schema first and an unexpected shape degrades to "no snapshot".
    /// </summary>
    private static readonly string[] SessionTables = ["session_v2", "session"];

    /// <summary>
    /// Checked against the case-insensitive set from ColumnsOf; time_archived is optional and
    /// handled separately.
    /// </summary>
    private static readonly string[] RequiredColumns = ["id", "parent_id", "directory", "time_updated"];

    /// <summary>
    /// A locked or damaged database waits out the short busy timeout and then surfaces an
    /// exception, which the caller swallows into "no snapshot".
    /// </summary>
    internal static SqliteConnection OpenReadOnly(string path)
    {
        // With pooling off, no pooled connection outlives the dispose; DefaultTimeout is in
        // seconds and bounds each command.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 1,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open, so it is disposed here
            // before the exception is rethrown.
            connection.Dispose();
            throw;
        }
    }

    internal static bool TableExists(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name";
        command.Parameters.AddWithValue("$name", table);
        // ExecuteScalar gives null when no row matches, which means the table is absent.
        return command.ExecuteScalar() is not null;
    }

    internal static HashSet<string> ColumnsOf(SqliteConnection connection, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({table})";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(reader.GetOrdinal("name")));
        }

        return columns;
    }

    private static AgentSessionRef? FindInSqlite(string dataDir, string worktreePath)
    {
        try
        {
            var path = OpenCodePaths.Database(dataDir);
            if (!File.Exists(path))
            {
                return null;
            }

            using var connection = OpenReadOnly(path);
            var table = SessionTables.FirstOrDefault(t => TableExists(connection, t));
            if (table is null)
            {
                return null;
            }

            var columns = ColumnsOf(connection, table);
            if (!RequiredColumns.All(columns.Contains))
            {
                return null;
            }

            using var command = connection.CreateCommand();
            // Without a time_archived column, every root session with a matching directory
            // qualifies.
            var unarchived = columns.Contains("time_archived") ? " AND time_archived IS NULL" : string.Empty;

            // Stored directories are compared with forward slashes and no trailing separator,
            // case-insensitively on Windows.
            var ci = OperatingSystem.IsWindows() ? " COLLATE NOCASE" : string.Empty;
            // The stored directory has backslashes turned into forward slashes and trailing
            // slashes stripped, so "C:\repo\" compares as "C:/repo". It matches only when
            // Normalize gives the parameter that same form.
            command.CommandText =
                $"SELECT id, time_updated FROM {table} " +
                $"WHERE parent_id IS NULL{unarchived} " +
                $"AND rtrim(replace(directory, '\\', '/'), '/') = $dir{ci} " +
                "ORDER BY time_updated DESC LIMIT 1";
            command.Parameters.AddWithValue("$dir", WorkspacePathMatcher.Normalize(worktreePath));

            using var reader = command.ExecuteReader();
            // A missing row, a null id or an empty id all yield null.
            if (!reader.Read() || reader.IsDBNull(0) || reader.GetString(0) is not { Length: > 0 } sessionId)
            {
                return null;
            }

            // A null time_updated becomes MinValue, so this hit loses in Find to any JSON hit with
            // a later time.
            var updated = reader.IsDBNull(1) ? DateTime.MinValue : FromEpochMilliseconds(reader.GetInt64(1));
            return new AgentSessionRef("opencode", sessionId, updated);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts epoch milliseconds to UTC; values outside the representable range yield
    /// <see cref="DateTime.MinValue"/>.
    /// </summary>
    internal static DateTime FromEpochMilliseconds(long milliseconds)
    {
        // Negative inputs, that is times before 1970 such as -1, also return MinValue.
        if (milliseconds < 0 || milliseconds > 253_402_300_799_999L)
        {
            return DateTime.MinValue;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
    }

    /// <summary>
    /// Returns null for a missing or non-string property, so "id": 42 reads as null.
    /// </summary>
    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    internal sealed record OpenCodeProject(
        string? Id,
        string Worktree,
        IReadOnlyList<string> Sandboxes);

    /// <summary>
    /// Directory and ParentId are null when the JSON omits them or holds empty strings; UpdatedUtc
    /// is never null.
    /// </summary>
    internal sealed record OpenCodeSessionInfo(
        string Id,
        string? Directory,
        string? ParentId,
        DateTime UpdatedUtc,
        bool Archived);
}
