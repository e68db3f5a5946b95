namespace Zensavex.Application.Services;

// Archive / snooze / pin / mark-read operations on inbox items. Each method takes
// the item's (kind, id) and resolves the underlying row by id alone — the union
// id space is global GUIDs, so a single method per operation suffices. No-op
// silently when the row is already in the requested state, so callers can fire
// from the UI without dedup logic. Per API.md §5.11.
public interface IInboxLifecycleService
{
    /// <summary>
    /// Dismisses a single row. Subtasks of a finished issue are dismissed through
    /// DismissIssueTreeAsync, which the caller drives with its own precomputed descendant set.
    /// </summary>
    Task DismissAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);

    // Cascade-dismisses the subtask Issue Inbox rows of a just-finished issue
    // tree: every row Dismissed (sealed Dismissed_IssueFinished), each
    // matching workspace archived like any other dismissal. The caller
    // precomputes the descendant set — the issues its dismissal archive just
    // closed, whose integration parent still links back (the same ownership
    // rule the archive cascade uses); RootId is excluded even if included. A
    // descendant another repository also resolves to keeps its row AND its
    // workspace. Returns the number of rows newly dismissed.
    Task<int> DismissIssueTreeAsync(Guid rootId, IReadOnlyCollection<Guid> descendantIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores a single row. A dismissed issue tree needs RestoreIssueTreeAsync to bring its
    /// subtasks and worktrees back as well.
    /// </summary>
    Task RestoreAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);

    // Restores a dismissed issue tree: partitions the dismissing worktrees over the
    // materialized tree members (issue first, subtasks in dismissal order) into
    // groups that belonged to one issue-creation batch, restoring each from the
    // newest member's batch instead of just the newest one. Restores the whole
    // tree issues-first, dismissed worktree first within each. Returns the total
    // number of worktrees restored.
    Task<int> RestoreIssueTreeAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// until is the moment the row returns to the active list. ListInboxAsync and ListSnoozedAsync
    /// split rows on it.
    /// </summary>
    Task SnoozeAsync(InboxItemKind kind, Guid id, DateTime until, CancellationToken cancellationToken = default);
    /// <summary>
    /// Already-active rows are a silent no-op, per the contract above.
    /// </summary>
    Task UnsnoozeAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is a flip, not a set. Two calls restore the original pin state, so it is not a no-op on
    /// repeat like its siblings.
    /// </summary>
    Task TogglePinAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// A row already read is left as is, so repeated UI fires are harmless.
    /// </summary>
    Task MarkReadAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default);
}
