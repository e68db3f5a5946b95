/*
 * Contract for running a git bisect session in one worktree. Callers start it, mark commits good,
 * bad or skipped, read its status, and reset it. Every call except reset returns a BisectStatus.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitBisect
{
    Task<BisectStatus> BisectStartAsync(string worktreePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Good and bad take an optional sha, but skip takes none.
    /// </summary>
    Task<BisectStatus> BisectGoodAsync(string worktreePath, string? sha = null, CancellationToken cancellationToken = default);
    Task<BisectStatus> BisectBadAsync(string worktreePath, string? sha = null, CancellationToken cancellationToken = default);
    Task<BisectStatus> BisectSkipAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task BisectResetAsync(string worktreePath, CancellationToken cancellationToken = default);
    Task<BisectStatus> GetBisectStatusAsync(string worktreePath, CancellationToken cancellationToken = default);
}
