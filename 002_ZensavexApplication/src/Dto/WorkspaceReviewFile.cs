#nullable enable
namespace Zensavex.Application.Dto;

/// <summary>A file changed on a workspace branch, as seen by the review diff.</summary>
/// <param name="FilePath">Repository-relative path of the changed file.</param>
/// <param name="Status">How the file changed on the branch.</param>
/// <param name="IsUntracked">Whether the file is new and not yet tracked by git.</param>
/// <param name="OriginalPath">For renames, the path before the change; otherwise <c>null</c>.</param>
public sealed record WorkspaceReviewFile(
    string FilePath,
    string Status,
    bool IsUntracked,
    string? OriginalPath = null);
