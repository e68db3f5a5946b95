using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Folds Claude Code transcript lines into token totals. Every assistant line is recorded
/// by its <c>message.id</c>; Claude Code writes a message as several transcript lines, each
/// repeating identical usage. Because a message's lines are always consecutive, the
/// accumulator holds exactly one <i>pending</i> message and, when its id changes (or at
/// end-of-stream), commits it to its branch's totals.
///
/// Memory is bounded for normal use: only the primary/sidechain totals, first/earliest/
/// last event timestamps, and one pending message are retained, plus the id set and,
/// when recording is enabled, each committed message.
/// </summary>
public sealed class ClaudeUsageAccumulator
{
    // Start times outside this range cannot be turned into a DateTimeOffset.
    private static readonly long MinUnixMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    private static readonly long MaxUnixMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    private readonly bool _recordMessages;

    private readonly List<ClaudeMessageUsage> _messages = [];
    private readonly HashSet<string> _messageIds = new(StringComparer.Ordinal);

    private ClaudeTokenTotals _committedPrimary = ClaudeTokenTotals.Zero;
    private ClaudeTokenTotals _committedSidechain = ClaudeTokenTotals.Zero;

    // The in-progress message, buffered (not committed) until its id changes or
    // the stream ends, since its line-group usage must not be double-counted.
    private string? _pendingId;
    private ClaudeTokenTotals _pendingUsage = ClaudeTokenTotals.Zero;
    private bool _pendingIsSidechain;
    private DateTime? _pendingTimestamp;

    public ClaudeUsageAccumulator(bool recordMessages = false)
    {
        _recordMessages = recordMessages;
    }

    /// <summary>Committed plus any still-pending primary-chain assistant usage.</summary>
    public ClaudeTokenTotals PrimaryTotals =>
        _pendingId != null && !_pendingIsSidechain
            ? _committedPrimary + _pendingUsage
            : _committedPrimary;

    /// <summary>Committed plus any still-pending sidechain (subagent) assistant usage.</summary>
    public ClaudeTokenTotals SidechainTotals =>
        _pendingId != null && _pendingIsSidechain
            ? _committedSidechain + _pendingUsage
            : _committedSidechain;

    /// <summary>First UTC timestamp seen on any non-cost-state line, or null if none.</summary>
    public DateTime? FirstEventUtc { get; private set; }

    /// <summary>Earliest UTC timestamp seen on any non-cost-state line. Null if none.</summary>
    public DateTime? EarliestEventUtc { get; private set; }

    /// <summary>Latest UTC timestamp seen on any non-cost-state line, or null if none.</summary>
    public DateTime? LastEventUtc { get; private set; }

    /// <summary>
    /// IDs of every assistant message seen (primary and sidechain), including the
    /// pending one. Each ID appears at most once.
    /// </summary>
    public IReadOnlySet<string> MessageIds => _messageIds;

    /// <summary>
    /// The most recent <c>cost-state</c> event seen in the stream, or null if none.
    /// </summary>
    public ClaudeCostState? CostState { get; private set; }

    /// <summary>
    /// First event timestamp after the most recently seen cost-state, null if that
    /// cost-state was the last event seen. Cleared by each new cost-state and by
    /// <see cref="Reset"/>.
    /// </summary>
    public DateTime? FirstEventAfterCostStateUtc { get; private set; }

    /// <summary>
    /// Each committed assistant message, in file order, followed by the pending message,
    /// only when recording is enabled (otherwise empty).
    /// </summary>
    public IEnumerable<ClaudeMessageUsage> Messages
    {
        get
        {
            // This is lazy; enumerating while ConsumeLine adds to _messages invalidates the list
            // enumerator.
            foreach (var m in _messages)
                yield return m;
            // The pending message is yielded last but is not stored, so every enumeration builds a
            // fresh record from the current pending fields.
            if (_recordMessages && _pendingId != null)
                yield return new ClaudeMessageUsage(_pendingId, _pendingTimestamp, _pendingUsage, _pendingIsSidechain);
        }
    }

    /// <summary>Clears all accumulated state, returning the accumulator to its initial values.</summary>
    public void Reset()
    {
        _committedPrimary = ClaudeTokenTotals.Zero;
        _committedSidechain = ClaudeTokenTotals.Zero;
        _pendingId = null;
        _pendingUsage = ClaudeTokenTotals.Zero;
        _pendingIsSidechain = false;
        _pendingTimestamp = null;
        _messages.Clear();
        _messageIds.Clear();
        FirstEventUtc = null;
        EarliestEventUtc = null;
        LastEventUtc = null;
        CostState = null;
        FirstEventAfterCostStateUtc = null;
    }

    /// <summary>
    /// Folds one transcript line into the running fold. Blank lines, malformed JSON,
    /// non-object roots, and assistant lines missing <c>message</c> or
    /// <c>message.usage</c> (or with a non-object usage) are skipped silently — crash-safe
    /// against a partially-written tail and against Claude Code changing its format.
    /// </summary>
    public void ConsumeLine(string line)
    {
        // Trimming first lets lines that are only whitespace, such as a bare CR from CRLF files,
        // be treated as blank.
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
            return;

        try
        {
            // The document is disposed at the end of the try, so no JsonElement may be kept past
            // this call; only copied strings and numbers leave it.
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return;

            var root = doc.RootElement;

            var timestamp = ParseTimestamp(root);
            var type = GetString(root, "type");

            // Cost-state lines return before the timestamp updates, so they never move the first,
            // earliest or last event times.
            if (type == "cost-state")
            {
                ConsumeCostState(root);
                return;
            }

            if (timestamp is { } ts)
            {
                FirstEventUtc ??= ts;
                // First and earliest can differ when lines arrive out of time order, such as a
                // first line at 10:05 followed by one at 10:01.
                if (EarliestEventUtc is null || ts < EarliestEventUtc.Value)
                    EarliestEventUtc = ts;
                if (LastEventUtc is null || ts > LastEventUtc.Value)
                    LastEventUtc = ts;
                // Only the first timestamped event after a cost-state is kept; later ones leave it
                // unchanged until the next cost-state clears it.
                if (CostState != null)
                    FirstEventAfterCostStateUtc ??= ts;
            }

            if (type != "assistant")
                return;

            if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
                return;
            if (!message.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
                return;

            // A missing or non-numeric field counts as zero rather than rejecting the whole line.
            var usageTotals = new ClaudeTokenTotals(
                GetLong(usage, "input_tokens") ?? 0,
                GetLong(usage, "output_tokens") ?? 0,
                GetLong(usage, "cache_creation_input_tokens") ?? 0,
                GetLong(usage, "cache_read_input_tokens") ?? 0);

            var id = GetString(message, "id");
            // Only a literal true marks a sidechain; a missing value, false or "true" as a string
            // count as primary.
            var isSidechain = root.TryGetProperty("isSidechain", out var sc) && sc.ValueKind == JsonValueKind.True;

            // Ids are recorded even for lines later superseded within the same group; the set
            // deduplicates them.
            if (id != null)
                _messageIds.Add(id);

            // A null id never matches, because _pendingId is only ever set to a non-null id.
            if (id != null && id == _pendingId)
            {
                // Same message as a previous line: replace its usage, and take the
                // newer line's timestamp when it has one.
                _pendingUsage = usageTotals;
                // The last line of the group decides the branch; a message split across branches
                // is counted wholly on the last line's branch.
                _pendingIsSidechain = isSidechain;
                // A line without a timestamp keeps the earlier one, so a message's time is that of
                // its latest timestamped line.
                _pendingTimestamp = timestamp ?? _pendingTimestamp;
                return;
            }

            // A different message: the previous pending message is now definitive.
            CommitPending();

            if (id == null)
            {
                // No id to key the pending slot on, so commit immediately (nothing can
                // ever be replaced for it).
                Commit(id: null, timestamp, usageTotals, isSidechain);
            }
            else
            {
                _pendingId = id;
                _pendingUsage = usageTotals;
                _pendingIsSidechain = isSidechain;
                _pendingTimestamp = timestamp;
            }
        }
        catch (JsonException)
        {
            // Skip malformed line.
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            // Skip line on other format error.
        }
    }

    private void ConsumeCostState(JsonElement root)
    {
        var sessionId = GetString(root, "sessionId");
        var startTime = GetLong(root, "startTime");
        // Rejecting out-of-range start times keeps FromUnixTimeMilliseconds from throwing on a
        // value such as long.MaxValue.
        if (string.IsNullOrEmpty(sessionId) || startTime is not { } rawStart
            || rawStart < MinUnixMs || rawStart > MaxUnixMs)
        {
            return;
        }

        if (!root.TryGetProperty("modelUsage", out var modelUsage)
            || modelUsage.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var totals = ClaudeTokenTotals.Zero;
        var models = new List<string>();
        // If a model name repeats, both entries are added to the totals and the name is listed
        // twice.
        foreach (var model in modelUsage.EnumerateObject())
        {
            if (model.Value.ValueKind != JsonValueKind.Object)
                continue;
            // Models whose entry is not an object are left out of both the name list and the
            // totals.
            models.Add(model.Name);
            totals += new ClaudeTokenTotals(
                GetLong(model.Value, "inputTokens") ?? 0,
                GetLong(model.Value, "outputTokens") ?? 0,
                GetLong(model.Value, "cacheCreationInputTokens") ?? 0,
                GetLong(model.Value, "cacheReadInputTokens") ?? 0);
        }

        var hasUnknownModelCost = root.TryGetProperty("hasUnknownModelCost", out var h)
            && h.ValueKind == JsonValueKind.True;
        var sessionCost = root.TryGetProperty("totalCostUSD", out var total)
            && total.ValueKind == JsonValueKind.Number
                ? total.GetDouble()
                : (double?)null;

        // Supersede the pre-existing cost-state's "first event after" onset.
        FirstEventAfterCostStateUtc = null;
        // The snapshot includes pending usage through PrimaryTotals and SidechainTotals, so a
        // message still in progress counts as seen at this checkpoint.
        CostState = new ClaudeCostState(
            sessionId,
            totals,
            hasUnknownModelCost ? null : sessionCost,
            hasUnknownModelCost,
            DateTimeOffset.FromUnixTimeMilliseconds(rawStart).UtcDateTime,
            LastEventUtc,
            PrimaryTotals + SidechainTotals,
            models);
    }

    private void CommitPending()
    {
        if (_pendingId == null)
            return;

        // The pending fields are reset after committing so that the properties stop adding this
        // usage a second time.
        Commit(_pendingId, _pendingTimestamp, _pendingUsage, _pendingIsSidechain);
        _pendingId = null;
        _pendingUsage = ClaudeTokenTotals.Zero;
        _pendingIsSidechain = false;
        _pendingTimestamp = null;
    }

    private void Commit(string? id, DateTime? timestamp, ClaudeTokenTotals totals, bool isSidechain)
    {
        if (isSidechain)
            _committedSidechain += totals;
        else
            _committedPrimary += totals;

        if (_recordMessages)
            _messages.Add(new ClaudeMessageUsage(id, timestamp, totals, isSidechain));
    }

    private static DateTime? ParseTimestamp(JsonElement root)
    {
        if (!root.TryGetProperty("timestamp", out var ts))
            return null;
        if (ts.ValueKind != JsonValueKind.String)
            return null;
        // AssumeUniversal reads a timestamp with no offset as UTC, so "2024-01-01T00:00:00" is not
        // shifted by the local zone.
        if (!DateTimeOffset.TryParse(ts.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }
        return parsed.UtcDateTime;
    }

    private static string? GetString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    private static long? GetLong(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.Number)
            return null;
        // Integers are tried first so that large values keep full precision instead of passing
        // through a double.
        if (value.TryGetInt64(out var n))
            return n;
        // A floating-point value within range is truncated to a whole number.
        if (value.TryGetDouble(out var d) && d >= long.MinValue && d <= long.MaxValue)
            return (long)d;
        return null;
    }
}
