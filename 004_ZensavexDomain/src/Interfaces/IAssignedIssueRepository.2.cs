using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Listing stays per account, and hiding is applied by the caller after the listing.
/// </summary>
public interface IAssignedIssueRepository
{
    /// <summary>The sync's full listing - deliberately unfiltered, so a user's hiding of one row can never stale another row's status.</summary>
    Task<IReadOnlyList<AssignedIssue>> ListForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no issue has this id.
    /// </summary>
    Task<AssignedIssue?> FindAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add only tracks the issue; the unit of work decides when it is written.
    /// </summary>
    void Add(AssignedIssue issue);
}
