/*
 * Static helpers for the Azure DevOps provider. They filter policy evaluations down to enforced
 * reviewer policies and test their status. They project work item references and issues, and parse
 * issue numbers. They pick the newest status per context and decide whether a status applies to
 * the head iteration. They also replace an open issue's ancestors with its parent looked up in a
 * given map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.TeamFoundation.Policy.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
namespace Zensavex.Integrations.Providers;

public partial class AzureDevOpsProvider : IProvider
{
    /// <summary>
    /// Pairs a policy evaluation with the reviewer policy it enforces, if the
    /// policy is enabled, blocking and not deleted.
    /// </summary>
    private static (PolicyEvaluationRecord Record, ReviewerPolicy? Policy) ToPolicyEntry(PolicyEvaluationRecord record)
    {
        var configuration = record.Configuration;
        // A missing, disabled, non-blocking or deleted configuration gives a null policy. The
        // record is still returned, but it then fails any check that compares the policy to a
        // reviewer policy.
        var policy = configuration is null || !configuration.IsEnabled || !configuration.IsBlocking || configuration.IsDeleted
            ? (ReviewerPolicy?)null
            : ReviewerPolicyOf(configuration);

        return (record, policy);
    }

    private static bool HasMinimumReviewers((PolicyEvaluationRecord Record, ReviewerPolicy? Policy) entry)
    {
        return entry.Policy == ReviewerPolicy.MinimumReviewers;
    }

    private static bool IsNotApplicable((PolicyEvaluationRecord Record, ReviewerPolicy? Policy) entry)
    {
        var status = entry.Record.Status;
        // A record with no status is grouped with Broken ones, so both count as not applicable
        // here.
        return !status.HasValue || status.Value == PolicyEvaluationStatus.Broken;
    }

    private static bool IsBlockingStatus((PolicyEvaluationRecord Record, ReviewerPolicy? Policy) entry)
    {
        var status = entry.Record.Status;
        // Only Approved and NotApplicable give true. A null status fails both comparisons and
        // gives false.
        return status == PolicyEvaluationStatus.Approved || status == PolicyEvaluationStatus.NotApplicable;
    }

    private static bool IsMinimumReviewerApproved((PolicyEvaluationRecord Record, ReviewerPolicy? Policy) entry)
    {
        return entry.Policy == ReviewerPolicy.MinimumReviewers
            && entry.Record.Status.GetValueOrDefault() == PolicyEvaluationStatus.Approved;
    }

    private static int WorkItemReferenceId(WorkItemReference reference)
    {
        return reference.Id;
    }

    private static int WorkItemReferenceNumber(WorkItemReference reference)
    {
        return reference.Id;
    }

    private static string IssueExternalId(IssueDto issue)
    {
        return issue.ExternalId;
    }

    private static bool IsActiveIssue(IssueDto issue)
    {
        return issue.State == IssueState.Open;
    }

    private static bool HasParentIssue(IssueDto issue)
    {
        return !string.IsNullOrEmpty(issue.ParentExternalId);
    }

    private static string ParentIssueExternalId(IssueDto issue)
    {
        return issue.ParentExternalId;
    }

    private static int ParseIssueNumberText(string text)
    {
        // NumberStyles.None accepts plain digits only. For example, "42" gives 42, while " 42",
        // "-3", "1,000", null or a value above int.MaxValue all fail the parse and give 0.
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    private static bool IsPositiveIdValue(int id)
    {
        return id > 0;
    }

    private static IssueDto WithoutAncestors(IssueDto issue)
    {
        // Only open issues are changed; issues in any other state keep whatever ancestors they
        // already have.
        if (issue.State != IssueState.Open)
        {
            return issue;
        }

        return issue with { Ancestors = Array.Empty<IssueAncestorRef>() };
    }

    private static bool HasIterationId(GitPullRequestIteration iteration)
    {
        return iteration.Id.HasValue;
    }

    private static int? IterationIdOf(GitPullRequestIteration iteration)
    {
        return iteration.Id;
    }

    private static int IterationIdValueOf(GitPullRequestIteration iteration)
    {
        // This throws when Id is null, so it should only be used on iterations that pass
        // HasIterationId.
        return iteration.Id.Value;
    }

    /// <summary>
    /// Groups statuses by their context, as "genre|name".
    /// </summary>
    private static string StatusContextKey(GitPullRequestStatus status)
    {
        // A null Context, Genre or Name is concatenated as an empty string. So a status without a
        // context gets the key "|" and is grouped with every other context-less status.
        return status.Context?.Genre + "|" + status.Context?.Name;
    }

    /// <summary>
    /// The most recent status of a context: the one with the highest id.
    /// </summary>
    private static GitPullRequestStatus LatestStatusOfGroup(IGrouping<string, GitPullRequestStatus> group)
    {
        // A group produced by GroupBy has at least one element, so First does not throw. The
        // ordering is stable, so when ids are equal the element met first in the group wins.
        return group.OrderByDescending(status => status.Id).First();
    }

    private static bool IsWorthRestoring(GitPullRequest pr, bool reviewerIsMe, ProviderUser me)
    {
        return WorthRestoring(pr, reviewerIsMe, me.ExternalId);
    }

    private static Task<GitPullRequest> GetPullRequestByIdAsync(GitHttpClient gitClient, int id, CancellationToken ct)
    {
        return gitClient.GetPullRequestByIdAsync(id, null, ct);
    }

    /// <summary>
    /// A parent that is set but not itself part of the feed.
    /// </summary>
    private static bool IsMissingFromFeed(string parentId, HashSet<string> inFeed)
    {
        // A null or empty parent id never counts as missing, so issues without a parent are never
        // reported.
        return !string.IsNullOrEmpty(parentId) && !inFeed.Contains(parentId);
    }

    /// <summary>
    /// Gives an active issue its known parent as its only ancestor, or none.
    /// </summary>
    private static IssueDto ResolveAncestors(IssueDto issue, Dictionary<string, IssueAncestorRef> byId)
    {
        if (issue.State != IssueState.Open)
        {
            return issue;
        }

        var parentId = issue.ParentExternalId;
        // An open issue whose parent is absent from the map gets an empty ancestor array, which
        // replaces any ancestors it had before.
        return issue with
        {
            Ancestors = !string.IsNullOrEmpty(parentId) && byId.TryGetValue(parentId, out var ancestor)
                ? new[] { ancestor }
                : Array.Empty<IssueAncestorRef>()
        };
    }

    private static bool MatchesHeadCommit(GitPullRequestIteration iteration, string headSha)
    {
        // Ids are compared case-insensitively. If both the iteration's commit id and headSha are
        // null, string.Equals returns true and the iteration matches.
        return string.Equals(iteration.SourceRefCommit?.CommitId, headSha, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A status belongs to the head iteration, or carries no iteration while the
    /// head is the current one.
    /// </summary>
    private static bool IsForCurrentHead(GitPullRequestStatus status, int headId, bool isCurrentHead)
    {
        // This is a lifted nullable comparison: a status with a null IterationId never equals
        // headId here.
        if (status.IterationId == headId)
        {
            return true;
        }

        // An iteration id of 0 is treated the same as no iteration. Such a status counts only when
        // isCurrentHead is true; for example, a null IterationId with isCurrentHead false gives
        // false.
        return (!status.IterationId.HasValue || status.IterationId.Value == 0) && isCurrentHead;
    }
}
