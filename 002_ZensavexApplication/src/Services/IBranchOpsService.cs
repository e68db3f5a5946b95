using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Merges, rebases, cherry-picks and reverts in a worktree, and reports an in-progress operation.
/// </summary>
public interface IBranchOpsService
{
	/// <summary>
	/// The merge message is passed explicitly; MergeMode chooses how the merge is made.
	/// </summary>
	Task MergeAsync(
		Guid worktreeId,
		string sourceRef,
		MergeMode mode,
		string message,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// RebaseOptions carries the rebase settings apart from the onto ref.
	/// </summary>
	Task RebaseAsync(
		Guid worktreeId,
		string ontoRef,
		RebaseOptions options,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// When noCommit is true the picked changes are applied without creating commits.
	/// </summary>
	Task CherryPickAsync(
		Guid worktreeId,
		IReadOnlyList<string> shas,
		bool noCommit,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// When noCommit is true the reverts are applied without creating commits.
	/// </summary>
	Task RevertAsync(
		Guid worktreeId,
		IReadOnlyList<string> shas,
		bool noCommit,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reports whether an operation is in progress, so callers can pick continue or abort.
	/// </summary>
	Task<MergeState> GetMergeStateAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
