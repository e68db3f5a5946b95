/*
 * Stores archived agent notification snapshots and reads them back, using one EF Core context
 * supplied at construction. Saving runs an interpolated SQL insert, which EF Core sends with the
 * values as parameters. A row whose Id already exists is left untouched, so saving the same
 * snapshot again does nothing. Listing returns untracked rows, most recently archived first, with
 * Id breaking ties.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence;

public sealed class ArchivedAgentNotificationStore : IArchivedAgentNotificationStore
{
    /// <summary>
    /// Both methods share this context; the store never disposes it, so its lifetime belongs to
    /// whoever created it.
    /// </summary>
    private ZensavexDbContext db;

    public ArchivedAgentNotificationStore(ZensavexDbContext db)
    {
        this.db = db;
    }

    /// <inheritdoc />
    public Task SaveAsync(ArchivedAgentNotification snapshot, CancellationToken cancellationToken = default) =>
        db.Database.ExecuteSqlInterpolatedAsync(
            $"""
             INSERT INTO agent_inbox_archive
                 ("Id", "SessionKey", "EventAt", "ArchivedAt", "Title", "Description", "AgentName", "Context", "WorkspacePath",
                  "Failed")
             VALUES
                 ({snapshot.Id}, {snapshot.SessionKey}, {snapshot.EventAt}, {snapshot.ArchivedAt}, {snapshot.Title},
                  {snapshot.Description}, {snapshot.AgentName}, {snapshot.Context}, {snapshot.WorkspacePath},
                  {snapshot.Failed})
             ON CONFLICT("Id") DO NOTHING;
             """,
            cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<ArchivedAgentNotification>> ListAsync(CancellationToken cancellationToken = default) =>
        await db.ArchivedAgentNotifications.AsNoTracking()
            .OrderByDescending(snapshot => snapshot.ArchivedAt)
            .ThenByDescending(snapshot => snapshot.Id)
            .ToListAsync(cancellationToken);
}
