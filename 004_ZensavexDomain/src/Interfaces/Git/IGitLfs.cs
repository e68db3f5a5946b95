/*
 * Contract for Git LFS: checking whether LFS is available at all (no path needed), listing a
 * repo's tracked patterns, adding a pattern in a worktree, and listing LFS files.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitLfs
{
    Task<bool> IsLfsAvailableAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetLfsTrackedPatternsAsync(string repoPath, CancellationToken cancellationToken = default);
    Task TrackLfsPatternAsync(string worktreePath, string pattern, CancellationToken cancellationToken = default);
    /// <summary>Files currently tracked by LFS filters (<c>git lfs ls-files --long</c>).</summary>
    Task<IReadOnlyList<LfsTrackedFile>> ListLfsFilesAsync(string worktreePath, CancellationToken cancellationToken = default);
}
