namespace Zensavex.Application.Services;

/// <summary>
/// Reads a worktree's latest agent session, its title, and the agent's defaults.
/// </summary>
public interface IClaudeSessionInspector
{
	/// <summary>
	/// knownTranscriptPath points straight at a transcript; claudeConfigDir roots the lookup at an
	/// account directory.
	/// </summary>
	Task<ClaudeSessionUsage?> GetLatestSessionAsync(
		string worktreePath,
		string? knownTranscriptPath = null,
		string? claudeConfigDir = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Takes the same locating hints as GetLatestSessionAsync.
	/// </summary>
	Task<string?> GetSessionTitleAsync(
		string worktreePath,
		string? knownTranscriptPath = null,
		string? claudeConfigDir = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// A null claudeConfigDir reads the defaults without an account-specific directory.
	/// </summary>
	Task<ClaudeDefaultsInfo?> GetDefaultsAsync(
		string? claudeConfigDir = null,
		CancellationToken cancellationToken = default);
}
