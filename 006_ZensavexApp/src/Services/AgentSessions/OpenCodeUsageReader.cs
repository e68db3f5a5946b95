/*
 * Builds an OpenCode session's token, cost, model and context-window usage from OpenCode's SQLite
 * store, returning null whenever the store, schema or session cannot be resolved. ReadAsync checks
 * the query and runs Read on the thread pool. Read resolves the database path and compares a
 * size/write-time signature of the database and its -wal file with a per-query cache, calling
 * TryQuery only when they differ. TryQuery opens a read-only connection, discovers optional
 * columns, finds the root session, reads its recursive tree and newest root assistant message, and
 * reduces them to SessionFacts. Compose turns those facts into HarnessSessionUsage, taking the
 * context window from a model catalog file that is cached by size and write time. The caches are
 * shared across threads under _gate, and the counters change through Interlocked.
 */
using System.Text.Json;

using Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Reads OpenCode usage from its SQLite transcript store.
/// </summary>
public sealed class OpenCodeUsageReader : IHarnessSessionUsageReader
{
    /// <summary>
    /// True only via the public constructor; Read then takes the override from OPENCODE_DB and
    /// LoadCatalog uses OpenCodePaths.CacheDir, ignoring _cacheDir and _configuredDatabase.
    /// </summary>
    private readonly bool _useRealLocations;
    /// <summary>
    /// Set only by the internal constructor; a null _dataDir falls back to OpenCodePaths.DataDir,
    /// while a null _cacheDir, with real locations off, disables context-window lookup.
    /// </summary>
    private readonly string? _dataDir;
    private readonly string? _cacheDir;
    private readonly string? _configuredDatabase;
    /// <summary>
    /// ReadSchema returns null unless the session table has every one of these, and TryQuery then
    /// reports a successful read with no facts.
    /// </summary>
    private static readonly string[] UsageColumns =
    {
        "id", "parent_id", "directory", "model", "cost", "tokens_input", "tokens_output",
        "tokens_reasoning", "tokens_cache_read", "tokens_cache_write", "time_created",
        "time_updated",
    };

    /// <summary>
    /// All three must exist for HasMessages; without them, unpriced counts and context are skipped
    /// and CostComplete is always false.
    /// </summary>
    private static readonly string[] MessageColumns = { "session_id", "time_created", "data" };

    // All message JSON is corruption-tolerant: invalid text contributes SQL NULL
    // instead of aborting the whole tree read. Cost is already a SQL number.
    private const string GuardedData = "CASE WHEN json_valid(data) THEN data END";

    /// <summary>
    /// Guards _reads, _schemas and _catalog only; SQLite and file work runs outside the lock, so
    /// two threads can query the same key at once and the later assignment wins.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by CacheKey; a null Facts value is a remembered read that found no session, which is
    /// still reused while the signature is unchanged.
    /// </summary>
    private readonly Dictionary<string, CachedRead?> _reads = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by resolved database path, so a schema is shared by every query against that store.
    /// </summary>
    private readonly Dictionary<string, StoreSchema> _schemas = new(StringComparer.Ordinal);
    private ModelCatalog? _catalog;
    private int _databaseOpens;
    private int _catalogParses;
    /// <summary>
    /// When 64 entries exist, the next insert clears the whole dictionary first, leaving just that
    /// one entry.
    /// </summary>
    private const int MaxCachedReads = 64;

    public OpenCodeUsageReader()
    {
        _useRealLocations = true;
    }

    /// <summary>
    /// Leaves _useRealLocations false, so databasePath plays the role that OPENCODE_DB plays in
    /// production.
    /// </summary>
    internal OpenCodeUsageReader(string? dataDir, string? cacheDir, string? databasePath = null)
    {
        _dataDir = dataDir;
        _cacheDir = cacheDir;
        _configuredDatabase = databasePath;
    }

    /// <summary>Read-only instrumentation for the production fast-path tests.</summary>
    internal int DatabaseOpens => Volatile.Read(ref _databaseOpens);

    internal int CatalogParses => Volatile.Read(ref _catalogParses);

    public string HarnessKind => "opencode";

    /// <summary>
    /// Returns null for a null query, an OpenCode boot session id, or a query with neither session
    /// id nor worktree path.
    /// </summary>
    public Task<HarnessSessionUsage?> ReadAsync(HarnessUsageQuery query,
        CancellationToken cancellationToken = default)
    {
        if (query is null || AiHarness.IsOpenCodeBootSessionId(query.SessionId))
        {
            return Task.FromResult<HarnessSessionUsage?>(null);
        }

        if (string.IsNullOrWhiteSpace(query.SessionId) && string.IsNullOrWhiteSpace(query.WorktreePath))
        {
            return Task.FromResult<HarnessSessionUsage?>(null);
        }

        // The query is read-only and off the UI thread. The native query cannot be
        // cancelled once started, so cancellation only releases the awaiting caller.
        return Task.Run(() => Read(query), cancellationToken).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Any exception, including from path resolution or Compose, yields null rather than
    /// propagating.
    /// </summary>
    private HarnessSessionUsage? Read(HarnessUsageQuery query)
    {
        try
        {
            var dataDir = _dataDir ?? OpenCodePaths.DataDir;
            // Read on every call, so changing OPENCODE_DB takes effect at the next read.
            var configured = _useRealLocations
                ? Environment.GetEnvironmentVariable("OPENCODE_DB")
                : _configuredDatabase;
            var database = DatabasePath(dataDir, configured);
            // Null only when the main database file is absent; nothing is opened or cached in that
            // case.
            var signature = StoreSignature.Of(database);
            if (signature is null)
            {
                return null;
            }

            var key = CacheKey(database, query);
            CachedRead? cached;
            lock (_gate)
            {
                cached = _reads.GetValueOrDefault(key);
            }

            SessionFacts? facts;
            // Reuse requires an exact match on both the main and -wal size and write time.
            if (cached is not null && cached.Signature == signature.Value)
            {
                // The whole tree is unchanged; no SQLite source is re-read.
                facts = cached.Facts;
            }
            else if (TryQuery(database, query, out var fresh))
            {
                lock (_gate)
                {
                    // Keeps the cache bounded at 64 keys without tracking recency.
                    if (_reads.Count >= MaxCachedReads) _reads.Clear();
                    _reads[key] = new CachedRead(signature.Value, fresh);
                }
                facts = fresh;
            }
            else
            {
                // A failed query is not stored, so the next call retries; meanwhile the last
                // successful facts for this key, even if stale, are returned.
                facts = cached?.Facts;
            }

            return facts is null ? null : Compose(facts);
        }
        catch (Exception)
        {
            // Absent, locked, corrupt, or older optional columns simply contribute
            // no OpenCode rows.
            return null;
        }
    }

    /// <summary>Resolve OpenCode's official override exactly like its channel database path.</summary>
    internal static string DatabasePath(string dataDir, string? configured)
    {
        // Empty or ":memory:" falls back to the default database; otherwise Path.Combine lets an
        // absolute value replace dataDir, e.g. "x.db" under "/d" gives "/d/x.db" but "/abs/y.db"
        // stays "/abs/y.db".
        var value = configured?.Trim();
        return string.IsNullOrEmpty(value) || value == ":memory:"
            ? OpenCodePaths.Database(dataDir)
            : Path.GetFullPath(Path.Combine(dataDir, value));
    }

    /// <summary>
    /// Session-id queries ignore worktree and exclusions, matching TryQuery; worktree keys sort the
    /// excluded ids ordinally so {"b","a"} and {"a","b"} share one entry, and the database prefix
    /// keeps different stores apart.
    /// </summary>
    private static string CacheKey(string database, HarnessUsageQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.SessionId))
        {
            return database + "\n#" + query.SessionId.Trim();
        }

        string Normalize(string? path) => WorkspacePathMatcher.Normalize(path);
        var excluded = query.ExcludedIds is { Count: > 0 }
            ? string.Join("\n", query.ExcludedIds.Order(StringComparer.Ordinal))
            : string.Empty;
        return database + "\n@" + Normalize(query.WorktreePath) + "\n" + excluded;
    }

    /// <summary>
    /// Returns true for any definitive answer, including null facts when the schema, root or row is
    /// missing; false only when an exception occurred.
    /// </summary>
    private bool TryQuery(string database, HarnessUsageQuery query, out SessionFacts? facts)
    {
        facts = null;
        try
        {
            // Counted before opening, so failed opens are counted too.
            Interlocked.Increment(ref _databaseOpens);
            using var connection = OpenCodeSessionLocator.OpenReadOnly(database);

            StoreSchema? schema;
            lock (_gate) schema = _schemas.GetValueOrDefault(database);
            if (schema is null)
            {
                var fresh = ReadSchema(connection);
                // A store lacking the required session columns is a definitive empty result and is
                // not remembered, so it is checked again next time.
                if (fresh is null) return true;
                schema = fresh;
                // A database created between attempts must be observed rather than
                // frozen as schema-less by the read-only connection.
                if (schema.HasMessages)
                {
                    lock (_gate) _schemas[database] = schema;
                }
            }

            // An explicit session id is used as given, without checking that it is a top-level
            // session or matches the worktree.
            var rootId = !string.IsNullOrWhiteSpace(query.SessionId)
                ? query.SessionId.Trim()
                : Locate(connection, query, schema.HasArchived);
            if (rootId is null) return true;

            var tree = ReadTree(connection, rootId, schema.HasMessages);
            // The tree query starts from the root id itself, so no matching row means that session
            // does not exist.
            var root = tree.FirstOrDefault(r => r.Id == rootId);
            if (root is null) return true;

            // Context comes only from the root session's messages, never from subagent sessions.
            var context = schema.HasMessages ? ReadContext(connection, rootId) : null;
            facts = Summarize(root, tree, context, schema.HasMessages);
            return true;
        }
        catch (Exception)
        {
            // Dropping the cached schema makes the next attempt rediscover columns after a
            // failure.
            lock (_gate) _schemas.Remove(database);
            return false;
        }
    }

    /// <summary>
    /// HasArchived depends on the optional time_archived column, and HasMessages needs a message
    /// table carrying every MessageColumns entry.
    /// </summary>
    private static StoreSchema? ReadSchema(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        if (!OpenCodeSessionLocator.TableExists(connection, "session")) return null;
        var columns = OpenCodeSessionLocator.ColumnsOf(connection, "session");
        if (!UsageColumns.All(columns.Contains)) return null;

        var hasMessages = OpenCodeSessionLocator.TableExists(connection, "message") &&
            MessageColumns.All(OpenCodeSessionLocator.ColumnsOf(connection, "message").Contains);
        return new StoreSchema(columns.Contains("time_archived"), hasMessages);
    }

    /// <summary>
    /// Picks the most recently updated top-level session whose directory, after turning backslashes
    /// into slashes and trimming trailing slashes, equals the normalized worktree path, skipping
    /// excluded ids and, when the column exists, archived sessions.
    /// </summary>
    private static string? Locate(Microsoft.Data.Sqlite.SqliteConnection connection,
        HarnessUsageQuery query, bool hasArchived)
    {
        var excluded = query.ExcludedIds ?? Array.Empty<string>();
        var directory = WorkspacePathMatcher.Normalize(query.WorktreePath ?? string.Empty);
        if (directory.Length == 0) return null;

        // On Windows directory matching ignores case; elsewhere it is exact.
        var comparison = OperatingSystem.IsWindows() ? " COLLATE NOCASE" : string.Empty;
        using var command = connection.CreateCommand();
        var parameterNames = new List<string>();
        foreach (var id in excluded)
        {
            // Blank ids are skipped, and each remaining id is bound as its own parameter ($x0,
            // $x1, …) rather than spliced into the SQL.
            if (string.IsNullOrWhiteSpace(id)) continue;
            var name = "$x" + parameterNames.Count;
            parameterNames.Add(name);
            command.Parameters.AddWithValue(name, id.Trim());
        }

        command.CommandText =
            "SELECT id FROM (" +
            "SELECT id, time_updated, " +
            "rtrim(replace(directory, '\\', '/'), '/') AS dir " +
            "FROM session WHERE parent_id IS NULL" + (hasArchived ? " AND time_archived IS NULL" : string.Empty) +
            ") WHERE dir = $dir" + comparison +
            (parameterNames.Count > 0
                ? " AND id NOT IN (" + string.Join(", ", parameterNames) + ")"
                : string.Empty) +
            " ORDER BY time_updated DESC LIMIT 1";
        command.Parameters.AddWithValue("$dir", directory);
        // A missing, non-text or empty id all mean no session was found.
        return command.ExecuteScalar() is string found && found.Length > 0 ? found : null;
    }

    /// <summary>
    /// The recursive CTE gathers the root and every descendant through parent_id; UNION discards
    /// repeated ids, so a parent cycle still terminates. Example for the unpriced count: an
    /// assistant message with cost 0 and tokens.input 120 counts, one with cost 0.01 does not, and
    /// one with no tokens does not.
    /// </summary>
    private static List<SessionRow> ReadTree(Microsoft.Data.Sqlite.SqliteConnection connection,
        string rootId, bool withMessages)
    {
        using var command = connection.CreateCommand();
        // Subagent sessions stay parented to their human-started root. The SQL
        // extracts only price/role/token fields in SQLite, counting assistant
        // output with a positive fallback rather than treating a present zero
        // cost as known (`NULL` in data must not suppress that fallback).
        var unpricedCte = withMessages
            ? ", unpriced(session_id, n) AS (" +
              "SELECT session_id, count(*) FROM (" +
              "SELECT session_id, " + GuardedData + " AS body FROM message " +
              "WHERE session_id IN (SELECT id FROM tree)) " +
              "WHERE json_extract(body, '$.role') = 'assistant' " +
              "AND ifnull(json_extract(body, '$.cost'), 0) <= 0 " +
              "AND ifnull(json_extract(body, '$.tokens.input'), 0) + " +
              "ifnull(json_extract(body, '$.tokens.output'), 0) + " +
              "ifnull(json_extract(body, '$.tokens.reasoning'), 0) + " +
              "ifnull(json_extract(body, '$.tokens.cache.read'), 0) + " +
              "ifnull(json_extract(body, '$.tokens.cache.write'), 0) > 0 GROUP BY session_id)"
            : string.Empty;
        // The last selected column is the unpriced count, fixed at 0 when there is no usable
        // message table.
        command.CommandText =
            "WITH RECURSIVE tree(id) AS (" +
            "SELECT id FROM session WHERE id = $root " +
            "UNION SELECT s.id FROM session s JOIN tree t ON s.parent_id = t.id)" + unpricedCte +
            " SELECT s.id, s.model, s.cost, s.tokens_input, s.tokens_output, " +
            "s.tokens_reasoning, s.tokens_cache_read, s.tokens_cache_write, " +
            "s.time_created, s.time_updated, " + (withMessages ? "ifnull(u.n, 0)" : "0") +
            " FROM tree t JOIN session s ON s.id = t.id" +
            (withMessages ? " LEFT JOIN unpriced u ON u.session_id = s.id" : string.Empty);
        command.Parameters.AddWithValue("$root", rootId);

        var rows = new List<SessionRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows with a null id are skipped, so every SessionRow has an id.
            if (reader.IsDBNull(0)) continue;
            // Model is kept only when stored as text; numeric columns go through Real and Integer,
            // which turn nulls and non-numbers into zero.
            rows.Add(new SessionRow(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetValue(1) as string,
                Real(reader, 2), Integer(reader, 3), Integer(reader, 4), Integer(reader, 5),
                Integer(reader, 6), Integer(reader, 7), Integer(reader, 8), Integer(reader, 9),
                Integer(reader, 10)));
        }
        return rows;
    }

    /// <summary>
    /// Only this newest completed root assistant message may contribute context.
    /// Subagent-only messages are excluded explicitly, so no newer sidechain/user
    /// row can replace the parent's row.
    /// </summary>
    private static MessageFacts? ReadContext(Microsoft.Data.Sqlite.SqliteConnection connection,
        string rootId)
    {
        // Picks the newest root assistant message with output tokens above zero, breaking time
        // ties by the larger id; bodies that are not valid JSON become NULL and never match.
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT body FROM (SELECT id, time_created, " + GuardedData + " AS body FROM message " +
            "WHERE session_id = $root) WHERE json_extract(body, '$.role') = 'assistant' " +
            "AND json_extract(body, '$.tokens.output') > 0 " +
            "ORDER BY time_created DESC, id DESC LIMIT 1";
        command.Parameters.AddWithValue("$root", rootId);
        // No row, or a non-text body, leaves the context absent.
        return command.ExecuteScalar() is string data ? ParseMessage(data) : null;
    }

    /// <summary>
    /// Subagent totals add every row except the root, which is identified by reference. Reasoning
    /// and cost span the whole tree, and the last event is the latest update anywhere in it.
    /// </summary>
    private static SessionFacts Summarize(SessionRow root, List<SessionRow> tree,
        MessageFacts? context, bool withMessages)
    {
        var subagents = ClaudeTokenTotals.Zero;
        var subagentCount = 0;
        foreach (var row in tree)
        {
            if (ReferenceEquals(row, root)) continue;
            subagents += row.Tokens;
            subagentCount++;
        }

        // Negative costs count as zero, e.g. root 0.5, children -1 and 0.2 give 0.7; a total of 0
        // is reported as unknown (null).
        var cost = tree.Sum(r => Math.Max(0d, r.Cost));
        var model = ParseModel(root.Model);
        return new SessionFacts(
            root.Id,
            model,
            root.Tokens,
            subagents,
            subagentCount,
            tree.Sum(r => r.Reasoning),
            cost > 0 ? cost : null,
            withMessages && tree.All(r => r.Unpriced == 0),
            Utc(root.CreatedMs),
            tree.Count == 0 ? null : Utc(tree.Max(r => r.UpdatedMs)),
            context);
    }

    /// <summary>
    /// Only SessionFacts are cached, so the catalog check and output assembly run on every call,
    /// even on a cache hit.
    /// </summary>
    private HarnessSessionUsage Compose(SessionFacts facts)
    {
        var context = facts.Context;
        var model = facts.Model;
        // The session row's model takes precedence; the last completed assistant
        // message only fills in when the session row names no model.
        var modelText = model?.ModelId is { Length: > 0 } sessionModel
            ? ModelText(model.ProviderId, sessionModel)
            : context?.ModelId is { Length: > 0 } modelId
                ? ModelText(context.ProviderId, modelId)
                : null;
        // If the session row has a model, its variant is used even when null, and the message's
        // variant is ignored.
        var variant = model is not null ? model.Variant : context?.Variant;
        // Blank values and "default" in any case are hidden.
        var visibleVariant = string.IsNullOrWhiteSpace(variant) ||
                             string.Equals(variant, "default", StringComparison.OrdinalIgnoreCase)
            ? null
            : variant;
        long? window = null;
        // A window is only looked up when context exists, trying the message's provider/model
        // first and the session's as a fallback.
        if (context is not null)
        {
            var catalog = LoadCatalog();
            window = catalog?.ContextOf(context.ProviderId, context.ModelId) ??
                     catalog?.ContextOf(model?.ProviderId, model?.ModelId);
        }

        return new HarnessSessionUsage(
            "opencode",
            facts.RootId,
            null,
            modelText,
            visibleVariant,
            context?.ContextTokens,
            window,
            facts.Main,
            facts.Subagents,
            facts.SubagentCount,
            facts.ReasoningTokens,
            facts.CostUsd,
            facts.CostComplete,
            Array.Empty<HarnessRateWindow>(),
            null,
            facts.FirstEventUtc,
            facts.LastEventUtc);
    }

    /// <summary>
    /// Example: provider "p" and model "m" give "p/m"; without a provider only "m" is shown.
    /// </summary>
    private static string ModelText(string? providerId, string modelId) =>
        providerId is { Length: > 0 } ? providerId + "/" + modelId : modelId;

    /// <summary>
    /// Reuses configured budgets from OpenCode's model catalog; unknown pairs
    /// remain absent.
    /// </summary>
    private ModelCatalog? LoadCatalog()
    {
        // With real locations off and no injected cache directory, no window can be reported.
        var cacheDir = _useRealLocations ? OpenCodePaths.CacheDir : _cacheDir;
        if (cacheDir is null) return null;
        var path = OpenCodePaths.ModelsCatalog(cacheDir);
        var info = new FileInfo(path);
        if (!info.Exists) return null;

        // The catalog is parsed again when its size, write time or path differs from the single
        // cached entry.
        var signature = (info.Length, info.LastWriteTimeUtc);
        ModelCatalog? cached;
        lock (_gate)
        {
            cached = _catalog is { } c && c.Path == path ? c : null;
        }
        if (cached is not null && cached.Signature == signature) return cached;

        Interlocked.Increment(ref _catalogParses);
        // An unreadable or corrupt catalog keeps the previous windows, or none; the new signature
        // is still stored, so the same bad file is not parsed again until it changes.
        var windows = ModelCatalog.Parse(path) ?? cached?.Windows ??
                      new Dictionary<(string ProviderId, string ModelId), long>();
        var fresh = new ModelCatalog(path, signature, windows);
        lock (_gate) _catalog = fresh;
        return fresh;
    }

    /// <summary>
    /// The session model column must hold a JSON object with a non-empty "id"; blank, invalid or
    /// other-shaped JSON gives null.
    /// </summary>
    private static ModelRef? ParseModel(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                Text(root, "id") is not { Length: > 0 } id) return null;
            return new ModelRef(Text(root, "providerID"), id, Text(root, "variant"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Context tokens add input, output, reasoning, cache.read and cache.write, with missing fields
    /// as 0, e.g. 1000 + 200 + 5000 cache read = 6200; no "tokens" object gives null.
    /// </summary>
    private static MessageFacts? ParseMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("tokens", out var tokens) ||
                tokens.ValueKind != JsonValueKind.Object) return null;

            long cacheRead = 0, cacheWrite = 0;
            if (tokens.TryGetProperty("cache", out var cache) && cache.ValueKind == JsonValueKind.Object)
            {
                cacheRead = Number(cache, "read").GetValueOrDefault();
                cacheWrite = Number(cache, "write").GetValueOrDefault();
            }

            var total = Number(tokens, "input").GetValueOrDefault() +
                        Number(tokens, "output").GetValueOrDefault() +
                        Number(tokens, "reasoning").GetValueOrDefault() +
                        cacheRead + cacheWrite;
            return new MessageFacts(Text(root, "providerID"), Text(root, "modelID"),
                Text(root, "variant"), total);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-string values, including numbers, read as absent.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Integers are taken directly; other finite numbers are truncated toward zero, e.g. 12.9
    /// becomes 12.
    /// </summary>
    private static long? Number(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object ||
            !obj.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Number) return null;
        if (value.TryGetInt64(out var integer)) return integer;
        return value.TryGetDouble(out var real) && double.IsFinite(real) ? (long)real : null;
    }

    /// <summary>
    /// Null becomes 0, reals are truncated, and text or blob values also become 0.
    /// </summary>
    private static long Integer(Microsoft.Data.Sqlite.SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0;
        return reader.GetValue(ordinal) switch
        {
            long integer => integer,
            double real when double.IsFinite(real) => (long)real,
            _ => 0,
        };
    }

    /// <summary>
    /// Like Integer but keeps fractions, so costs such as 0.0125 survive.
    /// </summary>
    private static double Real(Microsoft.Data.Sqlite.SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0d;
        return reader.GetValue(ordinal) switch
        {
            long integer => integer,
            double real when double.IsFinite(real) => real,
            _ => 0d,
        };
    }

    /// <summary>
    /// Non-positive times and a MinValue conversion both mean no timestamp.
    /// </summary>
    private static DateTime? Utc(long milliseconds)
    {
        var value = OpenCodeSessionLocator.FromEpochMilliseconds(milliseconds);
        return milliseconds > 0 && value != DateTime.MinValue ? value : null;
    }

    private sealed record ModelCatalog(
        string Path,
        (long Length, DateTime WriteUtc) Signature,
        IReadOnlyDictionary<(string ProviderId, string ModelId), long> Windows)
    {
        /// <summary>
        /// Both ids must be non-empty, and the pair must match a catalog entry exactly.
        /// </summary>
        public long? ContextOf(string? providerId, string? modelId) =>
            providerId is { Length: > 0 } && modelId is { Length: > 0 } &&
            Windows.TryGetValue((providerId, modelId), out var window)
                ? window
                : null;

        /// <summary>
        /// Parse only provider → models.<id>.limit.context. A malformed unrelated
        /// catalog field must not erase previously valid budgets. Provider-model
        /// maps from all providers stay keyed by provider.
        /// </summary>
        public static Dictionary<(string ProviderId, string ModelId), long>? Parse(string path)
        {
            // The sharing flags let the file be read while another process writes, replaces or
            // deletes it.
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var document = JsonDocument.Parse(stream);
                if (document.RootElement.ValueKind != JsonValueKind.Object) return null;

                var windows = new Dictionary<(string ProviderId, string ModelId), long>();
                foreach (var provider in document.RootElement.EnumerateObject())
                {
                    // Providers that are not objects or that lack a "models" object are skipped
                    // without affecting others.
                    if (provider.Value.ValueKind != JsonValueKind.Object ||
                        !provider.Value.TryGetProperty("models", out var models) ||
                        models.ValueKind != JsonValueKind.Object) continue;
                    foreach (var model in models.EnumerateObject())
                    {
                        if (model.Value.ValueKind != JsonValueKind.Object ||
                            !model.Value.TryGetProperty("limit", out var limit)) continue;
                        var context = Number(limit, "context");
                        // Only positive context limits are kept; missing, zero or non-numeric ones
                        // leave the pair absent.
                        if (context is > 0)
                        {
                            windows[(provider.Name, model.Name)] = context.Value;
                        }
                    }
                }
                return windows;
            }
            catch (Exception)
            {
                // Absent and corrupt catalogs both simply cannot report a budget.
                return null;
            }
        }
    }

    /// <summary>
    /// The -wal file is included because writes in WAL mode can land there without changing the
    /// main database file until a checkpoint.
    /// </summary>
    private readonly record struct StoreSignature(
        long Length,
        DateTime WriteUtc,
        long WalLength,
        DateTime WalWriteUtc)
    {
        public static StoreSignature? Of(string database)
        {
            var main = new FileInfo(database);
            if (!main.Exists) return null;
            var wal = new FileInfo(database + "-wal");
            // A missing -wal counts as length 0, and an empty one has its write time zeroed, so
            // both produce the same signature.
            var walLength = wal.Exists ? wal.Length : 0L;
            return new StoreSignature(main.Length, main.LastWriteTimeUtc, walLength,
                walLength > 0 ? wal.LastWriteTimeUtc : default);
        }
    }

    private sealed record CachedRead(StoreSignature Signature, SessionFacts? Facts);

    /// <summary>Optional columns are discovered once per database identity.</summary>
    private sealed record StoreSchema(bool HasArchived, bool HasMessages);

    /// <summary>
    /// Unpriced counts this session's assistant messages that have tokens but no positive cost.
    /// </summary>
    private sealed record SessionRow(string Id, string? Model, double Cost,
        long Input, long Output, long Reasoning, long CacheRead, long CacheWrite,
        long CreatedMs, long UpdatedMs, long Unpriced)
    {
        public ClaudeTokenTotals Tokens => new(
            Input,
            // Reasoning is a separate session column but counts toward output.
            Output + Reasoning,
            CacheWrite,
            CacheRead);
    }

    private sealed record ModelRef(string? ProviderId, string ModelId, string? Variant);

    private sealed record MessageFacts(string? ProviderId, string? ModelId,
        string? Variant, long ContextTokens);

    /// <summary>
    /// The cached, connection-free result of one tree read; Compose derives display fields from it
    /// on every call.
    /// </summary>
    private sealed record SessionFacts(
        string RootId,
        ModelRef? Model,
        ClaudeTokenTotals Main,
        ClaudeTokenTotals Subagents,
        int SubagentCount,
        long ReasoningTokens,
        double? CostUsd,
        bool CostComplete,
        DateTime? FirstEventUtc,
        DateTime? LastEventUtc,
        MessageFacts? Context);
}
