using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Git LFS operations. Patterns are read per repository but tracked through a worktree, because the
/// write edits that worktree's .gitattributes.
/// </summary>
public interface ILfsService
{
    /// <summary>True when <c>git-lfs</c> is available.</summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>Tracked glob patterns, independent of any single worktree.</summary>
    Task<IReadOnlyList<string>> GetTrackedPatternsAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>Adds <paramref name="pattern"/> to <c>.gitattributes</c>.</summary>
    Task TrackPatternAsync(Guid worktreeId, string pattern, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the LFS-tracked files as seen from one worktree.
    /// </summary>
    Task<IReadOnlyList<LfsTrackedFile>> ListFilesAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
