using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// Resolves a triage request to its aggregate, stamps the transition with the clock, and persists it in one
/// exchange. Stamping here rather than in the client keeps "when" consistent across clients.
/// </summary>
public class InboxLifecycleService : IInboxLifecycleService
{
    private readonly IAssignedIssueRepository _issues;
    private readonly IInboxPullRequestRepository _pullRequests;
    private readonly IUnitOfWork _uow;
    private readonly TimeProvider _time;

    public InboxLifecycleService(
        IAssignedIssueRepository issues,
        IInboxPullRequestRepository pullRequests,
        IUnitOfWork unitOfWork,
        TimeProvider? timeProvider = null)
    {
        _issues = issues;
        _pullRequests = pullRequests;
        _uow = unitOfWork;

        // Falls back to the system clock when no provider is injected.
        _time = timeProvider ?? TimeProvider.System;
    }

    public Task DismissAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default)
    {
        // ONE stamp for the item and its siblings, so they share the same dismissal instant.
        var now = DateTime.UtcNow;
        return StampAsync(kind, id,
            issue => issue.Dismiss(now),
            pr => pr.Dismiss(now),
            cancellationToken);
    }

    /// <summary>
    /// Archives a root and every open issue under it as ONE action.<br/>
    /// All rows share a single stamp so the archived family stays grouped together.
    /// </summary>
    /// <remarks>
    /// Only open descendants in the root's own account that are not already archived are stamped. Returns the
    /// count of newly archived descendants; the root itself is not counted.
    /// </remarks>
    public async Task<int> DismissIssueTreeAsync(Guid rootId, IReadOnlyCollection<Guid> descendantIds, CancellationToken cancellationToken = default)
    {
        var root = await _issues.FindAsync(rootId, cancellationToken);
        // An unknown root saves nothing and reports 0.
        if (root is null) return 0;

        // ONE `now` for the whole branch, assigned ONLY on the rows that are actually stamped: a descendant
        // already archived keeps its own stamp.
        var now = DateTime.UtcNow;
        root.Dismiss(now);
        var archived = 0;

        foreach (var id in descendantIds)
        {
            // The root is already stamped above; skipping it here keeps it out of the returned
            // count even if the caller includes it.
            if (id == rootId) continue;

            var issue = await _issues.FindAsync(id, cancellationToken);
            // Unknown ids, issues from another account and issues that are not open are ignored,
            // so the caller's list cannot reach outside the root's account.
            if (issue is null || issue.IntegrationAccountId != root.IntegrationAccountId || issue.State != IssueState.Open) continue;
            if (issue.DismissedAt.HasValue) continue; // already archived - keep its own stamp.

            issue.Dismiss(now);
            archived++;
        }

        // Root and descendants are saved together; with an empty id list only the root is archived
        // and 0 is returned.
        await _uow.SaveChangesAsync(cancellationToken);
        return archived;
    }

    public Task RestoreAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default)
        => StampAsync(kind, id, issue => issue.Restore(), pr => pr.Restore(), cancellationToken);
    /// <summary>
    /// Restores a root AND every open descendant that was archived with it, as one action. Returns the count of
    /// restored descendants; the root itself is not counted.
    /// </summary>
    /// <remarks>
    /// <para><b>Only the same action's stamp is reversed.</b> A descendant is restored only when its dismissal
    /// stamp equals the root's, so a child dismissed on its own keeps its own dismissal.</para>
    /// </remarks>
    public async Task<int> RestoreIssueTreeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var root = await _issues.FindAsync(id, cancellationToken);
        if (root is null) return 0;

        // The action's stamp, captured BEFORE the root is restored.
        var stamp = root.DismissedAt;
        root.Restore();

        var restored = 0;
        // If the root was not archived there is no stamp to match, so no descendant is touched;
        // the root's Restore is still saved.
        if (stamp is { } at)
        {
            var all = await _issues.ListForAccountAsync(root.IntegrationAccountId, cancellationToken);
            // The branch comes from every issue in the root's account, so it covers all depths
            // under the root and leaves out other accounts.
            var branch = IssueHierarchy.DescendantsOf(all.Select(IssueHierarchy.ToNode).ToList(), n => n.Id == id);

            foreach (var issue in all)
            {
                // Closed descendants are skipped even when their stamp matches, which mirrors the
                // open-only filter used when archiving the tree.
                if (!branch.Contains(issue.Id) || issue.State != IssueState.Open) continue;
                // Exact match on the root's stamp is what ties a child to this action; tree
                // archiving gives every stamped row the same instant, so a child archived on its
                // own at any other moment stays archived.
                if (issue.DismissedAt != at) continue; // its OWN dismissal is not this action's to undo.
                issue.Restore();
                restored++;
            }
        }

        await _uow.SaveChangesAsync(cancellationToken);
        return restored;
    }

    public Task SnoozeAsync(InboxItemKind kind, Guid id, DateTime until, CancellationToken cancellationToken = default)
    {
        // A value with Unspecified kind is treated as local time here, so callers should pass UTC
        // or Local explicitly.
        var untilUtc = until.ToUniversalTime();
        return StampAsync(kind, id, issue => issue.Snooze(untilUtc), pr => pr.Snooze(untilUtc), cancellationToken);
    }

    public Task UnsnoozeAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default)
        => StampAsync(kind, id, issue => issue.ClearSnooze(), pr => pr.ClearSnooze(), cancellationToken);

    public Task MarkReadAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default)
    {
        // Stamped to the server's clock, not the caller's.
        var now = _time.GetUtcNow().UtcDateTime;
        return StampAsync(kind, id, issue => issue.MarkRead(now), pr => pr.MarkRead(now), cancellationToken);
    }

    /// <summary>
    /// Toggles the pin on an issue, or on a pull request and its sibling rows, with one shared stamp.
    /// </summary>
    public Task TogglePinAsync(InboxItemKind kind, Guid id, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        return StampAsync(kind, id, issue => issue.TogglePin(now), pr => pr.TogglePin(now), cancellationToken);
    }

    private async Task StampAsync(InboxItemKind kind, Guid id,
        Action<AssignedIssue> stampIssue, Action<InboxPullRequest> stampPullRequest,
        CancellationToken cancellationToken)
    {
        if (kind == InboxItemKind.Task)
        {
            var issue = await _issues.FindAsync(id, cancellationToken);
            // An unknown id returns before saving, so nothing is written.
            if (issue is null) return;
            stampIssue(issue);
        }
        else
        {
            var pr = await _pullRequests.FindAsync(id, cancellationToken);
            if (pr is null) return;

            // A pull request is one subject: every sibling row with the same group key gets the same stamp,
            // otherwise the subject would stay live in another section.
            stampPullRequest(pr);
            // The same delegate is applied to the target and each sibling, so one captured value
            // gives them all the same stamp.
            foreach (var sibling in await SiblingsAsync(pr, cancellationToken))
            {
                stampPullRequest(sibling);
            }
        }

        // The target and its siblings are saved in one call.
        await _uow.SaveChangesAsync(cancellationToken);
    }

    private async Task<List<InboxPullRequest>> SiblingsAsync(InboxPullRequest pr, CancellationToken cancellationToken)
    {
        // Rows the repository returns are filtered again by group key, so only rows with the same
        // key as the target share its stamp.
        var key = InboxPrService.GroupKey(pr);
        var siblings = await _pullRequests.ListSiblingsAsync(pr, cancellationToken);
        return siblings
            .Where(row => InboxPrService.GroupKey(row) == key)
            .ToList();
    }
}
