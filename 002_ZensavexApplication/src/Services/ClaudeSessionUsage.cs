namespace Zensavex.Application.Services;

/// <summary>
/// What a worktree's latest Claude Code session transcript says about itself: the last assistant
/// turn's model and context occupancy, and, from a pass over the whole session, its token totals
/// and cost-ledger facts. Read from local files only.
/// </summary>
/// <param name="SessionId">The transcript's sessionId, or the file name stem when the records don't carry one.</param>
/// <param name="Model">The last assistant turn's model id.</param>
/// <param name="ContextTokens">The last assistant turn's prompt size (input plus cache writes and reads): what the context window holds.</param>
/// <param name="LastEventAtUtc">The newest timestamp in the transcript's tail.</param>
public sealed record ClaudeSessionUsage(
    string SessionId,
    string? Model,
    long ContextTokens,
    DateTime? LastEventAtUtc)
{
    /// <summary>The effort tier the transcript reports, when it reports one.</summary>
    public string? EffortLevel { get; init; }

    /// <summary>The Claude Code version that wrote the last assistant turn.</summary>
    public string? ClaudeVersion { get; init; }

    /// <summary>The transcript file read.</summary>
    public string? TranscriptPath { get; init; }

    /// <summary>Token totals of the main transcript and its subagent transcripts; null while none are known.</summary>
    public ClaudeSessionTokenStats? TokenStats { get; init; }

    /// <summary>The newest cost-ledger record in the transcript for this session.</summary>
    public ClaudeCostState? CostState { get; init; }

    /// <summary>The earliest event of the session, across its transcripts.</summary>
    public DateTime? FirstEventUtc { get; init; }

    /// <summary>Tokens written to the transcripts after <see cref="CostState"/>; null when unknown.</summary>
    public ClaudeTokenTotals? AppendedSinceCostState { get; init; }

    /// <summary>The first event after <see cref="CostState"/>; null when none came after it.</summary>
    public DateTime? FirstEventAfterCostStateUtc { get; init; }

    /// <summary>The session's files were not all read yet (read budget spent): the totals are partial and no cost facts are given.</summary>
    public bool LedgerPending { get; init; }
}
