namespace Zensavex.Application.Services;

/// <summary>Metadata for a title-generation CLI harness adapter.</summary>
public sealed record AgentTitleGeneratorInfo(string HarnessKind, string DisplayName, string CliPath);

/// <summary>Reference to a local agent-harness session record.</summary>
public sealed record AgentSessionRef(
    string HarnessKind,
    string SessionId,
    DateTime LastActivityUtc,
    string? StorePath = null);

/// <summary>Latest and chronologically earliest observed values for one setting.</summary>
public sealed record ObservedSetting(string? First, string? Latest)
{
    /// <summary>
    /// Shared instance with both values null, meaning the setting was never observed; records
    /// compare by value, so any null/null instance equals it.
    /// </summary>
    public static ObservedSetting None { get; } = new(First: null, Latest: null);
}

/// <summary>Settings observed in one session's recorded configuration context.</summary>
public sealed record AgentSessionState(
    ObservedSetting Model,
    ObservedSetting Effort,
    ObservedSetting Mode,
    ObservedSetting Sandbox,
    ObservedSetting Approval,
    ObservedSetting Reviewer)
{
    /// <summary>
    /// Every setting starts as ObservedSetting.None, so a session with no recorded configuration
    /// reports nothing rather than empty strings.
    /// </summary>
    public static AgentSessionState Empty { get; } = new(
        ObservedSetting.None,
        ObservedSetting.None,
        ObservedSetting.None,
        ObservedSetting.None,
        ObservedSetting.None,
        ObservedSetting.None);
}

/// <summary>Sessions attributed to one local date.</summary>
public sealed record AgentSessionDaily(DateOnly LocalDate, int Sessions);

/// <summary>Session-count summary for a usage period.</summary>
public sealed record AiUsagePeriodSummary(
    int Sessions,
    ClaudeTokenTotals Tokens,
    TimeSpan? ObservedTime,
    double? ReportedCostUsd,
    int ExactSessions = 0,
    int CostSessions = 0)
{
    /// <summary>
    /// Counts start at zero, while time and cost start as null rather than zero, so an empty period
    /// reads as "not observed" instead of "observed as nothing"; ExactSessions and CostSessions
    /// take their zero defaults.
    /// </summary>
    public static readonly AiUsagePeriodSummary Empty = new(
        Sessions: 0,
        Tokens: ClaudeTokenTotals.Zero,
        ObservedTime: null,
        ReportedCostUsd: null);
}
