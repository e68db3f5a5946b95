namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The outcome of an agent turn.
/// </summary>
public enum AgentTurnOutcome
{
    /// <summary>
    /// "terminal.status.completed".
    /// </summary>
    Finished,

    /// <summary>
    /// "terminal.status.question".
    /// </summary>
    AskedQuestion,

    /// <summary>
    /// "terminal.status.completed_with_gap".
    /// </summary>
    EndedWithoutResult,

    /// <summary>
    /// "terminal.status.permission_denied".
    /// </summary>
    PermissionDenied,

    /// <summary>
    /// "terminal.status.failed" — the harness concluded but not successfully.
    /// </summary>
    Failed,

    /// <summary>
    /// "terminal.status.timeout".
    /// </summary>
    Timeout,

    /// <summary>
    /// "terminal.status.idle_timeout" — the harness went quiet mid-work.
    /// </summary>
    IdleTimeout,

    /// <summary>
    /// "terminal.status.interrupted".
    /// </summary>
    Interrupted,
}
