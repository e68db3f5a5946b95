using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

// Notification-agent history that outlives the live AgentSession rows. An agent
// notification's AgentSession is deleted when the PR thread archives, but the
// timeline's "View log" still has to reach the conversation — so a copy of the
// AgentSession runtime state and its harness transcript is taken here at archive
// time. The row carries the AgentSession id verbatim, so the UI's
// (AgentSessionId, HarnessKind) resolution needs no join.
public interface IInboxAgentArchiveService
{
    /// <summary>
    /// Must run before the AgentSession row is deleted with its PR thread. The snapshot is the only
    /// copy of that session's runtime state and transcript left for "View log".
    /// </summary>
    Task ArchiveAsync(ArchivedAgentNotification snapshot, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads archived copies only, so its results do not depend on any live AgentSession row still
    /// existing.
    /// </summary>
    Task<IReadOnlyList<ArchivedAgentNotification>> ListAsync(CancellationToken cancellationToken = default);
}
