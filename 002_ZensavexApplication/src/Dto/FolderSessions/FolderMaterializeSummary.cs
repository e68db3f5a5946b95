namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// What a materialization did. <c>EmptyDirectories</c> counts empty directories
/// that got *recreated*.
/// </summary>
public sealed record FolderMaterializeSummary(
    int FilesCopied,
    int LinksCreated,
    int DirectoriesCreated,
    int EmptyDirectories,
    long BytesCopied);
