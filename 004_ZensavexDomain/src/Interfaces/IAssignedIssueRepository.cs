using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Durable identity of the issue the worktree was made from, so the
/// issue-linked task panes keep working after the session ends.
/// </summary>
public interface IAssignedIssueRepository
{
    /// <summary>
    /// Scoped to one integration account.
    /// </summary>
    Task<IReadOnlyList<AssignedIssue>> ListForAccountAsync(
        Guid integrationAccountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when no issue with this id is stored.
    /// </summary>
    Task<AssignedIssue?> FindAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add is synchronous and returns nothing. Persisting is left to the caller's unit of work.
    /// </summary>
    void Add(AssignedIssue issue);
}
