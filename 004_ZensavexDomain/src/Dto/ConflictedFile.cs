using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// A conflict record with the Git file mode of each index stage; a null mode means that side has no
/// stage.
/// </summary>
public record ConflictedFile(
    string Path, ConflictKind Kind,
    string? BaseMode = null, string? OursMode = null,
    string? TheirsMode = null, string? EditingBlockedReason = null)
{
    // The stock message for a conflict the editor cannot resolve safely.
    public const string ResolveWithGitMessage =
        "This conflict cannot be edited safely. Resolve it with Git, then refresh.";

    // A conflict in a regular file has no gitlink, symlink or sparse-directory stage.
    public bool HasOnlyRegularFileStages =>
        (BaseMode is not null || OursMode is not null || TheirsMode is not null)
        && IsRegularOrAbsent(BaseMode) && IsRegularOrAbsent(OursMode)
        && IsRegularOrAbsent(TheirsMode);

    // Editable only for regular-file stages with no blocked reason.
    public bool CanEdit => HasOnlyRegularFileStages && EditingBlockedReason is null;

    /// <summary>
    /// 100644 and 100755 are the regular-file modes; any other mode, such as a symlink or gitlink,
    /// blocks editing.
    /// </summary>
    private static bool IsRegularOrAbsent(string? mode) =>
        mode is null || mode is "100644" or "100755";
}
