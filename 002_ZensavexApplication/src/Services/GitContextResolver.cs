/*
 * Turns workspace and repository ids into the paths and entity records that Git code works with,
 * reading them from ZensavexDbContext. Path lookups query a single column, while entity lookups
 * use FindAsync, which can return an instance the context already tracks. When an id is given but
 * no row matches, methods named Resolve throw KeyNotFoundException and methods named Find return
 * null. ListCheckoutCandidatesAsync returns the workspaces of one repository as CheckoutCandidate
 * records.
 */
namespace Zensavex.Application.Services;

using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Resolves the DB-backed context a Git operation needs — a workspace's path and record, a
/// repository's path and record — so Git services take plain arguments while callers
/// keep passing ids. Lookups throw "not found" errors when the record is missing.
/// </summary>
public sealed class GitContextResolver : IGitContextResolver
{
    private readonly ZensavexDbContext _db;

    public GitContextResolver(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<string> ResolveWorktreePathAsync(
        Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // Only the Path column is queried. A missing workspace yields null, and the
        // null-coalescing throw turns that into the user-facing message.
        return await _db.Worktrees
                   .Where(w => w.Id == worktreeId)
                   .Select(w => w.Path)
                   .FirstOrDefaultAsync(cancellationToken)
               ?? throw new KeyNotFoundException("Workspace not found. Refresh and try again.");
    }

    public async Task<string> ResolveRepoPathAsync(
        Guid repositoryId, CancellationToken cancellationToken = default)
    {
        return await FindRepoPathAsync(repositoryId, cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    /// <summary>
    /// Unlike FindRepoPathAsync, a null id returns null without a query, but an id that matches no
    /// repository still throws.
    /// </summary>
    public async Task<string?> ResolveRepoPathOrNullAsync(
        Guid? repositoryId, CancellationToken cancellationToken = default)
    {
        if (repositoryId is null)
            return null;

        return await _db.Repositories
                   .Where(r => r.Id == repositoryId.Value)
                   .Select(r => r.CanonicalPath)
                   .FirstOrDefaultAsync(cancellationToken)
               ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    public async Task<Worktree> ResolveWorktreeAsync(
        Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // FindAsync returns the tracked entity when the context already holds it, so changes made
        // to the result can be saved by the same context.
        return await _db.Worktrees.FindAsync(new object[] { worktreeId }, cancellationToken)
               ?? throw new KeyNotFoundException("Workspace not found. Refresh and try again.");
    }

    public async Task<Repository> ResolveRepoAsync(
        Guid repositoryId, CancellationToken cancellationToken = default)
    {
        return await FindRepoAsync(repositoryId, cancellationToken)
               ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    public async Task<Repository?> FindRepoAsync(
        Guid repositoryId, CancellationToken cancellationToken = default)
    {
        return await _db.Repositories.FindAsync(new object[] { repositoryId }, cancellationToken);
    }

    /// <summary>
    /// Returns the query task directly without awaiting it. ResolveRepoPathAsync builds its
    /// throwing variant on top of this.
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
        // The rows become records, so they are read without tracking. Ordering by CreatedAt and
        // then Path keeps the list stable when two workspaces share a creation time, and the Agent
        // and Main flags are computed from Purpose inside the query.
        return await _db.Worktrees.AsNoTracking()
            .Where(w => w.RepositoryId == repositoryId)
            .OrderBy(w => w.CreatedAt)
            .ThenBy(w => w.Path)
            .Select(w => new CheckoutCandidate(
                w.Id,
                w.Path,
                w.BranchName,
                w.IsPrimary,
                w.Purpose == WorktreePurpose.Agent,
                w.Purpose == WorktreePurpose.Main))
            .ToListAsync(cancellationToken);
    }
}
