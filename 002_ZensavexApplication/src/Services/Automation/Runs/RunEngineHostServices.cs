namespace Zensavex.Application.Services.Automation.Runs;

using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.Logging;

/// <summary>
/// Holds the collaborators one workflow run uses. Required members must be set in the initializer;
/// nullable members may stay null, so code reading them must handle their absence.
/// </summary>
public sealed record RunEngineHostServices
{
    public required IRunStore Store { get; init; }

    public required RunIndex Index { get; init; }

    public required RulesGate Rules { get; init; }

    public required CursorStore Cursors { get; init; }

    public required AutomationTriggerCatalog Triggers { get; init; }

    public required IAutomationSettings Settings { get; init; }

    public required TimeProvider Time { get; init; }

    public IIssueTrackerService? Tracker { get; init; }

    public IRunPullRequests? PullRequests { get; init; }

    public IAgentStepRunner? Agents { get; init; }

    public IAgentVerbObserver? VerbObserver { get; init; }

    public IRunWorkspace? Workspaces { get; init; }

    public IRunConversation? Conversation { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<IRunAction> Actions { get; init; } = [];

    /// <summary>
    /// Optional lookup of an action by a string key; may be null, in which case only the Actions
    /// list is available.
    /// </summary>
    public Func<string, IRunAction?>? FindAction { get; init; }

    public IReadOnlyList<IExpectationProbe> Probes { get; init; } = [];

    public IHeadlessModel? Model { get; init; }

    public IRuleEditor? RuleEditor { get; init; }

    public RunMemoryStore? Memory { get; init; }

    public RunArtifactCollector? Artifacts { get; init; }

    public RunSkillBundle? Skills { get; init; }

    public IProjectRulesStore? Habits { get; init; }

    public IWorkflowLibrary? Library { get; init; }

    /// <summary>Where a finished delivery run is recorded before it is archived; null without a server.</summary>
    public IExternalRunLedger? ExternalRuns { get; init; }

    /// <summary>The gate a delivery run's effects pass; null means the no-server gate.</summary>
    public IExternalEffectGate? ExternalEffects { get; init; }

    /// <summary>The pins a webhook trigger's test runs carry; null where the host keeps none.</summary>
    public IExternalRunPins? Pins { get; init; }

    public Func<CancellationToken, Task<string>>? Language { get; init; }

    public ILoggerFactory? Loggers { get; init; }

    /// <summary>
    /// True unless set otherwise, so a run goes to the background by default.
    /// </summary>
    public bool RunsInBackground { get; init; } = true;
}
