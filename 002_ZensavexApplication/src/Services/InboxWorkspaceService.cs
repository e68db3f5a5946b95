/*
 * Resolves, from one stored inbox issue or inbox pull request, what a workspace launch needs: the
 * matching active repository, an agent brief, a source reference, an existing worktree path, a
 * linked tracked pull request and a checkout intent. Repository matching for both kinds of item
 * runs through MatchRepositoryAsync, which canonicalizes a recorded URL and compares it with each
 * remote's fetch and push URL. ResolveRemoteNameAsync does the same against one known repository
 * to pick a remote name. Briefs are built by loading related rows (checks, comments, reviews,
 * mention events) and handing them to the formatters. Every query is no-tracking and nothing is
 * saved, so the methods can be called in any order.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// Everything a workspace needs, resolved from one inbox item (SPEC-INBOX-LAUNCH &sect;5 / SPEC-AGENT-LAUNCH &sect;10): the matched
/// <see cref="Repository"/>'s Id, the brief an agent session can start from (<see cref="IssueBriefFormatter"/>), and the
/// source issue reference for the workspace's source link. The service only resolves &mdash; it never creates the workspace or
/// launches the agent; <c>LaunchInboxItemCommand</c> composes those.
/// </summary>
public class InboxWorkspaceService : IInboxWorkspaceService
{
    /// <summary>
    /// Shared by every method; all reads use AsNoTracking, so no entities stay attached to this
    /// context.
    /// </summary>
    private readonly ZensavexDbContext _db;

    /// <summary>
    /// Optional; handed unchanged to IssueImageStore.Resolve when building an issue brief.
    /// </summary>
    private readonly IAppPaths? _appPaths;

    public InboxWorkspaceService(ZensavexDbContext db, IAppPaths? appPaths = null)
    {
        _db = db;
        _appPaths = appPaths;
    }

    public async Task<Guid?> ResolveRepositoryAsync(Guid issueId, CancellationToken cancellationToken = default)
    {
        // Only the URL is projected. A missing issue yields null here, which goes to matching just
        // like an issue with no recorded URL.
        var repoUrl = await _db.AssignedIssues.AsNoTracking()
            .Where(i => i.Id == issueId)
            .Select(i => i.RepositoryUrl)
            .FirstOrDefaultAsync(cancellationToken);

        return (await MatchRepositoryAsync(repoUrl, cancellationToken))?.Id;
    }

    /// <summary>Matches an inbox item's repository URL to a <see cref="Repository"/>, canonicalizing both sides; null when no URL was
    /// recorded or nothing matches. Shared by <see cref="ResolveRepositoryAsync"/> and <see cref="ResolvePrLaunchTargetAsync"/>.</summary>
    private async Task<(Guid Id, string Name)?> MatchRepositoryAsync(string? repoUrl, CancellationToken cancellationToken)
    {
        // Both the inbox URL and every remote URL go through the same canonicalization, so
        // equality is tested on canonical keys only.
        var key = RepoIdentity.Canonicalize(repoUrl);
        if (key is null)
        {
            return null;
        }

        // Remotes live in a JSON column, so all active repositories are loaded and matched in
        // memory; repositories in any other status can never match.
        var repos = await _db.Repositories.AsNoTracking()
            .Where(r => r.Status == RepositoryStatus.Active)
            .Select(r => new { r.Id, r.RemotesJson })
            .ToListAsync(cancellationToken);

        // The first repository with a matching remote wins. The query sets no order, so if two
        // active repositories share a URL, which one is returned is not fixed.
        foreach (var repo in repos)
        {
            foreach (var remote in RemotesJsonHelper.Deserialize(repo.RemotesJson))
            {
                if (RepoIdentity.Canonicalize(remote.FetchUrl) == key ||
                    RepoIdentity.Canonicalize(remote.PushUrl) == key)
                {
                    // The name is the matched remote's own name when it is not blank; otherwise
                    // PickRemoteName over all of the repository's remotes; otherwise "origin".
                    return (repo.Id, !string.IsNullOrWhiteSpace(remote.Name) ? remote.Name : PrRemoteUrlHelper.PickRemoteName(repo.RemotesJson) ?? "origin");
                }
            }
        }

        return null;
    }

    public async Task<string?> BuildBriefAsync(Guid issueId, CancellationToken cancellationToken = default)
    {
        var issue = await _db.AssignedIssues.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == issueId, cancellationToken);
        if (issue is null)
        {
            return null;
        }

        // Stored images are resolved for the issue before formatting, so the brief can include
        // them along with title, body and labels.
        var images = IssueImageStore.Resolve(_appPaths, issue.Id, issue.Images);
        return IssueBriefFormatter.Build(issue.Title, issue.Body, issue.Labels, images);
    }

    public async Task<SourceIssueRef?> GetIssueRefAsync(Guid issueId, CancellationToken cancellationToken = default)
    {
        var issue = await _db.AssignedIssues.AsNoTracking()
            .Where(i => i.Id == issueId)
            .Select(i => new { i.Provider, i.Number, i.Title, i.ExternalUrl })
            .FirstOrDefaultAsync(cancellationToken);

        return issue is null ? null : new SourceIssueRef(issue.Provider, issue.Number, issue.Title, issue.ExternalUrl);
    }

    // ── PR launch paths ──────────────────────────

    public async Task<InboxPrLaunchTarget?> ResolvePrLaunchTargetAsync(Guid inboxPrId, CancellationToken cancellationToken = default)
    {
        var pr = await _db.InboxPullRequests.AsNoTracking()
            .Where(p => p.Id == inboxPrId)
            .Select(p => new { p.Provider, p.ExternalId, p.ExternalUrl, p.SourceBranch, p.RepositoryName, p.RepositoryRemoteUrl })
            .FirstOrDefaultAsync(cancellationToken);
        if (pr is null)
        {
            return null;
        }

        // A null match still produces a target, with a null repository Id, so the caller can see
        // the repository name and decide what to do.
        var match = await MatchRepositoryAsync(pr.RepositoryRemoteUrl, cancellationToken);
        // Records whether a head ref can be built, the same test BuildPrCheckoutIntentAsync uses
        // to refuse a checkout.
        bool sourceRefKnown = PrHeadRefs.SourceRefFor(pr.Provider, pr.ExternalId, pr.SourceBranch) is not null;
        string? existingPath = null;
        if (match is not null)
        {
            // Prefer a workspace recorded with this PR's URL; otherwise one on the PR's source branch that has no recorded source.
            var branch = string.IsNullOrWhiteSpace(pr.SourceBranch) ? null : pr.SourceBranch;
            // Only non-primary feature worktrees of the matched repository count. Ordering
            // descending on the URL test puts URL matches first, and CreatedAt then picks the
            // oldest. For example, an older untagged worktree on the PR branch and a newer one
            // tagged with the PR URL both qualify, and the tagged one is returned.
            existingPath = await _db.Worktrees.AsNoTracking()
                .Where(w => w.RepositoryId == match.Value.Id &&
                            w.Purpose == WorktreePurpose.Feature && !w.IsPrimary &&
                            (w.SourceIssueUrl == pr.ExternalUrl ||
                             (branch != null && w.BranchName == branch && w.SourceIssueUrl == null)))
                .OrderByDescending(w => w.SourceIssueUrl == pr.ExternalUrl)
                .ThenBy(w => w.CreatedAt)
                .Select(w => w.Path)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return new InboxPrLaunchTarget(match?.Id, pr.RepositoryName, sourceRefKnown, existingPath);
    }

    public async Task<string?> BuildPrBriefAsync(Guid inboxPrId, InboxPrLaunchKind kind, CancellationToken cancellationToken = default)
    {
        var pr = await _db.InboxPullRequests.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == inboxPrId, cancellationToken);
        if (pr is null)
        {
            return null;
        }

        // Each kind loads only what its brief needs. CiFailure lists at most 8 checks, the newest
        // by FirstSeenAt, for the PR's current SourceSha, so checks from earlier heads are left
        // out. PostMergeCiFailure uses the merge commit's checks, or an empty list when no merge
        // SHA was stored. Activity and Reply share one feedback loader, and any other kind returns
        // null.
        return kind switch
        {
            InboxPrLaunchKind.ReviewRequested => PrBriefFormatter.BuildReviewRequested(pr.Title, pr.ExternalId, pr.RepositoryName, pr.TargetBranch),
            InboxPrLaunchKind.CiFailure => PrBriefFormatter.BuildCiFailure(pr.Title, pr.ExternalId, pr.RepositoryName,
                await _db.InboxPullRequestChecks.AsNoTracking()
                    .Where(c => c.InboxPullRequestId == inboxPrId && c.HeadSha == pr.SourceSha)
                    .OrderByDescending(c => c.FirstSeenAt)
                    .Take(8)
                    .Select(c => new PrCheckItem(c.CheckName, c.Url))
                    .ToListAsync(cancellationToken)),
            InboxPrLaunchKind.Activity or InboxPrLaunchKind.Reply => await BuildActivityPrBriefAsync(pr, inboxPrId, kind, cancellationToken),
            // The agent's input when fixing a merged PR that broke main: the checks run on the merge commit.
            InboxPrLaunchKind.PostMergeCiFailure => PrBriefFormatter.BuildPostMergeCiFailure(pr.Title, pr.ExternalId, pr.RepositoryName, pr.TargetBranch,
                pr.MergeCommitSha is { } mergeSha
                    ? await _db.InboxPullRequestChecks.AsNoTracking()
                        .Where(c => c.InboxPullRequestId == inboxPrId && c.HeadSha == mergeSha)
                        .OrderByDescending(c => c.FirstSeenAt)
                        .Take(8)
                        .Select(c => new PrCheckItem(c.CheckName, c.Url))
                        .ToListAsync(cancellationToken)
                    : new List<PrCheckItem>()),
            _ => null,
        };
    }

    private async Task<string> BuildActivityPrBriefAsync(
        InboxPullRequest pr,
        Guid inboxPrId,
        InboxPrLaunchKind kind,
        CancellationToken cancellationToken)
    {
        // Comments written by the current user are excluded, so the brief only carries others'
        // feedback.
        var comments = await _db.InboxPullRequestComments.AsNoTracking()
            .Where(c => c.InboxPullRequestId == inboxPrId && !c.AuthorIsMe)
            .Select(c => new { c.ExternalId, c.AuthorLogin, c.Body, c.CreatedAt, c.IsResolved })
            .ToListAsync(cancellationToken);
        // Despite the name, this selects unresolved comments, not unread ones.
        var unread = comments.Where(c => !c.IsResolved).ToList();
        // Prefer the unresolved threads when any remain; otherwise keep every comment.
        if (unread.Count > 0)
        {
            comments = unread;
        }

        var reviews = await _db.InboxPullRequestReviews.AsNoTracking()
            .Where(r => r.InboxPullRequestId == inboxPrId)
            .Select(r => new { r.AuthorLogin, r.Verdict, r.SubmittedAt })
            .ToListAsync(cancellationToken);

        // Comment ids that a mention event points at; the null filter in the query is what makes
        // the null-forgiving operator hold. Matching is ordinal.
        var mentionedExternalIds = (await _db.InboxPullRequestEvents.AsNoTracking()
            .Where(e => e.InboxPullRequestId == inboxPrId && e.Kind == InboxPrEventKind.Mention && e.DetailExternalId != null)
            .Select(e => e.DetailExternalId)
            .ToListAsync(cancellationToken))!
            .ToHashSet(StringComparer.Ordinal);

        // Comments and reviews are merged into one timeline by timestamp and the newest 8 kept.
        // Comments carry body and mention flag, and reviews carry only a verdict label. For
        // example, 5 comments and 6 reviews give 11 entries, and the 3 oldest are dropped.
        var feedback = comments.Select(c => (c.CreatedAt, new PrFeedbackItem(c.AuthorLogin, c.Body, null, mentionedExternalIds.Contains(c.ExternalId))))
            .Concat(reviews.Select(r => (r.SubmittedAt, new PrFeedbackItem(r.AuthorLogin, null, VerdictLabel(r.Verdict), false))))
            .OrderByDescending(f => f.Item1)
            .Take(8)
            .Select(f => f.Item2)
            .ToList();

        // The same feedback list feeds both formats; only the formatter differs by kind.
        return kind == InboxPrLaunchKind.Reply
            ? PrBriefFormatter.BuildReply(pr.Title, pr.ExternalId, pr.RepositoryName, feedback)
            : PrBriefFormatter.BuildActivity(pr.Title, pr.ExternalId, pr.RepositoryName, feedback);
    }

    public async Task<Guid?> FindLinkedPullRequestIdAsync(Guid inboxPrId, CancellationToken cancellationToken = default)
    {
        var pr = await _db.InboxPullRequests.AsNoTracking()
            .Where(p => p.Id == inboxPrId)
            .FirstOrDefaultAsync(cancellationToken);
        // Without an external id nothing can be looked up, so a blank id returns null before
        // querying.
        if (pr is null || string.IsNullOrWhiteSpace(pr.ExternalId))
        {
            return null;
        }

        // Candidates share provider and external id, but that pair can span repositories, so each
        // candidate's remotes are checked next.
        var candidates = await _db.PullRequests.AsNoTracking()
            .Where(p => p.Provider == pr.Provider && p.ExternalId == pr.ExternalId)
            .Select(p => new { p.Id, p.ExternalUrl, p.State, p.LastSyncedAt, p.Repository.RemotesJson })
            .ToListAsync(cancellationToken);

        // Open pull requests are tried first, then the most recently synced, so the first one that
        // matches is the preferred link.
        foreach (var candidate in candidates.OrderByDescending(c => c.State == PullRequestState.Open).ThenByDescending(c => c.LastSyncedAt))
        {
            // The list begins with a null remote, so Matches is also tried once with no remote URL
            // before each fetch and push URL.
            var remotes = new List<string?> { null };
            foreach (var remote in RemotesJsonHelper.Deserialize(candidate.RemotesJson))
            {
                remotes.Add(remote.FetchUrl);
                remotes.Add(remote.PushUrl);
            }

            if (remotes.Any(r => InboxPrRetirement.Matches(new InboxPrRef(pr.Provider, pr.ExternalId, candidate.ExternalUrl, r), pr)))
            {
                return candidate.Id;
            }
        }

        return null;
    }

    public async Task<SourceIssueRef?> GetPrRefAsync(Guid inboxPrId, CancellationToken cancellationToken = default)
    {
        var pr = await _db.InboxPullRequests.AsNoTracking()
            .Where(p => p.Id == inboxPrId)
            .Select(p => new { p.Provider, p.ExternalId, p.Title, p.ExternalUrl })
            .FirstOrDefaultAsync(cancellationToken);

        // Only numeric external ids can fill the reference's number, so a non-numeric id yields
        // null even when the row exists.
        return pr is not null && int.TryParse(pr.ExternalId, out int number)
            ? new SourceIssueRef(pr.Provider, number, pr.Title, pr.ExternalUrl)
            : null;
    }

    public async Task<PrCheckoutIntent?> BuildPrCheckoutIntentAsync(Guid inboxPrId, Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var pr = await _db.InboxPullRequests.AsNoTracking()
            .Where(p => p.Id == inboxPrId)
            .Select(p => new { p.Provider, p.ExternalId, p.SourceBranch, p.TargetBranch, p.RepositoryRemoteUrl })
            .FirstOrDefaultAsync(cancellationToken);
        if (pr is null)
        {
            return null;
        }

        // A fork PR's head is in the fork, not 'origin', so ask the web host for a ref git always accepts.
        // Without one there is no checkout intent.
        var sourceRef = PrHeadRefs.SourceRefFor(pr.Provider, pr.ExternalId, pr.SourceBranch);
        // Without a head ref there is nothing to check out, which ResolvePrLaunchTargetAsync also
        // reports through sourceRefKnown.
        if (sourceRef is null)
        {
            return null;
        }

        // Work against a remote-tracking base rather than a local branch, so resolve which remote the PR lives on.
        var remoteName = await ResolveRemoteNameAsync(repositoryId, pr.RepositoryRemoteUrl, cancellationToken);
        // Blank branch names are passed as null, so consumers only need a null check.
        return new PrCheckoutIntent(
            remoteName,
            sourceRef,
            string.IsNullOrWhiteSpace(pr.SourceBranch) ? null : pr.SourceBranch,
            string.IsNullOrWhiteSpace(pr.TargetBranch) ? null : pr.TargetBranch,
            pr.ExternalId);
    }

    /// <summary>The local remote a same-repo PR's source branch sits on. The recorded clone URL can be absent or stale after an ownership
    /// move, so try every Git remote on the repository before falling back to <see cref="PrRemoteUrlHelper.PickRemoteName"/>.</summary>
    private async Task<string> ResolveRemoteNameAsync(Guid repositoryId, string prRemoteUrl, CancellationToken cancellationToken)
    {
        // A missing repository or null JSON becomes an empty string, which leads to the fallback
        // at the end.
        var remoteMetadata = await _db.Repositories.AsNoTracking()
            .Where(r => r.Id == repositoryId)
            .Select(r => r.RemotesJson)
            .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
        // A PR URL that canonicalizes to null skips the remote scan and goes straight to the
        // fallback.
        var prUrl = RepoIdentity.Canonicalize(prRemoteUrl);

        if (prUrl is not null)
        {
            foreach (var remote in RemotesJsonHelper.Deserialize(remoteMetadata))
            {
                // A remote with no name cannot be returned, so it is skipped even if its URL
                // matches.
                if (string.IsNullOrWhiteSpace(remote.Name))
                {
                    continue;
                }

                if (RepoIdentity.Canonicalize(remote.FetchUrl) == prUrl || RepoIdentity.Canonicalize(remote.PushUrl) == prUrl)
                {
                    return remote.Name;
                }
            }
        }

        // Same fallback chain as MatchRepositoryAsync: PickRemoteName, then "origin", so this
        // method always returns a name.
        return PrRemoteUrlHelper.PickRemoteName(remoteMetadata) ?? "origin";
    }

    /// <summary>Labels a persisted <see cref="PrReviewVerdict" /> the way PrBriefFormatter expects to see one — a free-form
    /// string the brief prints verbatim.</summary>
    private static string VerdictLabel(PrReviewVerdict verdict) => verdict switch
    {
        PrReviewVerdict.Approved => "approved",
        PrReviewVerdict.ChangesRequested => "requested changes",
        PrReviewVerdict.Dismissed => "dismissed a review",
        _ => "commented",
    };
}
