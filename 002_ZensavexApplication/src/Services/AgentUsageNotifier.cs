/*
 * Passes agent usage updates to subscribers: a caller builds an AgentUsageUpdate and hands it to
 * Notify, which raises UsageChanged with the notifier as sender.
 */
namespace Zensavex.Application.Services;

public sealed class AgentUsageNotifier : IAgentUsageNotifier
{
    public event EventHandler<AgentUsageUpdate>? UsageChanged;

    /// <summary>
    /// With no subscribers this does nothing; handlers run synchronously on the caller's thread, so
    /// their exceptions reach the caller.
    /// </summary>
    public void Notify(AgentUsageUpdate e) => UsageChanged?.Invoke(this, e);
}

/// <summary>
/// Only Cwd must be given; every other field is null unless set.
/// </summary>
public sealed record AgentUsageUpdate(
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
