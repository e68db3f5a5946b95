using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class FolderRepository : IFolderRepository
{
    private readonly ZensavexDbContext _db;

    public FolderRepository(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<Folder?> FindAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        return await _db.Folders.FindAsync([folderId], cancellationToken);
    }

    public async Task<IReadOnlyList<Folder>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await _db.Folders.ToListAsync(cancellationToken);
    }

    public void Add(Folder folder)
    {
        _db.Folders.Add(folder);
    }

    /// <summary>
    /// Marks the folder for deletion; the row goes only when changes are saved.
    /// </summary>
    public void Remove(Folder folder)
    {
        _db.Folders.Remove(folder);
    }

    /// <summary>
    /// If the folder is missing or already carries a newer or equal stamp, nothing is updated and
    /// no error is raised. A tracked Folder keeps its old LastAgentActivityAt in memory after this
    /// runs.
    /// </summary>
    public Task RecordAgentActivityAsync(Guid folderId, DateTime atUtc, CancellationToken cancellationToken = default)
    {
        // "Null or older": this only ever moves the stamp forward. ExecuteUpdate, not tracked find-then-save: one
        // statement that touches only this column of this row, so it cannot persist other pending changes of a
        // tracked Folder instance.
        return _db.Folders
            .Where(f => f.Id == folderId && (f.LastAgentActivityAt == null || f.LastAgentActivityAt < atUtc))
            .ExecuteUpdateAsync(s => s.SetProperty(f => f.LastAgentActivityAt, atUtc), cancellationToken);
    }
}
