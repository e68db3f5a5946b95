using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.Policy.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Exceptions;
using System.Net;
using System.Text.Json;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// Azure DevOps provider backed by the first-party Azure DevOps .NET SDK
/// (https://learn.microsoft.com/azure/devops/integrate/concepts/dotnet-client-libraries).
/// </summary>
/// <remarks>
/// <para>
/// Unlike the GitHub and GitLab providers, ADO is <em>organization</em>-scoped rather than
/// instance-scoped (a user can belong to several organizations under one account), so the
/// write paths take the organization URL as <c>baseUrl</c>. The repository-targeted paths
/// still take the clone URL, resolving project and repository via
/// <see cref="AzureDevOpsRemoteUrlParser"/>.
/// </para>
/// <para>
/// Write paths that span several Git calls (merge: read + update) dispose the connection
/// around the whole submission.
/// </para>
/// </remarks>
public partial class AzureDevOpsProvider : IProvider
{
    /// <summary>
    /// Restore outcome carried back from the parallel description fan-out. Both outcomes make
    /// the listing (or awaiting-my-review query) a deliberate partial result rather than a
    /// failure, so the client can label the sections it could not fill without blocking the
    /// ones it could.
    /// </summary>
    internal sealed record DescriptionRestore(IReadOnlySet<int> Restored, bool RateLimited);

    /// <summary>
    /// This is a shared empty result: nothing restored and not rate-limited. The set is static and
    /// must not be added to.
    /// </summary>
    private static readonly DescriptionRestore NothingRestored = new(new HashSet<int>(), false);

    /// <summary>
    /// How long a reviewer's permission stays cached for an authenticated client.
    /// </summary>
    internal static readonly TimeSpan PolicyDemandTtl = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The two ADO policy type ids that count as reviewer requirements: the minimum-number-of-reviewers
    /// policy and the required-reviewers policy.
    /// </summary>
    internal static readonly Guid MinimumReviewersPolicyTypeId = new("fa4e907d-c16b-4a4c-9dfa-4916e5d171ab");
    /// <summary>
    /// These are fixed ADO policy type ids and are compared as GUIDs, not by display name.
    /// </summary>
    internal static readonly Guid RequiredReviewersPolicyTypeId = new("fd2167ab-b0be-447a-8ec8-39368250530e");

    /// <summary>
    /// Work-item states treated as off-board, compared case-insensitively because
    /// ADO state names are user-customisable per process template.
    /// </summary>
    internal static readonly HashSet<string> TerminalStateNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Done", "Closed", "Removed",
    };

    /// <summary>
    /// Work-item state categories treated as off-board, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> TerminalCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Resolved", "Completed", "Removed",
    };

    /// <summary>
    /// A PR's build-validation checks live on a specific <i>source iteration</i> — the iteration
    /// ADO triggers and reports status against is the one whose source commit matches the PR
    /// head. An iteration push mints a new iteration with a new source commit, so reading
    /// statuses straight off the PR yields the pushed head's checks while the card still shows
    /// a branch HEAD name from before the push. So the lookup is two steps: find the iteration
    /// whose source commit is the wanted head (the rail and the popover's HEAD label both
    /// resolve HEAD through branch *refs*, which lag the iteration until ADO's git-PR-branch
    /// job finishes — match on the commit, never the name), then read that iteration's
    /// statuses. An empty input or no match yields empty — the UI's unknown state.
    /// </summary>
    internal static IReadOnlyList<PrCheck> SelectChecksForHead(
        IEnumerable<GitPullRequestIteration>? iterations,
        IEnumerable<GitPullRequestStatus>? statuses,
        string headSha)
    {
        // With no statuses there is nothing to map, whatever the iterations hold.
        if (statuses is null)
        {
            return [];
        }

        // The head is matched on source commit id, compared case-insensitively. If several
        // iterations carry the same commit, the first in input order wins.
        int headId;
        // Iterations without an id are dropped here so that the Max below never reads a null Id.
        var all = iterations?.Where(i => i.Id is not null).ToList();
        if (all?.FirstOrDefault(i => string.Equals(i.SourceRefCommit?.CommitId, headSha, StringComparison.OrdinalIgnoreCase)) is { Id: { } id })
        {
            headId = id;
        }
        else
        {
            // No iteration with a numbered id points at this head, so the result is empty rather
            // than a guess.
            return [];
        }

        // Iteration ids grow with each push, so the highest id is the newest iteration. A head
        // that matches an older iteration is not current, so statuses without a usable iteration
        // id are not borrowed for it.
        var isCurrentHead = headId == all!.Max(i => i.Id!.Value);

        return statuses
            .Where(s => s.IterationId == headId
                // Iteration 1's status payload carries no source-commit stamp (it arrives null here),
                // so it cannot prove it belongs to the current head. It counts only once nothing else
                // ships a checks rail — the PR is fresh and this is its sole iteration.
                // ADO also stamps iteration-1 status rows with a stale IterationId (e.g. 2) long
                // after every iteration has been pruned, so IterationId values that don't match
                // any known iteration are treated as proving nothing here.
                || ((s.IterationId is null || s.IterationId == 0
                    || !all.Any(i => i.Id == s.IterationId))
                    && isCurrentHead))
            // Re-evaluations create duplicate context stamps on the same iteration; while a
            // policy is pending the badly-segmented odata cast stamps the transitional row with
            // IterationId 0, dropped by the gate above once its real iteration-N row lands. What
            // survives a genuine context rename is the newest (highest evaluation id) per
            // context.
            .GroupBy(s => $"{s.Context?.Genre}|{s.Context?.Name}", StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(s => s.Id).First())
            .Select(MapStatus)
            .ToList();
    }

    public async Task MergePullRequestAsync(
        string token,
        string baseUrl,
        string remoteUrl,
        string prExternalId,
        PrMergeStrategy strategy,
        bool deleteSourceBranch,
        CancellationToken cancellationToken = default)
    {
        // Token and organization URL are validated before the remote URL and PR id are parsed, so
        // a missing credential is reported first.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Organization URL is required for Azure DevOps.", nameof(baseUrl));

        // Only project and repository are taken from the remote URL. The connection is built from
        // the organization URL that was passed in, and the URL-derived base is discarded.
        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);

        // A single connection serves every Git call in this write and is disposed once the
        // translated call has finished.
        using var connection = CreateConnection(baseUrl, token);
        await TranslateWriteErrorsAsync(async () =>
        {
            var gitClient = await connection.GetClientAsync<GitHttpClient>(cancellationToken)
                .ConfigureAwait(false);

            // ADO pins completion to a source commit. Re-read the PR immediately before PATCH
            // so the commit matches the viewer's current head; a branch cached when the viewer
            // opened the review would otherwise 409 on every merge after the branch advances.
            var current = await gitClient.GetPullRequestAsync(project, repo, prId, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Only the fields set here are sent in the PATCH. Squash is also set through the
            // legacy SquashMerge flag so that it agrees with MergeStrategy.
            var update = new GitPullRequest
            {
                Status = Microsoft.TeamFoundation.SourceControl.WebApi.PullRequestStatus.Completed,
                // ADO refuses to re-complete without the last merge source commit the
                // server recorded; carrying it forward keeps the PATCH accepted.
                LastMergeSourceCommit = current.LastMergeSourceCommit,
                CompletionOptions = new GitPullRequestCompletionOptions
                {
                    SquashMerge = strategy == PrMergeStrategy.Squash,
                    DeleteSourceBranch = deleteSourceBranch,
                    MergeStrategy = MapMergeStrategy(strategy),
                },
            };

            await gitClient.UpdatePullRequestAsync(update, project, repo, prId,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task SetPullRequestDraftAsync(
        string token,
        string baseUrl,
        string remoteUrl,
        string prExternalId,
        bool isDraft,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Organization URL is required for Azure DevOps.", nameof(baseUrl));

        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);

        using var connection = CreateConnection(baseUrl, token);
        await TranslateWriteErrorsAsync(async () =>
        {
            var gitClient = await connection.GetClientAsync<GitHttpClient>(cancellationToken)
                .ConfigureAwait(false);

            // The update carries only IsDraft, so status and other fields stay as they are on the
            // server.
            await gitClient.UpdatePullRequestAsync(
                new GitPullRequest { IsDraft = isDraft },
                project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task SetPullRequestStateAsync(
        string token,
        string baseUrl,
        string remoteUrl,
        string prExternalId,
        bool open,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Organization URL is required for Azure DevOps.", nameof(baseUrl));

        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);

        using var connection = CreateConnection(baseUrl, token);
        await TranslateWriteErrorsAsync(async () =>
        {
            var gitClient = await connection.GetClientAsync<GitHttpClient>(cancellationToken)
                .ConfigureAwait(false);

            // Reopening sets Active and closing sets Abandoned. This call never completes a PR;
            // completion goes through the merge path.
            await gitClient.UpdatePullRequestAsync(
                new GitPullRequest
                {
                    Status = open
                        ? Microsoft.TeamFoundation.SourceControl.WebApi.PullRequestStatus.Active
                        : Microsoft.TeamFoundation.SourceControl.WebApi.PullRequestStatus.Abandoned,
                },
                project, repo, prId, cancellationToken: cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task SubmitReviewAsync(
        string token,
        string baseUrl,
        string remoteUrl,
        string prExternalId,
        ReviewSubmission review,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The review is checked for null before any parsing or connection work begins.
        ArgumentNullException.ThrowIfNull(review);
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Organization URL is required for Azure DevOps.", nameof(baseUrl));

        var (_, project, repo) = ParseTarget(remoteUrl, prExternalId, out var prId);

        using var connection = CreateConnection(baseUrl, token);
        // Posting the review runs inside the translation wrapper, so failures from any of its
        // calls come out as domain exceptions.
        await TranslateWriteErrorsAsync(() =>
            PostReviewAsync(connection, project, repo, prId, review, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs <paramref name="write"/>, translating ADO/transport failures that are about to
    /// escape the adapter into provider-neutral domain exceptions. Two entry points
    /// (<see cref="TranslateWriteErrorsAsync(Func{Task})"/> / <see cref="TranslateWriteErrorsAsync{T}(Func{Task{T}})"/>)
    /// because async-void lambdas don't participate in overload resolution.
    /// </summary>
    private static async Task TranslateWriteErrorsAsync(Func<Task> write)
    {
        // Adapts the void write to the generic overload. The bool result is a placeholder and is
        // thrown away, so both paths share one catch filter.
        await TranslateWriteErrorsAsync<bool>(async () =>
        {
            await write().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
    }

    private static async Task<T> TranslateWriteErrorsAsync<T>(Func<Task<T>> write)
    {
        try
        {
            return await write().ConfigureAwait(false);
        }
        catch (Exception ex) when (IsRateLimit(ex) || ex is VssException)
        {
            // Rate limits are checked before the VssException test inside TranslateWriteError,
            // because a 429 response is itself a VssException and would otherwise become a plain
            // write failure.
            throw TranslateWriteError(ex);
        }
    }

    /// <summary>
    /// Maps ADO/transport failures into domain exceptions for write flows (merge, review,
    /// draft/state). Rate-limit responses become <see cref="ProviderRateLimitedException"/>;
    /// other ADO failures become <see cref="ProviderWriteException"/>, with a token-scope hint
    /// on 401/403 so the user knows to fix token permissions without digging through logs.
    /// Anything that is not an ADO failure is returned unchanged so genuine bugs still surface.
    /// </summary>
    internal static Exception TranslateWriteError(Exception ex)
    {
        // This check must come first. Throttling exceptions and 429 responses would also match the
        // VssException branch below.
        if (IsRateLimit(ex))
            return ToRateLimited(ex);

        // A non-ADO exception is returned as the same instance, so the caller's throw re-raises it
        // unchanged.
        if (ex is not VssException vssEx)
            return ex;

        // Only permission failures (401/403) get the token-scope hint; other ADO failures
        // keep the SDK's own message.
        return new ProviderWriteException(
            IsAccessDenied(vssEx)
                ? WriteErrorHint.Append(vssEx.Message,
                    "Azure DevOps refused this: the token may have expired, or lack the Code: Read & write scope. " +
                    "Check Settings > Accounts.")
                : vssEx.Message,
            vssEx);
    }

    /// <remarks>
    /// 401s normally surface as <see cref="VssUnauthorizedException"/>; other reject codes
    /// arrive as a <see cref="VssServiceResponseException"/> carrying the HTTP status.
    /// </remarks>
    private static bool IsAccessDenied(VssException ex) =>
        ex is VssUnauthorizedException ||
        (ex is VssServiceResponseException responseEx &&
         responseEx.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden);

    /// <remarks>
    /// ADO signals throttling through
    /// <see cref="Microsoft.VisualStudio.Services.WebApi.Exceptions.TooManyRequestsException"/>,
    /// the base of <see cref="Microsoft.VisualStudio.Services.WebApi.Exceptions.ClientRequestThrottledException"/>,
    /// or a bare <see cref="VssServiceResponseException"/> with a 429 status.
    /// </remarks>
    internal static bool IsRateLimit(Exception ex) =>
        ex is Microsoft.VisualStudio.Services.WebApi.Exceptions.TooManyRequestsException ||
        (ex is VssServiceResponseException responseEx &&
         responseEx.HttpStatusCode == HttpStatusCode.TooManyRequests);

    /// <summary>
    /// RetryAfter is turned into a remaining duration only while it is still in the future. A
    /// timestamp that has already passed, or any other throttling type, gives a null retry hint.
    /// For example, a RetryAfter 30 s from now yields about 00:00:30.
    /// </summary>
    internal static ProviderRateLimitedException ToRateLimited(Exception ex)
    {
        // ADO exposes an absolute RetryAfter timestamp on the throttling exceptions when present.
        var retryAfter = ex switch
        {
            Microsoft.VisualStudio.Services.WebApi.Exceptions.ClientRequestThrottledException throttled
                when throttled.RetryAfterDateTime > DateTime.UtcNow =>
                throttled.RetryAfterDateTime - DateTime.UtcNow,
            _ => (TimeSpan?)null,
        };
        return new ProviderRateLimitedException("Azure DevOps rate limit exceeded.", retryAfter, ex);
    }

    private static (string BaseUrl, string Project, string Repository) ParseTarget(
        string remoteUrl, string prExternalId, out int prId)
    {
        // Order of checks: an empty id is rejected first, then the URL is parsed, then the id is
        // required to be an integer. prId is assigned only on success.
        ArgumentException.ThrowIfNullOrWhiteSpace(prExternalId);
        var org = AzureDevOpsRemoteUrlParser.TryParse(remoteUrl)
            ?? throw new InvalidOperationException("Could not parse Azure DevOps remote URL '" + remoteUrl + "'.");
        if (!int.TryParse(prExternalId, out prId))
            throw new InvalidOperationException($"Azure DevOps PR id '{prExternalId}' is not numeric.");
        return org;
    }

    /// <summary>
    /// Any strategy other than Squash or Rebase, including a plain merge or an unrecognised value,
    /// completes as a no-fast-forward merge commit.
    /// </summary>
    private static GitPullRequestMergeStrategy MapMergeStrategy(PrMergeStrategy strategy) => strategy switch
    {
        PrMergeStrategy.Squash => GitPullRequestMergeStrategy.Squash,
        PrMergeStrategy.Rebase => GitPullRequestMergeStrategy.Rebase,
        _ => GitPullRequestMergeStrategy.NoFastForward,
    };

    /// <remarks>
    /// ADO vote values are a fixed ladder rather than symmetric 1/0/-1: 10 approve,
    /// 5 approve-with-suggestions, 0 none, -5 wait for author, -10 reject. Zensavex's
    /// three-state verdict uses the fully committal values at either end.
    /// </remarks>
    internal static short MapVote(ReviewVerdict verdict) => verdict switch
    {
        ReviewVerdict.Approve => 10,
        ReviewVerdict.RequestChanges => -10,
        _ => 0,
    };

    /// <summary>
    /// The prefix comparison is ordinal and case-sensitive, so "Refs/heads/x" would be prefixed
    /// again.
    /// </summary>
    internal static string ToRefName(string branch) =>
        branch.StartsWith("refs/heads/", StringComparison.Ordinal) ? branch : $"refs/heads/{branch}";

    /// <remarks>
    /// Thread contexts must be rooted at the repository: a bare path like
    /// <c>MainForm.cs</c> renders in the discussion but threads no lines in the diff.
    /// </remarks>
    internal static string ToThreadFilePath(string filePath) =>
        string.IsNullOrEmpty(filePath) ? "/" : filePath.StartsWith('/') ? filePath : "/" + filePath;

    /// <summary>
    /// Organization-visible projects map to the internal tier, and both private kinds collapse to
    /// Private. Any new enum value maps to Unknown.
    /// </summary>
    internal static RepositoryVisibility MapVisibility(ProjectVisibility visibility) => visibility switch
    {
        ProjectVisibility.Public => RepositoryVisibility.Public,
        ProjectVisibility.Organization => RepositoryVisibility.Internal,
        ProjectVisibility.Private => RepositoryVisibility.Private,
        ProjectVisibility.SystemPrivate => RepositoryVisibility.Private,
        _ => RepositoryVisibility.Unknown,
    };

    /// <summary>
    /// A status without a context gets an empty name rather than null.
    /// </summary>
    internal static PrCheck MapStatus(GitPullRequestStatus status) => new(
        Name: status.Context?.Name ?? string.Empty,
        State: MapStatusState(status.State),
        Url: status.TargetUrl,
        Description: status.Description);

    /// <summary>
    /// NotSet and any unlisted state are shown as Pending, so an unrecognised state never reads as
    /// passed or failed.
    /// </summary>
    internal static PrCheckState MapStatusState(GitStatusState state) => state switch
    {
        GitStatusState.Succeeded => PrCheckState.Success,
        GitStatusState.Failed => PrCheckState.Failure,
        GitStatusState.Error => PrCheckState.Error,
        GitStatusState.NotApplicable => PrCheckState.Skipped,
        GitStatusState.Pending => PrCheckState.Pending,
        GitStatusState.NotSet => PrCheckState.Pending,
        _ => PrCheckState.Pending,
    };

    private sealed class PolicyBudget
    {
        public PolicyBudget(int left)
        {
            Left = left;
        }

        public int Left { get; set; }
    }
}
