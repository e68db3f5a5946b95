namespace Zensavex.Application.Services;

/// <summary>
/// A <c>cost-state</c> record Claude Code writes into its transcript: the exact tokens and cost of
/// the process's session so far, by model.
/// </summary>
/// <param name="SessionId">The session the record prices.</param>
/// <param name="Tokens">Exact tokens, summed over every model.</param>
/// <param name="CostUsd">Exact cost; null when a model's cost is unknown.</param>
/// <param name="HasUnknownModelCost">A model without a known price took part.</param>
/// <param name="StartedAtUtc">When the priced process started.</param>
/// <param name="LastEventBeforeUtc">The last transcript event before the record (its append boundary).</param>
/// <param name="TranscriptTokens">What the transcript itself totalled when the record was written.</param>
/// <param name="Models">The models the record prices.</param>
public sealed record ClaudeCostState(
    string SessionId,
    ClaudeTokenTotals Tokens,
    double? CostUsd,
    bool HasUnknownModelCost,
    DateTime StartedAtUtc,
    DateTime? LastEventBeforeUtc,
    ClaudeTokenTotals TranscriptTokens,
    IReadOnlyList<string> Models)
{
    /// <summary>
    /// Whether the record prices the whole session: its process started no later than the
    /// session's first event. A resumed session's record starts later and prices only the
    /// resumed part; an unknown first event proves nothing.
    /// </summary>
    public bool CoversSession(DateTime? earliestEventUtc) =>
        earliestEventUtc is { } first && StartedAtUtc <= first;
}
