using Zensavex.Domain.Dto;

namespace Zensavex.Application.Dto.StandaloneSessions;

/// <summary>
/// FolderRemains and FolderNotOwned are outcomes rather than errors, so a caller must check which
/// one it got.
/// </summary>
public enum StandaloneSessionDeleteOutcome
{
    /// <summary>
    /// Removed the session record.
    /// </summary>
    Deleted,

    /// <summary>
    /// The session was already absent, so deletion was idempotent.
    /// </summary>
    AlreadyGone,

    /// <summary>
    /// The record passed ownership verification but the live generation
    /// could not be walked down completely in the budget. The generation
    /// is moved aside under a tombstone and its cleanup continues out of
    /// band; the tree and a retry outcome are returned here rather than
    /// an error.
    /// </summary>
    FolderRemains,

    /// <summary>
    /// The record belongs to another owner identity, so the folder was
    /// not this session's own data and was left alone.
    /// </summary>
    FolderNotOwned
}
