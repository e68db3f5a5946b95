using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// The normalized usage of ONE harness session: one row per harness × session, kept current
/// by <see cref="HarnessUsageScreenService"/>'s persist loop so every consuming screen reads
/// the same numbers instead of re-parsing the session log.
///
/// Token semantics: <see cref="Main"/> and <see cref="Subagents"/> are TOTAL tokens
/// (<c>input + cacheRead + cacheCreation + output</c>), deduplicated by event id / message
/// id. Every analytics consumer (Donut "Live" mode, Ledger, Pace, breakdown) sees the same
/// numbers computed once here (DES D23-2). The Claude subscription <em>usage bar</em> is a
/// different measure — output-weighted mains + 20% Opus subagents — and that lives in
/// <see cref="UsageBarMath"/>, computed at the read path from the same totals.
///
/// <see cref="ReasoningTokens"/> is informational and is NOT counted toward
/// <see cref="Total"/> for either harness — reasoning for Claude lives inside the output
/// number, and Codex <c>last_token_usage</c> includes reasoning; summing it would double
/// count.
///
/// <see cref="Pending"/> marks a freshly discovered session file that has not yet been
/// ingested: the credentials + activity over-fetch in
/// <see cref="HarnessUsageScreenService"/> makes recently-modified files visible long
/// before their total_token_usage event is flushed into the log, so a genuinely new
/// session can surface as a zero-token placeholder up to ~15 minutes before it is real.
/// Surfaces render Pending rows distinctly and exclude them from totals (DES D23-7).
/// </summary>
public sealed record HarnessSessionUsage(
    string HarnessKind,
    string SessionId,
    string SourcePath,
    string Model,
    string EffortLevel,
    long? ContextTokens,
    long? ContextWindow,
    ClaudeTokenTotals Main,
    ClaudeTokenTotals Subagents,
    int SubagentCount,
    long ReasoningTokens,
    double? CostUsd,
    bool CostComplete,
    IReadOnlyList<HarnessRateWindow> RateLimits,
    DateTime? RateLimitsAtUtc,
    DateTime? FirstEventUtc,
    DateTime? LastEventUtc,
    bool Pending = false)
{
    /// <summary>
    /// Sums main and subagent totals, so any Pending placeholder still carries its own zero totals
    /// here; callers exclude Pending rows from aggregates themselves.
    /// </summary>
    public ClaudeTokenTotals Total => Main + Subagents;

    /// <summary>
    /// Record equality would compare RateLimits by reference, so two reads of identical windows
    /// would look unequal; SequenceEqual compares element by element instead.
    /// </summary>
    public bool Equals(HarnessSessionUsage? other) =>
        other is not null
        && HarnessKind == other.HarnessKind
        && SessionId == other.SessionId
        && SourcePath == other.SourcePath
        && Model == other.Model
        && EffortLevel == other.EffortLevel
        && Nullable.Equals(ContextTokens, other.ContextTokens)
        && Nullable.Equals(ContextWindow, other.ContextWindow)
        && Main == other.Main
        && Subagents == other.Subagents
        && SubagentCount == other.SubagentCount
        && ReasoningTokens == other.ReasoningTokens
        && Nullable.Equals(CostUsd, other.CostUsd)
        && CostComplete == other.CostComplete
        && RateLimits.SequenceEqual(other.RateLimits)
        && Nullable.Equals(RateLimitsAtUtc, other.RateLimitsAtUtc)
        && Nullable.Equals(FirstEventUtc, other.FirstEventUtc)
        && Nullable.Equals(LastEventUtc, other.LastEventUtc)
        && Pending == other.Pending;

    /// <summary>
    /// Hashes only a subset of the fields Equals checks, which keeps equal values hashing equal.
    /// RateLimits contributes only its Count, so lists with the same contents always agree.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(HarnessKind);
        hash.Add(SessionId);
        hash.Add(Model);
        hash.Add(ContextTokens);
        hash.Add(Main);
        hash.Add(Subagents);
        hash.Add(LastEventUtc);
        hash.Add(RateLimits.Count);
        return hash.ToHashCode();
    }
}
