using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>
/// Resolves the repo/worktree granularities every IPC verb needs (repo path from
/// a repository id, worktree path from a worktree id). Null when either row is
/// missing — callers turn that into their own idiomatic error.
/// </summary>
public interface IGitContextResolver
{
    /// <summary>
    /// Null when the worktree row is missing.
    /// </summary>
    Task<string?> ResolveWorktreePathAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when the repository row is missing.
    /// </summary>
    Task<string?> ResolveRepoPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Repo path for an optional repository id, or null when the id is null or the
    /// repository is gone. Lets global-scope editors (config pane) share the same
    /// shape without a per-method null check.
    /// </summary>
    Task<string?> ResolveRepoPathOrNullAsync(Guid? repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the whole entity rather than just its path; null when missing.
    /// </summary>
    Task<Worktree?> ResolveWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when the repository row is missing.
    /// </summary>
    Task<Repository?> ResolveRepoAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the tracked <see cref="Repository"/> row for <paramref name="repositoryId"/>,
    /// or null when it isn't tracked (e.g. the dialog was opened ad-hoc on a path). Distinct
    /// from <see cref="ResolveRepoAsync"/>, which mirrors the non-null contract of the
    /// worktree resolver — use this when the caller wants a tolerant lookup.
    /// </summary>
    Task<Repository?> FindRepoAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the tracked repository path for <paramref name="repositoryId"/>, or null
    /// when the repository is not tracked. Useful for callers that only need the path.
    /// </summary>
    Task<string?> FindRepoPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the repositories enrolled in a context-switcher group
    /// (<c>docs/plans/topic-filters.md</c> item 8.8) as check-out candidates the
    /// GUI can show unconditionally, derived the same way the sidebar's expandable
    /// per-repository worktree lists are. Resolved from the group's on-demand git
    /// path discovery, not the curated watched roots, so it includes any
    /// enrolled external repository. Empty when the group does not exist or has no
    /// repositories.
    /// </summary>
    Task<IReadOnlyList<CheckoutCandidate>> ListCheckoutCandidatesAsync(Guid repositoryId, CancellationToken cancellationToken = default);
}
