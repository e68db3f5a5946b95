namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Pre-scan estimate of a folder session's size & shape (plus the Git repository inside it, if any).
/// Drives the size-consent step of the mode popover and seeds the progress total.
/// </summary>
public sealed record FolderSizeEstimate(int FileCount, int DirectoryCount, int LinkCount,
    long TotalBytes, int MaxRelativePathLength, int RepositoryFileCount, long RepositoryBytes)
{
    /// <summary>An all-zero estimate (nothing on disk, or not measured).</summary>
    public static FolderSizeEstimate Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// File count & total bytes under one directory of the tree (recursive).
/// </summary>
public sealed record FolderDirectorySize(string RelativePath, int FileCount, long TotalBytes);
