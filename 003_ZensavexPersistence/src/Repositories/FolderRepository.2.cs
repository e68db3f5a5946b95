/*
 * Provides Folder lookups, tracked adds and removes, and one direct database update of the agent
 * activity timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class FolderRepository : IFolderRepository
{
    private readonly ZensavexDbContext _db;
    public FolderRepository(ZensavexDbContext db) => _db = db;

    public async Task<Folder?> FindAsync(Guid folderId, CancellationToken cancellationToken = default)
        => await _db.Folders.FindAsync([folderId], cancellationToken);

    public async Task<IReadOnlyList<Folder>> ListAsync(CancellationToken cancellationToken = default)
        => await _db.Folders.ToListAsync(cancellationToken);

    public void Add(Folder folder) => _db.Folders.Add(folder);

    public void Remove(Folder folder) => _db.Folders.Remove(folder);

    /// <summary>
    /// Runs an UPDATE at once, outside the change tracker, so tracked Folder instances keep their
    /// old value. The filter lets the timestamp only move forward: with 10:00 stored, an atUtc of
    /// 09:59 changes nothing and 10:05 sets it. An unknown folderId updates no rows and raises no
    /// error.
    /// </summary>
    public Task RecordAgentActivityAsync(Guid folderId, DateTime atUtc, CancellationToken cancellationToken = default)
        => _db.Folders
            .Where(f => f.Id == folderId && (f.LastAgentActivityAt == null || f.LastAgentActivityAt < atUtc))
            .ExecuteUpdateAsync(s => s.SetProperty(f => f.LastAgentActivityAt, atUtc), cancellationToken);
}
