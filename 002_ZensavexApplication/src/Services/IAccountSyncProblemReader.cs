using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// The cross-surface "my team accounts are out of date" read: scans each connected
/// account once and returns the connected profiles whose saved shape cannot be read.
/// Kept separate from <c>ClaudeProfileSyncer.ResyncAllAsync</c> so the launcher can ask
/// "is this account current?" without reconciling anything else.
/// </summary>
public interface IAccountSyncProblemReader
{
	/// <summary>
	/// An empty list means every connected profile's saved shape could be read.
	/// </summary>
	Task<IReadOnlyList<AccountSyncProblemInfo>> ListSyncProblemsAsync(
		CancellationToken cancellationToken = default);
}
