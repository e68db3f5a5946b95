namespace Zensavex.Domain.Dto;

/// <summary>
/// One path's status in a repository's working tree (ADR-0003).
/// </summary>
/// <param name="Path">The path as Git reports it.</param>
/// <param name="OriginalPath">The old path of a rename or copy, when there is one.</param>
/// <param name="IndexStatus">What the index holds against <c>HEAD</c>.</param>
/// <param name="WorktreeStatus">What the working tree holds against the index.</param>
/// <param name="IsUntracked">Whether the path is not in the index at all.</param>
/// <param name="IsUnmerged">Whether the path is in conflict.</param>
public record WorktreeFileStatus(
    string Path,
    string OriginalPath,
    FileStatusCode IndexStatus,
    FileStatusCode WorktreeStatus,
    bool IsUntracked,
    bool IsUnmerged);
