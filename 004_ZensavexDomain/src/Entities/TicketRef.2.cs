/*
 * Records a reference to an external ticket: provider and external id, plus an optional link,
 * title and fetch time that start out null.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

public class TicketRef
{
    public Guid Id { get; set; }

    public string ExternalId { get; set; } = string.Empty;

    public TicketRefProvider Provider { get; set; }

    public string? Url { get; set; }

    public string? Title { get; set; }

    public DateTime? FetchedAt { get; set; }
}
