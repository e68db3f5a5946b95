namespace Zensavex.Domain.Dto;

/// <summary>
/// A relay's repositories, noticed without being asked (ADR-0003).
/// </summary>
/// <param name="BranchName">The checked-out branch, or <c>(detached)</c>.</param>
/// <param name="Upstream">The branch it tracks, when it tracks one.</param>
/// <param name="HasUpstream">Whether <paramref name="Upstream"/> is set.</param>
/// <param name="AheadCount">How far this branch is ahead of its upstream.</param>
/// <param name="BehindCount">How far this branch is behind its upstream.</param>
/// <param name="IsDirty">Whether the working tree holds changes the branch does not.</param>
/// <param name="ChangedFileCount">How many paths are in those changes.</param>
/// <param name="HasConflicts">Whether the branch is mid-merge or mid-rebase.</param>
/// <param name="ConflictedFileCount">How many paths are in conflict.</param>
public sealed record WorktreeHealth(
    string BranchName,
    string Upstream,
    bool HasUpstream,
    int AheadCount,
    int BehindCount,
    bool IsDirty,
    int ChangedFileCount,
    bool HasConflicts,
    int ConflictedFileCount);
