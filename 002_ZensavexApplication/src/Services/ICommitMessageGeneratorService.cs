namespace Zensavex.Application.Services;

/// <summary>
/// Generates a commit message from a worktree's staged changes by invoking the agent CLI non-interactively.
/// </summary>
public interface ICommitMessageGeneratorService
{
	/// <summary>
	/// Whether the agent CLI is present on the machine. The first-party set (claude, codex, agent) all generate, so the
	/// composer action tracks "any agent present".
	/// </summary>
	bool IsAvailable { get; }

	/// <summary>
	/// Generates a one-line commit message for the worktree's changes, or a full conventional-commit subject and body.
	/// </summary>
	Task<string> GenerateAsync(
		Guid worktreeId,
		CancellationToken cancellationToken = default);
}
