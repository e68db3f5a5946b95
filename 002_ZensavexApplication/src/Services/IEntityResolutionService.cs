using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Application's shared entity-resolution verb: a precise name or id either resolves to one item or fails
/// with a message listing the near matches. The Ipc command protocol's Zensavex.Cli.Core resolvers share this
/// rule; these service proxies are the in-app callers.
/// </summary>
public interface IEntityResolutionService
{
	/// <summary>
	/// Resolves an exact repository name (case-insensitive) or a precise Id to one item. A miss reports the
	/// repositories whose folder name contains the text anywhere, case-insensitively — the same rule the
	/// <code>.Cli</code> resolver applies.
	/// </summary>
	Task<RepositoryListItem> ResolveRepositoryAsync(string name, CancellationToken cancellationToken = default);

	/// <summary>
	/// Resolves a worktree by its worktree name.
	/// </summary>
	Task<WorktreeListItem?> ResolveWorktreeByNameAsync(
		string name,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Resolves a pull request by URL or Id. A miss reports the same pull-request-identity wording the
	/// command protocol uses.
	/// </summary>
	Task<PullRequestListItem> ResolvePullRequestAsync(
		string urlOrId,
		bool allowUrl,
		CancellationToken cancellationToken = default);
}
