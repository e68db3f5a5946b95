using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Composes one Claude session's token ledger from its main transcript's accumulator and the
/// messages of its subagent transcripts, for <see cref="ClaudeSessionInspector"/>. A subagent
/// message the main transcript already carries (as a sidechain line) is counted once.
/// </summary>
internal static class ClaudeSessionLedger
{
    /// <summary>The composed totals and the cost-ledger facts that go with them.</summary>
    /// <param name="Main">The main agent's own turns.</param>
    /// <param name="Subagents">The sidechain turns and every subagent file's turns.</param>
    /// <param name="CostState">The main transcript's newest cost record for this session.</param>
    /// <param name="EarliestEventUtc">The earliest event across the session's files.</param>
    /// <param name="AppendedSinceCostState">Tokens written after the cost record; null without a record or when unknown.</param>
    /// <param name="FirstEventAfterCostStateUtc">The first event after the cost record.</param>
    internal sealed record Composed(
        ClaudeTokenTotals Main,
        ClaudeTokenTotals Subagents,
        ClaudeCostState? CostState,
        DateTime? EarliestEventUtc,
        ClaudeTokenTotals? AppendedSinceCostState,
        DateTime? FirstEventAfterCostStateUtc);

    public static Composed Compose(
        string sessionId,
        ClaudeUsageAccumulator main,
        IEnumerable<IEnumerable<ClaudeMessageUsage>> subagents)
    {
        var seen = new HashSet<string>(main.MessageIds, StringComparer.Ordinal);
        var subagentTotals = main.SidechainTotals;
        var earliest = main.EarliestEventUtc;
        var extra = new List<ClaudeMessageUsage>();
        foreach (var file in subagents)
        {
            foreach (var message in file)
            {
                // A message with an id is counted once across all files; one without can't be matched.
                if (message.Id is { } id && !seen.Add(id)) continue;
                subagentTotals += message.Usage;
                extra.Add(message);
                if (message.TimestampUtc is { } at && (earliest is null || at < earliest))
                    earliest = at;
            }
        }

        // A record for another session (one the transcript was forked or resumed from) prices
        // something else.
        var record = main.CostState is { } state && string.Equals(state.SessionId, sessionId, StringComparison.Ordinal)
            ? state
            : null;
        if (record is null)
            return new Composed(main.PrimaryTotals, subagentTotals, null, earliest, null, null);

        // Appended since the record: the main transcript's growth past its total at the record,
        // and the subagent files' turns after the record's boundary (an undated one can't be
        // placed, so the amount is unknown).
        var mainNow = main.PrimaryTotals + main.SidechainTotals;
        ClaudeTokenTotals? appended = Minus(mainNow, record.TranscriptTokens);
        var firstAfter = main.FirstEventAfterCostStateUtc;
        foreach (var message in extra)
        {
            if (message.TimestampUtc is not { } at)
            {
                appended = null;
                continue;
            }
            if (record.LastEventBeforeUtc is { } boundary && at <= boundary) continue;
            if (appended is { } sum) appended = sum + message.Usage;
            if (firstAfter is null || at < firstAfter) firstAfter = at;
        }

        return new Composed(main.PrimaryTotals, subagentTotals, record, earliest, appended, firstAfter);
    }

    /// <summary>The difference, or null when the transcript now holds less than it did (rewritten).</summary>
    private static ClaudeTokenTotals? Minus(ClaudeTokenTotals now, ClaudeTokenTotals then)
    {
        if (!now.Dominates(then)) return null;
        return new ClaudeTokenTotals(
            now.InputTokens - then.InputTokens,
            now.OutputTokens - then.OutputTokens,
            now.CacheCreationTokens - then.CacheCreationTokens,
            now.CacheReadTokens - then.CacheReadTokens);
    }
}
