using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>
/// The Agents-tab archive (schema v77 <c>ArchivedAgentNotification</c>): 7-day retention of
/// agent notifications, filtered read-only into the Agents tab. The worktree-nav archive icon
/// hangs off the same store via a kind/worktree filter.
/// </summary>
public interface IInboxAgentArchiveService
{
    /// <summary>
    /// Stores a snapshot, so later changes to the live notification do not change the archived
    /// copy.
    /// </summary>
    Task ArchiveAsync(ArchivedAgentNotification snapshot, CancellationToken cancellationToken = default);

    /// <summary>Read-only archive slice (id-desc) for the Agents-tab Inbox surface.</summary>
    Task<IReadOnlyList<ArchivedAgentNotification>> ListAsync(CancellationToken cancellationToken = default);
}
