using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface ILfsService
{
    // True when the git-lfs CLI is on PATH and the filter is installed. Callers
    // (the New Worktree dialog, the LFS Files panel) gate their LFS-specific UI
    // on this and fall back to a plain checkout when it is false.
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Patterns are read in the given worktree, where tracking and listing below run too.
    /// </summary>
    Task<IReadOnlyList<string>> GetTrackedPatternsAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes the pattern in the given worktree, so other worktrees see it only once that change
    /// reaches them.
    /// </summary>
    Task TrackPatternAsync(Guid worktreeId, string pattern, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists files in this worktree's checkout.
    /// </summary>
    Task<IReadOnlyList<LfsTrackedFile>> ListFilesAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
