/*
 * Keeps a local cache of the issues assigned to the user on each active integration account, and
 * reads that cache back for the Tasks pane. A sync holds the issue-sync gate, reconciles the
 * provider feed with the stored rows through SyncReconciler, saves, and deletes image files for
 * images a snapshot dropped. It then downloads pending images and saves again, and the notifier
 * fires once the gate is released. List reads use untracked queries limited to active accounts.
 * The open and snoozed lists apply each account's hidden-type and subtask filter from settings,
 * and every list projects rows with parent links resolved within the same result set.
 */
using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>Totals of one issue sync; <see cref="Failures"/> names the accounts that could not be synced.</summary>
public record IssueSyncReport(int Added, int Updated, int Closed)
{
    /// <summary>
    /// The default is an empty array, so a report built without failures, such as the per-account
    /// one, never carries null here.
    /// </summary>
    public IReadOnlyList<AccountSyncFailure> Failures { get; init; } = Array.Empty<AccountSyncFailure>();
}

/// <summary>
/// Syncs the issues assigned to the user on each connected account into the local cache, and
/// projects them for the Tasks pane (open, archived and snoozed), with the per-account type filter.
/// </summary>
public sealed class IssueService(
    ZensavexDbContext db,
    IProviderContextResolver providerContext,
    IIssueSyncGate gate,
    IIssueSyncNotifier notifier,
    ISettingsService settings,
    IAppPaths appPaths,
    IIssueImageFetcher imageFetcher,
    ILogger<IssueService> logger,
    TimeProvider? timeProvider = null) : IIssueService
{
    private readonly ZensavexDbContext _db = db;
    private readonly IProviderContextResolver _providerContext = providerContext;
    private readonly IIssueSyncGate _gate = gate;
    private readonly IIssueSyncNotifier _notifier = notifier;
    private readonly ISettingsService _settings = settings;
    private readonly IAppPaths _appPaths = appPaths;
    private readonly IIssueImageFetcher _imageFetcher = imageFetcher;
    private readonly ILogger<IssueService> _logger = logger;
    /// <summary>
    /// Falls back to the system clock when no TimeProvider is passed; every "now" in the class
    /// comes from here.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// The gate is held only while the sync runs. If SyncLockedAsync throws, the exception
    /// propagates and NotifyChanged is skipped.
    /// </summary>
    public async Task<IssueSyncReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default)
    {
        IssueSyncReport report;
        using (await _gate.AcquireAsync(cancellationToken))
        {
            report = await SyncLockedAsync(integrationAccountId, cancellationToken);
        }
        _notifier.NotifyChanged();
        return report;
    }

    /// <summary>
    /// The account list is read before the gate is taken, and then all accounts are synced under
    /// one hold of the gate. For example, with three accounts where the second throws an
    /// HttpRequestException, the totals come from the first and third accounts and Failures holds
    /// one entry.
    /// </summary>
    public async Task<IssueSyncReport> SyncAllAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _db.IntegrationAccounts
            .Where(a => a.Status == IntegrationAccountStatus.Active)
            .Select(a => new { a.Id, a.Provider, a.DisplayName, a.BaseUrl })
            .ToListAsync(cancellationToken);

        int added = 0, updated = 0, closed = 0;
        var failures = new List<AccountSyncFailure>();
        using (await _gate.AcquireAsync(cancellationToken))
        {
            foreach (var account in accounts)
            {
                // Checked before each account. When the caller cancels, the next iteration throws
                // out of the loop, so no report is returned and NotifyChanged is skipped.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await SyncLockedAsync(account.Id, cancellationToken);
                    added += result.Added;
                    updated += result.Updated;
                    closed += result.Closed;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Issue sync failed for account {AccountId}", account.Id);
                    // A cancellation raised by this call's own token is only logged. An
                    // OperationCanceledException from any other source is recorded as a failure of
                    // that account.
                    if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        failures.Add(AccountSyncFailures.For(account.Id, account.Provider, account.DisplayName, account.BaseUrl, ex));
                    }
                }
            }
        }

        _notifier.NotifyChanged();
        return new IssueSyncReport(added, updated, closed) { Failures = failures };
    }

    /// <summary>
    /// Must run with the gate held; both public sync methods call it inside the gate.
    /// </summary>
    private async Task<IssueSyncReport> SyncLockedAsync(Guid integrationAccountId, CancellationToken cancellationToken)
    {
        var (provider, account, token, me) = await _providerContext.ResolveByAccountIdAsync(integrationAccountId, cancellationToken);
        var existing = await _db.AssignedIssues
            .Where(i => i.IntegrationAccountId == integrationAccountId)
            .ToListAsync(cancellationToken);
        // Issues a workspace was started from keep their state while that workspace exists.
        var linkedUrls = (await _db.Worktrees
                .Where(w => w.SourceIssueUrl != null)
                .Select(w => w.SourceIssueUrl!)
                .ToListAsync(cancellationToken))
            .ToHashSet(StringComparer.Ordinal);

        // One timestamp is shared by every applied, created and stale-closed row in this pass.
        var now = _time.GetUtcNow().UtcDateTime;
        // The same FeedStatus instance goes to both the provider's listing call and the
        // reconciler, so both see one shared object.
        var feedStatus = new FeedStatus();
        var dropped = new List<(Guid IssueId, IReadOnlyList<IssueImage> Images)>();

        // Stored rows and feed items are matched by ExternalId. The last two arguments select
        // stored rows that are not yet Closed for CloseAsStale.
        var result = await SyncReconciler.ReconcileAsync(
            existing,
            provider.ListAssignedIssuesAsync(token, account.BaseUrl, me!, feedStatus, cancellationToken),
            feedStatus,
            i => i.ExternalId,
            dto => dto.ExternalId,
            (stored, dto) =>
            {
                // ApplyProviderSnapshot returns the images the new snapshot no longer has; their
                // files are deleted only after the save below.
                var gone = stored.ApplyProviderSnapshot(dto, linkedUrls, now);
                if (gone.Count > 0) dropped.Add((stored.Id, gone));
            },
            dto => AssignedIssue.FromProviderSnapshot(dto, integrationAccountId, now),
            created => _db.AssignedIssues.Add(created),
            stored => stored.State != IssueState.Closed,
            stored => stored.CloseAsStale(now));

        // Saving before deleting files means a failed save leaves the dropped images' files on
        // disk.
        await _db.SaveChangesAsync(cancellationToken);
        foreach (var (issueId, images) in dropped)
        {
            IssueImageStore.DeleteFiles(_appPaths, issueId, images);
        }

        // The images the sync recorded and no pass has fetched yet are downloaded with the account's
        // base URL and token, written under the data folder, and recorded on their issue.
        foreach (var issue in _db.AssignedIssues.Local.Where(i => i.IntegrationAccountId == integrationAccountId && i.Images.Any(m => m.NeedsDownload)).ToList())
        {
            // A missing alt text is passed to the fetcher as an empty string.
            var wanted = issue.Images.Where(m => m.NeedsDownload).Select(m => new IssueImageRef(m.SourceUrl, m.AltText ?? string.Empty)).ToList();
            // Results are keyed by SourceUrl with ordinal comparison; ToDictionary throws if two
            // results share a SourceUrl.
            var fetched = (await _imageFetcher.FetchAsync(account.Provider, account.BaseUrl, token, wanted, cancellationToken))
                .ToDictionary(f => f.SourceUrl, StringComparer.Ordinal);
            // The pass is rebuilt in the original order, so ordinal stays each image's index,
            // which SaveAsync receives for the file it writes.
            var pass = new List<IssueImage>(issue.Images.Count);
            for (var ordinal = 0; ordinal < issue.Images.Count; ordinal++)
            {
                var image = issue.Images[ordinal];
                // Images not pending download, and pending images the fetcher returned no result
                // for, are kept unchanged.
                if (!image.NeedsDownload || !fetched.TryGetValue(image.SourceUrl, out var got))
                {
                    pass.Add(image);
                }
                else if (got.Outcome == ImageFetchOutcome.Success)
                {
                    // On success, the saved file's name is set on a with-copy of the image.
                    pass.Add(image with { FileName = await IssueImageStore.SaveAsync(_appPaths, issue.Id, ordinal, image.SourceUrl, got.Extension!, got.Content, cancellationToken) });
                }
                else
                {
                    // A permanent failure is not tried again; a transient one is, until MaxAttempts.
                    pass.Add(image with { Failed = got.Outcome == ImageFetchOutcome.PermanentFailure, Attempts = image.Attempts + 1 });
                }
            }
            // The full list, changed and unchanged images together, replaces the issue's images.
            issue.RecordImageDownloadPass(pass);
        }
        // If this second save throws, the reconcile results saved above stay saved.
        await _db.SaveChangesAsync(cancellationToken);

        // The counts come from the reconciler; Failures stays empty, because a failure here throws
        // instead.
        return new IssueSyncReport(result.Added, result.Updated, result.Closed);
    }

    /// <summary>
    /// Open means not Closed, not dismissed, and either never snoozed or snoozed until no later
    /// than now, so a snooze ending exactly now counts as awake. Type filters are applied in memory
    /// after loading. Pinned rows come first with the newest pin first, then the rest by UpdatedAt,
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<AssignedIssueListItem>> ListAssignedAsync(CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var rows = await ActiveAccountIssues()
            .Where(i => i.State != IssueState.Closed && i.DismissedAt == null && (i.SnoozedUntil == null || i.SnoozedUntil <= now))
            .ToListAsync(cancellationToken);
        rows = await WithoutHiddenAsync(rows, cancellationToken);
        return Project(rows)
            .OrderByDescending(i => i.PinnedAt is not null)
            .ThenByDescending(i => i.PinnedAt)
            .ThenByDescending(i => i.UpdatedAt)
            .ToList();
    }

    /// <summary>
    /// Closed and dismissed rows are listed without the type and subtask filter, newest first by
    /// ClosedAt, else DismissedAt, else UpdatedAt.
    /// </summary>
    public async Task<IReadOnlyList<AssignedIssueListItem>> ListArchivedAsync(CancellationToken cancellationToken = default)
    {
        var rows = await ActiveAccountIssues()
            .Where(i => i.State == IssueState.Closed || i.DismissedAt != null)
            .ToListAsync(cancellationToken);
        return Project(rows)
            .OrderByDescending(i => i.ClosedAt ?? i.DismissedAt ?? i.UpdatedAt)
            .ToList();
    }

    public async Task<IReadOnlyList<AssignedIssueListItem>> ListSnoozedAsync(CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var rows = await ActiveAccountIssues()
            .Where(i => i.State != IssueState.Closed && i.DismissedAt == null && i.SnoozedUntil != null && i.SnoozedUntil > now)
            .ToListAsync(cancellationToken);
        rows = await WithoutHiddenAsync(rows, cancellationToken);
        // The soonest-waking row comes first.
        return Project(rows).OrderBy(i => i.SnoozedUntil).ToList();
    }

    /// <summary>
    /// Only accounts that have at least one non-closed issue get an entry. Empty and null types are
    /// dropped. Types are deduplicated case-sensitively but sorted ignoring case, so "Bug" and
    /// "bug" are both listed.
    /// </summary>
    public async Task<IReadOnlyList<IssueTypeFilterInfo>> ListIssueTypeFiltersAsync(CancellationToken cancellationToken = default)
    {
        var open = await ActiveAccountIssues()
            .Where(i => i.State != IssueState.Closed)
            .Select(i => new { i.IntegrationAccountId, i.IssueType })
            .ToListAsync(cancellationToken);

        var filters = new List<IssueTypeFilterInfo>();
        foreach (var group in open.GroupBy(i => i.IntegrationAccountId))
        {
            var seen = group
                .Select(i => i.IssueType)
                .Where(t => !string.IsNullOrEmpty(t))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var (hidden, hideSubtasks) = await ReadFilterAsync(group.Key, cancellationToken);
            filters.Add(new IssueTypeFilterInfo(group.Key, seen, hidden, hideSubtasks));
        }
        return filters;
    }

    public async Task SetIssueTypeFilterAsync(Guid integrationAccountId, IReadOnlyCollection<string> hiddenTypes, bool hideSubtasks, CancellationToken cancellationToken = default)
    {
        // An empty selection is stored as null; otherwise duplicates are removed and the list is
        // stored as JSON.
        await _settings.SetAsync(
            SettingsKeys.InboxHiddenIssueTypesFor(integrationAccountId),
            hiddenTypes.Count == 0 ? null : JsonSerializer.Serialize(hiddenTypes.Distinct(StringComparer.Ordinal).ToList()),
            cancellationToken);
        await _settings.SetBoolAsync(SettingsKeys.InboxHideSubtasksFor(integrationAccountId), hideSubtasks, cancellationToken);
        // Rows already synced are filtered at read time, so the open views only need a re-query.
        _notifier.NotifyChanged();
    }

    /// <summary>
    /// Untracked rows, filtered by a subquery that keeps only issues whose account is Active.
    /// </summary>
    private IQueryable<AssignedIssue> ActiveAccountIssues()
        => _db.AssignedIssues
            .AsNoTracking()
            .Where(i => _db.IntegrationAccounts.Any(a => a.Id == i.IntegrationAccountId && a.Status == IntegrationAccountStatus.Active));

    /// <summary>
    /// Results come out grouped by account, which changes the order; both callers sort afterwards.
    /// A null IssueType is compared as an empty string, so only an empty entry in the hidden list
    /// hides it.
    /// </summary>
    private async Task<List<AssignedIssue>> WithoutHiddenAsync(List<AssignedIssue> rows, CancellationToken cancellationToken)
    {
        var kept = new List<AssignedIssue>(rows.Count);
        foreach (var group in rows.GroupBy(r => r.IntegrationAccountId))
        {
            var (hidden, hideSubtasks) = await ReadFilterAsync(group.Key, cancellationToken);
            var hiddenSet = hidden.ToHashSet(StringComparer.Ordinal);
            kept.AddRange(group.Where(r => !(hideSubtasks && r.IsSubtask) && !hiddenSet.Contains(r.IssueType ?? string.Empty)));
        }
        return kept;
    }

    private async Task<(IReadOnlyList<string> Hidden, bool HideSubtasks)> ReadFilterAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var raw = await _settings.GetAsync(SettingsKeys.InboxHiddenIssueTypesFor(accountId), cancellationToken);
        IReadOnlyList<string> hidden = Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                // A stored JSON null also yields an empty list.
                hidden = JsonSerializer.Deserialize<List<string>>(raw) ?? [];
            }
            catch (JsonException)
            {
                // A value that is not a list is read as "no filter".
            }
        }
        // When no setting is stored, subtasks are shown.
        var hideSubtasks = await _settings.GetBoolAsync(SettingsKeys.InboxHideSubtasksFor(accountId), false, cancellationToken);
        return (hidden, hideSubtasks);
    }

    /// <summary>
    /// Parents are looked up only among the rows passed in, so a child whose parent is missing from
    /// this list, for example a closed parent behind an open child, gets a null ParentId. When two
    /// rows share an account and ExternalId, the first row's Id is used.
    /// </summary>
    private List<AssignedIssueListItem> Project(IReadOnlyList<AssignedIssue> rows)
    {
        var byExternal = rows
            .GroupBy(r => (r.IntegrationAccountId, r.ExternalId))
            .ToDictionary(g => g.Key, g => g.First().Id);
        return rows.Select(i => new AssignedIssueListItem(
            i.Id,
            i.Provider,
            i.ExternalId,
            i.Number,
            i.ExternalUrl,
            i.Title,
            i.RepositoryName,
            i.RepositoryUrl,
            i.State,
            i.Labels,
            i.UpdatedAt,
            i.LastSyncedAt,
            i.FirstSeenAt,
            Body: i.Body,
            PinnedAt: i.PinnedAt,
            ParentId: !string.IsNullOrEmpty(i.ParentExternalId) && byExternal.TryGetValue((i.IntegrationAccountId, i.ParentExternalId), out var parent) ? parent : null,
            Images: IssueImageStore.Resolve(_appPaths, i.Id, i.Images),
            StatusName: i.StatusName,
            DismissedAt: i.DismissedAt,
            CreatedAt: i.CreatedAt,
            ReadAt: i.ReadAt,
            ClosedAt: i.ClosedAt,
            SnoozedUntil: i.SnoozedUntil)).ToList();
    }
}
