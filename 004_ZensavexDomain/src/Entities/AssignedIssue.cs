using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

/// <summary>
/// A provider issue assigned to the user — a GitHub issue or a JIRA issue.
/// Denormalised from <see cref="IssueDto"/> in the style of <see cref="ReviewRequest"/>
/// and <see cref="TrackedPr"/>: each row carries its integration account's context so
/// detail pages and view projections don't re-derive provider-specific naming.
/// </summary>
/// <remarks>
/// <para>
/// Inbox actions (dismiss, snooze, pin, mark-read) mutate fields on this one row — no
/// per-item overlay table. The issue UI flow is asymmetric, unlike the symmetric
/// <see cref="ReviewRequest"/> lifecycle, so the lifecycle methods are named for that flow.
/// </para>
/// <para>
/// Acting on an issue — the set that drives agent provisioning and is
/// tracked by <see cref="TrackedIssue"/> — is separate from dismissing it:
/// dismissal removes the item from the inbox view without engaging it, while
/// acting is an explicit per-issue opt-in, defaulting to off.
/// <see cref="TrackedIssue"/>'s existence is the "is this issue acted on" signal.
/// </para>
/// </remarks>
public class AssignedIssue
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>FK to the integration account (GitHub or JIRA host + credential) that surfaced this issue.</summary>
    public Guid IntegrationAccountId { get; init; }

    public ProviderKind Provider { get; init; }

    /// <summary>When the provider reports the issue was created (UTC).</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// GitHub issue number. 0 for JIRA.
    /// </summary>
    private int _number;
    /// <summary>
    /// Init-only to callers, but ApplyProviderSnapshot rewrites the backing field in place so one
    /// tracked row is updated and not replaced.
    /// </summary>
    public int Number
    {
        get => _number;
        init => _number = value;
    }

    public string ExternalId { get; init; } = string.Empty;
    private string _externalUrl = string.Empty;
    public string ExternalUrl
    {
        get => _externalUrl;
        init => _externalUrl = value;
    }

    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        init => _title = value;
    }

    /// <summary>
    /// Starts null and is set through init or a snapshot; a row built without either holds null in
    /// spite of the non-nullable type.
    /// </summary>
    private string _body = null!;
    public string Body
    {
        get => _body;
        init => _body = value;
    }

    /// <summary>
    /// <c>"owner/repo"</c> (GitHub) or the JIRA project key (JIRA).
    /// </summary>
    public string RepositoryName { get; init; } = string.Empty;

    private string _repositoryUrl = string.Empty;
    public string RepositoryUrl
    {
        get => _repositoryUrl;
        init => _repositoryUrl = value;
    }

    private IssueState _state = IssueState.Open;
    public IssueState State
    {
        get => _state;
        init => _state = value;
    }

    /// <summary>
    /// Display label for the lifecycle state (GitHub "open"/"closed", JIRA workflow status name).
    /// </summary>
    private string _statusName = null!;
    public string StatusName
    {
        get => _statusName;
        init => _statusName = value;
    }

    /// <summary>
    /// JIRA issue type. Empty for GitHub.
    /// </summary>
    private string _issueType = null!;
    public string IssueType
    {
        get => _issueType;
        init => _issueType = value;
    }

    private bool _isSubtask;
    public bool IsSubtask
    {
        get => _isSubtask;
        init => _isSubtask = value;
    }

    /// <summary>GitHub labels or JIRA component names (the two analogous "tags").</summary>
    private List<string> _labels = [];
    public List<string> Labels
    {
        get => _labels;
        init => _labels = value;
    }

    /// <summary>Absolute URLs referenced inside the issue body. Captured on upsert so the UI can render an attachments section without re-fetching.</summary>
    private List<IssueImage> _images = [];
    public List<IssueImage> Images
    {
        get => _images;
        init => _images = value;
    }

    private DateTime _updatedAt;
    public DateTime UpdatedAt
    {
        get => _updatedAt;
        init => _updatedAt = value;
    }

    /// <summary>
    /// UTC timestamp of when the snapshot row was last refreshed against the
    /// provider. Drives the inbox accordion's "last synced" tooltip — the user
    /// can tell at a glance whether a slow-moving close hasn't propagated yet
    /// and how stale the cached row is. Distinct from <see cref="UpdatedAt"/>
    /// (the provider's clock) so the inbox keeps accurate per-row sort order
    /// when zensavex closes a stale row ahead of the provider.
    /// </summary>
    private DateTime _lastSyncedAt = DateTime.UtcNow;
    public DateTime LastSyncedAt
    {
        get => _lastSyncedAt;
        init => _lastSyncedAt = value;
    }

    /// <summary>
    /// Moment this inbox entry began occupying a snapshot row. Drives entry
    /// animations, so it is emitted only when the row is created — later
    /// revisions of the entry keep it unchanged. Immutable after construction,
    /// which makes it race-immune against the provider syncer versus inbox
    /// action commands racing to insert the same issue. Defaults to the
    /// construction time.
    /// </summary>
    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    /// <summary>JIRA issue key of the parent, when hierarchy is enabled. Empty otherwise.</summary>
    private string _parentExternalId = null!;
    public string ParentExternalId
    {
        get => _parentExternalId;
        init => _parentExternalId = value;
    }

    /// <summary>The parent's JIRA project key. Empty when no parent.</summary>
    private string _parentRepositoryName = null!;
    public string ParentRepositoryName
    {
        get => _parentRepositoryName;
        init => _parentRepositoryName = value;
    }

    /// <summary>Full ancestor chain (nearest-parent first). Empty when no parent or hierarchy disabled.</summary>
    private List<IssueAncestor> _ancestors = [];
    public List<IssueAncestor> Ancestors
    {
        get => _ancestors;
        init => _ancestors = value;
    }

    /// <summary>
    /// UTC when the user removed the issue from the inbox, or <c>null</c> when shown.
    /// Dismissal hides the row without engaging it — acting is the separate
    /// <see cref="TrackedIssue"/> signal. Dismissing also clears any snooze, and
    /// newer provider activity clears the dismissal unless the issue is linked to
    /// a workspace.
    /// </summary>
    private DateTime? _dismissedAt;
    public DateTime? DismissedAt
    {
        get => _dismissedAt;
        init => _dismissedAt = value;
    }

    /// <summary>
    /// UTC time the snooze expires, or <c>null</c> when the issue isn't snoozed. While
    /// future-dated the projection hides the issue; once expired the issue reappears.
    /// </summary>
    private DateTime? _snoozedUntil;
    public DateTime? SnoozedUntil
    {
        get => _snoozedUntil;
        init => _snoozedUntil = value;
    }

    /// <summary>
    /// UTC when the user pinned the issue, or <c>null</c> when unpinned. Pinned issues
    /// sort to the top of their inbox section regardless of provider recency.
    /// </summary>
    private DateTime? _pinnedAt;
    public DateTime? PinnedAt
    {
        get => _pinnedAt;
        init => _pinnedAt = value;
    }

    /// <summary>
    /// UTC when the user marked the issue read, or <c>null</c> when still unread. Rendered as
    /// bold-pending while null and normal weight once set; a new provider activity event clears it.
    /// </summary>
    private DateTime? _readAt;
    public DateTime? ReadAt
    {
        get => _readAt;
        init => _readAt = value;
    }

    /// <summary>UTC instant the issue was seen closed, or <c>null</c> while open.</summary>
    private DateTime? _closedAt;
    public DateTime? ClosedAt
    {
        get => _closedAt;
        init => _closedAt = value;
    }

    /// <summary>Navigation property — the integration account (host + credential) that owns this issue.</summary>
    public IntegrationAccount IntegrationAccount { get; set; } = null!;

    /// <summary>
    /// Builds a new row from a provider snapshot. LastSyncedAt and FirstSeenAt both take nowUtc, so
    /// a fresh row counts as synced at the moment it was first seen.
    /// </summary>
    public static AssignedIssue FromProviderSnapshot(
        IssueDto dto,
        Guid integrationAccountId,
        DateTime nowUtc)
    {
        // Labels are copied into a new list, so later changes to the dto's list do not reach this
        // row.
        return new AssignedIssue
        {
            IntegrationAccountId = integrationAccountId,
            Provider = dto.Provider,
            ExternalId = dto.ExternalId,
            Number = dto.Number,
            ExternalUrl = dto.ExternalUrl,
            Title = dto.Title,
            Body = dto.Body,
            RepositoryName = dto.RepositoryName,
            RepositoryUrl = dto.RepositoryUrl,
            State = dto.State,
            ClosedAt = dto.State == IssueState.Closed ? ClosureInstant(dto, nowUtc) : null,
            StatusName = dto.StatusName,
            IssueType = dto.IssueType,
            IsSubtask = dto.IsSubtask,
            Labels = [.. dto.Labels],
            ParentExternalId = dto.ParentExternalId,
            ParentRepositoryName = dto.ParentRepositoryName,
            Ancestors = MergeAncestors([], dto.Ancestors),

            // A closed issue carries no images.
            Images = dto.State == IssueState.Closed ? [] : MergeImages([], dto.Images).Merged,
            CreatedAt = dto.CreatedAt.UtcDateTime,
            UpdatedAt = dto.UpdatedAt.UtcDateTime,
            LastSyncedAt = nowUtc,
            FirstSeenAt = nowUtc
        };
    }

    /// <summary>
    /// Apply a snapshot to this row, carrying cached image data forward for refs
    /// whose URL is unchanged.
    /// </summary>
    /// <param name="linkedWorkspaceIssueUrls">
    /// Issue URLs of existing worktrees the user explicitly linked. A dismissed
    /// issue in this set stays dismissed despite newer provider activity, and a
    /// closed issue in this set keeps its images.
    /// </param>
    /// <returns>The cached image refs the snapshot no longer references. Empty
    /// when nothing was dropped, so the caller can no-op cheaply.</returns>
    public IReadOnlyList<IssueImage> ApplyProviderSnapshot(
        IssueDto dto,
        IReadOnlySet<string> linkedWorkspaceIssueUrls,
        DateTime nowUtc)
    {
        // The provider clock is compared with the stored _updatedAt; LastSyncedAt, the local
        // clock, plays no part in resurfacing.
        var updatedAt = dto.UpdatedAt.UtcDateTime;

        // Only newer provider activity can undo a dismissal; a resend of the same UpdatedAt leaves
        // it dismissed.
        if (DismissedAt.HasValue && updatedAt > _updatedAt)
        {
            // For a dismissed issue linked to a workspace, UpdatedAt stays at the old anchor, so
            // the next refresh compares against the same instant and still keeps it dismissed.
            if (linkedWorkspaceIssueUrls.Contains(_externalUrl))
            {
                // Keep the issue dismissed, but don't advance UpdatedAt.
                updatedAt = _updatedAt;
            }
            else
            {
                // Resurfaces the issue. The snooze is left as it is, so a still-future snooze
                // keeps the issue hidden.
                _dismissedAt = null;
            }
        }

        // Worked out before the fields are overwritten, while _externalUrl still holds the stored
        // URL that linked workspaces were matched on.
        var isClosed = dto.State == IssueState.Closed;

        // A closed issue still linked to a workspace keeps its images; any other
        // closed issue drops them.
        var keepImagesWhileLinked =
            isClosed && linkedWorkspaceIssueUrls.Contains(_externalUrl);

        _number = dto.Number;
        _externalUrl = dto.ExternalUrl;
        _title = dto.Title;
        _body = dto.Body;
        _repositoryUrl = dto.RepositoryUrl;
        _state = dto.State;
        // An existing closure instant is kept across refreshes, so repeated closed snapshots don't
        // move it; reopening clears it.
        _closedAt = isClosed ? _closedAt ?? ClosureInstant(dto, nowUtc) : null;
        _statusName = dto.StatusName;
        _issueType = dto.IssueType;
        _isSubtask = dto.IsSubtask;
        _labels = [.. dto.Labels];
        _parentExternalId = dto.ParentExternalId;
        _parentRepositoryName = dto.ParentRepositoryName;
        // A null ancestor list in the dto keeps the current chain (see MergeAncestors).
        _ancestors = MergeAncestors(_ancestors, dto.Ancestors);
        // Linked and closed keeps every image and drops nothing; closed without a link drops every
        // cached image; open merges by URL.
        var imageMerge = keepImagesWhileLinked
            ? new ImageMerge(_images, [])
            : isClosed ? new ImageMerge([], _images) : MergeImages(_images, dto.Images);
        _images = imageMerge.Merged;
        _updatedAt = updatedAt;

        // Snooze intentionally survives a provider refresh: the snapshot reflects "what
        // the provider last said", and a snooze is "what the user wants hidden locally."
        _lastSyncedAt = nowUtc;
        // The caller gets the dropped entries back to reclaim their cached blobs; the list is
        // empty when nothing changed.
        return imageMerge.Dropped;
    }

    /// <summary>
    /// Apply a definitive staleness verdict for an issue the synchroniser has
    /// given up on re-fetching — its repository no longer exists.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Unlike <see cref="ApplyProviderSnapshot"/> this is not provider data: it
    /// asserts the provider is gone. That makes it the one closure path allowed
    /// to reach a dismissed issue unconditionally — dismissal silences a ticket,
    /// it does not vouch that the ticket still exists.
    /// </para>
    /// <para>
    /// <c>UpdatedAt</c> is left untouched and the stored body is kept, so the
    /// resurface gate still sees a pre-closure provider snapshot as stale: a
    /// wrong close stays reversible. Images are dropped because pruning reclaims
    /// their blobs regardless, and the inline tray should not render assets that
    /// are about to disappear.
    /// </para>
    /// </remarks>
    public void CloseAsStale(DateTime nowUtc)
    {
        // DismissedAt is left as it is: the issue closes whether or not it was dismissed.
        _state = IssueState.Closed;
        // A closure time already recorded wins, so a repeated stale verdict doesn't move it.
        _closedAt ??= nowUtc;
        _lastSyncedAt = nowUtc;
        _images = [];
    }

    /// <summary>
    /// When the provider's closure happened, per its own dto: the provider's
    /// closure timestamp when it reported one that lies before <paramref name="nowUtc"/>,
    /// else <paramref name="nowUtc"/> itself, so clock skew between our clock
    /// and the provider's can't produce a future instant.
    /// </summary>
    private static DateTime ClosureInstant(IssueDto dto, DateTime nowUtc)
    {
        // A dto without a closure time falls through to nowUtc.
        var providerClosedAt = dto.ClosedAt?.UtcDateTime;

        // Example: provider closed at 10:00 with now at 10:05 gives 10:00; provider says 10:07
        // with now 10:05 gives 10:05.
        return providerClosedAt is not null && providerClosedAt < nowUtc
            ? providerClosedAt.Value
            : nowUtc;
    }

    /// <summary>
    /// Replaces the image list with the result of a download pass (local paths
    /// and measured dimensions).
    /// </summary>
    public void RecordImageDownloadPass(List<IssueImage> images) => _images = images;

    /// <summary>Dismisses the issue from the inbox; any snooze is cleared.</summary>
    public void Dismiss(DateTime nowUtc)
    {
        // Clearing the snooze here means a later Restore shows the issue at once and does not hide
        // it until an old snooze time.
        _dismissedAt = nowUtc;
        _snoozedUntil = null;

    }

    /// <summary>Restores the issue to the inbox by clearing the dismissal timestamp.</summary>
    public void Restore()
    {
        // Snooze and pin are left untouched here.
        _dismissedAt = null;

    }

    /// <summary>Snoozes the issue until <paramref name="untilUtc"/>; the projection suppresses it until then.</summary>
    public void Snooze(DateTime untilUtc)
    {
        // No check against now: a time already in the past leaves the issue visible.
        _snoozedUntil = untilUtc;

    }

    /// <summary>Clears any active snooze so the issue resurfaces. No-op when no snooze is active.</summary>
    public void ClearSnooze()
    {
        _snoozedUntil = null;

    }

    /// <summary>Toggles the pin: sets <c>PinnedAt</c> to now when unpinned, clears it when pinned.</summary>
    public void TogglePin(DateTime nowUtc)
    {
        // Pinning again gives a new timestamp; the first pin time is not kept.
        _pinnedAt = _pinnedAt is null ? nowUtc : null;

    }

    /// <summary>Marks the issue read by stamping <c>ReadAt</c>. Cleared by the next inbound provider activity event.</summary>
    public void MarkRead(DateTime nowUtc)
    {
        // Calling this again moves ReadAt to the later time.
        _readAt = nowUtc;

    }

    /// <summary>
    /// Applies a synthesiser-confirmed JIRA status move to the local snapshot.
    /// Bumps <c>LastSyncedAt</c> but intentionally leaves <c>UpdatedAt</c> alone:
    /// the resurface gate (<c>dto.UpdatedAt &gt; _updatedAt</c>) keeps working
    /// correctly because the provider-clock anchor is untouched — a post-move
    /// comment from the user bumps the provider's <c>updatedat</c> past our
    /// anchor as usual and resurfaces the issue.
    /// </summary>
    public void RecordStatusMove(string statusName, DateTime nowUtc)
    {
        // State, ClosedAt and images are untouched; only the display label and sync time change.
        _statusName = statusName;
        _lastSyncedAt = nowUtc;
    }

    /// <summary>
    /// Refresh ancestor chain from a snapshot DTO. GitHub issues never carry ancestors;
    /// JIRA issues with hierarchy disabled arrive with <c>null Ancestors</c> and the helper
    /// short-circuits to the existing list so a config flip (hierarchy on → off) doesn't
    /// wipe data captured while the feature was enabled.
    /// </summary>
    public static List<IssueAncestor> MergeAncestors(
        List<IssueAncestor> existing, IReadOnlyList<IssueAncestorRef>? refs)
    {
        // Null means no hierarchy data was sent; an empty list does clear the chain.
        if (refs is null)
        {
            return existing;
        }

        // The chain is rebuilt from the refs each time; no entry is kept from the existing list.
        return [.. refs.Select(r => new IssueAncestor(r.ExternalId, r.Title, r.ExternalUrl, r.RepositoryName))];
    }

    /// <summary>
    /// Refresh the rendered-image list from a snapshot DTO. A ref whose URL matches a cached
    /// entry keeps that entry (local path, dimensions), taking the ref's alt text when it has
    /// one; a new URL becomes a fresh entry. Duplicate URLs within one snapshot are skipped.
    /// A <c>null</c> ref list leaves the existing list unchanged.
    /// </summary>
    /// <returns>
    /// The merged list plus the cached entries the new snapshot no longer references.
    /// </returns>
    public static ImageMerge MergeImages(List<IssueImage> existing, IReadOnlyList<IssueImageRef>? refs)
    {
        // Created before the null check so the caller always gets a list it can iterate.
        var dropped = new List<IssueImage>();

        if (refs is null)
        {
            return new ImageMerge(existing, dropped);
        }

        var newBySourceUrl = new Dictionary<string, IssueImage>(StringComparer.Ordinal);
        foreach (var img in existing)
        {
            // TryAdd keeps the first cached entry when the stored list already repeats a URL.
            newBySourceUrl.TryAdd(img.SourceUrl, img);
        }

        var merged = new List<IssueImage>(refs.Count);

        var matchedSourceUrls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in refs)
        {
            // URLs match with ordinal comparison, so URLs that differ only in case are separate
            // images.
            if (!matchedSourceUrls.Add(r.Url)) { continue; } // skip duplicate refs within one snapshot

            // A new URL starts with no local path, not yet downloaded and a zero dimension, until
            // RecordImageDownloadPass fills it in. A null alt text keeps the cached one.
            merged.Add(!newBySourceUrl.TryGetValue(r.Url, out var cached)
                ? new IssueImage(r.Url, null, r.AltText, false, 0)
                : cached with { AltText = r.AltText ?? cached.AltText });
        }

        // Every stored entry whose URL the snapshot no longer names is reported as dropped,
        // repeated stored URLs included.
        foreach (var old in existing)
        {
            if (matchedSourceUrls.Contains(old.SourceUrl)) { continue; }

            dropped.Add(old);
        }

        return new ImageMerge(merged, dropped);
    }

    /// <summary>Result of an image merge: the kept list and the cached entries dropped.</summary>
    public sealed record ImageMerge(List<IssueImage> Merged, List<IssueImage> Dropped);
}
