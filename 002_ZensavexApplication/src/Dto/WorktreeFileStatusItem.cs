using Zensavex.Domain.Dto;

namespace Zensavex.Application.Dto;

/// <summary>One path from <c>git status</c>. The staged (index) and unstaged (worktree)
/// states are kept separately.</summary>
public record WorktreeFileStatusItem(
    string Path,
    string? OriginalPath,
    FileStatusCode IndexStatus,
    FileStatusCode WorktreeStatus,
    bool IsUntracked,
    bool IsUnmerged,
    bool IsStaged,
    bool HasUnstagedChanges);
