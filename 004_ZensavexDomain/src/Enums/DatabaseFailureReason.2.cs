namespace Zensavex.Domain.Enums;

/// <summary>
/// What kind of problem the database has. The user sees the same recovery options either way, but the logs and the
/// diagnostics need to know which to investigate.
/// </summary>
public enum DatabaseFailureReason
{
    /// <summary>
    /// Unknown is zero, so an unclassified failure never passes for a specific one. Any code that
    /// reports Corrupt must have actually opened the file, which separates it from Unreadable.
    /// </summary>
    Unknown = 0,

    /// <summary>Another process holds it. Zensavex's own second instance ordinarily, or anything else touching zensavex-host.sqlite.</summary>
    Locked = 1,

    /// <summary>Zensavex could not open it at all — permissions, a locked-down folder, a missing disk. Distinct from Corrupt, which means it opened and did not make sense.</summary>
    Unreadable = 2,

    /// <summary>Opened, but the file is not a database Zensavex can use. Carries the exact SQLite error — residual product text, not UI copy.</summary>
    Corrupt = 3,

    /// <summary>
    /// Neither of the above, and it stopped happening. The await that did this is cancellable, but the engine call running
    /// underneath it is not, so a timeout does not bound how long the file was actually held.
    /// </summary>
    TimedOut = 4,
}
