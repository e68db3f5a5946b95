/*
 * Connects to Azure DevOps with a personal access token or an Entra access token, and turns its
 * pull requests, comment threads, reviewer votes, checks, work items and repositories into the
 * application's provider records. Each public method opens its own VssConnection from the
 * organization URL and token, gets the typed HTTP clients it needs, and disposes the connection
 * when it finishes or the enumeration ends. Remote URLs are parsed into project and repository
 * names before any call, and numeric ids are parsed from the caller's external ids. The
 * cross-project pull request feeds page through every project and report incomplete or complete
 * results through the FeedStatus they are given. List endpoints shorten descriptions, so those
 * feeds read worthwhile pull requests again in parallel and mark the rest as truncated.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.Policy.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.OAuth;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The reviewer requirement a blocking branch policy puts on a pull request.
/// </summary>
internal enum ReviewerPolicy
{
    MinimumReviewers,
    RequiredReviewers,
}

/// <summary>
/// The <see cref="IProvider"/> reads and the repository catalog of Azure DevOps, over the connection
/// <see cref="CreateConnection"/> opens on the organization URL.
/// </summary>
public partial class AzureDevOpsProvider : IProviderRepositoryCatalog
{
    /// <summary>The list endpoints cut a description at this many characters.</summary>
    internal const int ListedDescriptionLimit = 400;

    /// <summary>
    /// Used as the top for every paged pull request request. ListAcrossProjectsAsync stops paging
    /// once a page returns fewer than this many items.
    /// </summary>
    private const int PageSize = 100;

    public ProviderKind Kind => ProviderKind.AzureDevOps;

    /// <summary>
    /// A Microsoft Entra access token is a JWT (three base64url parts, the header starting "eyJ");
    /// a personal access token is not.
    /// </summary>
    internal static bool IsEntraAccessToken(string token) =>
        token.StartsWith("eyJ", StringComparison.Ordinal) && token.Count(c => c == '.') == 2;

    /// <summary>
    /// A connection to the organization (or collection) URL: a personal access token goes as Basic,
    /// an Entra access token as Bearer.
    /// </summary>
    internal static VssConnection CreateConnection(string baseUrl, string token) =>
        new(new Uri(baseUrl.TrimEnd('/') + "/"),
            IsEntraAccessToken(token)
                ? new VssCredentials(new VssOAuthAccessTokenCredential(token))
                : new VssCredentials(new VssBasicCredential(string.Empty, token)));

    /// <summary>
    /// Matches the configuration's type id against the two known policy type ids. A configuration
    /// with no Type, or with any other type, yields null.
    /// </summary>
    private static ReviewerPolicy? ReviewerPolicyOf(PolicyConfiguration configuration) =>
        configuration.Type?.Id == MinimumReviewersPolicyTypeId ? ReviewerPolicy.MinimumReviewers
        : configuration.Type?.Id == RequiredReviewersPolicyTypeId ? ReviewerPolicy.RequiredReviewers
        : null;

    /// <summary>
    /// A listed description at the list endpoint's cut may have lost its end; it is worth reading
    /// the pull request in full when the user authored it or is asked to review it.
    /// </summary>
    private static bool WorthRestoring(GitPullRequest pr, bool reviewerIsMe, string meId) =>
        pr.Description is { Length: >= ListedDescriptionLimit }
        && (reviewerIsMe || SameId(pr.CreatedBy?.Id, meId));

    /// <summary>
    /// An empty or null first id never matches, so two missing ids do not count as the same user.
    /// The comparison ignores case, so "ABC-1" and "abc-1" match.
    /// </summary>
    private static bool SameId(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips the "refs/heads/" prefix: "refs/heads/main" becomes "main". Other refs such as
    /// "refs/tags/v1" are returned unchanged, and null becomes an empty string.
    /// </summary>
    private static string BranchName(string? refName) =>
        refName is null ? string.Empty
        : refName.StartsWith("refs/heads/", StringComparison.Ordinal) ? refName["refs/heads/".Length..] : refName;

    private static string PrWebUrl(string baseUrl, string project, string repository, int id) =>
        $"{baseUrl.TrimEnd('/')}/{Uri.EscapeDataString(project)}/_git/{Uri.EscapeDataString(repository)}/pullrequest/{id}";

    /// <summary>One pull request as the feeds carry it.</summary>
    private static PrDto Map(GitPullRequest pr, string project, string repository, string baseUrl, ProviderUser me, string remoteUrl, bool bodyTruncated)
    {
        // A pull request without an id maps to 0, which then appears in both ExternalId and the
        // web URL.
        var id = pr.PullRequestId ?? 0;
        // This is the user's own reviewer entry, if any. Its presence sets ReviewerIsMe, and a
        // non-zero vote on it sets ReviewedByMe.
        var mine = pr.Reviewers?.FirstOrDefault(r => SameId(r.Id, me.ExternalId));
        // Completed maps to Merged and Abandoned maps to Closed. Every other status, including
        // Active and NotSet, becomes Draft when IsDraft is true and Open otherwise.
        var state = pr.Status switch
        {
            PullRequestStatus.Completed => PullRequestState.Merged,
            PullRequestStatus.Abandoned => PullRequestState.Closed,
            _ => pr.IsDraft == true ? PullRequestState.Draft : PullRequestState.Open,
        };
        // Only merged or closed pull requests carry a terminal actor and a merge time.
        var terminal = state is PullRequestState.Merged or PullRequestState.Closed;
        // The SDK's ClosedDate is treated as UTC regardless of its Kind, so the offset is always
        // zero.
        DateTimeOffset? closedAt = pr.ClosedDate is { } closed ? new DateTimeOffset(DateTime.SpecifyKind(closed, DateTimeKind.Utc)) : null;

        // ReviewersKnown separates a missing reviewer list from an empty one. HasConflicts stays
        // null when no merge status came back, and is true only for "conflicts" in any letter
        // case. MergedAt and MergeCommitSha are filled only for merged pull requests.
        return new PrDto(
            Provider: ProviderKind.AzureDevOps,
            ExternalId: id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ExternalUrl: PrWebUrl(baseUrl, project, repository, id),
            Title: pr.Title ?? string.Empty,
            Body: AzureDevOpsHtml.ToMarkdown(pr.Description) ?? string.Empty,
            AuthorExternalId: pr.CreatedBy?.Id ?? string.Empty,
            AuthorIsMe: SameId(pr.CreatedBy?.Id, me.ExternalId),
            ReviewerIsMe: mine is not null,
            SourceBranch: BranchName(pr.SourceRefName),
            TargetBranch: BranchName(pr.TargetRefName),
            SourceSha: pr.LastMergeSourceCommit?.CommitId ?? string.Empty,
            State: state,
            RepositoryRemoteUrl: remoteUrl,
            ReviewedByMe: mine?.Vote is { } vote && vote != 0,
            ReviewersKnown: pr.Reviewers is not null,
            AuthorLogin: pr.CreatedBy?.UniqueName ?? pr.CreatedBy?.DisplayName,
            MergedAt: state == PullRequestState.Merged ? closedAt : null,
            MergeCommitSha: state == PullRequestState.Merged ? pr.LastMergeCommit?.CommitId : null,
            HasConflicts: pr.MergeStatus is null ? null : string.Equals(pr.MergeStatus, "conflicts", StringComparison.OrdinalIgnoreCase),
            TerminalActor: terminal && pr.ClosedBy is { } by ? new PrTerminalActor(by.Id, by.UniqueName ?? by.DisplayName, SameId(by.Id, me.ExternalId), closedAt) : null,
            TerminalActorKnown: terminal && pr.ClosedBy is not null,
            BodyTruncated: bodyTruncated);
    }

    private static (string Project, string Repository) ParseRemote(string remoteUrl)
    {
        // A remote URL the parser cannot read throws here, before any connection is opened.
        var parsed = AzureDevOpsRemoteUrlParser.TryParse(remoteUrl)
            ?? throw new InvalidOperationException("Could not parse Azure DevOps remote URL '" + remoteUrl + "'.");
        return (parsed.Project, parsed.Repository);
    }

    /// <summary>
    /// A null, empty or whitespace organization URL throws ArgumentException naming baseUrl.
    /// Otherwise the URL is returned unchanged.
    /// </summary>
    private static string RequireOrganization(string? baseUrl) =>
        string.IsNullOrWhiteSpace(baseUrl)
            ? throw new ArgumentException("Organization URL is required for Azure DevOps.", nameof(baseUrl))
            : baseUrl;

    public async Task<ProviderUser> VerifyAsync(string token, string? baseUrl, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace token throws before any network call.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        using var connection = CreateConnection(RequireOrganization(baseUrl), token);
        // AuthorizedIdentity is read only after connecting, since the connection learns the
        // signed-in identity by connecting.
        await connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
        var identity = connection.AuthorizedIdentity
            ?? throw new InvalidOperationException("Azure DevOps did not name the signed-in user.");
        // The "Account" property serves as the login, falling back to the display name and then
        // the id. It is also used as the email only when it contains '@'.
        var account = identity.GetProperty("Account");
        return new ProviderUser(identity.Id.ToString(), account ?? identity.DisplayName ?? identity.Id.ToString(),
            account is not null && account.Contains('@') ? account : null, identity.DisplayName);
    }

    /// <summary>The repository's open pull requests the user authored or is a reviewer on.</summary>
    public async IAsyncEnumerable<PrDto> ListOpenPrsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Passes feedStatus straight through, so completeness is reported by the unmerged listing.
        // This method only filters that listing.
        await foreach (var pr in ListUnmergedPrsAsync(token, baseUrl!, remoteUrl, me, feedStatus, cancellationToken).ConfigureAwait(false))
        {
            // Keeps only pull requests the user created or is listed on as a reviewer. All others
            // from the repository are dropped.
            if (pr.AuthorIsMe || pr.ReviewerIsMe) yield return pr;
        }
    }

    /// <summary>
    /// Forwards to the four-argument overload, with baseUrl passed through as given.
    /// </summary>
    public IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        ListAssignedIssuesAsync(token, baseUrl!, feedStatus, cancellationToken);

    public async Task<PrDto?> GetPrForBranchAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string branchName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        var (project, repo) = ParseRemote(remoteUrl);
        using var connection = CreateConnection(org, token);
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        // Searches every status for the branch's source ref. Only the first PageSize (100) matches
        // come back, so older pull requests beyond that are never seen.
        var found = await git.GetPullRequestsAsync(project, repo,
            new GitPullRequestSearchCriteria { SourceRefName = ToRefName(branchName), Status = PullRequestStatus.All },
            top: PageSize, cancellationToken: cancellationToken).ConfigureAwait(false);
        // The open pull request first; otherwise the newest merged or closed one, as a polling fact.
        var pick = found.FirstOrDefault(p => p.Status == PullRequestStatus.Active)
                   ?? found.OrderByDescending(p => p.CreationDate).FirstOrDefault();
        // Returns null when the branch has no pull request. A single result is mapped with
        // bodyTruncated false.
        return pick is null ? null : Map(pick, project, repo, org, me, remoteUrl, false);
    }

    public async Task<PrDto?> GetPrByIdAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        // ParseTarget gives the project and repository from the remote URL and the numeric pull
        // request id as prId. The first tuple element is not needed here.
        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);
        // Returns null when the repository has no pull request with that id, because
        // ReadPullRequestAsync turns a 404 into null.
        var pr = await ReadPullRequestAsync(org, token, project, repo, prId, cancellationToken).ConfigureAwait(false);
        return pr is null ? null : Map(pr, project, repo, org, me, remoteUrl, false);
    }

    public async Task<PrTerminalActor?> GetPrTerminalActorAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);
        var pr = await ReadPullRequestAsync(org, token, project, repo, prId, cancellationToken).ConfigureAwait(false);
        // Covers a missing pull request as well as any status other than Completed. An abandoned
        // pull request therefore has no terminal actor here, even though Map gives it one.
        if (pr?.Status != PullRequestStatus.Completed) return null;
        // ClosedDate is taken as UTC, as in Map.
        DateTimeOffset? at = pr.ClosedDate is { } closed ? new DateTimeOffset(DateTime.SpecifyKind(closed, DateTimeKind.Utc)) : null;
        // Any part of ClosedBy may be missing. A null id then never counts as the user's own,
        // because SameId rejects it.
        return new PrTerminalActor(pr.ClosedBy?.Id, pr.ClosedBy?.UniqueName ?? pr.ClosedBy?.DisplayName, SameId(pr.ClosedBy?.Id, me.ExternalId), at);
    }

    /// <summary>The pull request, or null when this repository has none by that id (404).</summary>
    private static async Task<GitPullRequest?> ReadPullRequestAsync(string org, string token, string project, string repo, int prId, CancellationToken cancellationToken)
    {
        // Opens a connection of its own for this single read. Callers that need more calls open
        // another one.
        using var connection = CreateConnection(org, token);
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        try
        {
            return await git.GetPullRequestAsync(project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (VssServiceResponseException e) when (e.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);
        using var connection = CreateConnection(org, token);
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        // All threads are fetched in one call, and the filtering below happens in memory.
        var threads = await git.GetThreadsAsync(project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);

        foreach (var thread in threads)
        {
            // Deleted threads and threads without comments contribute nothing.
            if (thread.IsDeleted || thread.Comments is null) continue;
            // Only file-anchored threads keep a path, with its leading slash removed: "/src/a.cs"
            // becomes "src/a.cs". An empty path counts as no path.
            var filePath = thread.ThreadContext?.FilePath is { Length: > 0 } path ? path.TrimStart('/') : null;
            // Fixed, WontFix, Closed and ByDesign count as resolved. Active, Pending and unknown
            // statuses do not.
            var resolved = thread.Status is CommentThreadStatus.Fixed or CommentThreadStatus.WontFix
                or CommentThreadStatus.Closed or CommentThreadStatus.ByDesign;
            foreach (var comment in thread.Comments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Votes, pushes and policy notes are system comments, not anything a person wrote.
                if (comment.IsDeleted || comment.CommentType == CommentType.System) continue;
                // The comment id combines thread and comment ids, for example "12/3", because
                // comment ids are only unique within their thread. File-anchored threads become
                // Review comments with a right-side line, and others become Issue comments with no
                // line.
                yield return new PrCommentDto(
                    ProviderKind.AzureDevOps,
                    prExternalId,
                    $"{thread.Id}/{comment.Id}",
                    comment.Author?.Id ?? string.Empty,
                    comment.Author?.UniqueName ?? comment.Author?.DisplayName ?? string.Empty,
                    SameId(comment.Author?.Id, me.ExternalId),
                    AzureDevOpsHtml.ToMarkdown(comment.Content) ?? string.Empty,
                    new DateTimeOffset(DateTime.SpecifyKind(comment.PublishedDate, DateTimeKind.Utc)),
                    new DateTimeOffset(DateTime.SpecifyKind(comment.LastUpdatedDate, DateTimeKind.Utc)),
                    filePath,
                    filePath is null ? null : thread.ThreadContext?.RightFileStart?.Line,
                    thread.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    resolved,
                    filePath is null ? CommentKind.Issue : CommentKind.Review);
            }
        }
    }

    public async IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);
        // A missing pull request or a null reviewer list ends the enumeration with nothing.
        var pr = await ReadPullRequestAsync(org, token, project, repo, prId, cancellationToken).ConfigureAwait(false);
        if (pr?.Reviewers is null) yield break;

        // Azure DevOps keeps one live vote per reviewer, which is the latest review; it does not
        // stamp the vote's time, so the pull request's own date stands in.
        var at = new DateTimeOffset(DateTime.SpecifyKind(pr.CreationDate ?? DateTime.UnixEpoch, DateTimeKind.Utc));
        foreach (var reviewer in pr.Reviewers)
        {
            // Azure DevOps votes are 10 (approved), 5 (approved with suggestions), 0 (no vote), -5
            // (waiting for author) and -10 (rejected). Positive values map to Approved, negative
            // ones to ChangesRequested, and 0 is skipped.
            var verdict = reviewer.Vote switch
            {
                > 0 => PrReviewVerdict.Approved,
                < 0 => PrReviewVerdict.ChangesRequested,
                _ => (PrReviewVerdict?)null,
            };
            if (verdict is null) continue;
            // The reviewer id doubles as the review id, so each reviewer yields at most one
            // review.
            yield return new PrReviewDto(ProviderKind.AzureDevOps, prExternalId, reviewer.Id ?? string.Empty,
                reviewer.Id, reviewer.UniqueName ?? reviewer.DisplayName, SameId(reviewer.Id, me.ExternalId), verdict.Value, at);
        }
    }

    /// <summary>
    /// With reviewer true, the search filters on ReviewerId set to the user.
    /// </summary>
    public IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        ListAcrossProjectsAsync(token, baseUrl, me, feedStatus, reviewer: true, cancellationToken);

    /// <summary>
    /// With reviewer false, the search filters on CreatorId set to the user instead.
    /// </summary>
    public IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        ListAcrossProjectsAsync(token, baseUrl, me, feedStatus, reviewer: false, cancellationToken);

    /// <summary>
    /// Azure DevOps has no search for pull requests that mention a user, so this feed is complete
    /// and empty.
    /// </summary>
    public async IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The feed is marked complete before the enumeration yields nothing.
        feedStatus.MarkComplete();
        yield break;
    }

    /// <summary>
    /// The open pull requests of every project of the organization in which the user is a reviewer
    /// (or the author), with descriptions the list cut read again in full where worth it.
    /// </summary>
    private async IAsyncEnumerable<PrDto> ListAcrossProjectsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, bool reviewer, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A null FeedStatus throws at the first MoveNext, because this is an iterator.
        ArgumentNullException.ThrowIfNull(feedStatus);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            // Without an organization URL, the feed is reported as not configured rather than
            // thrown as an error.
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured, "no Azure DevOps organization URL configured");
            yield break;
        }
        // The search criteria take the user id as a Guid, so a non-GUID id also counts as not
        // configured.
        if (!Guid.TryParse(me.ExternalId, out var meId))
        {
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured, "the Azure DevOps user id is not a GUID");
            yield break;
        }

        using var connection = CreateConnection(baseUrl, token);
        var projects = await connection.GetClientAsync<ProjectHttpClient>(cancellationToken).ConfigureAwait(false);
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        var criteria = new GitPullRequestSearchCriteria
        {
            Status = PullRequestStatus.Active,
            ReviewerId = reviewer ? meId : null,
            CreatorId = reviewer ? null : meId,
        };

        // At most 500 projects are read, in one call.
        foreach (var project in await projects.GetProjects(top: 500).ConfigureAwait(false))
        {
            // Falls back to the project's GUID as text when it has no name.
            var name = project.Name ?? project.Id.ToString();
            // The skip values run 0, 100, 200 and so on. For example, 250 pull requests come back
            // as pages of 100, 100 and 50, and the loop stops after the 50.
            for (var skip = 0; ; skip += PageSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = await git.GetPullRequestsByProjectAsync(name, criteria, skip: skip, top: PageSize, cancellationToken: cancellationToken).ConfigureAwait(false);
                // Descriptions are restored on the page's own objects before mapping, so Map sees
                // the full text for the ones that were read again.
                var restore = await RestoreDescriptionsAsync(git, page, reviewer, me, cancellationToken).ConfigureAwait(false);
                // A rate limit is recorded but paging continues, so later items still arrive with
                // cut descriptions marked truncated.
                if (restore.RateLimited)
                    feedStatus.MarkIncomplete(FeedIncompleteReason.PartialItems, "Azure DevOps rate-limited the description reads");
                foreach (var listed in page)
                {
                    var id = listed.PullRequestId ?? 0;
                    var repository = listed.Repository?.Name ?? string.Empty;
                    // When the listing carries no remote URL, one is built from the organization,
                    // project and repository names.
                    var remote = listed.Repository?.RemoteUrl ?? $"{baseUrl.TrimEnd('/')}/{Uri.EscapeDataString(name)}/_git/{Uri.EscapeDataString(repository)}";
                    // A description of 400 characters or more is marked truncated unless its id
                    // was restored. For example, a 400-character description whose re-read failed
                    // stays marked truncated.
                    var truncated = listed.Description is { Length: >= ListedDescriptionLimit } && !restore.Restored.Contains(id);
                    yield return Map(listed, name, repository, baseUrl, me, remote, truncated);
                }
                if (page.Count < PageSize) break;
            }
        }
        // Reached only after every project's pages have been read.
        feedStatus.MarkComplete();
    }

    /// <summary>
    /// Reads again, in parallel, the pull requests whose listed description was cut and is worth
    /// restoring, putting the full description in place; a rate limit stops the restoring.
    /// </summary>
    private static async Task<DescriptionRestore> RestoreDescriptionsAsync(GitHttpClient git, List<GitPullRequest> page, bool reviewerIsMe, ProviderUser me, CancellationToken cancellationToken)
    {
        // Items without an id cannot be read again, so they are excluded here.
        var wanted = page.Where(pr => pr.PullRequestId is not null && IsWorthRestoring(pr, reviewerIsMe, me)).ToList();
        if (wanted.Count == 0) return NothingRestored;

        var restored = new HashSet<int>();
        var rateLimited = false;
        // All reads start at once, with no limit on how many run together.
        var reads = wanted.Select(async pr =>
        {
            try
            {
                var full = await GetPullRequestByIdAsync(git, pr.PullRequestId!.Value, cancellationToken).ConfigureAwait(false);
                return (pr, full, limited: false);
            }
            catch (Exception e) when (IsRateLimit(e))
            {
                return (pr, full: (GitPullRequest?)null, limited: true);
            }
        });
        // The results are combined after every read has finished, so one rate-limited read does
        // not cancel the others.
        foreach (var (pr, full, limited) in await Task.WhenAll(reads).ConfigureAwait(false))
        {
            rateLimited |= limited;
            // A read that returned nothing, or returned no description, leaves the listed text and
            // its id is not added to the restored set.
            if (full?.Description is null) continue;
            pr.Description = full.Description;
            restored.Add(pr.PullRequestId!.Value);
        }
        return new DescriptionRestore(restored, rateLimited);
    }

    public async Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(string token, string? baseUrl, IssueRef issue, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(issue);
        // Returns the empty snapshot instead of throwing when the URL is missing or the issue id
        // is not an integer.
        if (string.IsNullOrWhiteSpace(baseUrl) || !int.TryParse(issue.ExternalId, out var id)) return IssueStatusSnapshot.Empty;

        using var connection = CreateConnection(baseUrl, token);
        var wit = await connection.GetClientAsync<WorkItemTrackingHttpClient>(cancellationToken).ConfigureAwait(false);
        // Only the three fields needed to look up the type's states are requested.
        var item = await wit.GetWorkItemAsync(id, new[] { "System.State", "System.WorkItemType", "System.TeamProject" }, cancellationToken: cancellationToken).ConfigureAwait(false);
        var state = Field(item, "System.State");
        var type = Field(item, "System.WorkItemType");
        var project = Field(item, "System.TeamProject");
        // Without a type or project, the states cannot be listed, so only the current state is
        // returned.
        if (type is null || project is null) return new IssueStatusSnapshot(state, Array.Empty<IssueStatusOption>());

        // The states of the work item type, in the process template's order, grouped by category.
        var states = await wit.GetWorkItemTypeStatesAsync(project, type, cancellationToken: cancellationToken).ConfigureAwait(false);
        // The state name serves as both the option id and its label. SetIssueStatusAsync writes
        // that id back as System.State.
        var options = states.Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .Select(s => new IssueStatusOption(s.Name!, s.Name!, s.Category))
            .ToList();
        return new IssueStatusSnapshot(state, options);
    }

    public async Task SetIssueStatusAsync(string token, string? baseUrl, IssueRef issue, IssueStatusOption option, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(option);
        var org = RequireOrganization(baseUrl);
        // The work item id must parse as an integer, and an id that does not parse throws.
        if (!int.TryParse(issue.ExternalId, out var id))
            throw new InvalidOperationException($"Azure DevOps work item id '{issue.ExternalId}' is not numeric.");

        using var connection = CreateConnection(org, token);
        // Getting the client and sending the update both run inside TranslateWriteErrorsAsync, so
        // failures from either step pass through it.
        await TranslateWriteErrorsAsync(async () =>
        {
            var wit = await connection.GetClientAsync<WorkItemTrackingHttpClient>(cancellationToken).ConfigureAwait(false);
            var patch = new JsonPatchDocument
            {
                new JsonPatchOperation { Operation = Operation.Add, Path = "/fields/System.State", Value = option.Id },
            };
            await wit.UpdateWorkItemAsync(patch, id, cancellationToken: cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task<RepositoryVisibility> GetRepositoryVisibilityAsync(string token, string? baseUrl, string remoteUrl, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // An unparseable remote URL or a missing organization gives Unknown rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(baseUrl) || AzureDevOpsRemoteUrlParser.TryParse(remoteUrl) is not { } remote)
            return RepositoryVisibility.Unknown;

        using var connection = CreateConnection(baseUrl, token);
        var projects = await connection.GetClientAsync<ProjectHttpClient>(cancellationToken).ConfigureAwait(false);
        // The project is looked up by the name taken from the remote URL.
        var project = await projects.GetProject(remote.Project).ConfigureAwait(false);
        return MapVisibility(project.Visibility);
    }

    public async Task<PrWriteResult> CreatePullRequestAsync(string token, string? baseUrl, string remoteUrl, CreatePrRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(request);
        var org = RequireOrganization(baseUrl);
        var (project, repo) = ParseRemote(remoteUrl);

        using var connection = CreateConnection(org, token);
        return await TranslateWriteErrorsAsync(async () =>
        {
            var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
            // Branch names are turned into refs with ToRefName before they are sent.
            var created = await git.CreatePullRequestAsync(new GitPullRequest
            {
                Title = request.Title,
                Description = request.Body,
                SourceRefName = ToRefName(request.SourceBranch),
                TargetRefName = ToRefName(request.TargetBranch),
                IsDraft = request.Draft,
            }, project, repo, cancellationToken: cancellationToken).ConfigureAwait(false);
            // An id missing from the response becomes 0 in both the returned id and the URL.
            var id = created.PullRequestId ?? 0;
            return new PrWriteResult(id.ToString(System.Globalization.CultureInfo.InvariantCulture), PrWebUrl(org, project, repo, id));
        }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, string? headSha, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);

        using var connection = CreateConnection(org, token);
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        // Without a head from the caller, the pull request's current source commit is the head.
        headSha ??= (await git.GetPullRequestAsync(project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false))
            .LastMergeSourceCommit?.CommitId;
        // With no head commit, no check can be matched, so an empty list is returned.
        if (string.IsNullOrEmpty(headSha)) return [];

        var iterations = await git.GetPullRequestIterationsAsync(project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var statuses = await git.GetPullRequestStatusesAsync(project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Iterations and statuses are both read in full, and matching them to the head is left to
        // SelectChecksForHead.
        return SelectChecksForHead(iterations, statuses, headSha);
    }

    /// <summary>
    /// The vote first (none for a plain comment), then the body as a thread of its own and each
    /// line comment as a thread anchored on the right side of its file.
    /// </summary>
    private static async Task PostReviewAsync(VssConnection connection, string project, string repo, int prId, ReviewSubmission review, CancellationToken cancellationToken)
    {
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        // A plain comment casts no vote. Every other verdict sets the user's vote before any
        // thread is posted.
        if (review.Verdict != ReviewVerdict.Comment)
        {
            await connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var meId = connection.AuthorizedIdentity?.Id.ToString()
                ?? throw new InvalidOperationException("Azure DevOps did not name the signed-in user.");
            // The user is added or updated as a reviewer with their own id, which is what records
            // the vote on the pull request.
            await git.CreatePullRequestReviewerAsync(new IdentityRefWithVote { Id = meId, Vote = MapVote(review.Verdict) },
                project, repo, prId, meId, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // A blank body posts no general thread.
        if (!string.IsNullOrWhiteSpace(review.Body))
        {
            await git.CreateThreadAsync(NewThread(review.Body, null), project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        // A null comment list is treated as empty.
        foreach (var comment in review.Comments ?? [])
        {
            // Start and end both sit at offset 1 on the same right-side line, which anchors the
            // thread to that single line of the new file version.
            var context = new CommentThreadContext
            {
                FilePath = ToThreadFilePath(comment.FilePath),
                RightFileStart = new CommentPosition { Line = comment.Line, Offset = 1 },
                RightFileEnd = new CommentPosition { Line = comment.Line, Offset = 1 },
            };
            await git.CreateThreadAsync(NewThread(comment.Body, context), project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ParentCommentId 0 makes the single comment the root of a new Active thread.
    /// </summary>
    private static GitPullRequestCommentThread NewThread(string body, CommentThreadContext? context) => new()
    {
        Status = CommentThreadStatus.Active,
        ThreadContext = context,
        Comments = [new Comment { ParentCommentId = 0, Content = body, CommentType = CommentType.Text }],
    };

    /// <summary>
    /// The open work items assigned to the user, newest change first, each active one given its
    /// parent as its ancestor; parents outside the feed are read in one more batch.
    /// </summary>
    private async Task<IReadOnlyList<IssueDto>> FetchAssignedWorkItemsAsync(string token, string baseUrl, FeedStatus feedStatus, CancellationToken cancellationToken)
    {
        // One connection serves both the query and the batch reads below.
        using var connection = CreateConnection(baseUrl, token);
        var wit = await connection.GetClientAsync<WorkItemTrackingHttpClient>(cancellationToken).ConfigureAwait(false);
        // Each terminal state name is single-quoted for the WIQL list, so names "A" and "B" become
        // "'A', 'B'".
        var terminal = string.Join(", ", TerminalStateNames.Select(s => "'" + s + "'"));
        // @Me is resolved by the service to the token's user. The query returns at most 1000 ids,
        // newest change first.
        var query = await wit.QueryByWiqlAsync(new Wiql
        {
            Query = "SELECT [System.Id] FROM WorkItems WHERE [System.AssignedTo] = @Me " +
                    $"AND [System.State] NOT IN ({terminal}) ORDER BY [System.ChangedDate] DESC",
        }, top: 1000, cancellationToken: cancellationToken).ConfigureAwait(false);

        // References without a positive id are dropped before reading.
        var ids = (query.WorkItems ?? []).Select(WorkItemReferenceId).Where(IsPositiveIdValue).ToList();
        var issues = await ReadWorkItemsAsync(wit, baseUrl, ids, cancellationToken).ConfigureAwait(false);

        var inFeed = issues.Select(IssueExternalId).ToHashSet(StringComparer.Ordinal);
        // Only active issues with a parent look for one. Parents already in the feed are skipped
        // and the rest are de-duplicated, so each is read only once.
        var missing = issues.Where(i => IsActiveIssue(i) && HasParentIssue(i))
            .Select(i => ParentIssueExternalId(i)!)
            .Where(p => IsMissingFromFeed(p, inFeed))
            .Select(ParseIssueNumberText).Where(IsPositiveIdValue).Distinct().ToList();
        var parents = await ReadWorkItemsAsync(wit, baseUrl, missing, cancellationToken).ConfigureAwait(false);

        // The lookup is built from feed items first, then parents. GroupBy keeps the first of any
        // duplicate id, so a feed item wins over a parent read.
        var byId = issues.Concat(parents)
            .GroupBy(IssueExternalId).Select(g => g.First())
            .ToDictionary(IssueExternalId, i => new IssueAncestorRef(i.ExternalId, i.Title, i.ExternalUrl, i.RepositoryName));
        // Complete is reported before ancestors are resolved, since every read has already
        // finished.
        feedStatus.MarkComplete();
        return issues.Select(i => ResolveAncestors(i, byId)).ToList();
    }

    private static async Task<List<IssueDto>> ReadWorkItemsAsync(WorkItemTrackingHttpClient wit, string baseUrl, IReadOnlyList<int> ids, CancellationToken cancellationToken)
    {
        var fields = new[] { "System.Id", "System.Title", "System.Description", "System.State", "System.WorkItemType", "System.TeamProject", "System.Tags", "System.CreatedDate", "System.ChangedDate", "System.Parent", "Microsoft.VSTS.TCM.ReproSteps" };
        var result = new List<IssueDto>();
        // The batch read takes at most 200 ids.
        foreach (var chunk in ids.Chunk(200))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // GetWorkItemsAsync is called once per chunk, so 450 ids become reads of 200, 200 and
            // 50.
            foreach (var item in await wit.GetWorkItemsAsync(chunk, fields, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Items that come back without an id are skipped.
                if (item.Id is not { } id) continue;
                var project = Field(item, "System.TeamProject") ?? string.Empty;
                var org = baseUrl.TrimEnd('/');
                // Falls back to ReproSteps when System.Description is absent.
                var body = Field(item, "System.Description") ?? Field(item, "Microsoft.VSTS.TCM.ReproSteps");
                // Every item is recorded as Open. The work item's real state travels in
                // StatusName, and the tags are split on ';' with blanks dropped, so "ui; bug;"
                // gives "ui" and "bug".
                result.Add(new IssueDto(
                    ProviderKind.AzureDevOps,
                    id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    id,
                    $"{org}/{Uri.EscapeDataString(project)}/_workitems/edit/{id}",
                    Field(item, "System.Title") ?? string.Empty,
                    AzureDevOpsHtml.ToMarkdown(body) ?? string.Empty,
                    project,
                    $"{org}/{Uri.EscapeDataString(project)}",
                    IssueState.Open,
                    (Field(item, "System.Tags") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    DateField(item, "System.CreatedDate"),
                    DateField(item, "System.ChangedDate"),
                    ParentExternalId: Field(item, "System.Parent"),
                    Images: IssueImageUrlExtractor.FromMarkdown(body),
                    StatusName: Field(item, "System.State"),
                    IssueType: Field(item, "System.WorkItemType")));
            }
        }
        return result;
    }

    /// <summary>
    /// A missing field or a non-string, non-number value gives null. Numbers keep their raw JSON
    /// text, so a System.Parent of 42 becomes "42".
    /// </summary>
    private static string? Field(WorkItem item, string name) =>
        item.Fields.TryGetValue(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _ => null,
            }
            : null;

    /// <summary>
    /// Parses with the invariant culture and treats text without an offset as UTC. A missing or
    /// unparseable date gives DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset DateField(WorkItem item, string name) =>
        DateTimeOffset.TryParse(Field(item, name), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : DateTimeOffset.MinValue;

    public async IAsyncEnumerable<RemoteRepository> ListRepositoriesAsync(string token, string? baseUrl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var org = RequireOrganization(baseUrl);
        using var connection = CreateConnection(org, token);
        var git = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);
        // All repositories of the organization come back in a single call.
        foreach (var repo in await git.GetRepositoriesAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Disabled repositories are left out of the catalog.
            if (repo.IsDisabled == true) continue;
            var project = repo.Project?.Name ?? string.Empty;
            var name = repo.Name ?? string.Empty;
            // The full name is "project/name". Visibility comes from the repository's project, or
            // is Unknown when the project is missing.
            yield return new RemoteRepository(
                repo.Id.ToString(),
                $"{project}/{name}",
                name,
                repo.RemoteUrl ?? string.Empty,
                repo.SshUrl ?? string.Empty,
                repo.WebUrl ?? string.Empty,
                repo.Project is { } p ? MapVisibility(p.Visibility) : RepositoryVisibility.Unknown,
                null);
        }
    }
}
