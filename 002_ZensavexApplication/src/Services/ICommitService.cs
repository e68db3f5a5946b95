namespace Zensavex.Application.Services;

/// <summary>
/// Creates commits against a managed worktree branch.
/// </summary>
public interface ICommitService
{
	/// <summary>
	/// Commits the staged changes. Supports no_changes_recorded and no_author_identity.
	/// </summary>
	Task CommitAsync(
		Guid worktreeId,
		string message,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Stages every tracked and untracked change first. Returns whether a commit was created, false when there were no changes to commit.
	/// Supports no_author_identity.
	/// </summary>
	Task<bool> CommitAllAsync(
		Guid worktreeId,
		string message,
		CancellationToken cancellationToken = default);

	/// <summary>Amends HEAD. Supports no_changes_recorded and no_author_identity.</summary>
	Task AmendCommitAsync(
		Guid worktreeId,
		string message,
		CancellationToken cancellationToken = default);

	/// <summary>Undoes the last commit.</summary>
	Task UndoLastCommitAsync(
		Guid worktreeId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reads HEAD's message, for example to prefill an amend.
	/// </summary>
	Task<string> GetLastCommitMessageAsync(
		Guid worktreeId,
		CancellationToken cancellationToken = default);
}
