namespace Zensavex.Application.Services;

/// <summary>One assistant message's usage in a Claude transcript.</summary>
/// <param name="Id">The message id; null when the line carried none.</param>
/// <param name="TimestampUtc">The message's latest timestamped line.</param>
/// <param name="Usage">Its tokens.</param>
/// <param name="IsSidechain">A subagent (sidechain) turn.</param>
public sealed record ClaudeMessageUsage(
    string? Id,
    DateTime? TimestampUtc,
    ClaudeTokenTotals Usage,
    bool IsSidechain);
