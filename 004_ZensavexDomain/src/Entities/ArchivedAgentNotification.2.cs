using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Entities;

/// <summary>
/// One persisted agent notification — a finished agent session surfaced in
/// the Inbox. Outlives the <see cref="AgentSession"/> row that produced it,
/// so the list survives process restarts and session pruning.
/// </summary>
/// <remarks>
/// <para>
/// Rows are keyed by <see cref="SessionKey"/>: at most one row per session.
/// Agents are ephemeral (they delete themselves on exit), so the whole lineage
/// may already be gone by the time the user reads the notification — the
/// session key is the only stable handle, hence the uniqueness constraint
/// backing the archiver's idempotency (also: a startup crash between the
/// insert and the orphan rescan cannot double-write).
/// </para>
/// </remarks>
public sealed record ArchivedAgentNotification
{
    /// <summary>
    /// Generated on creation; the unique key for a row is SessionKey, not this Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// The session identity of the producing session
    /// (<see cref="AgentSession.SessionKey"/>: the Claude session UUID, or the
    /// <c>zensavex-…</c> forwarding nonce). Unique.
    /// </summary>
    public string SessionKey { get; init; } = string.Empty;

    /// <summary>The underlying timeline event's instant (falls back to the row's start when the last event is missing).</summary>
    public DateTime EventAt { get; init; }

    /// <summary>When the orphan poller archived the session.</summary>
    public DateTime ArchivedAt { get; init; }

    /// <summary>Display name of the producing agent.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// The row's raw structured description — reply markup or the marker's
    /// free text. At full fidelity, producing-session worktree paths intact:
    /// the cache-time path→branch mapping is gone by read time, so this
    /// cannot be re-sanitised later, and the feed's render-time path surfaces
    /// (linker, resolution line) rely on that. Markup-consumers sanitise
    /// locally (<see cref="NotificationTextSanitizer.ParseStructuredBody"/>) —
    /// the same boundary the popup applies.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Producing-agent lineage name; empty when unattributed.</summary>
    public string AgentName { get; init; } = string.Empty;

    /// <summary>Context summary carried by the provider event; empty otherwise.</summary>
    public string Context { get; init; } = string.Empty;

    /// <summary>Working directory the producing session targeted; empty when unset.</summary>
    public string WorkspacePath { get; init; } = string.Empty;

    /// <summary>
    /// The archived session ended in a failure stop rather than a clean end
    /// (runner-captured <see cref="AgentSession.ExitReason"/>). Drives where
    /// the feed's <c>Failed:</c> segment appears — see
    /// <see cref="NotificationFeed.BuildRow"/>; strictly additive over a
    /// stored quick-action error, never replacing it.
    /// </summary>
    public bool Failed { get; init; }
}
