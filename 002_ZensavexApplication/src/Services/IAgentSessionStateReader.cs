namespace Zensavex.Application.Services;

/// <summary>
/// Reads one harness's durable record of a persisted session, and classifies the newest
/// state it finds — the harness-agnostic seam (<c>codex-hooks-missing-working-indicator.md</c>),
/// so a headed tab's state is read the way its own harness records it.
/// </summary>
public interface IAgentSessionStateReader
{
	/// <summary>The <c>HarnessRegistration.Kind</c> this reader serves.</summary>
	string HarnessKind { get; }

	/// <summary>
	/// Reads the newest state recorded for <paramref name="session"/>, or null when none could
	/// be read. <paramref name="claudeConfigDir"/> roots the session-locating filesystem half at
	/// a tab's own account directory and is ignored by any other harness.
	/// </summary>
	Task<AgentSessionState?> ReadAsync(
		AgentSessionRef session,
		string worktreePath,
		string? claudeConfigDir = null,
		CancellationToken cancellationToken = default);
}
