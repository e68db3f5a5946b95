namespace Zensavex.Application.Services;

/// <summary>
/// Locates the "main checkout" for a repository, keyed by <see cref="Zensavex.Domain.Entities.Repository.Id"/>.
/// </summary>
public interface IMainCheckoutResolver
{
    /// <summary>
    /// Resolves the main checkout path for a repository, discriminating the
    /// already-correct, adopted, and unresolvable cases.
    /// </summary>
    Task<MainCheckoutResolution> ResolveAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the absolute path of the repository's main checkout on this machine,
    /// or <c>null</c> when the repository has no main checkout here. A thin wrapper over
    /// <see cref="ResolveAsync"/> for callers that don't need the diagnostic status.
    /// </summary>
    Task<string> ResolveMainCheckoutPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Like <see cref="ResolveMainCheckoutPathAsync"/>, but throws instead of
    /// returning null when no main checkout exists on this machine.
    /// </summary>
    Task<string> RequireMainCheckoutPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when <paramref name="worktreeId"/>'s registered path matches its
    /// repository's main-checkout path. False if the worktree id is unknown on this machine.
    /// </summary>
    Task<bool> IsMainCheckoutAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
