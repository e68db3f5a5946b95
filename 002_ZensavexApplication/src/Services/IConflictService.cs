using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Loads a worktree's conflicts, reads a stage's file contents, writes a resolved file, and continues or aborts the in-progress operation.
/// </summary>
public interface IConflictService
{
	/// <summary>Loads the conflicts. Supports open_database_failed.</summary>
	Task<ConflictSnapshot> LoadAsync(Guid worktreeId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Reads one stage's file contents. A missing stage is a normal state and returns null rather than failing.
	/// Supports no_checkout, open_database_failed, git_failed.
	/// </summary>
	Task<string?> GetStageAsync(
		Guid worktreeId,
		string relativePath,
		ConflictStage stage,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reads a conflicted file from its Git-normalized path in the worktree. Null means no such file exists.
	/// Supports no_checkout, not_found, too_large, open_database_failed, git_failed, file_access_denied.
	/// </summary>
	Task<string?> ReadWorkingFileAsync(
		Guid worktreeId,
		string relativePath,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Writes resolved contents to a conflicted file and stages it, marking that file resolved. Supports no_checkout,
	/// not_found, path_outside, too_large, open_database_failed, git_failed, file_access_denied.
	/// </summary>
	Task WriteResolvedAsync(
		Guid worktreeId,
		string relativePath,
		string content,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Continues the in-progress operation. Rejected with conflicts_remain while any file is still unresolved.
	/// Supports no_checkout, not_found, open_database_failed, git_failed, conflicts_remain.
	/// </summary>
	Task ContinueAsync(Guid worktreeId, CancellationToken cancellationToken = default);

	/// <summary>Aborts the in-progress operation. Supports no_checkout, open_database_failed, git_failed.</summary>
	Task AbortAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
