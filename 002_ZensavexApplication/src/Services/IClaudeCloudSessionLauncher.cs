using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Starts a cloud agent session for a repository.
/// </summary>
public interface IClaudeCloudSessionLauncher
{
	/// <summary>
	/// A null claudeConfigDir leaves the account directory unset; the returned ref identifies the
	/// created session.
	/// </summary>
	Task<CloudSessionRef> CreateAsync(
		string repoPath,
		string description,
		string? claudeConfigDir = null,
		CancellationToken cancellationToken = default);
}
