/*
 * Finds worktrees by id, path or repository, and stages adds and removals on the shared context.
 * RemoveAsync mixes two kinds of write. For a review worktree, ExecuteUpdateAsync changes the
 * parent repository in the database at once, while the worktree delete waits for SaveChanges. So
 * the repository timestamp stays changed even if that later save fails or never runs.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class WorktreeRepository : IWorktreeRepository
{
    private readonly ZensavexDbContext _db;
    public WorktreeRepository(ZensavexDbContext db) { _db = db; }

    /// <summary>
    /// FindAsync returns an instance this context already tracks without querying; it queries the
    /// database only when none is tracked.
    /// </summary>
    public async Task<Worktree?> FindAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => await _db.Worktrees.FindAsync([worktreeId], cancellationToken);

    public Task<Worktree?> FindWithRepositoryAsync(Guid worktreeId, CancellationToken cancellationToken = default)
        => _db.Worktrees.Include(w => w.Repository)
            .FirstOrDefaultAsync(w => w.Id == worktreeId, cancellationToken);

    /// <summary>
    /// The path must match exactly as stored, under the database's string comparison.
    /// </summary>
    public Task<Worktree?> FindByPathAsync(string path, CancellationToken cancellationToken = default)
        => _db.Worktrees.FirstOrDefaultAsync(w => w.Path == path, cancellationToken);

    public async Task<IReadOnlyList<Worktree>> ListForRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default)
        => await _db.Worktrees.Where(w => w.RepositoryId == repositoryId).ToListAsync(cancellationToken);

    public void Add(Worktree worktree) => _db.Worktrees.Add(worktree);

    public async Task RemoveAsync(Worktree worktree, CancellationToken cancellationToken = default)
    {
        // Carry a review worktree's latest activity timestamp up to the parent
        // repository when it is newer than the one stored there.
        if (worktree.Purpose == Domain.Enums.WorktreePurpose.Review)
        {
            var candidate = worktree.LastActivityAt;
            // The comparison sits in the WHERE clause, so checking and writing happen in one
            // statement without loading the repository. For example, a stored 10:00 and a
            // candidate 10:05 gives 10:05; a stored 10:10 leaves the row unchanged; a null stored
            // value is always replaced. A Repository instance already tracked here does not see
            // the new value.
            await _db.Repositories
                .Where(r => r.Id == worktree.RepositoryId
                         && (r.LastAgentActivityAt == null || r.LastAgentActivityAt < candidate))
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastAgentActivityAt, candidate),
                                    cancellationToken);
        }

        // The delete is only staged and runs on the next SaveChanges.
        _db.Worktrees.Remove(worktree);
    }
}
