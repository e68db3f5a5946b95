using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Infrastructure-implemented seam for the TicketRef table — the lookup a provider
/// sync uses to adopt an externally-created item's sidecar. Kept pattern-isolated
/// here (ADR-003).
/// </summary>
public interface ITicketRefStore
{
    /// <summary>Already-deleted rows included — TicketRef is global (not soft-deleted),
    /// so a remote item whose sidecar was hard-deleted still has a row.</summary>
    Task<TicketRef?> FindByExternalIdAsync(string externalId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only registers the row; nothing is written until IUnitOfWork.SaveChangesAsync runs.
    /// </summary>
    void Add(TicketRef ticketRef);
}
