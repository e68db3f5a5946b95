namespace Zensavex.Application.Services;

/// <summary>
/// Answers "what is the newest agent session for this worktree?" for one harness, so the
/// agents-lifecycle surface (and the session picker) resolves a session the way its own
/// harness reads it, instead of hardcoding one harness's layout
/// (<c>codex-plugin-agents-lifecycle.md</c>).
/// </summary>
public interface IAgentSessionLocator
{
	/// <summary>The <c>HarnessRegistration.Kind</c> this locator serves.</summary>
	string HarnessKind { get; }

	/// <summary>
	/// The newest session for the worktree, or null when it has none. <paramref name="claudeConfigDir"/>
	/// roots a Claude session tree at an account's own directory and is ignored by other harnesses.
	/// </summary>
	Task<AgentSessionRef?> FindLatestAsync(
		string worktreePath,
		string? claudeConfigDir = null,
		CancellationToken cancellationToken = default);
}
