namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One execution step's lifecycle status.
/// </summary>
public enum ExecutionStatus
{
    /// <summary>
    /// "pending".
    /// </summary>
    Pending,

    /// <summary>
    /// "running".
    /// </summary>
    Running,

    /// <summary>
    /// "waiting".
    /// </summary>
    Waiting,

    /// <summary>
    /// "needs_answer".
    /// </summary>
    NeedsAnswer,

    /// <summary>
    /// "handed_off".
    /// </summary>
    HandedOff,

    /// <summary>
    /// "succeeded".
    /// </summary>
    Succeeded,

    /// <summary>
    /// "failed".
    /// </summary>
    Failed,

    /// <summary>
    /// "skipped".
    /// </summary>
    Skipped,

    /// <summary>
    /// "cancelled".
    /// </summary>
    Cancelled,
}
