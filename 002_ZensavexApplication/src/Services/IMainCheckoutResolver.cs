namespace Zensavex.Application.Services;

// Resolves (and keeps healing) a repository's "main checkout" row: the row
// whose repository_path is the bare clone git init --bare / git clone --bare
// left behind. ZensavexDbContext.VirtualizeLegacyRepositoryDirectories depends
// on that row so it can vanish visually while the bare stays as git's store;
// when no row holds the bare path, virtualization is a complete no-op and
// every sibling row keeps its full disk directory — the "+ New Worktree in
// clone is disabled" symptom this resolver exists to prevent.
//
// Identification is mostly heuristic per CLI.md §2. The DB does not record
// the remote-vs-local split at schema level (Repository has SourceWorkspaceUrl
// for editor routing but no remote-url column), so resolution combines three
// signals: the repository's stored source_workspace_url at attach time, a
// live `git remote get-url origin` lookup against each candidate checkout,
// and a name-distance tie-breaker. The detach path is governed by §10.4: an
// out-of-band `git init --bare` over an existing parent directory triggers
// the resolver via the heal hook.
public interface IMainCheckoutResolver
{
    // Returns the heal result for a repository, or throws when zero rows
    // resolve to a plausible main checkout. Callers that can tolerate the
    // zero-row case use TryResolveAsync instead.
    Task<MainCheckoutResolution> ResolveAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    // Path of the row currently holding the bare, after a heal pass — null
    // when the repository has no bare (legacy non-bare or freshly cloned).
    Task<string?> ResolveMainCheckoutPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    // Throws when the repository has no bare main checkout (legacy non-bare,
    // just cloned, or a heal that ended in NotFound). The bare is never
    // materialized as a DB row, so virtualization preserves a full
    // repository_path on every row.
    Task<string> RequireMainCheckoutPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    // True when the resolver agrees the worktree's row IS the row holding the
    // bare. Pair with a worktree.IsMain shortcut upstream.
    Task<bool> IsMainCheckoutAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
