using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

/// <summary>
/// A link from a worktree's work to an external ticket (GitHub issue, Azure DevOps work item).
/// </summary>
public class TicketRef
{
    /// <summary>
    /// A plain mutable record with no checks of its own. ExternalId starts empty rather than null.
    /// </summary>
    public Guid Id { get; set; }
    public TicketRefProvider Provider { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? Title { get; set; }
    public DateTime? FetchedAt { get; set; }
}
