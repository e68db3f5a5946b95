namespace Zensavex.Application.Services.Automation.Setup;

// The durable loop's phases (reference: workflows, Automation Setup Behavior). Two orthogonal
// facts — gathering vs proposing, busy vs not — packed into one closed set: an interruption
// reloads into a step the loop already understands, while the hidden busy bit still
// refuses a second start and a save.
public enum SetupPhase
{
    /// <summary>
    /// A reload lands in one of these, so each must be resumable on its own.
    /// </summary>
    Idle,
    Analyzing,
    Asking,
    NeedsConnection,
    Proposing,
    Refining,
    Confirming,
    Saved,
    /// <summary>
    /// The entry phases of the manual and template setup paths.
    /// </summary>
    ManualDescription,
    TemplatePicking,
    /// <summary>
    /// The steps the session's pieces name besides the ones above: the interview before a first
    /// draft, its revision, the history check and discovery, the connection step, the template's
    /// composing and naming, the advice on a finished draft and the save.
    /// </summary>
    Interviewing,
    Adjusting,
    HistoryThin,
    Discovery,
    Integration,
    Connecting,
    Composing,
    Naming,
    Advice,
    Check,
    Saving,
    /// <summary>
    /// Failed ends the loop; a new start is needed to go on.
    /// </summary>
    Failed,
}
