/*
 * Holds an editable commit message draft for a worktree, optionally linked to a ticket reference,
 * with every property freely settable by callers.
 */
namespace Zensavex.Domain.Entities;

public class CommitDraft
{
    public Guid Id { get; set; }

    public Guid WorktreeId { get; set; }

    public string Message { get; set; } = string.Empty;

    public Guid? TicketRefId { get; set; }

    public bool AiGenerated { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime LastEditedAt { get; set; }

    public Worktree? Worktree { get; set; }

    public TicketRef? TicketRef { get; set; }
}
