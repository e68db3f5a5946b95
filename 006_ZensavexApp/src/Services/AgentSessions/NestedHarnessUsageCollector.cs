using Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>What nested agent sessions of one harness kind have spent, in aggregate: per-run breakdown, the
/// summed total, and the freshest rate-limit snapshot among the runs that reported one.</summary>
public sealed record NestedHarnessUsage(
    string HarnessKind,
    IReadOnlyList<HarnessSessionUsage> Runs,
    ClaudeTokenTotals Total,
    long ReasoningTokens,
    IReadOnlyList<HarnessRateWindow> RateLimits,
    DateTime? RateLimitsAtUtc)
{
    /// <summary>
    /// Records compare list members by reference, so this compares the run and rate-limit lists
    /// element by element instead, and two collects that read the same figures count as equal.
    /// </summary>
    public bool Equals(NestedHarnessUsage? other)
    {
        return other is not null
               && HarnessKind == other.HarnessKind
               && Runs.SequenceEqual(other.Runs)
               && Total == other.Total
               && ReasoningTokens == other.ReasoningTokens
               && RateLimits.SequenceEqual(other.RateLimits)
               && RateLimitsAtUtc == other.RateLimitsAtUtc;
    }

    /// <summary>
    /// Hashes the run count rather than the runs, which stays consistent with Equals because equal
    /// sequences always have equal counts.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(HarnessKind, Runs.Count, Total, ReasoningTokens, RateLimitsAtUtc);
    }
}

/// <summary>Pulls tokens out of nested agent sessions' own logs through a <see cref="IHarnessSessionUsageReader"/>.
/// An agent orchestrating harnesses underneath it would otherwise never show that usage, since no top-level run
/// of the harness stands behind it.
///
/// Each session's transcript is read on its own and the total is summed afresh on every collect.</summary>
public sealed class NestedHarnessUsageCollector
{
    /// <summary>Longest gap since a session was last seen for its transcript to be treated as still in use and
    /// re-read; past this it is read again only when its stamp has moved.</summary>
    internal static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(2);

    /// <summary>How often a session whose read came back pending or empty is tried again.</summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>Cap on sessions aggregated, so one agent cannot run up an unbounded number of transcript reads.</summary>
    internal const int MaxNestedRuns = 16;

    private const int MaxMemos = 256;

    private readonly Dictionary<string, Memo> _memos =
        new(StringComparer.Ordinal);

    /// <summary>Returns the kind's aggregated nested usage, or null when no nested session of that kind is known
    /// (or all of them read as pending), in which case the caller should show whatever the harness itself reported.</summary>
    public async Task<NestedHarnessUsage?> CollectAsync(
        IHarnessSessionUsageReader reader,
        string worktreePath,
        IReadOnlyList<NestedAgentSession> sessions,
        DateTime nowUtc)
    {
        var runs = new List<HarnessSessionUsage>();

        // Only the most recently seen sessions of this kind are kept, so with more than sixteen
        // the oldest drop out of the total first.
        foreach (var session in sessions
                     .Where(s => string.Equals(s.AgentKind, reader.HarnessKind, StringComparison.Ordinal))
                     .OrderByDescending(s => s.LastSeenUtc)
                     .Take(MaxNestedRuns)
                     .ToList())
        {
            HarnessSessionUsage? usage;
            if (_memos.TryGetValue(session.SessionId, out var memo) && !NeedsRead(session, memo, nowUtc))
            {
                usage = memo.Usage;
            }
            else
            {
                // Pending and null results are memoized too, so NeedsRead can hold their retry to
                // once per RetryInterval instead of every collect.
                usage = await reader.ReadAsync(
                    new HarnessUsageQuery(worktreePath, session.SessionId, session.TranscriptPath, null),
                    default);
                // An id that is already present only overwrites its entry, so the map never grows
                // past MaxMemos and is never cleared for a refresh.
                if (_memos.Count >= MaxMemos && !_memos.ContainsKey(session.SessionId))
                {
                    // The memo map would otherwise keep an entry per session id ever seen. Dropping the lot is
                    // fine, since each entry is a re-derivable read.
                    _memos.Clear();
                }

                _memos[session.SessionId] = new Memo(usage, nowUtc);
            }

            // Pending reads are left out of the sum, so a session still being written adds nothing
            // rather than a partial figure.
            if (usage is not null && !usage.Pending)
            {
                runs.Add(usage);
            }
        }

        if (runs.Count == 0)
        {
            return null;
        }

        var total = ClaudeTokenTotals.Zero;
        long reasoning = 0;
        HarnessSessionUsage? freshest = null;
        foreach (var usage in runs)
        {
            total += usage.Total;
            reasoning += usage.ReasoningTokens;
            // Only runs that reported windows and a capture time compete; among those the latest
            // capture wins, and on a tie the earlier run in newest-seen order stays.
            if (usage is
                {
                    RateLimits: { Count: > 0 },
                    RateLimitsAtUtc: { } capturedAt
                } && (freshest?.RateLimitsAtUtc is not { } best || capturedAt > best))
            {
                freshest = usage;
            }
        }

        return new NestedHarnessUsage(
            reader.HarnessKind,
            runs,
            total,
            reasoning,
            freshest?.RateLimits ?? Array.Empty<HarnessRateWindow>(),
            freshest?.RateLimitsAtUtc);
    }

    /// <summary>Drop all memos, so the next collect re-reads every nested session from scratch.</summary>
    public void Clear()
    {
        _memos.Clear();
    }

    /// <summary>A session is re-read while it is active or when it has been seen since the last read. A read that
    /// came back pending or empty is also re-read once <see cref="RetryInterval"/> has passed since it was taken.</summary>
    private static bool NeedsRead(NestedAgentSession session, Memo memo, DateTime nowUtc)
    {
        // The second test catches a session seen again after the read was taken, even when it was
        // last seen outside the active window.
        if (nowUtc - session.LastSeenUtc < ActiveWindow || session.LastSeenUtc > memo.ReadAtUtc)
        {
            return true;
        }

        // A completed read of an idle session is reused indefinitely; only null or pending results
        // are retried.
        return memo.Usage is null or { Pending: true } && nowUtc - memo.ReadAtUtc >= RetryInterval;
    }

    /// <summary>What a transcript read produced and when, so the next collect can tell whether the transcript
    /// has moved since rather than opening it again.</summary>
    private sealed record Memo(HarnessSessionUsage? Usage, DateTime ReadAtUtc);
}
