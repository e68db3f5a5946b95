/*
 * Reads standalone sessions by id, key or folder, and stages inserts and removals on the shared
 * context. Both list methods sort by newest CreatedAt first and then by Id. The Id tie-break keeps
 * the order stable when two sessions share a timestamp. Add and Remove take effect only when the
 * context is saved.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class StandaloneSessionRepository : IStandaloneSessionRepository
{
    private readonly ZensavexDbContext _db;
    public StandaloneSessionRepository(ZensavexDbContext db) { _db = db; }

    public Task<StandaloneSession?> FindAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => _db.StandaloneSessions.FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);

    /// <summary>
    /// Returns null when no session has this key.
    /// </summary>
    public Task<StandaloneSession?> FindBySessionKeyAsync(string sessionKey, CancellationToken cancellationToken = default)
        => _db.StandaloneSessions.FirstOrDefaultAsync(s => s.SessionKey == sessionKey, cancellationToken);

    public async Task<IReadOnlyList<StandaloneSession>> ListAsync(CancellationToken cancellationToken = default)
        => await _db.StandaloneSessions.OrderByDescending(s => s.CreatedAt).ThenBy(s => s.Id).ToListAsync(cancellationToken);

    /// <summary>
    /// Uses the same ordering as ListAsync, limited to one folder; a folder with no sessions gives
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<StandaloneSession>> ListForFolderAsync(Guid folderId, CancellationToken cancellationToken = default)
        => await _db.StandaloneSessions.Where(s => s.FolderId == folderId)
            .OrderByDescending(s => s.CreatedAt).ThenBy(s => s.Id)
            .ToListAsync(cancellationToken);

    public void Add(StandaloneSession session) => _db.StandaloneSessions.Add(session);

    /// <summary>
    /// Marks the session deleted; the row goes away on the next save.
    /// </summary>
    public void Remove(StandaloneSession session) => _db.StandaloneSessions.Remove(session);
}
