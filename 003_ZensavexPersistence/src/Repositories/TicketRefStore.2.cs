/*
 * Looks up TicketRef rows by external id and stages new ones for a later save.
 */
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class TicketRefStore : ITicketRefStore
{
    private readonly ZensavexDbContext _db;
    public TicketRefStore(ZensavexDbContext db) => _db = db;

    /// <summary>
    /// Matches on ExternalId alone, with no account or provider filter, and returns null when no
    /// row matches.
    /// </summary>
    public Task<TicketRef?> FindByExternalIdAsync(string externalId, CancellationToken cancellationToken = default)
        => _db.TicketRefs.FirstOrDefaultAsync(t => t.ExternalId == externalId, cancellationToken);

    public void Add(TicketRef ticketRef) => _db.TicketRefs.Add(ticketRef);
}
