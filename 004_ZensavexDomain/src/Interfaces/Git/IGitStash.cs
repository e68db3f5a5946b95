/*
 * Contract for git stash work: listing, pushing, applying, popping, dropping and diffing entries.
 * Each entry is named by a stashRef string.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitStash
{
    Task<IReadOnlyList<StashEntry>> ListStashesAsync(string repoPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the whole-tree push has a keepIndex flag; the path-limited push takes includeUntracked
    /// but not keepIndex.
    /// </summary>
    Task StashPushAsync(string worktreePath, string message, bool includeUntracked, bool keepIndex, CancellationToken cancellationToken = default);
    /// <summary>Stash specific working-tree paths (tracked or untracked) and revert only those — the rest of the working tree is left untouched.</summary>
    Task StashPushPathsAsync(string worktreePath, IReadOnlyList<string> paths, string message, bool includeUntracked, CancellationToken cancellationToken = default);
    Task StashApplyAsync(string worktreePath, string stashRef, CancellationToken cancellationToken = default);
    Task StashPopAsync(string worktreePath, string stashRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Listing, dropping and diffing take a repoPath, while push, apply and pop take a
    /// worktreePath.
    /// </summary>
    Task StashDropAsync(string repoPath, string stashRef, CancellationToken cancellationToken = default);
    Task<string> GetStashDiffAsync(string repoPath, string stashRef, CancellationToken cancellationToken = default);
}
