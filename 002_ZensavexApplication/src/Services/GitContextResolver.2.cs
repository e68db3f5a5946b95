/*
 * Looks up worktree and repository rows in ZensavexDbContext and turns them into filesystem paths,
 * entities or checkout candidates for git operations. Methods named Resolve throw
 * KeyNotFoundException when the row is missing, while the Find methods return null.
 * ResolveRepoPathAsync is the throwing form of FindRepoPathAsync. Path lookups project a single
 * column, while entity lookups go through FindAsync.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// Resolves the Zensavex workspace/repository context for a UI-driven git operation.
/// </summary>
public sealed class GitContextResolver : IGitContextResolver
{
    private readonly ZensavexDbContext _db;

    public GitContextResolver(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<string> ResolveWorktreePathAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _db.Worktrees
            .Where(w => w.Id == worktreeId)
            .Select(w => w.Path)
            .FirstOrDefaultAsync(cancellationToken);
        if (path is null)
            throw new KeyNotFoundException("Workspace not found. Refresh and try again.");
        return path;
    }

    public async Task<string> ResolveRepoPathAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        return await FindRepoPathAsync(repositoryId, cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    public async Task<string?> ResolveRepoPathOrNullAsync(Guid? repositoryId, CancellationToken cancellationToken = default)
    {
        // A missing id is the only case that returns null. A given id with no row throws, so
        // callers can treat null as meaning that no repository was chosen.
        if (!repositoryId.HasValue)
            return null;
        return await _db.Repositories
            .Where(r => r.Id == repositoryId.Value)
            .Select(r => r.CanonicalPath)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    public async Task<Worktree> ResolveWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // FindAsync checks the entities the context already tracks before it queries, and the
        // entity it returns is tracked, unlike the projected path queries.
        var w = await _db.Worktrees.FindAsync([worktreeId], cancellationToken)
            ?? throw new KeyNotFoundException("Workspace not found. Refresh and try again.");
        return w;
    }

    public async Task<Repository> ResolveRepoAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var r = await FindRepoAsync(repositoryId, cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
        return r;
    }

    public async Task<Repository?> FindRepoAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        return await _db.Repositories.FindAsync([repositoryId], cancellationToken);
    }

    /// <summary>
    /// Returns the query task without awaiting it; the result is null when no repository has this
    /// id.
    /// </summary>
    public Task<string?> FindRepoPathAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        return _db.Repositories
            .Where(r => r.Id == repositoryId)
            .Select(r => r.CanonicalPath)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CheckoutCandidate>> ListCheckoutCandidatesAsync(
        Guid repositoryId, CancellationToken cancellationToken = default)
    {
        // This is a read-only listing, oldest worktree first, with Path breaking ties in CreatedAt
        // so the order is stable. The two flags are true only for the AutoRun and Proxy purposes.
        return await _db.Worktrees
            .AsNoTracking()
            .Where(w => w.RepositoryId == repositoryId)
            .OrderBy(w => w.CreatedAt)
            .ThenBy(w => w.Path)
            .Select(w => new CheckoutCandidate(
                w.Id,
                w.Path,
                w.BranchName,
                w.IsPrimary,
                w.Purpose == WorktreePurpose.AutoRun,
                w.Purpose == WorktreePurpose.Proxy))
            .ToListAsync(cancellationToken);
    }
}
