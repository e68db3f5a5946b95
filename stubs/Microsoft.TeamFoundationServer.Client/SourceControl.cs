// Stand-in for Microsoft.TeamFoundation.SourceControl.WebApi (package Microsoft.TeamFoundationServer.Client,
// not served here): GitHttpClient's pull-request, thread, status, iteration, reviewer and repository
// calls over the Azure DevOps REST API (_apis/git/...), and the models they carry.
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using static Microsoft.VisualStudio.Services.WebApi.VssRest;

namespace Microsoft.TeamFoundation.SourceControl.WebApi
{
    public enum PullRequestStatus { NotSet, Active, Abandoned, Completed, All }

    public enum GitPullRequestMergeStrategy { NoFastForward = 1, Squash = 2, Rebase = 3, RebaseMerge = 4 }

    public enum GitStatusState { NotSet, Pending, Succeeded, Failed, Error, NotApplicable }

    public enum CommentThreadStatus { Unknown, Active, Fixed, WontFix, Closed, ByDesign, Pending }

    public enum CommentType { Unknown, Text, CodeChange, System }

    public class GitCommitRef
    {
        public string? CommitId { get; set; }
    }

    public class GitRepository
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Url { get; set; }
        public string? RemoteUrl { get; set; }
        public string? SshUrl { get; set; }
        public string? WebUrl { get; set; }
        public bool? IsDisabled { get; set; }
        public Microsoft.TeamFoundation.Core.WebApi.TeamProjectReference? Project { get; set; }
    }

    public class IdentityRefWithVote : IdentityRef
    {
        public short? Vote { get; set; }
        public bool? IsRequired { get; set; }
        public bool? HasDeclined { get; set; }
    }

    public class GitPullRequestCompletionOptions
    {
        public bool? SquashMerge { get; set; }
        public bool? DeleteSourceBranch { get; set; }
        public GitPullRequestMergeStrategy? MergeStrategy { get; set; }
    }

    public class GitPullRequest
    {
        public int? PullRequestId { get; set; }
        public PullRequestStatus? Status { get; set; }
        public IdentityRef? CreatedBy { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? ClosedDate { get; set; }
        public IdentityRef? ClosedBy { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? SourceRefName { get; set; }
        public string? TargetRefName { get; set; }
        public bool? IsDraft { get; set; }
        public string? MergeStatus { get; set; }
        public GitCommitRef? LastMergeSourceCommit { get; set; }
        public GitCommitRef? LastMergeTargetCommit { get; set; }
        public GitCommitRef? LastMergeCommit { get; set; }
        public IdentityRefWithVote[]? Reviewers { get; set; }
        public GitRepository? Repository { get; set; }
        public GitPullRequestCompletionOptions? CompletionOptions { get; set; }
        public string? Url { get; set; }
    }

    public class GitPullRequestSearchCriteria
    {
        public PullRequestStatus? Status { get; set; }
        public Guid? CreatorId { get; set; }
        public Guid? ReviewerId { get; set; }
        public string? SourceRefName { get; set; }
        public string? TargetRefName { get; set; }

        internal IEnumerable<KeyValuePair<string, string?>> ToQuery()
        {
            yield return new("searchCriteria.status", Status?.ToString().ToLowerInvariant());
            yield return new("searchCriteria.creatorId", CreatorId?.ToString());
            yield return new("searchCriteria.reviewerId", ReviewerId?.ToString());
            yield return new("searchCriteria.sourceRefName", SourceRefName);
            yield return new("searchCriteria.targetRefName", TargetRefName);
        }
    }

    public class GitPullRequestIteration
    {
        public int? Id { get; set; }
        public GitCommitRef? SourceRefCommit { get; set; }
        public GitCommitRef? TargetRefCommit { get; set; }
        public DateTime? CreatedDate { get; set; }
    }

    public class GitStatusContext
    {
        public string? Name { get; set; }
        public string? Genre { get; set; }
    }

    public class GitPullRequestStatus
    {
        public int Id { get; set; }
        public GitStatusState State { get; set; }
        public string? Description { get; set; }
        public GitStatusContext? Context { get; set; }
        public string? TargetUrl { get; set; }
        public int? IterationId { get; set; }
    }

    public class Comment
    {
        public short Id { get; set; }
        public short ParentCommentId { get; set; }
        public IdentityRef? Author { get; set; }
        public string? Content { get; set; }
        public DateTime PublishedDate { get; set; }
        public DateTime LastUpdatedDate { get; set; }
        public CommentType CommentType { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class CommentPosition
    {
        public int Line { get; set; }
        public int Offset { get; set; }
    }

    public class CommentThreadContext
    {
        public string? FilePath { get; set; }
        public CommentPosition? RightFileStart { get; set; }
        public CommentPosition? RightFileEnd { get; set; }
    }

    public class GitPullRequestCommentThread
    {
        public int Id { get; set; }
        public DateTime PublishedDate { get; set; }
        public DateTime LastUpdatedDate { get; set; }
        public List<Comment>? Comments { get; set; }
        public CommentThreadStatus Status { get; set; }
        public CommentThreadContext? ThreadContext { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class GitHttpClient : VssHttpClientBase
    {
        public GitHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials) { }

        private static string Pr(string project, string repositoryId, int pullRequestId) =>
            $"{Seg(project)}/_apis/git/repositories/{Seg(repositoryId)}/pullrequests/{pullRequestId}";

        /// <summary>
        /// This stub does not send maxCommentLength, skip, top, includeCommits or
        /// includeWorkItemRefs; the library passes them as query options.
        /// </summary>
        public async Task<GitPullRequest> GetPullRequestAsync(string project, string repositoryId, int pullRequestId, int? maxCommentLength = null, int? skip = null, int? top = null, bool? includeCommits = null, bool? includeWorkItemRefs = null, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<GitPullRequest>(HttpMethod.Get, Pr(project, repositoryId, pullRequestId), null, null, cancellationToken).ConfigureAwait(false))!;

        /// <summary>GET {org}/_apis/git/pullrequests/{id}: a pull request by id alone, in any project.</summary>
        public async Task<GitPullRequest> GetPullRequestByIdAsync(int pullRequestId, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<GitPullRequest>(HttpMethod.Get, $"_apis/git/pullrequests/{pullRequestId}", null, null, cancellationToken).ConfigureAwait(false))!;

        public async Task<GitPullRequest> UpdatePullRequestAsync(GitPullRequest gitPullRequestToUpdate, string project, string repositoryId, int pullRequestId, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<GitPullRequest>(HttpMethod.Patch, Pr(project, repositoryId, pullRequestId), null, gitPullRequestToUpdate, cancellationToken).ConfigureAwait(false))!;

        /// <summary>
        /// supportsIterations is dropped in this stub; the library sends it in the query.
        /// </summary>
        public async Task<GitPullRequest> CreatePullRequestAsync(GitPullRequest gitPullRequestToCreate, string project, string repositoryId, bool? supportsIterations = null, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<GitPullRequest>(HttpMethod.Post, $"{Seg(project)}/_apis/git/repositories/{Seg(repositoryId)}/pullrequests", null, gitPullRequestToCreate, cancellationToken).ConfigureAwait(false))!;

        /// <summary>
        /// This stub does not send maxCommentLength, unlike the library; skip and top do go out
        /// through Paged.
        /// </summary>
        public Task<List<GitPullRequest>> GetPullRequestsAsync(string project, string repositoryId, GitPullRequestSearchCriteria searchCriteria, int? maxCommentLength = null, int? skip = null, int? top = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<GitPullRequest>(HttpMethod.Get, $"{Seg(project)}/_apis/git/repositories/{Seg(repositoryId)}/pullrequests", Paged(searchCriteria, skip, top), null, cancellationToken);

        public Task<List<GitPullRequest>> GetPullRequestsByProjectAsync(string project, GitPullRequestSearchCriteria searchCriteria, int? maxCommentLength = null, int? skip = null, int? top = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<GitPullRequest>(HttpMethod.Get, $"{Seg(project)}/_apis/git/pullrequests", Paged(searchCriteria, skip, top), null, cancellationToken);

        /// <summary>
        /// includeCommits is ignored in this stub, while the library sends it.
        /// </summary>
        public Task<List<GitPullRequestIteration>> GetPullRequestIterationsAsync(string project, string repositoryId, int pullRequestId, bool? includeCommits = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<GitPullRequestIteration>(HttpMethod.Get, Pr(project, repositoryId, pullRequestId) + "/iterations", null, null, cancellationToken);

        public Task<List<GitPullRequestStatus>> GetPullRequestStatusesAsync(string project, string repositoryId, int pullRequestId, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<GitPullRequestStatus>(HttpMethod.Get, Pr(project, repositoryId, pullRequestId) + "/statuses", null, null, cancellationToken);

        /// <summary>
        /// iteration and baseIteration are ignored in this stub; the library sends them as
        /// $iteration and $baseIteration.
        /// </summary>
        public Task<List<GitPullRequestCommentThread>> GetThreadsAsync(string project, string repositoryId, int pullRequestId, int? iteration = null, int? baseIteration = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<GitPullRequestCommentThread>(HttpMethod.Get, Pr(project, repositoryId, pullRequestId) + "/threads", null, null, cancellationToken);

        public async Task<GitPullRequestCommentThread> CreateThreadAsync(GitPullRequestCommentThread commentThread, string project, string repositoryId, int pullRequestId, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<GitPullRequestCommentThread>(HttpMethod.Post, Pr(project, repositoryId, pullRequestId) + "/threads", null, commentThread, cancellationToken).ConfigureAwait(false))!;

        public async Task<IdentityRefWithVote> CreatePullRequestReviewerAsync(IdentityRefWithVote reviewer, string project, string repositoryId, int pullRequestId, string reviewerId, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<IdentityRefWithVote>(HttpMethod.Put, Pr(project, repositoryId, pullRequestId) + "/reviewers/" + Seg(reviewerId), null, reviewer, cancellationToken).ConfigureAwait(false))!;

        /// <summary>
        /// This stub does not send includeLinks, includeAllUrls or includeHidden; the library
        /// passes them in the query.
        /// </summary>
        public Task<List<GitRepository>> GetRepositoriesAsync(bool? includeLinks = null, bool? includeAllUrls = null, bool? includeHidden = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<GitRepository>(HttpMethod.Get, "_apis/git/repositories", null, null, cancellationToken);

        private static IEnumerable<KeyValuePair<string, string?>> Paged(GitPullRequestSearchCriteria criteria, int? skip, int? top) =>
            criteria.ToQuery().Append(new("$skip", skip?.ToString())).Append(new("$top", top?.ToString()));
    }
}
