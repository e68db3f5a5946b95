/*
 * Loads folder sessions together with their repo links and stages session inserts and deletes on
 * the context. Every read eagerly includes RepoLinks, so callers get sessions with their links
 * filled in; the worktree lookup goes the other way, from a link to its owning session and that
 * session's full link set. Results are tracked, so edits made to them are written by the next
 * SaveChangesAsync on the same context.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class FolderSessionRepository : IFolderSessionRepository
{
    private readonly ZensavexDbContext _db;

    public FolderSessionRepository(ZensavexDbContext db)
    {
        _db = db;
    }

    public Task<FolderSession?> FindAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Tracked, and a query rather than FindAsync so the repo links are included.
        return _db.FolderSessions.Include(s => s.RepoLinks).FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
    }

    public async Task<IReadOnlyList<FolderSession>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Same CreatedAt-then-Id order as ListForFolderAsync, but across every folder.
        return await _db.FolderSessions
            .Include(s => s.RepoLinks)
            .OrderBy(s => s.CreatedAt)
            .ThenBy(s => s.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<FolderSession>> ListForFolderAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        // CreatedAt ties break on Id so every reader agrees on the order.
        return await _db.FolderSessions
            .Where(s => s.FolderId == folderId)
            .Include(s => s.RepoLinks)
            .OrderBy(s => s.CreatedAt)
            .ThenBy(s => s.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// No ordering here: if more than one session had this key, which one is returned is left to
    /// the database.
    /// </summary>
    public Task<FolderSession?> FindBySessionKeyAsync(string sessionKey, CancellationToken cancellationToken = default)
    {
        return _db.FolderSessions
            .Include(s => s.RepoLinks)
            .FirstOrDefaultAsync(s => s.SessionKey == sessionKey, cancellationToken);
    }

    /// <summary>
    /// Example: a link whose WorktreeId equals worktreeId sorts as 0 and is picked over a link that
    /// matches only on SessionWorktreePath (sorted as 1), even when the path-only link has the
    /// smaller Id.
    /// </summary>
    public Task<FolderSessionRepoLink?> FindRepoLinkForWorktreeAsync(Guid worktreeId, string worktreePath, CancellationToken cancellationToken = default)
    {
        // Links matching the worktree Id rank ahead of path-only matches; Id breaks the remaining ties so the pick
        // is deterministic.
        return _db.FolderSessionRepoLinks
            .Include(l => l.FolderSession)
            .ThenInclude(s => s.RepoLinks)
            .Where(l => l.WorktreeId == worktreeId || l.SessionWorktreePath == worktreePath)
            .OrderBy(l => l.WorktreeId == worktreeId ? 0 : 1)
            .ThenBy(l => l.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public void Add(FolderSession session)
    {
        _db.FolderSessions.Add(session);
    }

    /// <summary>
    /// Only marks the session Deleted; its row is removed on the next save.
    /// </summary>
    public void Remove(FolderSession session)
    {
        _db.FolderSessions.Remove(session);
    }
}
