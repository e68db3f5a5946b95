namespace Zensavex.Application.Services;

/// <summary>
/// Triage lifecycle cascade across inbox item kinds (notification, comment, and
/// the issue-originated switcher kinds per schema v71) — dismiss / snooze / pin /
/// mark-read / restore dispatch on kind so cascade lifts issue work without
/// issue-specific callers.
/// </summary>
public interface IInboxLifecycleService
{
    /// <summary>
    /// Dispatches on kind, so the same id under a different kind refers to a different item.
    /// </summary>
    Task DismissAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cascade-dismiss every switcher(= notification)-kind item tied to an issue tree
    /// (the issue itself + descendants) — closed/canceled issues auto-dismiss; reopening
    /// the issue restores via the restore cascade.
    /// </summary>
    Task<int> DismissIssueTreeAsync(Guid rootId, IReadOnlyCollection<Guid> descendantIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// The reverse of DismissAsync for one item; tree-wide restores go through
    /// RestoreIssueTreeAsync.
    /// </summary>
    Task RestoreAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cascade-restore every inbox archive entry (notification + archived issue) tied to an
    /// issue tree (the issue itself + its touched-descendant set) through the hydration +
    /// reconcile pipeline the Agents-tab restore uses — so the worktree-nav archive section's
    /// Restore button shows NO spinner across item kinds.
    /// </summary>
    Task<int> RestoreIssueTreeAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// until is a DateTime; pass UTC so expiry compares correctly across time zones.
    /// </summary>
    Task SnoozeAsync(InboxItemKind kind, Guid id, DateTime until, CancellationToken cancellationToken = default);
    Task UnsnoozeAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Toggles the pin, so calling it twice leaves the item unchanged.
    /// </summary>
    Task TogglePinAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only marks the item read; it stays in the inbox.
    /// </summary>
    Task MarkReadAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
}
