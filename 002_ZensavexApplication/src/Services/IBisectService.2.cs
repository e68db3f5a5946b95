using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// <c>git bisect</c> orchestration against a worktree. State lives in the
/// worktree's <c>.git/BISECT_*</c> files; this is a thin wrapper.
/// </summary>
public interface IBisectService
{
    /// <summary>
    /// Each call returns fresh status read from git's bisect state files, so nothing is cached
    /// between calls.
    /// </summary>
    Task<BisectStatus> StartAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null sha marks the currently checked-out commit.
    /// </summary>
    Task<BisectStatus> GoodAsync(Guid worktreeId, string? sha = null, CancellationToken cancellationToken = default);
    Task<BisectStatus> BadAsync(Guid worktreeId, string? sha = null, CancellationToken cancellationToken = default);
    Task<BisectStatus> SkipAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns nothing because after reset there is no bisect in progress to report.
    /// </summary>
    Task ResetAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<BisectStatus> GetStatusAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
