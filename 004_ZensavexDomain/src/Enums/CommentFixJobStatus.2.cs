namespace Zensavex.Domain.Enums;

/// <summary>
/// Numbering starts at 1, so a zero status is never a valid job state. Completed, Failed and
/// Cancelled are terminal; only Queued and Running count as active.
/// </summary>
public enum CommentFixJobStatus
{
    /// <summary>Accepted and waiting for the durable worker.</summary>
    Queued = 1,

    /// <summary>Reserved by the worker and currently executing.</summary>
    Running = 2,

    /// <summary>Durable Zensavex committed a result and any requested ledger updates.</summary>
    Completed = 3,

    /// <summary>A bounded safe error was recorded without storing raw exceptions or secrets.</summary>
    Failed = 4,

    /// <summary>Requested stop durably won before dispatch or completion could commit.</summary>
    Cancelled = 5,
}
