using Sharp.Git.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// One path's working-tree state: its index and working-tree status codes, plus whether it is untracked or unmerged.
/// </summary>
public record WorktreeFileStatus(
    string Path,
    string? OriginalPath,
    FileStatusCode IndexStatus,
    FileStatusCode WorktreeStatus,
    bool IsUntracked,
    bool IsUnmerged);
