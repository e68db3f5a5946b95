/*
 * Declares lookups that turn worktree and repository ids into filesystem paths, entities and
 * checkout candidates. The Resolve forms declare non-nullable results, while
 * ResolveRepoPathOrNullAsync accepts a nullable id.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Exceptions;

namespace Zensavex.Application.Services;

public interface IGitContextResolver
{
    Task<string> ResolveWorktreePathAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<string> ResolveRepoPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task<string> ResolveRepoPathOrNullAsync(Guid? repositoryId, CancellationToken cancellationToken = default);
    Task<Worktree> ResolveWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<Repository> ResolveRepoAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task<Repository> FindRepoAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The only member here whose declared result is nullable.
    /// </summary>
    Task<string?> FindRepoPathAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CheckoutCandidate>> ListCheckoutCandidatesAsync(Guid repositoryId, CancellationToken cancellationToken = default);
}
