using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

// Repository- and account-scoped PR sync. Four jobs per pass: external review
// requests, the HostReview observations that resolve a palette decision,
// observed transitions plus the terminal finalize — superseded-schedule
// release then orphan cancel, actor-filtered (the terminal actor, observed
// off the PR_GET the transition signals ride, drives the self-merge guard)
// — and actionable mention polling from both PR comments and native review
// submissions, arriving through a single
// integration search call bundling issues (structured account owner/assignee
// qualifiers; Issue inbox rows ride the same call through IIssueService)
// and a leading ad-hoc PR@followed-account request for DM mentions; the
// fork/disambiguation passes run for the search-found threads too.
// Issues stay subscription rows driven by the assigned-issue sync, so this pass
// never walks the tracker directly. PR_GET versions every fetched comment's
// sender against that host's recorded user login (name fallback when the login
// is still unknown — run IInboxPrService.SyncAllAsync, the login backfill
// source, first); comments by the current PR author (self-echoes) are never
// inbox rows — the arrival path and the pass share the version filter — and
// DM-shaped submissions (inline threads and summary-only alike) are
// reclassified to ReviewComment then regardless. One sync sweeps ALL review and
// mention rows —
// unread or already read — so replying in a thread or any new thread activity
// keeps surfacing even after another visit. A pass observing a mention of a
// terminal row recancels any still-actionable mention sibling before the
// orphan cancel — that sweep's one watermark serves both row kinds — and
// only then cancels the agent notification the same mention already spawned
// this same pass (agent-attributed arrivals exempt). Terminal finalize
// RETIREMENT prunes only the orphan claim query — PR-head-version
// supersession written on the rows — naming no source.
public interface IPrReviewNotificationService
{
    /// <summary>
    /// Shares the IInboxSyncGate lock with the PR sync. Run IInboxPrService.SyncAllAsync first so
    /// self-echo filtering has the backfilled login instead of the name fallback.
    /// </summary>
    Task<PrReviewNotificationReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cross-account mention scan. Holds IInboxSyncGate, since overlapping passes once produced
    /// duplicate mention rows for one PR thread.
    /// </summary>
    Task<PrReviewNotificationReport> SyncAllAsync(CancellationToken cancellationToken = default);
}
