/*
 * Immutable, value-compared bundle of status values in which only Cwd is required; every other
 * field defaults to null, so a caller may omit any of them.
 */
namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Nullable fields let null mean not supplied, apart from zero or false.
/// </summary>
public sealed record IpcStatuslineParams(
    string Cwd,
    string? SessionId = null,
    string? TranscriptPath = null,
    string? ModelId = null,
    string? ModelDisplayName = null,
    long? ContextTotalInputTokens = null,
    long? ContextWindowSize = null,
    double? ContextUsedPct = null,
    bool? Exceeds200k = null,
    string? EffortLevel = null,
    double? CostUsd = null,
    string? Version = null,
    double? FiveHourUsedPct = null,
    DateTimeOffset? FiveHourResetsAt = null,
    double? SevenDayUsedPct = null,
    DateTimeOffset? SevenDayResetsAt = null,
    string? TabId = null);
