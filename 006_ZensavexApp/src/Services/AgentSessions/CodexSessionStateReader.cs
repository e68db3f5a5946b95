/*
 * Reads a Codex rollout to report the settings a session started with and the ones in effect at
 * its end. ReadAsync runs the work on the thread pool, Read resolves the rollout file, and
 * ReadFile makes two bounded passes over it through JsonlLines: forward from the head for the
 * first turn_context, backward from the tail for the newest one. Both passes open the file with
 * read, write and delete sharing, so the rollout can keep growing meanwhile. Read turns any
 * exception or cancellation into null.
 */
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Reads a Codex rollout's latest effective turn context without scanning the entire file.
/// </summary>
public sealed class CodexSessionStateReader : IAgentSessionStateReader
{
    /// <summary>The first turn context identifies the session's default profile.</summary>
    internal const long HeadBudgetBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Covers routine trailing tool output between turn starts.
    /// </summary>
    internal const long TailBudgetBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Overrides CodexPaths.Home when set through the internal constructor; null falls back to it.
    /// </summary>
    private readonly string? _home;

    public CodexSessionStateReader() { }

    internal CodexSessionStateReader(string? home)
    {
        _home = home;
    }

    public string HarnessKind => "codex";

    public Task<AgentSessionState?> ReadAsync(
        AgentSessionRef session, string worktreePath, string? claudeConfigDir = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The token is only observed before the work starts and between lines or chunks;
        // cancellation mid-read ends as a null result.
        return Task.Run(() => Read(session, cancellationToken), cancellationToken);
    }

    private AgentSessionState? Read(AgentSessionRef session, CancellationToken cancellationToken)
    {
        try
        {
            // Resume preserves the id while Codex may fork it to a fresh rollout file.
            var path = session.StorePath is { Length: > 0 } stored && File.Exists(stored)
                ? stored
                : FindRolloutById(_home ?? CodexPaths.Home, session.SessionId);
            return path is null ? null : ReadFile(path, cancellationToken);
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
    /// Searches the live sessions tree before archived_sessions, so an archived copy is only used
    /// when no live file carries the id.
    /// </summary>
    private static string? FindRolloutById(string home, string id)
    {
        if (!Guid.TryParse(id, out var guid))
            return null;
        // The D format makes an id given in braces or uppercase still match the hyphenated
        // filename form.
        var pattern = $"rollout-*-{guid:D}.jsonl";
        foreach (var root in new[] { CodexPaths.SessionsRoot(home), Path.Combine(home, "archived_sessions") })
        {
            if (!Directory.Exists(root))
                continue;
            // When several files carry the same id, the one written most recently wins.
            var match = Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (match is not null)
                return match;
        }
        return null;
    }

    internal static AgentSessionState? ReadFile(string path, CancellationToken cancellationToken = default)
    {
        TurnContext? first = null;
        // Returning true keeps reading, so this stops at the first turn_context; lines past the
        // head budget are never seen.
        JsonlLines.VisitForward(path, HeadBudgetBytes, line =>
        {
            first = ParseTurnContext(line);
            return first is null;
        }, cancellationToken);

        TurnContext? latest = null;
        (string? Model, string? Effort)? settings = null;
        // Walking newest to oldest, a thread_settings_applied line is recorded but the walk
        // continues; the first turn_context reached ends it. Settings therefore only override
        // values when they were written after the latest turn context.
        JsonlLines.VisitBackward(path, TailBudgetBytes, line =>
        {
            if (settings is null && ParseThreadSettings(line) is { } applied)
            {
                settings = applied;
                return true;
            }
            latest = ParseTurnContext(line);
            return latest is null;
        }, cancellationToken);
        // Without a turn_context inside the tail budget nothing is reported, even if the head pass
        // found one.
        if (latest is null)
            return AgentSessionState.Empty;

        // Each setting pairs the first turn's value with the current one; the third slot is
        // reported as None. Sandbox, approval and reviewer come only from turn contexts.
        return new AgentSessionState(
            new ObservedSetting(first?.Model, settings?.Model ?? latest.Model),
            new ObservedSetting(first?.Effort, settings?.Effort ?? latest.Effort),
            ObservedSetting.None,
            new ObservedSetting(first?.Sandbox, latest.Sandbox),
            new ObservedSetting(first?.Approval, latest.Approval),
            new ObservedSetting(first?.Reviewer, latest.Reviewer));
    }

    private static TurnContext? ParseTurnContext(string line)
    {
        // A cheap substring check keeps the full JSON parse off lines that are plainly not turn
        // contexts; it matches only the compact form with no space after the colon.
        if (!Opens(line, "\"type\":\"turn_context\""))
            return null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || GetString(root, "type") != "turn_context" ||
                !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
                return null;

            // sandbox_policy may be an object whose type names the policy, or a bare string.
            var sandbox = payload.TryGetProperty("sandbox_policy", out var policy)
                ? policy.ValueKind switch { JsonValueKind.Object => GetString(policy, "type"), JsonValueKind.String => policy.GetString(), _ => null }
                : null;
            return new TurnContext(
                GetString(payload, "model"), GetString(payload, "effort"),
                GetString(payload, "approval_policy"), sandbox, GetString(payload, "approvals_reviewer"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static (string? Model, string? Effort)? ParseThreadSettings(string line)
    {
        if (!Opens(line, "\"type\":\"thread_settings_applied\""))
            return null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // The record is nested: the outer type is event_msg and the payload's own type is
            // thread_settings_applied, which is what the prefilter looks for.
            if (root.ValueKind != JsonValueKind.Object || GetString(root, "type") != "event_msg" ||
                !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object ||
                GetString(payload, "type") != "thread_settings_applied" ||
                !payload.TryGetProperty("thread_settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
                return null;

            return (GetString(settings, "model"), GetString(settings, "reasoning_effort"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the first 256 characters are searched, since the type marker sits near the start of a
    /// record and tool output lines can be huge.
    /// </summary>
    private static bool Opens(string line, string marker)
        => line.AsSpan(0, Math.Min(line.Length, 256)).IndexOf(marker.AsSpan(), StringComparison.Ordinal) >= 0;

    private static string? GetString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }

    private sealed record TurnContext(
        string? Model, string? Effort, string? Approval, string? Sandbox, string? Reviewer);
}

/// <summary>
/// Reads a large append-only JSONL without allocating the whole file. Codex rollouts grow into
/// the tens of megabytes, and the synchronous init path must not pay for the transcript's size.
/// </summary>
internal static class JsonlLines
{
    private const int ChunkBytes = 256 * 1024;

    public static void VisitForward(
        string path, long maxBytes, Func<string, bool> visit, CancellationToken cancellationToken)
    {
        using var stream = Open(path);
        using var reader = new StreamReader(stream, Encoding.UTF8, false, ChunkBytes);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (line.Length > 0 && !visit(line))
                break;

            // FileStream is opened unbuffered, so Position shows what the reader has pulled in;
            // the budget is checked per line but advances a chunk at a time, so it can overshoot
            // by up to one chunk.
            if (stream.Position >= maxBytes)
                break;
        }
    }

    public static void VisitBackward(
        string path, long maxBytes, Func<string, bool> visit, CancellationToken cancellationToken)
    {
        using var stream = Open(path);
        var position = stream.Length;
        byte[] partial = [];
        long scanned = 0;
        // A line that straddles the budget boundary is never visited.
        while (position > 0 && scanned < maxBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A carried partial longer than a chunk makes the next read at least as long as it.
            var count = (int)Math.Min(Math.Max(ChunkBytes, partial.Length), position);
            position -= count;
            var buffer = new byte[count + partial.Length];
            stream.Position = position;
            stream.ReadExactly(buffer, 0, count);
            // The unfinished line carried from the previous chunk continues right after the newly
            // read bytes, rejoining it.
            partial.CopyTo(buffer, count);
            scanned += count;

            var end = buffer.Length;
            for (var index = buffer.Length - 1; index >= 0; index--)
            {
                if (buffer[index] != (byte)'\n')
                    continue;
                // Empty segments, from blank lines or a trailing newline, are skipped. For
                // "a\nbb\n" in one chunk: the newline at 4 gives nothing, the one at 1 visits
                // "bb", and "a" is left as the partial.
                if (end > index + 1 && !visit(Decode(buffer, index + 1, end - index - 1)))
                    return;
                end = index;
            }

            partial = buffer.AsSpan(0, end).ToArray();
            // At the start of the file the carried bytes are the first line, so they are visited
            // here; the callback's answer no longer matters.
            if (position == 0 && partial.Length > 0)
                visit(Decode(partial, 0, partial.Length));
        }
    }

    private static FileStream Open(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 1, FileOptions.None);

    private static string Decode(byte[] bytes, int start, int count)
    {
        // Strips the carriage return of a CRLF ending, which the backward split on '\n' would
        // otherwise keep.
        if (count > 0 && bytes[start + count - 1] == (byte)'\r')
            count--;
        return Encoding.UTF8.GetString(bytes, start, count);
    }
}
