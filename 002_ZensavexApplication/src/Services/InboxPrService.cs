/*
 * Keeps per-account inbox rows for pull requests that request the user's review or mention the
 * user, and builds the merged items shown in the Inbox, Archive and Snoozed panes. A sync loads
 * the account's stored rows and reconciles them against a filtered provider feed. It records
 * review-requested events, probes kept rows when the feed came back incomplete, and runs the
 * mention pass. It then saves, carries observed endings to the other rows of the same pull
 * request, and flushes announcements. The pane reads group rows by a canonical
 * provider/repository/id key and merge each group into one item anchored on its highest-ranked
 * row. Retirement finds unretired rows by provider and id, records ending events on authored rows,
 * saves, then announces.
 */
using System.Linq.Expressions;
using Zensavex.Application.Dto;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Syncs the review-requested and mentioned pull-request feeds of connected accounts into inbox rows,
/// and projects those rows for the Inbox, Archive and Snoozed panes.
/// </summary>
public class InboxPrService : IInboxPrService, IInboxPrRetirementService
{
    /// <summary>An empty ended-key set, for panes that need no ending attribution.</summary>
    private static readonly IReadOnlySet<(ProviderKind Provider, string RepositoryRemoteUrl, string ExternalId)> NoEndedKeys =
        new HashSet<(ProviderKind, string, string)>();

    /// <summary>
    /// Change-tracked context: the sync and retirement paths mutate tracked rows and rely on later
    /// SaveChangesAsync calls, while the pane reads query with AsNoTracking.
    /// </summary>
    private readonly ZensavexDbContext _db;
    private readonly IProviderContextResolver _providerContext;
    private readonly InboxPrEventAnnouncer _announcer;
    private readonly IIssueSyncNotifier _notifier;
    private readonly ILogger<InboxPrService> _logger;
    /// <summary>
    /// Source of every "now" used in sync passes, pane filters and retirement, so tests can supply
    /// a fixed clock; it falls back to the system clock when none is injected.
    /// </summary>
    private readonly TimeProvider _time;

    public InboxPrService(
        ZensavexDbContext db,
        IProviderContextResolver providerContext,
        InboxPrEventAnnouncer announcer,
        IIssueSyncNotifier notifier,
        ILogger<InboxPrService> logger,
        TimeProvider? timeProvider = null)
    {
        _db = db;
        _providerContext = providerContext;
        _announcer = announcer;
        _notifier = notifier;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The returned counts cover both passes; Closed also includes probe retirements and mention
    /// rows handed over to a review-requested or authored row.
    /// </summary>
    public async Task<InboxPrSyncReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default)
    {
        // No try here: a failure to resolve the account's provider, token or user propagates, and
        // SyncAllAsync records it as that account's failure.
        var (provider, account, token, me) = await _providerContext.ResolveByAccountIdAsync(integrationAccountId, cancellationToken);

        // Includes retired, closed and merged rows of this account, tracked so the reconciler's
        // changes are saved at the end of the pass.
        var existing = await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.Reason == InboxPrReason.ReviewRequested)
            .ToListAsync(cancellationToken);
        // Keys use the raw remote URL text, not the canonical form GroupKey uses, so a stored row
        // matches a feed entry only when both report the URL identically.
        var storedKeys = existing.Select(p => PrKey(p.RepositoryRemoteUrl, p.ExternalId)).ToHashSet(StringComparer.Ordinal);

        // The provider fills this while the feed is enumerated; the reconciler and the probe
        // checks read it afterwards, so it only holds its final state once the feed has been
        // consumed.
        var feedStatus = new FeedStatus();
        // One timestamp for the whole pass, so every flag and event written by this sync carries
        // the same time.
        var now = _time.GetUtcNow().UtcDateTime;
        var resurfaced = new List<InboxPullRequest>();
        var ended = new List<InboxPullRequest>();

        // Open PRs the feed reported as no longer needing this user's review (already reviewed, or a
        // draft): their stored rows are not probed for an ending.
        var droppedOpen = new HashSet<string>(StringComparer.Ordinal);

        var needsReviewAgain = new List<InboxPullRequest>();     // approvals withdrawn → back to the Inbox
        var satisfiedPending = new List<InboxPullRequest>();     // approvals met, not yet recorded as satisfied
        // Counts review requests found with approvals met; used only in the summary log.
        var satisfied = 0;

        // Stored rows and feed entries are paired by PrKey: pairs go to the update callback, new
        // feed entries are created and added, and unmatched stored rows that pass the stale test
        // are closed and retired. When the feed is incomplete those unmatched rows are kept
        // instead and come back in StaleSkippedEntities.
        var result = await SyncReconciler.ReconcileAsync(
            existing,
            NeedsMyReviewAsync(
                provider.ListReviewRequestedPrsAsync(token, account.BaseUrl, me, feedStatus, cancellationToken),
                storedKeys,
                droppedOpen),
            feedStatus,
            p => PrKey(p.RepositoryRemoteUrl, p.ExternalId),
            dto => PrKey(dto.RepositoryRemoteUrl, dto.ExternalId),
            (stored, dto) =>
            {
                // Captured before applying the new facts, so a row is added to the ended list only
                // on the pass where its ending first appears, not on every later pass.
                var wasEnded = stored.TerminalObservedAt is not null;
                // A true result marks the row as resurfaced; such a row gets a fresh
                // review-requested event below and skips the demand check on this pass.
                if (stored.ApplyReviewRequestFacts(dto, DeriveRepositoryName(dto.RepositoryRemoteUrl), now))
                {
                    resurfaced.Add(stored);
                }
                else if (dto.ApprovalsSatisfied == true && stored.ReviewSatisfiedAt is null)
                {
                    // Deferred because the callback is synchronous and cannot load the row's
                    // events and comments, which the later loop does before recording the demand
                    // as satisfied.
                    satisfiedPending.Add(stored);
                }
                else
                {
                    // Only Satisfied and the two Needed outcomes matter; any other change leaves
                    // the row out of both the counter and the queue.
                    switch (stored.ApplyReviewDemand(dto.ApprovalsSatisfied, now))
                    {
                        case ReviewDemandChange.Satisfied:
                            satisfied++;
                            break;
                        case ReviewDemandChange.Needed or ReviewDemandChange.NeededFromAutoArchive:
                            needsReviewAgain.Add(stored);
                            break;
                    }
                }

                // Covers endings set by ApplyReviewRequestFacts in any of the three branches
                // above.
                if (!wasEnded && stored.TerminalObservedAt is not null)
                {
                    ended.Add(stored);
                }
            },
            dto =>
            {
                // A fresh row has no stored events, so its demand can be applied here without
                // loading anything.
                var entity = CreateWatchedRow(dto, integrationAccountId, InboxPrReason.ReviewRequested, now);
                if (entity.ApplyReviewDemand(dto.ApprovalsSatisfied, now) == ReviewDemandChange.Satisfied)
                {
                    satisfied++;
                }

                return entity;
            },
            entity => _db.InboxPullRequests.Add(entity),
            // Only open rows can go stale; closed and merged ones already carry their ending.
            stale => stale.State != PullRequestState.Closed && stale.State != PullRequestState.Merged,
            stale =>
            {
                // Both steps are applied, so the stale row reads as closed and also leaves the
                // active set.
                stale.CloseAsStale(now);
                stale.RetireAsStale(now);
            });

        var added = result.Added;
        var updated = result.Updated;
        var closed = result.Closed;

        var newPrs = result.NewEntities;
        var suppressNotifications = result.SuppressNotifications;
        // Seeded with every new row, whereas resurfaced and needed-again rows join only when a new
        // event was actually recorded.
        var requested = new List<InboxPullRequest>(newPrs);
        foreach (var pr in newPrs)
        {
            // New rows are announced unless the reconciler set SuppressNotifications or the
            // request already had its approvals met; the event is recorded either way.
            RecordReviewRequested(pr, pr.FirstSeenAt, !suppressNotifications && pr.ReviewSatisfiedAt is null, now);
        }

        foreach (var pr in resurfaced)
        {
            // Loading the stored events lets the round count and duplicate check see earlier
            // requests; without it every row would look like round 1.
            await _db.Entry(pr).Collection(p => p.Events).LoadAsync(cancellationToken);
            if (RecordReviewRequested(pr, now, !suppressNotifications, now) is not null)
            {
                requested.Add(pr);
            }
        }

        foreach (var pr in needsReviewAgain)
        {
            await _db.Entry(pr).Collection(p => p.Events).LoadAsync(cancellationToken);
            // Unlike new and resurfaced rows, a request needed again is announced even when the
            // reconciler suppressed notifications.
            if (RecordReviewRequested(pr, now, true, now) is not null)
            {
                requested.Add(pr);
            }
        }

        foreach (var pr in satisfiedPending)
        {
            // Dismissed rows skip the load, so their demand is applied without their events and
            // comments in memory.
            if (pr.DismissedAt is null)
            {
                await _db.Entry(pr).Collection(p => p.Events).LoadAsync(cancellationToken);
                await _db.Entry(pr).Collection(p => p.Comments).LoadAsync(cancellationToken);
            }

            if (pr.ApplyReviewDemand(true, now) == ReviewDemandChange.Satisfied)
            {
                satisfied++;
            }
        }

        var probeRetired = 0;
        // The probe runs only when the feed was incomplete, rows were kept because of that, and
        // the feed status says probing is worthwhile.
        if (!result.FeedComplete && result.StaleSkippedEntities.Count > 0 && InboxPrStaleProbe.ShouldProbe(feedStatus))
        {
            // The drafted-or-reviewed test mirrors the skip rule in NeedsMyReviewAsync, so a
            // probed PR is judged the same way as a feed entry.
            var probe = await InboxPrStaleProbe.ProbeAndRetireAsync(
                provider,
                token,
                account.BaseUrl,
                me,
                result.StaleSkippedEntities,
                dto => dto.State == PullRequestState.Draft || dto.ReviewedByMe,
                "review-requested",
                _time,
                _logger,
                cancellationToken);
            probeRetired = probe.Retired;
            ended.AddRange(probe.Ended);
            // Probe retirements count toward this account's closed total, alongside the
            // reconciler's closures.
            closed += probeRetired;
        }

        // Rows whose open PR the feed listed as already reviewed or drafted are left out, so no
        // ending is probed for them.
        var endingCandidates = InboxPrStaleProbe.EndingCandidates(existing, result.ClosedEntities, now)
            .Where(r => !droppedOpen.Contains(PrKey(r.RepositoryRemoteUrl, r.ExternalId)))
            .ToList();
        if (endingCandidates.Count > 0 && InboxPrStaleProbe.CanAnswerById(feedStatus))
        {
            ended.AddRange(await InboxPrStaleProbe.ProbeEndingsAsync(
                provider,
                token,
                account.BaseUrl,
                me,
                endingCandidates,
                "review-requested ending",
                _time,
                _logger,
                cancellationToken));
        }

        // New rows are passed along so that PRs first requested on this pass also count as claimed
        // and their mention rows are handed over; the shared ended list collects the mention
        // pass's endings too.
        var mentioned = await SyncMentionedAsync(provider, account, token, me, integrationAccountId, existing.Concat(newPrs).ToList(), ended, cancellationToken);
        added += mentioned.Added;
        updated += mentioned.Updated;
        closed += mentioned.Closed;

        // Save before spreading the observed endings: the spread pass runs its own queries.
        await _db.SaveChangesAsync(cancellationToken);

        // Runs after the save because it queries for unretired rows of each ended PR and must see
        // this pass's writes.
        await SpreadEndingsAsync(ended, cancellationToken);

        // Flushed after both saves, so every row in the batch is already persisted.
        await _announcer.FlushReviewRequestedBatchAsync(requested, cancellationToken);

        _logger.LogInformation("Watched PR sync for account {AccountId}: +{Added} ~{Updated} x{Closed} (review-requested and mentioned); {Satisfied} review request(s) found with their approvals met (archived unless a mention is still open), {NeededAgain} needed again", integrationAccountId, added, updated, closed, satisfied, needsReviewAgain.Count);
        if (!result.FeedComplete)
        {
            _logger.LogWarning("Review-requested PR sync for account {AccountId}: feed incomplete ({Reason}{Detail}) — kept {Kept} PR(s) that would otherwise have been closed; probe retired {Retired} of them.", integrationAccountId, result.IncompleteReason, feedStatus.IncompleteDetail is { } d ? ": " + d : string.Empty, result.StaleSkipped, probeRetired);
        }

        // Fires once per account pass, after all writes and announcements.
        _notifier.NotifyChanged();
        return new InboxPrSyncReport(added, updated, closed);
    }

    /// <summary>
    /// Fetches and reconciles the pull requests that mention the user, run after the review-requested
    /// pass. Mention rows whose PR is now held by a live review-requested or authored row are handed
    /// over (retired). A failing mention feed keeps the stored rows and leaves the review-requested
    /// results unaffected.
    /// </summary>
    private async Task<(int Added, int Updated, int Closed)> SyncMentionedAsync(
        IProvider provider,
        IntegrationAccount account,
        string token,
        ProviderUser me,
        Guid integrationAccountId,
        IReadOnlyList<InboxPullRequest> reviewRequestedRows,
        List<InboxPullRequest> ended,
        CancellationToken cancellationToken)
    {
        // Includes retired mention rows, so a PR that drops out of the feed and returns later is
        // matched to its existing row rather than duplicated.
        var mentionRows = await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.Reason == InboxPrReason.Mentioned)
            .ToListAsync(cancellationToken);
        var now = _time.GetUtcNow().UtcDateTime;

        // Only live authored rows claim a PR; a retired authored row lets mention rows keep it.
        var authoredKeys = await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.Reason == InboxPrReason.Mine && p.RetiredAt == null)
            .Select(p => new { p.RepositoryRemoteUrl, p.ExternalId })
            .ToListAsync(cancellationToken);
        // Retired review-requested rows are filtered out here, since the caller passes every
        // stored row plus the new ones.
        var claimedKeys = reviewRequestedRows
            .Where(p => p.RetiredAt is null)
            .Select(p => PrKey(p.RepositoryRemoteUrl, p.ExternalId))
            .Concat(authoredKeys.Select(k => PrKey(k.RepositoryRemoteUrl, k.ExternalId)))
            .ToHashSet(StringComparer.Ordinal);
        var storedKeys = mentionRows.Select(p => PrKey(p.RepositoryRemoteUrl, p.ExternalId)).ToHashSet(StringComparer.Ordinal);

        var handedOver = 0;
        // Hand-over happens before the feed is read, so it stands even when the mention feed fails
        // below.
        foreach (var row in mentionRows)
        {
            if (row.RetiredAt is null && claimedKeys.Contains(PrKey(row.RepositoryRemoteUrl, row.ExternalId)))
            {
                row.RetireAsStale(now);
                handedOver++;
            }
        }

        // A separate status from the review-requested pass, so one feed's completeness never
        // decides the other's probes.
        var feedStatus = new FeedStatus();
        SyncReconcileResult<InboxPullRequest> mentioned;
        // Only the reconcile is guarded; the probes further down run outside this try and their
        // exceptions reach the caller.
        try
        {
            mentioned = await SyncReconciler.ReconcileAsync(
                mentionRows,
                MentionsWorthWatchingAsync(
                    provider.ListPrsMentioningMeAsync(token, account.BaseUrl, me, feedStatus, cancellationToken),
                    claimedKeys,
                    storedKeys),
                feedStatus,
                p => PrKey(p.RepositoryRemoteUrl, p.ExternalId),
                dto => PrKey(dto.RepositoryRemoteUrl, dto.ExternalId),
                (stored, dto) =>
                {
                    var wasEnded = stored.TerminalObservedAt is not null;
                    // The resurfacing result is ignored: mention rows get no review-requested
                    // events, only refreshed facts and ending detection.
                    stored.ApplyReviewRequestFacts(dto, DeriveRepositoryName(dto.RepositoryRemoteUrl), now);
                    if (!wasEnded && stored.TerminalObservedAt is not null)
                    {
                        ended.Add(stored);
                    }
                },
                dto => CreateWatchedRow(dto, integrationAccountId, InboxPrReason.Mentioned, now),
                entity => _db.InboxPullRequests.Add(entity),
                stale => !claimedKeys.Contains(PrKey(stale.RepositoryRemoteUrl, stale.ExternalId))
                         && stale.State != PullRequestState.Closed && stale.State != PullRequestState.Merged,
                stale =>
                {
                    stale.CloseAsStale(now);
                    stale.RetireAsStale(now);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Mentioned PR sync for account {AccountId}: feed failed — kept {Kept} row(s); the review-requested results are unaffected.", integrationAccountId, mentionRows.Count);
            // The hand-overs are still reported as closed, since those retirements remain staged
            // and are saved by the caller.
            return (0, 0, handedOver);
        }

        var probeRetired = 0;
        if (!mentioned.FeedComplete && mentioned.StaleSkippedEntities.Count > 0 && InboxPrStaleProbe.ShouldProbe(feedStatus))
        {
            var probe = await InboxPrStaleProbe.ProbeAndRetireAsync(
                provider,
                token,
                account.BaseUrl,
                me,
                mentioned.StaleSkippedEntities,
                _ => false,
                "mentioned",
                _time,
                _logger,
                cancellationToken);
            probeRetired = probe.Retired;
            ended.AddRange(probe.Ended);
        }

        // No dropped-open filter applies here; every mention row that is a candidate may be
        // probed.
        var endingCandidates = InboxPrStaleProbe.EndingCandidates(mentionRows, mentioned.ClosedEntities, now);
        if (endingCandidates.Count > 0 && InboxPrStaleProbe.CanAnswerById(feedStatus))
        {
            ended.AddRange(await InboxPrStaleProbe.ProbeEndingsAsync(
                provider,
                token,
                account.BaseUrl,
                me,
                endingCandidates,
                "mentioned ending",
                _time,
                _logger,
                cancellationToken));
        }

        _logger.LogInformation("Mentioned PR sync for account {AccountId}: +{Added} ~{Updated} x{Closed} (handed over {HandedOver})", integrationAccountId, mentioned.Added, mentioned.Updated, mentioned.Closed + probeRetired, handedOver);
        if (!mentioned.FeedComplete)
        {
            _logger.LogWarning("Mentioned PR sync for account {AccountId}: feed incomplete ({Reason}{Detail}) — kept {Kept} PR(s) that would otherwise have been closed; probe retired {Retired} of them.", integrationAccountId, mentioned.IncompleteReason, feedStatus.IncompleteDetail is { } d ? ": " + d : string.Empty, mentioned.StaleSkipped, probeRetired);
        }

        // Closed sums reconciler closures, hand-overs and probe retirements: 2 closed, 1 handed
        // over and 3 probed gives 6.
        return (mentioned.Added, mentioned.Updated, mentioned.Closed + handedOver + probeRetired);
    }

    public async Task<InboxPrSyncReport> SyncAllAsync(CancellationToken cancellationToken = default)
    {
        // Only active accounts of the three provider kinds listed are synced; other accounts are
        // never queried.
        var accounts = await _db.IntegrationAccounts
            .Where(a => a.Status == IntegrationAccountStatus.Active
                        && (a.Provider == ProviderKind.AzureDevOps || a.Provider == ProviderKind.GitHub || a.Provider == ProviderKind.GitLab))
            .Select(a => new { a.Id, a.Provider, a.DisplayName, a.BaseUrl })
            .ToListAsync(cancellationToken);

        var added = 0;
        var updated = 0;
        var closed = 0;
        var failures = new List<AccountSyncFailure>();
        foreach (var account in accounts)
        {
            // Checked between accounts, so a cancelled run stops before starting the next
            // account's network calls.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var result = await SyncForAccountAsync(account.Id, cancellationToken);
                added += result.Added;
                updated += result.Updated;
                closed += result.Closed;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Watched PR sync (review-requested, mentioned) failed for account {AccountId}", account.Id);
                // A cancellation triggered by this token is logged but not recorded as a failure;
                // one from another source, such as a timeout inside the sync, is recorded.
                if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    failures.Add(AccountSyncFailures.For(account.Id, account.Provider, account.DisplayName, account.BaseUrl, ex));
                }
            }
        }

        // Totals cover only accounts that completed; each failed account appears once in Failures.
        return new InboxPrSyncReport(added, updated, closed) { Failures = failures };
    }

    public async Task<IReadOnlyList<InboxPrItem>> ListInboxAsync(CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        // Actionable is given the current time so the shared query can judge time-dependent state
        // such as snoozes against it.
        var roots = await InboxPrQueries.Actionable(_db.InboxPullRequests.AsNoTracking(), now)
            // Review requests on draft pull requests stay out of the Inbox.
            .Where(p => !(p.Reason == InboxPrReason.ReviewRequested && p.State == PullRequestState.Draft))
            .ToListAsync(cancellationToken);
        // Ended keys let a group count as finished when one of its rows ended, even if that row is
        // not among the actionable roots.
        var projection = await ProjectAsync(roots, InboxPrPane.Inbox, await EndedKeysAsync(now, cancellationToken), cancellationToken);
        // Pinned items come first, newest pin first; the rest sort by latest event time, then by
        // when the PR was first seen.
        return projection
            .OrderByDescending(i => i.PinnedAt is not null)
            .ThenByDescending(i => i.PinnedAt)
            .ThenByDescending(i => i.LatestEventAt)
            .ThenByDescending(i => i.FirstSeenAt)
            .ToList();
    }

    public async Task<IReadOnlyList<InboxPrItem>> ListArchivedAsync(CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        // Finished and dismissed PRs.
        var archived = await InboxPrQueries.Archived(_db.InboxPullRequests.AsNoTracking()).ToListAsync(cancellationToken);

        // Plus rows that reached an ending recently, however they are otherwise filed.
        var endedRecently = await InboxPrQueries.EndedSince(_db.InboxPullRequests.AsNoTracking(), now - PrReviewNotificationService.TerminalEventMaxAge)
            .ToListAsync(cancellationToken);

        // A row can be both archived and recently ended, so rows are de-duplicated by Id before
        // grouping.
        var roots = archived.Concat(endedRecently).DistinctBy(p => p.Id).ToList();
        // No ended keys are needed here: the recently ended rows are themselves roots, so each
        // group sees its own ending.
        var projection = await ProjectAsync(roots, InboxPrPane.Archive, NoEndedKeys, cancellationToken);
        // Items without an ending sort by dismissal time; items with neither value get a null key,
        // which sorts last in descending order.
        return projection.OrderByDescending(i => i.Ending?.EndedAt ?? i.DismissedAt).ToList();
    }

    /// <summary>Actionable PRs the user snoozed, earliest wake-up first.</summary>
    public async Task<IReadOnlyList<InboxPrItem>> ListSnoozedAsync(CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var roots = await InboxPrQueries.Snoozed(_db.InboxPullRequests.AsNoTracking(), now)
            // Same rule as the Inbox: review requests on draft pull requests are left out.
            .Where(p => !(p.Reason == InboxPrReason.ReviewRequested && p.State == PullRequestState.Draft))
            .ToListAsync(cancellationToken);
        var projection = await ProjectAsync(roots, InboxPrPane.Snoozed, await EndedKeysAsync(now, cancellationToken), cancellationToken);
        // Earliest wake-up first; items waking at the same time show the most recent activity
        // first.
        return projection.OrderBy(i => i.SnoozedUntil).ThenByDescending(i => i.LatestEventAt).ToList();
    }

    /// <summary>Groups holding at least one row whose ending was observed within the terminal-event window.</summary>
    private async Task<IReadOnlySet<(ProviderKind Provider, string RepositoryRemoteUrl, string ExternalId)>> EndedKeysAsync(
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        // Uses the same age window as the Archive's recently-ended query, so the Inbox treats as
        // finished exactly the PRs the Archive shows as recently ended.
        var keys = await InboxPrQueries.EndedSince(_db.InboxPullRequests.AsNoTracking(), nowUtc - PrReviewNotificationService.TerminalEventMaxAge)
            .Select(p => new { p.Provider, p.RepositoryRemoteUrl, p.ExternalId })
            .ToListAsync(cancellationToken);

        // Canonicalized through GroupKey so the set matches the keys ProjectAsync groups by.
        return keys.Select(k => GroupKey(k.Provider, k.RepositoryRemoteUrl, k.ExternalId)).ToHashSet();
    }

    private async Task<List<InboxPrItem>> ProjectAsync(
        IReadOnlyList<InboxPullRequest> roots,
        InboxPrPane pane,
        IReadOnlySet<(ProviderKind Provider, string RepositoryRemoteUrl, string ExternalId)> endedKeys,
        CancellationToken cancellationToken)
    {
        // Returning early avoids four child queries with an empty id list.
        if (roots.Count == 0)
        {
            return [];
        }

        // The id list becomes an IN filter in each of the four batch queries, one query per child
        // table rather than one per row.
        var ids = roots.Select(p => p.Id).ToList();
        var events = await _db.InboxPullRequestEvents.AsNoTracking().Where(e => ids.Contains(e.InboxPullRequestId)).ToListAsync(cancellationToken);
        var comments = await _db.InboxPullRequestComments.AsNoTracking().Where(c => ids.Contains(c.InboxPullRequestId)).ToListAsync(cancellationToken);
        var checks = await _db.InboxPullRequestChecks.AsNoTracking().Where(c => ids.Contains(c.InboxPullRequestId)).ToListAsync(cancellationToken);
        var reviews = await _db.InboxPullRequestReviews.AsNoTracking().Where(r => ids.Contains(r.InboxPullRequestId)).ToListAsync(cancellationToken);

        // A lookup yields an empty sequence for a missing key, so Project can index rows that have
        // no events, comments, checks or reviews.
        var eventsByRow = events.ToLookup(e => e.InboxPullRequestId);
        var commentsByRow = comments.ToLookup(c => c.InboxPullRequestId);
        var checksByRow = checks.ToLookup(c => c.InboxPullRequestId);
        var reviewsByRow = reviews.ToLookup(r => r.InboxPullRequestId);

        var projection = new List<InboxPrItem>();
        // Rows for the same PR from different reasons or accounts merge into one item when their
        // canonical keys match.
        foreach (var group in roots.GroupBy(GroupKey))
        {
            // Ordering puts the anchor first: for a mention row seen earlier and a
            // review-requested row seen later, the review-requested row still anchors.
            var item = Project(group.OrderBy(AnchorRank).ThenBy(p => p.FirstSeenAt).ToList(), eventsByRow, commentsByRow, checksByRow, reviewsByRow, pane, endedKeys.Contains(group.Key));
            if (item is not null) projection.Add(item);
        }

        return projection;
    }

    internal static (ProviderKind Provider, string RepositoryRemoteUrl, string ExternalId) GroupKey(InboxPullRequest p) =>
        GroupKey(p.Provider, p.RepositoryRemoteUrl, p.ExternalId);

    internal static (ProviderKind Provider, string RepositoryRemoteUrl, string ExternalId) GroupKey(ProviderKind provider, string repositoryRemoteUrl, string externalId) =>
        (provider, RepoIdentity.Canonicalize(repositoryRemoteUrl) ?? repositoryRemoteUrl, externalId);

    /// <summary>Which row of a group anchors the projected item: authored first, then review-requested, then the rest.</summary>
    private static int AnchorRank(InboxPullRequest p) => p.Reason switch
    {
        InboxPrReason.Mine => 0,
        InboxPrReason.ReviewRequested => 1,
        _ => 2,
    };

    /// <summary>
    /// Merges the rows of one pull request into a single pane item. Returns null when nothing is left
    /// to show in the pane.
    /// </summary>
    private static InboxPrItem? Project(
        IReadOnlyList<InboxPullRequest> rows,
        ILookup<Guid, InboxPullRequestEvent> eventsByRow,
        ILookup<Guid, InboxPullRequestComment> commentsByRow,
        ILookup<Guid, InboxPullRequestCheck> checksByRow,
        ILookup<Guid, InboxPullRequestReview> reviewsByRow,
        InboxPrPane pane,
        bool endedElsewhere)
    {
        // The caller sorted the group by anchor rank, so index 0 is the anchor.
        var anchor = rows[0];
        // The Snoozed pane follows the Inbox's event rules; only the Archive takes the other path.
        var inbox = pane != InboxPrPane.Archive;
        // When several rows ended, the highest-ranked row supplies the ending, and the earliest
        // observation breaks ties.
        var endedRow = rows
            .Where(r => r.TerminalObservedAt is not null)
            .OrderBy(AnchorRank)
            .ThenBy(r => r.TerminalObservedAt)
            .FirstOrDefault();
        var finished = endedRow is not null || endedElsewhere;

        // The same comment can be stored under several rows; one copy per external id is kept,
        // oldest first.
        var thread = rows
            .SelectMany(r => commentsByRow[r.Id])
            .GroupBy(c => c.ExternalId, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(c => c.CreatedAt)
            .ToList();
        // Computed over the merged thread, so a reply stored under one row can answer a comment
        // stored under another.
        var repliesToMe = thread
            .Where(c => InboxPullRequest.IsReplyToMe(c, thread))
            .Select(c => c.ExternalId)
            .ToHashSet(StringComparer.Ordinal);
        var resolvedIds = thread
            .Where(c => c.IsResolved)
            .Select(c => c.ExternalId)
            .ToHashSet(StringComparer.Ordinal);

        // Once the PR has finished, the Inbox shows only its ending events; the Archive hides the
        // ending events that are still live in the Inbox.
        var events = rows
            .SelectMany(r => eventsByRow[r.Id]
                .Where(e => r.IsLiveEvent(e, inbox))
                .Where(e => !finished || (inbox ? InboxPullRequest.IsTerminalEventKind(e.Kind) : !IsInboxTerminalEvent(e, r))))
            .GroupBy(e => e.DedupeKey, StringComparer.Ordinal)
            .Select(g => g.OrderBy(e => e.FirstSeenAt).First())
            .OrderByDescending(e => e.OccurredAt)
            .ThenByDescending(e => e.FirstSeenAt)
            .ToList();

        if (inbox)
        {
            // Comment events on resolved threads are dropped, unless nothing else is left.
            var open = events
                .Where(e => !(InboxPullRequest.IsCommentEvent(e) && e.DetailExternalId is { } id && resolvedIds.Contains(id)))
                .ToList();
            // If every remaining event belongs to a resolved thread, the unfiltered list is kept
            // so the item does not vanish.
            if (open.Count > 0)
            {
                events = open;
            }
        }

        // An Archive item can consist of its ending alone, with no events; an ending known only
        // from another group row does not qualify.
        var endingOnly = !inbox && endedRow is not null;
        if (events.Count == 0 && !endingOnly)
        {
            return null;
        }

        // A merge time, when present, is preferred over the time the ending was observed.
        var ending = endedRow is not null
            ? new InboxPrEnding(endedRow.State, endedRow.MergedAt ?? endedRow.TerminalObservedAt!.Value, endedRow.TerminalActorLogin, endedRow.TerminalActorIsMe)
            : null;

        // Taken from the kept events, so a mention filtered out above does not flag its comment.
        var mentioned = events
            .Where(e => e.Kind == InboxPrEventKind.Mention && e.DetailExternalId != null)
            .Select(e => e.DetailExternalId!)
            .ToHashSet(StringComparer.Ordinal);
        // Built from all events, unfiltered, so a failed-check detail is found even when the
        // failure event itself is no longer shown.
        var detailByKey = rows
            .SelectMany(r => eventsByRow[r.Id])
            .Where(e => e.Detail != null)
            .GroupBy(e => e.DedupeKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Detail!, StringComparer.Ordinal);

        // Only checks on a row's current source head or merge commit are shown; checks on older
        // commits are dropped.
        var checkItems = rows
            .SelectMany(r => checksByRow[r.Id]
                .Where(c => c.HeadSha == r.SourceSha || (r.MergeCommitSha is { } mergeSha && c.HeadSha == mergeSha))
                .Select(c => (Row: r, Check: c)))
            .GroupBy(x => (x.Check.HeadSha, InboxPullRequest.NormalizeCheckName(x.Check.CheckName)))
            .Select(g => g.First())
            .OrderByDescending(x => x.Check.FirstSeenAt)
            .Select(x => new InboxPrCheckItem(
                x.Check.CheckName,
                x.Check.State,
                x.Check.Url,
                detailByKey.GetValueOrDefault(InboxPullRequest.CheckFailedDedupeKey(x.Check.HeadSha, x.Check.CheckName)),
                x.Check.FirstSeenAt,
                x.Check.HeadSha != x.Row.SourceSha))
            .ToList();

        // One entry per review and verdict, so a review whose verdict changed can appear once for
        // each verdict.
        var reviewItems = rows
            .SelectMany(r => reviewsByRow[r.Id])
            .GroupBy(r => (r.ExternalId, r.Verdict))
            .Select(g => g.First())
            .OrderByDescending(r => r.SubmittedAt)
            .Select(r => new InboxPrReviewItem(r.AuthorLogin, r.Verdict, r.SubmittedAt))
            .ToList();

        // The ending is non-null whenever events are empty, since an empty list only gets past the
        // earlier return when endingOnly holds, which needs an ended row.
        var latestSeenAt = events.Count > 0 ? events.Max(e => e.FirstSeenAt) : ending!.EndedAt;
        // The nullable Max returns null when no row is pinned.
        var pinnedAt = rows.Select(r => r.PinnedAt).Where(p => p.HasValue).Max();
        // The anchor's dismissal time wins; otherwise the latest dismissal among the other rows
        // applies.
        var dismissedAt = anchor.DismissedAt ?? rows.Select(r => r.DismissedAt).Where(d => d.HasValue).Max();
        // Every non-anchor row id is reported, so actions on the item can reach all rows merged
        // into it.
        var mergedRowIds = rows.Skip(1).Select(r => r.Id).ToList();

        var sourceSha = anchor.SourceSha.IsEmpty ? null : anchor.SourceSha.Short;
        var mergeCommitSha = anchor.MergeCommitSha is { IsEmpty: false } merge ? merge.Short : null;

        // An ending-only item takes Merged or Closed from its ending; otherwise the top ranked
        // kind among the events applies, falling back to the newest event's kind.
        var topKind = !endingOnly
            ? InboxPullRequest.TopEventKind(events.Select(e => e.Kind)) ?? events[0].Kind
            : ending!.State == PullRequestState.Merged ? InboxPrEventKind.Merged : InboxPrEventKind.Closed;

        var eventItems = events
            .Select(e => new InboxPrEventItem(
                e.Kind,
                e.ActorLogin,
                e.OccurredAt,
                e.FirstSeenAt,
                e.Summary,
                e.Detail,
                e.Url,
                e.BranchName,
                e.DetailExternalId,
                e.DetailExternalId is { } id && repliesToMe.Contains(id)))
            .ToList();
        var latestOccurredAt = events.Count > 0 ? events.Max(e => e.OccurredAt) : ending!.EndedAt;
        var firstSeenAt = rows.Min(r => r.FirstSeenAt);
        // Read state comes from the anchor only: the item is unread if the anchor was never read
        // or an event was first seen after it was.
        var unread = anchor.ReadAt is not { } readAt || latestSeenAt > readAt;

        var facts = new InboxPrFacts(
            anchor.Body,
            anchor.ChangedFiles,
            anchor.Additions,
            anchor.Deletions,
            anchor.HasConflicts,
            anchor.ChecksTotal,
            anchor.ChecksPassed,
            anchor.ChecksRunning,
            anchor.ChecksFailed,
            rows.Any(r => r.ReviewSatisfiedAt.HasValue));

        var commentItems = thread
            .Select(c => new InboxPrCommentItem(
                c.ExternalId,
                c.AuthorLogin,
                c.AuthorIsMe,
                c.Body,
                c.CreatedAt,
                c.FilePath,
                c.Line,
                mentioned.Contains(c.ExternalId),
                repliesToMe.Contains(c.ExternalId),
                c.IsResolved))
            .ToList();

        // Only the Snoozed pane reports a wake-up time; the anchor's value is preferred over the
        // latest among the other rows.
        var snoozedUntil = pane != InboxPrPane.Snoozed
            ? null
            : anchor.SnoozedUntil ?? rows.Select(r => r.SnoozedUntil).Where(s => s.HasValue).Max();

        return new InboxPrItem(
            anchor.Id,
            mergedRowIds,
            anchor.Provider,
            anchor.ExternalId,
            anchor.ExternalUrl,
            anchor.Title,
            anchor.RepositoryName,
            anchor.SourceBranch,
            anchor.TargetBranch,
            sourceSha,
            mergeCommitSha,
            anchor.AuthorLogin,
            anchor.AuthorIsMe,
            anchor.State,
            anchor.Reason,
            topKind,
            eventItems,
            latestOccurredAt,
            latestSeenAt,
            firstSeenAt,
            unread,
            pinnedAt,
            dismissedAt,
            facts,
            commentItems,
            checkItems,
            reviewItems,
            ending,
            snoozedUntil);
    }

    /// <summary>
    /// Retires the inbox rows of a pull request the caller has observed merged or closed, records
    /// their ending events and announces them. Returns the number of rows moved; 0 when none matched.
    /// </summary>
    public async Task<int> RetireForMergedOrClosedAsync(InboxPrRef pr, PullRequestState observedState, PrTerminalActor? actor, DateTimeOffset? mergedAt, string? mergeCommitSha, CancellationToken cancellationToken = default)
    {
        // The observed state goes through InboxPrRetirement's terminal check before any lookup is
        // made.
        InboxPrRetirement.EnsureTerminal(observedState);
        // A blank id cannot match a row, so no query is run.
        if (string.IsNullOrWhiteSpace(pr.ExternalId))
        {
            return 0;
        }

        var now = _time.GetUtcNow().UtcDateTime;
        // The offset timestamp is reduced to its UTC DateTime, the form stored on rows.
        var moved = await RecordEndingOnMatchingRowsAsync(pr, observedState, actor, mergedAt?.UtcDateTime, mergeCommitSha, now, cancellationToken);
        if (moved.Count == 0)
        {
            return 0;
        }

        var announced = await RecordTerminalEventsAndAnnounceAsync(moved, now, cancellationToken);
        // The actor is logged as "me", then by login, then by external id, or as "(unknown)" when
        // none was given.
        _logger.LogInformation("Pull request #{ExternalId} observed {State} by {Actor}; moved {Count} inbox row(s), announced {Announced}.", pr.ExternalId, observedState, actor is not null ? (actor.IsMe ? "me" : actor.Login ?? actor.ExternalId) : "(unknown)", moved.Count, announced);
        _notifier.NotifyChanged();
        return moved.Count;
    }

    /// <summary>Retires the not-yet-retired inbox rows of the given pull request, across all accounts.</summary>
    private async Task<IReadOnlyList<InboxPullRequest>> RecordEndingOnMatchingRowsAsync(
        InboxPrRef pr,
        PullRequestState state,
        PrTerminalActor? actor,
        DateTime? mergedAtUtc,
        string? mergeCommitSha,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        // Matches by provider and id across all accounts; rows already retired are skipped, so a
        // repeated call finds nothing new.
        var rows = await _db.InboxPullRequests
            .Where(p => p.Provider == pr.Provider && p.ExternalId == pr.ExternalId && p.RetiredAt == null)
            .ToListAsync(cancellationToken);

        return InboxPrRetirement.Retire(pr, state, actor, mergedAtUtc, mergeCommitSha, rows, nowUtc);
    }

    /// <summary>Records the ending event on the moved rows, saves, and announces them.</summary>
    private async Task<int> RecordTerminalEventsAndAnnounceAsync(IReadOnlyList<InboxPullRequest> moved, DateTime nowUtc, CancellationToken cancellationToken)
    {
        // Ending events are recorded only on authored rows; other moved rows are retired without
        // one.
        var mine = moved.Where(row => row.Reason == InboxPrReason.Mine).ToList();
        foreach (var row in mine)
        {
            // Events are loaded so the due check can see an ending event already recorded on the
            // row.
            await _db.Entry(row).Collection(p => p.Events).LoadAsync(cancellationToken);
            row.RecordTerminalEventIfDue(nowUtc);
        }

        // Saves the retirements of every moved row, not only the authored ones, before any
        // announcement is flushed.
        await _db.SaveChangesAsync(cancellationToken);

        var announced = 0;
        foreach (var row in mine)
        {
            announced += await _announcer.FlushAsync(row, cancellationToken);
        }

        return announced;
    }

    /// <summary>
    /// Carries each observed ending to every other inbox row of the same pull request, then records
    /// and announces the resulting ending events.
    /// </summary>
    private async Task SpreadEndingsAsync(IReadOnlyList<InboxPullRequest> ended, CancellationToken cancellationToken)
    {
        // One ending per canonical group key; when several rows of a PR ended, the first in the
        // list is spread.
        var endings = ended.Where(r => r.TerminalObservedAt is not null)
            .DistinctBy(GroupKey)
            .ToList();
        if (endings.Count == 0)
        {
            return;
        }

        var now = _time.GetUtcNow().UtcDateTime;
        var moved = new List<InboxPullRequest>();
        foreach (var e in endings)
        {
            // An actor is built only when an id or login is known; a missing id becomes an empty
            // string.
            var actor = e.TerminalActorExternalId is not null || e.TerminalActorLogin is not null
                ? new PrTerminalActor(e.TerminalActorExternalId ?? string.Empty, e.TerminalActorLogin, e.TerminalActorIsMe, null)
                : null;
            // The lookup finds still-unretired rows of the same provider and id, including rows in
            // other accounts.
            moved.AddRange(await RecordEndingOnMatchingRowsAsync(
                new InboxPrRef(e.Provider, e.ExternalId, e.ExternalUrl, e.RepositoryRemoteUrl),
                e.State,
                actor,
                e.MergedAt,
                e.MergeCommitSha is { } sha ? (string)sha : null,
                now,
                cancellationToken));
        }

        if (moved.Count == 0)
        {
            return;
        }

        // Two endings that share provider and id but differ in repository URL can return the same
        // tracked row, so repeats are removed first.
        var announced = await RecordTerminalEventsAndAnnounceAsync(moved.Distinct().ToList(), now, cancellationToken);
        _logger.LogInformation("Spread {Endings} observed pull-request ending(s) to {Moved} other inbox row(s); announced {Announced}.", endings.Count, moved.Count, announced);
    }

    /// <summary>
    /// Filters the review-requested feed. PRs the user already reviewed, and drafts, are skipped and,
    /// while still open, noted in <paramref name="droppedOpen"/>. Merged or closed PRs pass only when a
    /// row for them is already stored.
    /// </summary>
    private static async IAsyncEnumerable<PrDto> NeedsMyReviewAsync(
        IAsyncEnumerable<PrDto> source,
        IReadOnlySet<string> storedKeys,
        ISet<string> droppedOpen)
    {
        await foreach (var pr in source)
        {
            // Drafted or already-reviewed PRs are never yielded; only open ones are noted, so
            // merged or closed ones stay eligible for ending probes.
            if (pr.ReviewedByMe || pr.State == PullRequestState.Draft)
            {
                if (pr.State is not (PullRequestState.Merged or PullRequestState.Closed))
                {
                    droppedOpen.Add(PrKey(pr.RepositoryRemoteUrl, pr.ExternalId));
                }

                continue;
            }

            // An ended PR with no stored row is skipped, so a first sync does not create rows for
            // PRs that already finished.
            if (pr.State is PullRequestState.Merged or PullRequestState.Closed
                && !storedKeys.Contains(PrKey(pr.RepositoryRemoteUrl, pr.ExternalId)))
            {
                continue;
            }

            yield return pr;
        }
    }

    /// <summary>
    /// Filters the mention feed: the user's own PRs and PRs already held by another row are skipped;
    /// merged or closed PRs pass only when a mention row for them is already stored.
    /// </summary>
    private static async IAsyncEnumerable<PrDto> MentionsWorthWatchingAsync(
        IAsyncEnumerable<PrDto> source,
        IReadOnlySet<string> claimedKeys,
        IReadOnlySet<string> storedKeys)
    {
        await foreach (var pr in source)
        {
            // The user's own PRs are handled by authored rows, not mention rows.
            if (pr.AuthorIsMe)
            {
                continue;
            }

            var key = PrKey(pr.RepositoryRemoteUrl, pr.ExternalId);
            // Claimed PRs are skipped so that one PR is not also held by a mention row.
            if (claimedKeys.Contains(key))
            {
                continue;
            }

            // As in the review-requested filter, an ended PR creates no new mention row, but it
            // does update one already stored.
            if (pr.State is PullRequestState.Merged or PullRequestState.Closed && !storedKeys.Contains(key))
            {
                continue;
            }

            yield return pr;
        }
    }

    private static string PrKey(string repositoryRemoteUrl, string externalId) => repositoryRemoteUrl + "#" + externalId;

    /// <summary>Builds the inbox row for a newly discovered PR with the given reason.</summary>
    private static InboxPullRequest CreateWatchedRow(PrDto dto, Guid integrationAccountId, InboxPrReason reason, DateTime nowUtc)
    {
        var entity = new InboxPullRequest
        {
            IntegrationAccountId = integrationAccountId,
            Provider = dto.Provider,
            ExternalId = dto.ExternalId,
            RepositoryRemoteUrl = dto.RepositoryRemoteUrl,
            Reason = reason,
            FirstSeenAt = DateTime.UtcNow,
        };
        // Facts are applied at creation, so a new row starts with its title, state and other
        // fields filled in.
        entity.ApplyReviewRequestFacts(dto, DeriveRepositoryName(dto.RepositoryRemoteUrl), nowUtc);
        return entity;
    }

    /// <summary>
    /// Records one review-requested occurrence on a PR's row. Returns the new event, or null if one
    /// for the current round already exists.
    /// </summary>
    private static InboxPullRequestEvent? RecordReviewRequested(InboxPullRequest pr, DateTime occurredAtUtc, bool announce, DateTime nowUtc)
    {
        // The round is one past the number of loaded review-requested events: with two already
        // stored, the key is "review-requested|3".
        var round = pr.Events.Count(e => e.Kind == InboxPrEventKind.ReviewRequested) + 1;
        return pr.TryRecordEvent(InboxPrEventKind.ReviewRequested, $"review-requested|{round}", pr.AuthorExternalId, pr.AuthorLogin, pr.AuthorIsMe, occurredAtUtc, announce, nowUtc);
    }

    /// <summary>
    /// A short repository name from a remote URL: <c>project/repo</c> for an Azure Repos remote
    /// (<c>…/project/_git/repo</c>), otherwise the last two path segments (or the only one). Falls back
    /// to the trimmed URL when no path can be read.
    /// </summary>
    internal static string DeriveRepositoryName(string remoteUrl)
    {
        // Blank input yields an empty name rather than an exception.
        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            return string.Empty;
        }

        var normalized = remoteUrl.TrimEnd('/');
        if (normalized.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^".git".Length];
        }

        const string azureMarker = "/_git/";
        var azureIndex = normalized.IndexOf(azureMarker, StringComparison.OrdinalIgnoreCase);
        if (azureIndex > 0)
        {
            var remaining = normalized[(azureIndex + azureMarker.Length)..];
            var before = normalized[..azureIndex];
            var beforeSlash = before.LastIndexOf('/');
            var project = beforeSlash >= 0 ? before[(beforeSlash + 1)..] : before;
            return Decode($"{project}/{remaining}");
        }

        try
        {
            var segments = new Uri(normalized).AbsolutePath
                .Trim('/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2)
            {
                return Decode($"{segments[^2]}/{segments[^1]}");
            }

            if (segments.Length == 1)
            {
                return Decode(segments[0]);
            }
        }
        catch (UriFormatException)
        {
            // Not an absolute URI: fall back to the trimmed remote.
        }

        // Also reached for relative input such as "owner/repo", which the Uri constructor rejects.
        return normalized;
    }

    /// <summary>
    /// Unescapes percent-encoded names, turning "my%20repo" into "my repo"; if unescaping throws,
    /// the input is returned unchanged.
    /// </summary>
    private static string Decode(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            return value;
        }
    }

    /// <summary>Whether an ending event is still live on an open, undismissed row, i.e. shown in the Inbox.</summary>
    internal static bool IsInboxTerminalEvent(InboxPullRequestEvent e, InboxPullRequest r) =>
        r.RetiredAt is null
        && r.DismissedAt is null
        && InboxPullRequest.IsTerminalEventKind(e.Kind)
        && r.IsLiveEvent(e, true);

    /// <summary>
    /// Only Archive changes the event rules in Project; Snoozed differs from Inbox just in
    /// reporting a wake-up time.
    /// </summary>
    private enum InboxPrPane
    {
        Inbox = 0,
        Archive = 1,
        Snoozed = 2,
    }
}
