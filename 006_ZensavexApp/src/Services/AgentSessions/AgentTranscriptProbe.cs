using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Where Esc has been pressed: one bounded read of the agent's own transcript decides whether the
/// turn was really interrupted, polled for a short while after the key press.
/// <para>
/// The signatures read here: Claude Code writes a user record whose text opens with
/// <c>[Request interrupted by user</c>; Codex writes an <c>event_msg</c> whose payload is
/// <c>turn_aborted</c>. The custom kind reads as Claude Code; any other kind is never read.
/// </para>
/// </summary>
public sealed class AgentTranscriptProbe : IAgentTranscriptProbe
{
    /// <summary>
    /// The newest bytes read per poll — plenty for the newest few records. When the file is longer,
    /// the window's partial first line is dropped.
    /// </summary>
    internal const int TailBytes = 65536;

    /// <summary>
    /// Instant skew allowance: how far before the Esc press an interrupt record's timestamp may fall and
    /// still belong to that Esc; it covers append latency and clock skew.
    /// </summary>
    internal static readonly TimeSpan MarkerSkew = TimeSpan.FromSeconds(2);

    /// <summary>Claude Code's interrupt record opens <c>[Request interrupted by user</c> in every form.</summary>
    private const string ClaudeMarkerPrefix = "[Request interrupted by user";

    private static readonly TimeSpan DefaultFirstRead = TimeSpan.FromMilliseconds(250);

    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(150);

    private static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(2);

    private readonly TimeSpan _firstRead;

    private readonly TimeSpan _interval;

    private readonly TimeSpan _deadline;

    public AgentTranscriptProbe()
        : this(DefaultFirstRead, DefaultInterval, DefaultDeadline)
    {
    }

    /// <summary>Test seam: the first read delay, the poll interval, and the deadline.</summary>
    internal AgentTranscriptProbe(TimeSpan firstRead, TimeSpan interval, TimeSpan deadline)
    {
        _firstRead = firstRead;
        _interval = interval;
        _deadline = deadline;
    }

    public async Task<bool> WaitForInterruptAsync(string agentKind, string transcriptPath, DateTime keyPressedUtc, CancellationToken cancellationToken = default)
    {
        if (!IsReadableKind(agentKind) || string.IsNullOrWhiteSpace(transcriptPath))
        {
            return false;
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The first read waits 250 ms by default so the agent has time to append its interrupt
        // record after Esc.
        await Task.Delay(_firstRead, cancellationToken).ConfigureAwait(false);
        while (true)
        {
            // The read runs off the caller's thread. Cancellation only stops a read that has not
            // started yet, and a tail that cannot be read counts as "not yet".
            var tail = await Task.Run(() => ReadTail(transcriptPath), cancellationToken).ConfigureAwait(false);
            if (tail is not null && EndsInInterrupt(agentKind, tail, keyPressedUtc))
            {
                return true;
            }
            // Stop when the next poll would land past the deadline.
            if (clock.Elapsed + _interval > _deadline)
            {
                return false;
            }
            await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The kinds whose transcripts this probe reads: Claude Code, the custom kind (read as Claude Code),
    /// and Codex.
    /// </summary>
    internal static bool IsReadableKind(string agentKind) =>
        agentKind == "claude"
        || agentKind == "custom"
        || agentKind == "codex";

    internal static bool EndsInInterrupt(string agentKind, string tail, DateTime keyPressedUtc)
    {
        // Floor at the Esc down time minus the skew allowance.
        var after = keyPressedUtc.ToUniversalTime() - MarkerSkew;
        var codex = agentKind == "codex";
        // Scan newest-first past blank lines, unparseable lines and records that are not turn records,
        // until the newest turn record settles the question: an interrupt stamped no earlier than the
        // floor is a hit, any other turn record is not.
        var end = tail.Length;
        while (end > 0)
        {
            // LastIndexOf searching from end-1 finds the newline before the current line. When
            // there is none it returns -1, so the line starts at 0 and end becomes 0, which ends
            // the loop.
            var newline = tail.LastIndexOf('\n', end - 1);
            var line = tail.AsSpan(newline + 1, end - newline - 1).Trim();
            end = Math.Max(newline, 0);
            if (line.IsEmpty)
            {
                continue;
            }
            try
            {
                using var record = JsonDocument.Parse(line.ToString());
                var root = record.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var judged = codex ? CodexTurnRecord(root) : ClaudeTurnRecord(root);
                // The first turn record found from the end decides the result. An interrupt with
                // no timestamp, or one that cannot be parsed, counts as a miss, never a hit.
                if (judged is true)
                {
                    return TimestampOf(root) is { } stamped && stamped >= after;
                }
                if (judged is null)
                {
                    continue;
                }
            }
            catch (JsonException)
            {
                continue;
            }
            // Reaching this point means the newest turn record is a turn record that is not an
            // interrupt, so the turn was not interrupted and older records are not looked at.
            return false;
        }
        return false;
    }

    /// <summary>
    /// True for a Codex <c>event_msg</c> whose payload is <c>turn_aborted</c>; false for
    /// <c>task_started</c>/<c>task_complete</c>, turn records that are not an interrupt; null for anything
    /// else, which is skipped.
    /// </summary>
    private static bool? CodexTurnRecord(JsonElement root)
    {
        if (StringOf(root, "type") != "event_msg" || !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return StringOf(payload, "type") switch
        {
            "turn_aborted" => true,
            "task_started" or "task_complete" => false,
            _ => null,
        };
    }

    /// <summary>
    /// True for a Claude Code user record with a text block opening with the interrupt marker; false for
    /// any other user or assistant record; null for anything else, including sidechain (subagent) and
    /// <c>isMeta</c> records.
    /// </summary>
    private static bool? ClaudeTurnRecord(JsonElement root)
    {
        var type = StringOf(root, "type");
        if (type != "user" && type != "assistant")
        {
            return null;
        }
        // Subagent and meta records can come after the main turn's interrupt, so they are skipped
        // instead of ending the scan.
        if (IsTrue(root, "isSidechain") || IsTrue(root, "isMeta"))
        {
            return null;
        }
        if (type != "user" || !root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
        {
            // An assistant record, or a user record with string or missing content, is a turn
            // record that is not an interrupt.
            return false;
        }
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind == JsonValueKind.Object && StringOf(block, "type") == "text" && StringOf(block, "text") is { } text && text.StartsWith(ClaudeMarkerPrefix, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private static DateTime? TimestampOf(JsonElement root)
    {
        var value = StringOf(root, "timestamp");
        // A stamp with no offset is taken as UTC, and one with an offset is converted to UTC, so
        // it compares directly with the UTC floor.
        return value is not null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamped) ? stamped : null;
    }

    private static string? StringOf(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;

    private static bool IsTrue(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.True;

    /// <summary>The last <see cref="TailBytes"/> of the transcript, or null when it is empty or cannot be read.</summary>
    private static string? ReadTail(string path)
    {
        try
        {
            // ReadWrite and Delete sharing lets the agent keep appending to, or rotate, the file
            // while it is read here.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length == 0)
            {
                return null;
            }
            // A seek into the middle can land inside a multi-byte UTF-8 character. The damage
            // stays in the first line, and that line is dropped below.
            var start = Math.Max(0L, stream.Length - TailBytes);
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            if (start > 0)
            {
                // The window began mid-record: drop the partial first line.
                var newline = text.IndexOf('\n');
                // A window with no newline at all holds only a fragment, so it becomes empty text
                // and the scan finds nothing.
                text = newline < 0 ? "" : text[(newline + 1)..];
            }
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
