using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Resolves human-typable references (names, URLs) to aggregate IDs for commands
/// that accept them. Lives in Zensavex.Application rather than Zensavex.Cli.Operations
/// because the list items live in Application/Dto, and resolution is shared with
/// other promotion entry points (GUI check-out, etc.).
/// </summary>
public interface IEntityResolutionService
{
    /// <summary>
    /// Matches a repository by name; how no match or several matches are reported is up to the
    /// implementation.
    /// </summary>
    Task<RepositoryListItem> ResolveRepositoryAsync(
        string name,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a worktree by its user-visible name across all repositories. Errors
    /// if multiple match — the caller must fall back to id or (repo,name) disambiguation.
    /// </summary>
    Task<WorktreeListItem> ResolveWorktreeByNameAsync(
        string name,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a PR reference. Accepts an opaque ULID, optionally a provider URL when
    /// allowUrl is true (PrCheckout can promote a URL into a tracked PR; other commands
    /// require an id and pass allowUrl false).
    /// </summary>
    Task<PullRequestListItem> ResolvePullRequestAsync(
        string urlOrId,
        bool allowUrl,
        CancellationToken cancellationToken = default);
}
