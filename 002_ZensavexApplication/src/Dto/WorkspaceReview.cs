using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// One file changed in the workspace relative to its base branch.
/// </summary>
public sealed record WorkspaceReviewFile(
    string FilePath,
    // Change kind of the file (added, modified, deleted, renamed, ...).
    string Status,
    // True when git does not track the file at all.
    bool IsUntracked,
    string? OriginalPath = null);

/// <summary>
/// The work on a workspace branch relative to its base: the commit list
/// (newest first, as <see cref="ReflogEntry"/> items) and the changed files.
/// </summary>
public sealed record WorkspaceReview(
    // Display form of the compared base.
    string BaseRef,
    // Null when the base could not be resolved.
    string? MergeBaseSha,
    IReadOnlyList<ReflogEntry> Commits,
    IReadOnlyList<WorkspaceReviewFile> Files,
    // Number of files with uncommitted work at gather time.
    int UncommittedCount = 0)
{
    /// <summary>True when the base resolved to a merge base.</summary>
    public bool BaseResolved => MergeBaseSha is not null;

    /// <summary>Workspace HEAD (newest commit), or null when the range is empty.</summary>
    public Sha? HeadSha => Commits.Count > 0 ? Commits[0].Sha : null;
}
