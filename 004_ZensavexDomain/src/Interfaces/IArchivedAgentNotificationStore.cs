using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The one fact the Agents page's recency ordering needs from an agent: when
/// it last had anything to say. A live agent's notification flags that — a
/// decision waiting, a shell that failed, an unread completion. An ARCHIVED
/// agent's live notification was cleared exactly once, at the stop fact that
/// archived it (ADR 0071), because cleared is what "archived" means and
/// keeping it would keep the header badge pulsing. When the Agents page
/// recency-sorted off the live table instead — which is what it did,
/// because LastActivityUtc is not a stored column on the agent — an
/// archived agent's finished work sorted as if nothing had ever happened,
/// and an agent that literally had not been active today sorted above one
/// that had been all morning. This store keeps the one value an archived
/// agent will never be able to supply again, and nothing else.
///
/// The worktree path is the key, not the id: an agent's id is unique only
/// per launch (AgentIdFor hashes launch time too), the archived row's own
/// key is "last id under this folder wins" (ADR 0069), and the live row's
/// key is the worktree path. Path is the key all three sides already share.
///
/// Written on every change of the flags, never on mount (the
/// ArchivedAgentSnapshotStore law): recency is display order and has no
/// business taking a write to change what the page says on its first paint.
/// </summary>
public interface IArchivedAgentNotificationStore
{
    /// <summary>
    /// Upserts on the path. The row's Id is this path's SHA-256 — ids are
    /// never columns in Zensavex, so the hash is the one stable name a file can
    /// carry.
    /// </summary>
    Task SaveAsync(ArchivedAgentNotification snapshot, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every saved row. Rows are keyed by worktree path, per SaveAsync.
    /// </summary>
    Task<IReadOnlyList<ArchivedAgentNotification>> ListAsync(CancellationToken cancellationToken = default);
}
