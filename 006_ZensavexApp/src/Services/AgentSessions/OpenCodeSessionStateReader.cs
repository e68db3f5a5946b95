using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Services;
using Microsoft.Data.Sqlite;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Reads the effective model and agent (mode) for an OpenCode session (ZENSAVEX-11, Decision 8),
/// inferred from its conversation rows.
///
/// OpenCode keeps two stores, with no prescribed winner (research.md R3), so this reader is
/// tolerant of both — exactly mirroring <see cref="OpenCodeSessionLocator"/>'s dual coverage:
/// <list type="bullet">
///   <item><see cref="OpenCodePaths.Database">the opencode SQLite database</see> — a <c>session</c> row
///   and <c>message</c> rows; or</item>
///   <item>the <c>storage/message/&lt;sessionID&gt;/*.json</c> per-message tree.</item>
/// </list>
///
/// The requested setting (<see cref="ObservedSetting.Requested"/>) is the FIRST user turn's
/// <c>model.providerID/model.modelID</c> and <c>agent</c>; the observed one (<c>.Observed</c>) is the
/// LATEST. OpenCode has no context-window or version report, so those stay
/// <c>Unavailable</c>.
/// </summary>
public sealed class OpenCodeSessionStateReader : IAgentSessionStateReader
{
    private static readonly Regex SessionIdPattern = new(
        @"^ses_[A-Za-z0-9]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A bound on JSON message files parsed per read, so a hostile tree of a million tiny
    /// files cannot stall the screen-open path. Far above any realistic session.</summary>
    private const int MaxMessageFilesParsed = 4000;

    private readonly string? _dataDir;

    public OpenCodeSessionStateReader()
    {
    }

    /// <summary>Test seam: read from an explicit data directory.</summary>
    internal OpenCodeSessionStateReader(string dataDir)
    {
        _dataDir = dataDir;
    }

    /// <inheritdoc />
    public string HarnessKind => "opencode";

    /// <inheritdoc />
    public Task<AgentSessionState?> ReadAsync(AgentSessionRef session, string worktreePath,
        string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        // Thrown on the caller's thread before the background task starts, unlike the read
        // failures, which become null.
        ArgumentNullException.ThrowIfNull(session);
        // `claudeConfigDir` is only meaningful for Claude and is deliberately ignored here.
        return Task.Run(() => Read(session.SessionId, cancellationToken), cancellationToken);
    }

    /// <summary>The first and latest model/agent observed in a session — the ZENSAVEX-11 input.</summary>
    private sealed record Turn(string? Agent, string? Model);

    private AgentSessionState? Read(string sessionId, CancellationToken cancellationToken)
    {
        // The pattern admits only "ses_" plus 1 to 64 ASCII letters or digits, which also keeps
        // the id from adding separators or ".." when it is combined into the message directory
        // path.
        if (string.IsNullOrWhiteSpace(sessionId) || !SessionIdPattern.IsMatch(sessionId))
        {
            return null;
        }

        var dataDir = _dataDir ?? OpenCodePaths.DataDir;
        try
        {
            // SQLite first — the storage OpenCode uses today — falling back to the JSON tree.
            // Mirrors OpenCodeSessionLocator's two-backend resolution order.
            var fromSqlite = ReadSqlite(dataDir, sessionId);
            if (fromSqlite is not null)
            {
                return fromSqlite;
            }

            // Cancellation is checked only between backends and per file; a SQLite query in
            // progress runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            // Reached when the database is absent or gives nothing usable, including when it
            // exists but lacks the message columns.
            return ReadJsonStore(dataDir, sessionId, cancellationToken);
        }
        catch (Exception)
        {
            // Advisory and best-effort: an unreadable store means unavailable state (Decision 9).
            return null;
        }
    }

    // --- SQLite backend ----------------------------------------------------

    private static AgentSessionState? ReadSqlite(string dataDir, string sessionId)
    {
        var dbPath = OpenCodePaths.Database(dataDir);
        if (!File.Exists(dbPath))
        {
            return null;
        }

        using var connection = OpenCodeSessionLocator.OpenReadOnly(dbPath);

        // The conversation: the first and latest user turn's config (R3) ...
        Turn? first = null;
        Turn? latest = null;
        // Both user-turn queries need session_id, time_created and data; without them only the
        // session row can supply state and the requested side stays null.
        if (OpenCodeSessionLocator.TableExists(connection, "message")
            && new[] { "session_id", "time_created", "data" }
                .All(OpenCodeSessionLocator.ColumnsOf(connection, "message").Contains))
        {
            first = UserTurn(connection, sessionId, order: "ASC");
            latest = UserTurn(connection, sessionId, order: "DESC");
        }

        // ... with the session row as a complementary fallback for either field.
        var sessionRow = SessionRow(connection, sessionId);
        // The session row wins over the latest user turn for each field on its own, so a row with
        // only an agent still takes its model from the latest turn; the first turn never feeds the
        // observed side.
        var turn = new Turn(
            Agent: sessionRow?.Agent ?? latest?.Agent,
            Model: sessionRow?.Model ?? latest?.Model);

        // A session row with neither field and no user turn yields no state rather than an
        // all-null one; a first turn alone is enough to report something.
        if (first is null && turn.Agent is null && turn.Model is null)
        {
            return null;
        }

        return Compose(first, turn);
    }

    /// <summary>The earliest or latest user message that carries an agent/model, or null.</summary>
    private static Turn? UserTurn(SqliteConnection connection, string sessionId, string order)
    {
        using var command = connection.CreateCommand();
        // `order` is a fixed literal from ReadSqlite — never user input.
        command.CommandText = "SELECT data FROM message WHERE session_id = $id AND data LIKE '%\"user\"%'"
            + " ORDER BY time_created " + order + " LIMIT 20";
        command.Parameters.AddWithValue("$id", sessionId);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            var turn = ParseUserTurn(reader.GetString(0));
            if (turn is not null)
            {
                return turn;
            }
        }

        return null;
    }

    /// <summary>
    /// The <c>session</c> row's current <c>agent</c> column and configured <c>model</c> document
    /// (<c>{"id": …, "providerID": …}</c>), or null when the table or row is absent.
    /// </summary>
    private static Turn? SessionRow(SqliteConnection connection, string sessionId)
    {
        if (!OpenCodeSessionLocator.TableExists(connection, "session"))
        {
            return null;
        }

        var columns = OpenCodeSessionLocator.ColumnsOf(connection, "session");
        if (!columns.Contains("id") || !columns.Contains("agent") || !columns.Contains("model"))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT agent, model FROM session WHERE id = $id";
        command.Parameters.AddWithValue("$id", sessionId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // A non-text agent value, such as an integer column, is treated as absent rather than
        // converted.
        var agent = reader.IsDBNull(0) ? null : reader.GetValue(0) as string;
        var modelJson = reader.IsDBNull(1) ? null : reader.GetValue(1) as string;

        string? model = null;
        if (!string.IsNullOrWhiteSpace(modelJson))
        {
            try
            {
                using var document = JsonDocument.Parse(modelJson);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // The session row's model document uses "id", while message rows use
                    // "modelID"; "id" is tried first. Both provider and model must be non-blank,
                    // e.g. "anthropic" and "x" give "anthropic/x".
                    model = Join(GetString(document.RootElement, "providerID"),
                        GetString(document.RootElement, "id") ?? GetString(document.RootElement, "modelID"));
                }
            }
            catch (JsonException)
            {
                // A malformed model document drops only the model; the agent column is still
                // returned.
                model = null;
            }
        }

        return new Turn(string.IsNullOrWhiteSpace(agent) ? null : agent, model);
    }

    // --- JSON message-tree backend -----------------------------------------

    private static AgentSessionState? ReadJsonStore(string dataDir, string sessionId,
        CancellationToken cancellationToken)
    {
        var messageDir = Path.Combine(dataDir, "storage", "message", sessionId);
        if (!Directory.Exists(messageDir))
        {
            return null;
        }

        // Take caps the files read, not the user turns found, and which files fall inside the cap
        // depends on enumeration order, so first and latest may be missed past the cap.
        var files = Directory.EnumerateFiles(messageDir, "*.json").Take(MaxMessageFilesParsed);

        var dated = new List<(long Created, Turn Turn)>();
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string json;
            try
            {
                json = File.ReadAllText(file);
            }
            catch (IOException)
            {
                // Only IOException is skipped here; other failures, such as denied access, abort
                // the whole read and surface as null state from Read.
                continue;
            }

            var turn = ParseUserTurn(json, out var created);
            if (turn is not null)
            {
                dated.Add((created, turn));
            }
        }

        if (dated.Count == 0)
        {
            return null;
        }

        // Files are enumerated in no set order, so turns are sorted by time.created; a file
        // without a readable integer timestamp sorts as 0 and counts as the earliest.
        dated.Sort((a, b) => a.Created.CompareTo(b.Created));
        // With one dated turn, that turn is both the requested and the observed setting.
        return Compose(dated[0].Turn, dated[^1].Turn);
    }

    // --- Parsing -----------------------------------------------------------

    private static AgentSessionState Compose(Turn? first, Turn latest) => AgentSessionState.Empty with
    {
        Model = new ObservedSetting(First: first?.Model, Latest: latest.Model),
        Mode = new ObservedSetting(First: first?.Agent, Latest: latest.Agent),
    };

    /// <summary>
    /// A user message's agent and model: <c>{"role":"user","agent":…,"model":{"providerID":…,"modelID":…}}</c>
    /// (camelCase). Returns null for a non-user message or one carrying neither field.
    /// </summary>
    private static Turn? ParseUserTurn(string json) => ParseUserTurn(json, out _);

    private static Turn? ParseUserTurn(string json, out long created)
    {
        // Left at 0 when the message has no time.created integer, so such turns sort first.
        created = 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || GetString(document.RootElement, "role") != "user")
            {
                return null;
            }

            if (document.RootElement.TryGetProperty("time", out var time)
                && time.ValueKind == JsonValueKind.Object
                && time.TryGetProperty("created", out var epoch)
                && epoch.TryGetInt64(out var parsedEpoch))
            {
                created = parsedEpoch;
            }

            string? model = null;
            if (document.RootElement.TryGetProperty("model", out var modelElement)
                && modelElement.ValueKind == JsonValueKind.Object)
            {
                model = Join(GetString(modelElement, "providerID"), GetString(modelElement, "modelID"));
            }

            var agent = GetString(document.RootElement, "agent");
            // A user turn with neither agent nor model is skipped, so the search moves on to the
            // next message.
            return agent is null && model is null ? null : new Turn(agent, model);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null unless both parts are non-blank, so a half-filled model never shows as
    /// "provider/".
    /// </summary>
    private static string? Join(string? provider, string? model) =>
        !string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(model) ? $"{provider}/{model}" : null;

    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
