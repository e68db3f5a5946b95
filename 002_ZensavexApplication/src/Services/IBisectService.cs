using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Runs a bisect session in a worktree and reports where it stands after each step.
/// </summary>
public interface IBisectService
{
	/// <summary>
	/// Every call but ResetAsync returns the session's position after that step.
	/// </summary>
	Task<BisectStatus> StartAsync(Guid worktreeId, CancellationToken cancellationToken = default);

	/// <summary>Marks <paramref name="sha"/>, or the current commit when none is given, as good.</summary>
	Task<BisectStatus> GoodAsync(Guid worktreeId, string? sha = null, CancellationToken cancellationToken = default);

	/// <summary>Marks <paramref name="sha"/>, or the current commit when none is given, as bad.</summary>
	Task<BisectStatus> BadAsync(Guid worktreeId, string? sha = null, CancellationToken cancellationToken = default);

	/// <summary>
	/// Skips the current commit, for one that cannot be tested as good or bad.
	/// </summary>
	Task<BisectStatus> SkipAsync(Guid worktreeId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns no status because it ends the bisect session.
	/// </summary>
	Task ResetAsync(Guid worktreeId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Reads the position without marking anything.
	/// </summary>
	Task<BisectStatus> GetStatusAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
