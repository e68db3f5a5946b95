/*
 * Queries FolderSession rows and resolves which session owns a given worktree. Each lookup eagerly
 * loads the sessions' RepoLinks. The list methods sort by CreatedAt and then Id, so sessions with
 * equal timestamps keep a stable order. Add and Remove only stage changes for the next save on the
 * context.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class FolderSessionRepository : IFolderSessionRepository
{
    private readonly ZensavexDbContext _db;
    public FolderSessionRepository(ZensavexDbContext db) => _db = db;

    public Task<FolderSession?> FindAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => _db.FolderSessions
            .Include(s => s.RepoLinks)
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);

    public async Task<IReadOnlyList<FolderSession>> ListAsync(CancellationToken cancellationToken = default)
        => await _db.FolderSessions
            .Include(s => s.RepoLinks)
            .OrderBy(s => s.CreatedAt).ThenBy(s => s.Id)
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<FolderSession>> ListForFolderAsync(
        Guid folderId, CancellationToken cancellationToken = default)
        => await _db.FolderSessions
            .Include(s => s.RepoLinks)
            .Where(s => s.FolderId == folderId)
            .OrderBy(s => s.CreatedAt).ThenBy(s => s.Id)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Returns the first match with no ordering, so if several sessions shared a key, which one
    /// comes back is not defined.
    /// </summary>
    public Task<FolderSession?> FindBySessionKeyAsync(string sessionKey, CancellationToken cancellationToken = default)
        => _db.FolderSessions
            .Include(s => s.RepoLinks)
            .FirstOrDefaultAsync(s => s.SessionKey == sessionKey, cancellationToken);

    /// <summary>
    /// Matches a link by worktree id or by session worktree path and prefers an id match. The
    /// ordering key is 0 for an id match and 1 for a path-only match, and Id breaks ties. The
    /// owning session is loaded with all of its links.
    /// </summary>
    public Task<FolderSessionRepoLink?> FindRepoLinkForWorktreeAsync(
        Guid worktreeId, string worktreePath, CancellationToken cancellationToken = default)
        => _db.FolderSessionRepoLinks
            .Include(l => l.FolderSession)
            .ThenInclude(s => s.RepoLinks)
            .Where(l => l.WorktreeId == worktreeId || l.SessionWorktreePath == worktreePath)
            .OrderBy(l => l.WorktreeId == worktreeId ? 0 : 1)
            .ThenBy(l => l.Id)
            .FirstOrDefaultAsync(cancellationToken);

    public void Add(FolderSession session) => _db.FolderSessions.Add(session);

    public void Remove(FolderSession session) => _db.FolderSessions.Remove(session);
}
