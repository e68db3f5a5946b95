namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A snapshot of an in-flight shortcut creation, observed by the UI while the request
/// waits on an agent.
/// </summary>
/// <param name="Stage">Where the reading currently is.</param>
/// <param name="Since">When the current stage began.</param>
/// <param name="Analyzer">Which engine is driving.</param>
/// <param name="History">The size of the evidence the reading is based on.</param>
public sealed record SetupProgress(
    SetupProgressStage Stage,
    DateTimeOffset Since,
    SetupAnalyzer Analyzer,
    HistoryDigestFacts History)
{
    /// <summary>
    /// A human label for the reasoning effort of the work in progress. <see langword="null"/>
    /// when no label is known.
    /// </summary>
    public string? EffortLabel { get; init; }
}
