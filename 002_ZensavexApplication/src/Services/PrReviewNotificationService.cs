using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Syncs the pull requests the user authored for one account and records the activity
/// on them and on watched or mentioned pull requests: reviews from other people,
/// comments, and CI check runs. Pull requests first seen by a sync are recorded without
/// announcing their existing activity; later syncs announce what is new via
/// <see cref="InboxPrEventAnnouncer"/>. Finished pull requests are probed for their
/// terminal facts, watched for checks on their merge commit, and retired.
/// </summary>
public class PrReviewNotificationService(
    IInboxPullRequestRepository repository,
    IUnitOfWork unitOfWork,
    IProviderContextResolver providerContext,
    IIntegrationAccountService accounts,
    InboxPrEventAnnouncer announcer,
    IIssueSyncNotifier notifier,
    ILogger<PrReviewNotificationService> logger,
    IInboxSyncGate syncGate,
    TimeSpan? checksRefreshInterval = null,
    TimeProvider? timeProvider = null) : IPrReviewNotificationService
{
    /// <summary>
    /// Hard cap on how many PRs one activity pass walks. The user's own open PRs come
    /// first, most recently synced first; the rest are checked next cycle.
    /// </summary>
    private const int MaxPrsPerCycle = 50;

    /// <summary>
    /// How often <see cref="DetectCheckFailuresAsync"/> asks the provider for a PR's
    /// check runs at all. Can be overridden through the constructor.
    /// </summary>
    internal static readonly TimeSpan DefaultChecksRefreshInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Minimum spacing between terminal probes of one finished PR.
    /// </summary>
    internal static readonly TimeSpan TerminalProbeInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long after <c>TerminalObservedAt</c> an unverified finished PR keeps being
    /// asked who ended it before <see cref="InboxPullRequest.GiveUpTerminalVerification"/>
    /// is called.
    /// </summary>
    internal static readonly TimeSpan TerminalVerifyGiveUp = TimeSpan.FromHours(24);

    /// <summary>
    /// How long after the merge (falling back to first observation) a merged PR keeps
    /// being checked for CI runs on its merge commit.
    /// </summary>
    internal static readonly TimeSpan PostMergeWatchWindow = TimeSpan.FromHours(2);

    /// <summary>
    /// Age past <c>TerminalObservedAt</c> after which a finished row is retired whether
    /// or not it still has a live terminal event or a post-merge watch.
    /// </summary>
    internal static readonly TimeSpan TerminalEventMaxAge = TimeSpan.FromDays(14);

    /// <summary>
    /// How far back a <c>InboxPrReason.Mentioned</c> row's comment scan counts comments
    /// as news.
    /// </summary>
    internal static readonly TimeSpan MentionLookback = TimeSpan.FromHours(24);

    private readonly TimeSpan _checksRefreshInterval = checksRefreshInterval ?? DefaultChecksRefreshInterval;
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <inheritdoc />
    public async Task<PrReviewNotificationReport> SyncForAccountAsync(
        Guid integrationAccountId,
        CancellationToken cancellationToken = default)
    {
        // The gate serialises syncs, so a manual per-account sync and a SyncAllAsync pass never
        // walk the same rows at once.
        using (await syncGate.AcquireAsync(cancellationToken))
        {
            return await SyncForAccountCoreAsync(integrationAccountId, cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task<PrReviewNotificationReport> SyncAllAsync(CancellationToken cancellationToken = default)
    {
        // Only active accounts on the three providers with a PR feed are synced; other providers
        // and disabled accounts are skipped.
        var active = (await accounts.ListAsync(cancellationToken))
            .Where(a => a.Status == IntegrationAccountStatus.Active
                        && (a.Provider == ProviderKind.GitHub || a.Provider == ProviderKind.GitLab || a.Provider == ProviderKind.AzureDevOps))
            .ToList();

        var reviews = 0; var comments = 0; var checkFailures = 0; var retiredCheckFailures = 0;
        var failures = new List<AccountSyncFailure>();

        foreach (var account in active)
        {
            // Checked between accounts so a cancelled run stops before starting the next account
            // rather than partway through one.
            cancellationToken.ThrowIfCancellationRequested();
            // One account's failure is logged and collected; the remaining accounts still sync.
            try
            {
                var report = await SyncForAccountAsync(account.Id, cancellationToken);
                reviews += report.NewReviews;
                comments += report.NewComments;
                checkFailures += report.NewCheckFailures;
                retiredCheckFailures += report.RetiredCheckFailures;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "PR-activity sync failed for account {AccountId}", account.Id);
                // A cancellation of the whole run is not reported as a per-account failure; a
                // cancellation the caller did not ask for (a provider timeout, say) still is.
                if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    failures.Add(AccountSyncFailures.For(account.Id, account.Provider, account.DisplayName, account.BaseUrl, ex));
            }
        }

        return new PrReviewNotificationReport(reviews, comments, checkFailures, retiredCheckFailures) { Failures = failures };
    }

    private async Task<PrReviewNotificationReport> SyncForAccountCoreAsync(
        Guid integrationAccountId,
        CancellationToken cancellationToken)
    {
        // Runs before the context is resolved so the account's user login is known for mention
        // matching below.
        await accounts.EnsureUserLoginAsync(integrationAccountId, cancellationToken);

        var (provider, account, token, me) = await providerContext.ResolveByAccountIdAsync(integrationAccountId, cancellationToken);
        var existing = await repository.ListMineForAccountAsync(integrationAccountId, cancellationToken);

        var feedStatus = new FeedStatus();
        var reconcile = await SyncReconciler.ReconcileAsync(
            existing,
            provider.ListMyOpenPrsAsync(token, account.BaseUrl, me, feedStatus, cancellationToken),
            feedStatus,
            p => PrKey(p.RepositoryRemoteUrl, p.ExternalId),
            dto => PrKey(dto.RepositoryRemoteUrl, dto.ExternalId),
            (pr, dto) => pr.ApplyOwnPrFacts(dto, InboxPrService.DeriveRepositoryName(dto.RepositoryRemoteUrl), DateTime.UtcNow),
            dto => CreateMineRow(dto, integrationAccountId),
            repository.Add,
            // A merged or closed row is expected to be missing from the open-PR feed;
            // only a row still believed open is closed as stale.
            stale => stale.State != PullRequestState.Merged && stale.State != PullRequestState.Closed,
            stale => stale.CloseAsStale(DateTime.UtcNow));

        // PRs first seen by this sync are baselined: their existing activity announces nothing.
        var newMinePrIds = reconcile.NewEntities.Select(p => p.Id).ToHashSet();

        var activePrs = reconcile.SeenEntities;

        var keptStale = reconcile.StaleSkippedEntities;
        if (keptStale.Count > 0)
        {
            logger.LogWarning(
                "PR-activity sync for account {AccountId}: feed incomplete ({Reason}{Detail}) — kept {Kept} PR(s) that would otherwise have been closed; they are verified individually.",
                integrationAccountId, feedStatus.IncompleteReason, feedStatus.IncompleteDetail is { } detail ? $": {detail}" : string.Empty, keptStale.Count);
        }

        // Persist the sync above before the per-PR loop queries Reviews/Comments through
        // a fresh context — otherwise those read the prior committed state and miss the
        // rows this cycle just added.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // Only the user's own open rows are walked here; finished ones go through the lifecycle
        // pass after the loop.
        var mineOpen = activePrs.Where(p => !IsTerminal(p.State)).OrderByDescending(p => p.LastSyncedAt);
        var watchedRows = await repository.ListOpenForAccountAsync(integrationAccountId, InboxPrReason.ReviewRequested, cancellationToken);
        var mentionedRows = await repository.ListOpenForAccountAsync(integrationAccountId, InboxPrReason.Mentioned, cancellationToken);
        // Watched and mentioned rows follow the user's own PRs, so the cap below trims them first.
        var watched = watchedRows.Concat(mentionedRows).OrderByDescending(p => p.LastSyncedAt);

        var walk = mineOpen.Concat(watched).ToList();
        if (walk.Count > MaxPrsPerCycle)
        {
            logger.LogWarning(
                "PR-activity scan for account {AccountId} capped at {Max} of {Total} PRs; the rest are checked next cycle.",
                integrationAccountId, MaxPrsPerCycle, walk.Count);
            // Because own open PRs come first, with 60 candidates and 40 own PRs all 40 own PRs
            // run and only 10 of the 20 watched or mentioned ones.
            walk = walk.Take(MaxPrsPerCycle).ToList();
        }

        var newReviews = 0; var newComments = 0; var newCheckFailures = 0;
        var retiredCheckFailures = 0;
        var announced = 0;
        var autoArchived = 0;

        foreach (var pr in walk)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Activity already on a PR the feed just introduced is recorded as history, not
            // counted or announced.
            var suppress = newMinePrIds.Contains(pr.Id);
            var (rv, cm, cf, rf, ann, arch) = await ProcessPrActivityAsync(provider, account, token, me, pr, suppress, cancellationToken);
            newReviews += rv;
            newComments += cm;
            newCheckFailures += cf;
            retiredCheckFailures += rf;
            announced += ann;
            autoArchived += arch;
        }

        // Persist the per-PR pass (reviews, comments, check rows) before the finished-PR
        // lifecycle pass below queries Events through its own — fresh — context.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        var (terminalEvents, postMergeFailures, retiredRows, terminalAnnounced) =
            await ProcessFinishedPrsAsync(provider, account, token, me, integrationAccountId, keptStale, feedStatus, cancellationToken);
        newCheckFailures += postMergeFailures;
        announced += terminalAnnounced;
        // Persists the lifecycle pass; on a cancellation or exception before here, the work since
        // the previous save is not committed.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "PR-activity sync for account {AccountId}: {Reviews} new reviews, {Comments} new comments, {CheckFailures} new check failures, {RetiredCheckFailures} retired check failures, {TerminalEvents} terminal events, {Retired} finished rows retired, {AutoArchived} rows archived with their comments resolved, {Announced} events announced",
            integrationAccountId, newReviews, newComments, newCheckFailures, retiredCheckFailures, terminalEvents, retiredRows, autoArchived, announced);

        // The notifier fires only when something changed, so an idle cycle does not prompt a
        // refresh.
        if (newReviews > 0 || newComments > 0 || newCheckFailures > 0
            || retiredCheckFailures > 0 || terminalEvents > 0 || retiredRows > 0
            || autoArchived > 0 || announced > 0)
            notifier.NotifyChanged();

        // Terminal events, retirements, archives and announcements feed the notifier but are not
        // part of the report.
        return new PrReviewNotificationReport(newReviews, newComments, newCheckFailures, retiredCheckFailures);
    }

    private async Task<(int NewReviews, int NewComments, int NewChecks, int RetiredChecks, int Announced, int Archived)>
        ProcessPrActivityAsync(IProvider provider, IntegrationAccount account, string token, ProviderUser me,
            InboxPullRequest pr, bool suppress, CancellationToken cancellationToken)
    {
        await repository.LoadActivityAsync(pr, cancellationToken);

        var mode = pr.Reason; // Mine / Watch / Mentioned
        // Keyed by id and verdict, so a review whose verdict changed counts as a new review.
        var reviewKeys = pr.Reviews.Select(r => ReviewKey(r.ExternalId, r.Verdict)).ToHashSet(StringComparer.Ordinal);
        var commentKeys = pr.Comments.Select(c => c.ExternalId).ToHashSet(StringComparer.Ordinal);

        var newReviews = 0; var newComments = 0;

        var seenAt = _time.GetUtcNow().UtcDateTime;
        // Own PRs take every unseen comment as news; watched and mentioned PRs only comments newer
        // than their baseline.
        var oldNewsBefore = mode == InboxPrReason.Mine ? DateTime.MinValue : WatchBaseline(pr, seenAt);
        // Read before the scans below, so it only names news that predates this pass.
        var openCommentNewsBefore = pr.HasOpenCommentNews();
        // Whether comment news already existed before this pass; it decides below whether resolved
        // comments alone may trigger archiving.
        var hadCommentNews = pr.Events.Any(e =>
            InboxPullRequest.IsCommentEvent(e) && pr.IsLiveEvent(e, applyActivityCutoff: true));
        var recordedResolvedNews = false;

        // Resolution state of every comment this pass saw, passed on to sibling rows.
        var observedResolution = new Dictionary<string, bool>(StringComparer.Ordinal);

        if (mode is InboxPrReason.Mine or InboxPrReason.ReviewRequested)
        {
            await foreach (var review in provider.ListPrReviewsAsync(token, account.BaseUrl, me, pr.RepositoryRemoteUrl, pr.ExternalId, cancellationToken))
            {
                if (review.AuthorIsMe) continue; // the user's own submission isn't news to them
                // Reviews are recorded on watched PRs too, but only the user's own PRs count them
                // or raise events.
                if (!reviewKeys.Add(ReviewKey(review.ExternalId, review.Verdict))) continue; // already tracked

                pr.RecordReview(review.ExternalId, review.AuthorExternalId, review.AuthorLogin, review.Verdict, review.SubmittedAt.UtcDateTime, notified: true, DateTime.UtcNow);
                if (mode != InboxPrReason.Mine) continue;

                if (!suppress)
                {
                    newReviews++;
                }

                var reviewKind = EventKindFor(review.Verdict);
                // A verdict outside the three mapped kinds is stored as a review row with no
                // event.
                if (reviewKind is null) continue; // verdict not tracked as its own event

                pr.TryRecordEvent(
                    kind: reviewKind.Value,
                    dedupeKey: ReviewEventKey(review.ExternalId, review.Verdict),
                    actorExternalId: review.AuthorExternalId,
                    actorLogin: review.AuthorLogin,
                    actorIsMe: review.AuthorIsMe,
                    occurredAtUtc: review.SubmittedAt.UtcDateTime,
                    announce: !suppress,
                    nowUtc: seenAt,
                    null, null, null, null, null, review.ExternalId);
            }
        }

        await foreach (var comment in provider.ListPrCommentsAsync(token, account.BaseUrl, me, pr.RepositoryRemoteUrl, pr.ExternalId, cancellationToken))
            {
                // A known comment is not recorded again, but its resolution may have changed and
                // is applied to the row.
                if (!commentKeys.Add(comment.ExternalId)) // already tracked — still reconcile resolution on a round trip
                {
                    if (comment.ResolutionKnown)
                    {
                        observedResolution[comment.ExternalId] = comment.IsResolved;
                        pr.ApplyCommentResolution(comment.ExternalId, comment.IsResolved, seenAt);
                    }
                    continue;
                }

                // A comment already resolved when first seen is recorded but is not news.
                var previouslyResolved = comment.ResolutionKnown && comment.IsResolved;
                // Only comments whose resolution the provider reported are passed to sibling rows;
                // an unknown state never overwrites one.
                if (comment.ResolutionKnown) observedResolution[comment.ExternalId] = comment.IsResolved;
                pr.RecordComment(comment.ExternalId, comment.AuthorExternalId, comment.AuthorLogin, comment.AuthorIsMe, comment.Body, createdAtUtc: comment.CreatedAt.UtcDateTime, updatedAtUtc: comment.UpdatedAt.UtcDateTime, notified: true, DateTime.UtcNow,
                    filePath: comment.FilePath, line: comment.Line, threadId: comment.ThreadId, isResolved: previouslyResolved);

                if (comment.AuthorIsMe) continue;
                var isMention = InboxPullRequest.MentionsMe(comment.Body, pr.Provider, account.UserLogin, me.ExternalId);
                // On a watched or mentioned PR only comments that mention the user are news.
                if (mode != InboxPrReason.Mine && !isMention) continue;

                var all = mode == InboxPrReason.Mine
                    ? !suppress
                    : comment.CreatedAt.UtcDateTime > oldNewsBefore;
                // A comment resolved before first being seen is recorded as an event but never
                // counted as news.
                var newsworthy = all && !previouslyResolved;
                if (newsworthy) newComments++;

                // TryRecordEvent returns null for a duplicate; only a freshly recorded event on an
                // already-resolved comment sets the flag.
                if (pr.TryRecordEvent(
                        kind: isMention ? InboxPrEventKind.Mention : InboxPrEventKind.Commented,
                        dedupeKey: InboxPullRequest.CommentDedupeKey(comment.ExternalId),
                        actorExternalId: comment.AuthorExternalId,
                        actorLogin: comment.AuthorLogin,
                        actorIsMe: comment.AuthorIsMe,
                        occurredAtUtc: comment.CreatedAt.UtcDateTime,
                        announce: newsworthy,
                        nowUtc: seenAt,
                        null, null, null, null, null, comment.ExternalId)
                    is not null
                    && previouslyResolved)
                    recordedResolvedNews = true;
            }

        // Watched PRs only refresh their check snapshot; the user's own PRs also
        // record check failures and recoveries.
        var (newChecks, retiredChecks) = mode switch
        {
            InboxPrReason.ReviewRequested => await DetectCheckFailuresAsync(provider, account, token, pr, suppress, snapshotOnly: true, cancellationToken),
            InboxPrReason.Mine => await DetectCheckFailuresAsync(provider, account, token, pr, suppress, snapshotOnly: false, cancellationToken),
            _ => (0, 0),
        };

        // Last, after reviews, comments, and checks have all had their say.
        var autoArchived = 0;
        // Archiving is attempted only if the row had open comment news before this pass, or if
        // this pass added resolved-only comment events to a row with no earlier live comment news.
        if (openCommentNewsBefore || (recordedResolvedNews && !hadCommentNews))
        {
            if (pr.ArchiveIfCommentNewsResolved(seenAt))
            {
                autoArchived = 1;
                // Resolution seen here is applied to sibling rows of the same group, so they
                // archive together with this row.
                await ArchiveResolvedSiblingsAsync(pr, observedResolution, seenAt, cancellationToken);
            }
        }

        // Flushed per PR so each row's events are announced right after its own pass.
        var announced = await announcer.FlushAsync(pr, cancellationToken);
        return (newReviews, newComments, newChecks, retiredChecks, announced, autoArchived);
    }

    /// <summary>
    /// Applies the comment resolutions observed on <paramref name="pr"/> to the other
    /// rows of its group that are neither dismissed nor retired, and archives those
    /// whose comment news is now resolved.
    /// </summary>
    private async Task ArchiveResolvedSiblingsAsync(
        InboxPullRequest pr,
        IReadOnlyDictionary<string, bool> observedResolution,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        var key = InboxPrService.GroupKey(pr);
        var siblings = (await repository.ListSiblingsAsync(pr, cancellationToken))
            .Where(s => InboxPrService.GroupKey(s) == key);

        foreach (var sibling in siblings)
        {
            // Dismissed or retired siblings are left untouched.
            if (sibling.DismissedAt is not null) continue;
            if (sibling.RetiredAt is not null) continue;

            await repository.LoadActivityAsync(sibling, cancellationToken);
            foreach (var (externalId, isResolved) in observedResolution)
                sibling.ApplyCommentResolution(externalId, isResolved, nowUtc);
            sibling.ArchiveIfCommentNewsResolved(nowUtc);
        }
    }

    /// <summary>
    /// The time before which a comment on a watched or mentioned row is not news.
    /// </summary>
    private static DateTime WatchBaseline(InboxPullRequest row, DateTime nowUtc) => row.Reason switch
    {
        InboxPrReason.ReviewRequested => row.Events.Where(InboxPullRequest.IsCommentEvent)
            .Select(e => (DateTime?)e.FirstSeenAt).Max() ?? row.FirstSeenAt,
        InboxPrReason.Mentioned => nowUtc - MentionLookback,
        _ => DateTime.MinValue,
    };

    /// <summary>
    /// Polls one PR's CI check runs at its source head and records the snapshot. Unless
    /// <paramref name="snapshotOnly"/> is set, failures whose checks now pass are retired
    /// with a recovery event, and every newly failing or cancelled check is recorded with
    /// a <see cref="InboxPrEventKind.CheckFailed"/> event.
    /// </summary>
    private async Task<(int NewChecks, int RetiredChecks)> DetectCheckFailuresAsync(
        IProvider provider, IntegrationAccount account, string token,
        InboxPullRequest pr, bool suppress, bool snapshotOnly, CancellationToken cancellationToken)
    {
        // No head to ask about.
        if (string.IsNullOrEmpty((string)pr.SourceSha)) return (0, 0);

        // Throttled per row.
        if (pr.ChecksCheckedAt is { } lastChecked && _time.GetUtcNow().UtcDateTime - lastChecked < _checksRefreshInterval)
            return (0, 0);

        // The first poll of a row only records a baseline.
        suppress |= pr.ChecksCheckedAt is null;

        // The poll time is stamped before the fetch, so a failing fetch still waits a full
        // interval before it retries.
        pr.RecordChecksPolled(_time.GetUtcNow().UtcDateTime);

        IReadOnlyList<PrCheck> checks;
        try
        {
            checks = await provider.ListPrChecksAsync(token, account.BaseUrl, pr.RepositoryRemoteUrl, pr.ExternalId, (string)pr.SourceSha, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A check-fetch failure shouldn't drop the whole refresh — log it and carry
            // on with whatever check rows are already retained for this PR.
            logger.LogWarning(ex, "CI-check fetch failed for PR #{Pr}", pr.ExternalId);
            // An empty list retires nothing below: a check only recovers if the provider reports
            // it passing.
            checks = [];
        }

        pr.RecordChecksSnapshot(checks);

        // Watched rows stop here: their snapshot is stored but no failure or recovery rows are
        // kept.
        if (snapshotOnly) return (0, 0);

        // Loads tracked check rows so existing failures on this head are known before comparing.
        await repository.LoadChecksAsync(pr, cancellationToken);

        var now = _time.GetUtcNow().UtcDateTime;
        var resolvedNames = InboxPullRequest.ResolvedCheckNames(checks);
        // Recovery is scoped to the current source head; failures recorded on older heads stay as
        // they are.
        var recovered = pr.RetireResolvedChecks(resolvedNames, pr.SourceSha);
        foreach (var (checkName, url, failedAt) in recovered)
        {
            pr.TryRecordEvent(
                kind: InboxPrEventKind.CheckRecovered,
                dedupeKey: InboxPullRequest.CheckRecoveredDedupeKey(pr.SourceSha, checkName, failedAt),
                actorExternalId: string.Empty,
                actorLogin: null,
                actorIsMe: false,
                occurredAtUtc: now,
                announce: false,
                nowUtc: now,
                checkName, null, url, pr.SourceSha, null, null);
        }

        // Keys cover all heads, and a new push gives a new head, so the same check failing again
        // after a push is a new failure.
        var tracked = pr.Checks
            .Select(row => CheckKey((string)row.HeadSha, InboxPullRequest.NormalizeCheckName(row.CheckName)))
            .ToHashSet(StringComparer.Ordinal);
        var failures = 0;
        foreach (var check in checks)
        {
            if (check.State is not (PrCheckState.Failure or PrCheckState.Canceled)) continue;
            // A check already failing on this head is not recorded twice, including two runs that
            // share a normalised name in one response.
            if (!tracked.Add(CheckKey((string)pr.SourceSha, InboxPullRequest.NormalizeCheckName(check.Name)))) continue;

            pr.RecordCheckFailure(check.Name, check.State, check.Url, true, DateTime.UtcNow, null);
            if (!suppress) failures++;
            pr.TryRecordEvent(
                kind: InboxPrEventKind.CheckFailed,
                dedupeKey: InboxPullRequest.CheckFailedDedupeKey(pr.SourceSha, check.Name),
                actorExternalId: string.Empty,
                actorLogin: null,
                actorIsMe: false,
                occurredAtUtc: now,
                announce: !suppress,
                nowUtc: now,
                check.Name, check.Description, check.Url, pr.SourceSha, null, null);
        }

        return (failures, recovered.Count);
    }

    /// <summary>
    /// Post-merge CI: a merged PR keeps being watched for checks run on its merge
    /// commit. Checks that now pass retire their failure rows; each newly failing or
    /// cancelled check is recorded with a post-merge failure event. Throttled like
    /// <see cref="DetectCheckFailuresAsync"/>, but by its own stamp.
    /// </summary>
    private async Task<int> PollPostMergeChecksAsync(
        IProvider provider, IntegrationAccount account, string token, ProviderUser me,
        InboxPullRequest pr, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        if (pr.PostMergeChecksCheckedAt is { } last && now - last < _checksRefreshInterval)
            return 0;

        // Stamped before any provider call so fetch failures are also throttled.
        pr.RecordPostMergeChecksPolled(now);

        Sha mergeSha;
        if (pr.MergeCommitSha is { } knownMergeSha)
        {
            mergeSha = knownMergeSha;
        }
        else
        {
            PrDto? fresh;
            try { fresh = await provider.GetPrByIdAsync(token, account.BaseUrl, me, pr.RepositoryRemoteUrl, pr.ExternalId, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Post-merge checks: could not fetch the merge commit of {Repo} #{Pr}.", pr.RepositoryName, pr.ExternalId);
                return 0;
            }

            if (fresh is null) return 0;

            // A merged row the provider reports as open again is reinstated and no post-merge
            // checks are polled.
            if (ReinstateIfOpen(pr, fresh, "Post-merge checks")) return 0;

            pr.RecordTerminalFacts(fresh.State, fresh.MergedAt?.UtcDateTime, fresh.MergeCommitSha, fresh.TerminalActorKnown ? fresh.TerminalActor : null, now);
            // Without a merge commit there is nothing to watch, so the row is retired at once.
            if (pr.MergeCommitSha is null) { pr.Retire(now); logger.LogDebug("Post-merge checks: {Repo} #{Pr} has no merge commit to watch; retired.", pr.RepositoryName, pr.ExternalId); return 0; }
            mergeSha = pr.MergeCommitSha.Value;
        }

        IReadOnlyList<PrCheck> checks;
        try
        {
            checks = await provider.ListPrChecksAsync(token, account.BaseUrl, pr.RepositoryRemoteUrl, pr.ExternalId, (string)mergeSha, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Post-merge check fetch failed for PR #{Pr}", pr.ExternalId);
            checks = [];
        }

        await repository.LoadChecksAsync(pr, cancellationToken);

        pr.RetireResolvedChecks(InboxPullRequest.ResolvedCheckNames(checks), mergeSha);

        // Only failures already tracked on the merge commit suppress a repeat; failures on the PR
        // head do not.
        var observed = pr.Checks.Where(row => row.HeadSha == mergeSha)
            .Select(row => InboxPullRequest.NormalizeCheckName(row.CheckName)).ToHashSet(StringComparer.Ordinal);
        var seenAt = _time.GetUtcNow().UtcDateTime;
        var failures = 0;
        foreach (var check in checks)
            if (check.State is PrCheckState.Failure or PrCheckState.Canceled && observed.Add(InboxPullRequest.NormalizeCheckName(check.Name)))
            {
                pr.RecordCheckFailure(check.Name, check.State, check.Url, true, DateTime.UtcNow, mergeSha);
                // Post-merge failures are always newsworthy; there is no first-poll baseline here.
                failures++;
                pr.TryRecordEvent(
                    kind: InboxPrEventKind.PostMergeCheckFailed,
                    dedupeKey: InboxPullRequest.CheckFailedDedupeKey(mergeSha, check.Name),
                    actorExternalId: string.Empty,
                    actorLogin: null,
                    actorIsMe: false,
                    occurredAtUtc: seenAt,
                    announce: true,
                    nowUtc: seenAt,
                    check.Name, check.Description, check.Url, mergeSha, pr.TargetBranch, null);
            }

        return failures;
    }

    /// <summary>
    /// The finished-PR pass: records terminal facts, probes unverified rows for who
    /// ended them, watches merged rows for post-merge checks, announces terminal
    /// events, and retires rows once they are settled.
    /// </summary>
    private async Task<(int TerminalEvents, int PostMergeFailures, int Retired, int Announced)> ProcessFinishedPrsAsync(
        IProvider provider, IntegrationAccount account, string token, ProviderUser me, Guid integrationAccountId,
        IReadOnlyList<InboxPullRequest> keptStale, FeedStatus feedStatus,
        CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow().UtcDateTime;

        var finished = await repository.ListTerminalUnretiredForAccountAsync(integrationAccountId, cancellationToken);
        foreach (var row in finished)
        {
            // A row that became terminal without facts starts its clocks now, so the give-up and
            // retirement windows have a start.
            if (row.TerminalObservedAt is null)
                row.RecordTerminalFacts(row.State, null, null, null, now);
            if (row.TerminalVerifiedAt is null
                && row.TerminalObservedAt is { } terminalObservedAt
                && terminalObservedAt < now - TerminalVerifyGiveUp)
            {
                row.GiveUpTerminalVerification(now);
                logger.LogDebug("Finished PR {Repo} #{Pr}: nobody could say who ended it within {GiveUp}; retired unasked.", row.RepositoryName, row.ExternalId, TerminalVerifyGiveUp);
            }
        }

        // At most one probe per row per TerminalProbeInterval.
        var needsProbe = finished
            .Where(row => row.TerminalVerifiedAt is null && row.RetiredAt is null)
            .ToList();
        // The terminal probe runs only when the feed can answer lookups by id.
        if (needsProbe.Count > 0 && InboxPrStaleProbe.CanAnswerById(feedStatus))
            await InboxPrStaleProbe.ProbeAsync(
                provider, token, account.BaseUrl, me, needsProbe,
                row => row.TerminalProbedAt,
                (row, at) => row.RecordTerminalProbeAttempt(at),
                TerminalProbeInterval,
                (row, dto) => ApplyProbedFactsAsync(provider, account, token, me, row, dto, cancellationToken),
                "my-PRs terminal",
                _time, logger, cancellationToken);

        // Rows kept despite an incomplete feed are verified individually.
        if (keptStale.Count > 0 && InboxPrStaleProbe.ShouldProbe(feedStatus))
            await InboxPrStaleProbe.ProbeAsync(
                provider, token, account.BaseUrl, me, keptStale,
                row => row.LastSyncedAt,
                (row, at) => row.RecordProbeAttempt(at),
                InboxPrStaleProbe.MinProbeInterval,
                (row, dto) => ApplyProbedFactsAsync(provider, account, token, me, row, dto, cancellationToken),
                "my-PRs",
                _time, logger, cancellationToken);

        var terminalEvents = 0;
        var postMergeFailures = 0;
        var retired = 0;
        var announced = 0;

        // Distinct keeps a row that is both finished and kept-stale from being processed twice.
        foreach (var pr in finished.Concat(keptStale).Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsTerminal(pr.State)) continue;
            if (pr.RetiredAt is not null) continue;
            // Unverified rows wait; they raise no event and are not retired until verified or
            // given up on.
            if (pr.TerminalVerifiedAt is null) continue;

            await repository.LoadActivityAsync(pr, cancellationToken);

            if (pr.RecordTerminalEventIfDue(now))
                terminalEvents++;

            var watching = pr.State == PullRequestState.Merged
                           && SupportsPostMergeChecks(pr.Provider)
                           && (pr.MergedAt ?? pr.TerminalObservedAt) is { } at
                           && at > now - PostMergeWatchWindow;
            if (watching) postMergeFailures += await PollPostMergeChecksAsync(provider, account, token, me, pr, cancellationToken);

            announced += await announcer.FlushAsync(pr, cancellationToken);

            // After 14 days a row retires even while a terminal event is still live.
            var settled = pr.TerminalObservedAt is not null && pr.TerminalObservedAt < now - TerminalEventMaxAge;
            if (pr.RetiredAt is null
                && (settled || (!watching && !pr.HasLiveTerminalEvent())))
            {
                pr.Retire(now);
                retired++;
            }
        }

        return (terminalEvents, postMergeFailures, retired, announced);
    }

    /// <summary>
    /// Applies a probe's answer to a finished PR: reinstates it if it is open again,
    /// records its terminal facts, and, while unverified, asks the provider who ended it.
    /// </summary>
    private async Task ApplyProbedFactsAsync(
        IProvider provider, IntegrationAccount account, string token, ProviderUser me,
        InboxPullRequest pr, PrDto dto, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        if (ReinstateIfOpen(pr, dto, "Finished-PR probe"))
            return;

        pr.RecordTerminalFacts(dto.State, dto.MergedAt?.UtcDateTime, dto.MergeCommitSha, dto.TerminalActorKnown ? dto.TerminalActor : null, now);

        // Facts from the probe itself may already name the actor; then no separate actor lookup is
        // made.
        if (pr.TerminalVerifiedAt is not null) return;

        PrTerminalActor? actor;
        try { actor = await provider.GetPrTerminalActorAsync(token, account.BaseUrl, me, pr.RepositoryRemoteUrl, pr.ExternalId, cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "Finished-PR probe: could not learn who ended {Repo} #{Pr}; asking again later.", pr.RepositoryName, pr.ExternalId);
            // Leaving the row unverified means it is probed again after the probe interval, until
            // the 24-hour give-up.
            return;
        }

        if (actor is not null)
        {
            pr.RecordTerminalFacts(dto.State, null, null, actor, now);
            return;
        }

        // Recorded as unknown so the row stops being asked about but raises no terminal event.
        pr.RecordTerminalActorUnknown(now);
        logger.LogDebug("Finished-PR probe: {Repo} #{Pr} is {State} and the provider names nobody — no event.",
            pr.RepositoryName, pr.ExternalId, dto.State);
    }

    /// <summary>
    /// A PR the provider reports as not finished is live again: its facts are applied
    /// as an open PR and the caller stops treating it as finished.
    /// </summary>
    private bool ReinstateIfOpen(InboxPullRequest pr, PrDto dto, string pass)
    {
        if (IsTerminal(dto.State)) return false;
        // The row's open state is restored from the provider's data, so it returns to the open-PR
        // passes.
        pr.ApplyOwnPrFacts(dto, InboxPrService.DeriveRepositoryName(dto.RepositoryRemoteUrl), DateTime.UtcNow);
        logger.LogDebug("{Pass}: {Repo} #{Pr} is {State} — live again.", pass, pr.RepositoryName, pr.ExternalId, dto.State);
        return true;
    }

    /// <summary>Providers whose merge commits are watched for post-merge checks.</summary>
    private static bool SupportsPostMergeChecks(ProviderKind provider) =>
        provider is ProviderKind.GitHub or ProviderKind.GitLab;

    /// <summary>
    /// Closed and merged are the only terminal states; every other state counts as open.
    /// </summary>
    private static bool IsTerminal(PullRequestState state) =>
        state is PullRequestState.Closed or PullRequestState.Merged;

    private static InboxPullRequest CreateMineRow(PrDto dto, Guid integrationAccountId)
    {
        var now = DateTime.UtcNow;
        // Rows from the own-PR feed are always marked as authored by the user.
        var row = new InboxPullRequest
        {
            IntegrationAccountId = integrationAccountId,
            Provider = dto.Provider,
            ExternalId = dto.ExternalId,
            AuthorExternalId = dto.AuthorExternalId,
            AuthorIsMe = true,
            RepositoryRemoteUrl = dto.RepositoryRemoteUrl,
            Reason = InboxPrReason.Mine,
            FirstSeenAt = now,
        };
        row.ApplyOwnPrFacts(dto, InboxPrService.DeriveRepositoryName(dto.RepositoryRemoteUrl), now);
        return row;
    }

    // `repositoryRemoteUrl`, not repo name alone — keeps two repositories'
    // same-numbered PRs distinct.
    private static string PrKey(string repositoryRemoteUrl, string externalId) => $"{repositoryRemoteUrl}#{externalId}";

    /// <summary>
    /// The stored review key folds in the verdict, so a newer verdict on the same
    /// review is tracked as its own row.
    /// </summary>
    private static string ReviewKey(string externalId, PrReviewVerdict verdict) => $"{externalId}|{(int)verdict}";

    /// <summary>
    /// Per-check key: one tracked row per <c>(HeadSha, CheckName)</c>.
    /// </summary>
    private static string CheckKey(string headSha, string checkName) => headSha + "|" + checkName;

    /// <summary>Event dedupe key for a review.</summary>
    private static string ReviewEventKey(string externalId, PrReviewVerdict verdict) => $"review|{externalId}|{(int)verdict}";

    private static InboxPrEventKind? EventKindFor(PrReviewVerdict verdict) => verdict switch
    {
        PrReviewVerdict.ChangesRequested => InboxPrEventKind.ChangesRequested,
        PrReviewVerdict.Approved => InboxPrEventKind.Approved,
        PrReviewVerdict.Commented => InboxPrEventKind.Commented,
        _ => null,
    };
}
