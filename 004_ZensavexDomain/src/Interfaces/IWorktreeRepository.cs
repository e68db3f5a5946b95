/*
 * Contract for loading and storing Worktree entities by id, by path or per repository.
 */
using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

public interface IWorktreeRepository
{
    /// <summary>
    /// The lookups return a nullable Worktree, so callers must handle null when nothing matches.
    /// </summary>
    Task<Worktree?> FindAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<Worktree?> FindWithRepositoryAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    Task<Worktree?> FindByPathAsync(string path, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Worktree>> ListForRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Add is synchronous and returns nothing, while RemoveAsync is awaited.
    /// </summary>
    void Add(Worktree worktree);
    Task RemoveAsync(Worktree worktree, CancellationToken cancellationToken = default);
}
