/*
 * Serves GitHub and GitHub Enterprise Server for the provider and repository-catalog interfaces,
 * building a fresh Octokit client per call from the token and optional base URL. Methods given a
 * remote URL first turn it into owner and name with ParseRemote, turn a pull request id into its
 * number with Number, fetch through Octokit, and map the results to domain DTOs, with Map as the
 * shared pull-request translation and IsMe deciding which people count as the signed-in user. The
 * feed methods mark their FeedStatus only after their loop ends, so a consumer that stops
 * enumerating early leaves it unmarked. Most writes go through Write, which rewraps refused API
 * calls as ProviderWriteException; the draft switch instead sends a raw GraphQL POST through the
 * injected HTTP client factory.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Octokit;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using PullRequestState = Zensavex.Domain.Enums.PullRequestState;
using RepositoryVisibility = Zensavex.Domain.Enums.RepositoryVisibility;
using ProductHeaderValue = Octokit.ProductHeaderValue;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// <see cref="IProvider"/> and repository catalog for GitHub and GitHub Enterprise Server, on
/// Octokit. The base URL is the host root (<c>https://github.example.com</c>); none means
/// github.com. The draft switch, which GitHub offers through GraphQL only, is one GraphQL call.
/// </summary>
public sealed class GitHubProvider : IProvider, IProviderRepositoryCatalog
{
    /// <summary>
    /// Items requested per page in every listing and search below; Octokit's paged GetAll calls
    /// keep following pages unless a PageCount caps them, as GetPrForBranchAsync does.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Product name Octokit sends as the User-Agent on every request made through Client.
    /// </summary>
    private static readonly ProductHeaderValue Product = new("Zensavex");

    /// <summary>
    /// Only SetPullRequestDraftAsync uses this, for its GraphQL request outside Octokit.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Written to only by Write, when a GitHub write is refused.
    /// </summary>
    private readonly ILogger<GitHubProvider> _logger;

    public GitHubProvider(IHttpClientFactory httpClientFactory, ILogger<GitHubProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public ProviderKind Kind => ProviderKind.GitHub;

    /// <summary>
    /// No client is cached: each call builds one, so token and host can differ per call. A blank
    /// base URL selects github.com's API; otherwise the given host root is handed to Octokit as the
    /// server address.
    /// </summary>
    private static GitHubClient Client(string token, string? baseUrl) =>
        new(Product, string.IsNullOrWhiteSpace(baseUrl) ? GitHubClient.GitHubApiUrl : new Uri(baseUrl))
        {
            Credentials = new Octokit.Credentials(token),
        };

    /// <summary>owner and name from an https or ssh remote (<c>.../owner/repo(.git)</c>, <c>git@host:owner/repo.git</c>).</summary>
    internal static (string Owner, string Name) ParseRemote(string remoteUrl)
    {
        // Trimmed so surrounding whitespace or a trailing newline from a config value does not
        // break URI parsing or leave a space in the repository name.
        var url = remoteUrl.Trim();
        string path;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" or "ssh" or "git")
            path = uri.AbsolutePath;
        else if (url.IndexOf(':') is var colon and > 0 && !url.Contains("://", StringComparison.Ordinal))
            path = url[(colon + 1)..];
        else
            throw new InvalidOperationException("Could not parse GitHub remote URL '" + remoteUrl + "'.");

        var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) throw new InvalidOperationException("Could not parse GitHub remote URL '" + remoteUrl + "'.");
        // Strips one trailing .git case-insensitively: r.git and r.GIT both become r.
        var name = parts[^1].EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? parts[^1][..^4] : parts[^1];
        return (parts[^2], name);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so "+12", " 12" and "1,2" all throw, as does anything
    /// above int.MaxValue.
    /// </summary>
    private static int Number(string prExternalId) =>
        int.TryParse(prExternalId, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n
            : throw new InvalidOperationException($"GitHub pull request number '{prExternalId}' is not numeric.");

    /// <summary>
    /// Matches on the numeric user id against me.ExternalId, or else on login ignoring case; a null
    /// user never matches.
    /// </summary>
    private static bool IsMe(User? user, ProviderUser me) =>
        user is not null && (user.Id.ToString(CultureInfo.InvariantCulture) == me.ExternalId
                             || string.Equals(user.Login, me.Login, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns an Octokit pull request into the shared PrDto; remoteUrl is stored as given rather
    /// than rebuilt from the response.
    /// </summary>
    internal static PrDto Map(PullRequest pr, ProviderUser me, string remoteUrl)
    {
        // Merged is tested first because a merged pull request is also closed; draft only applies
        // while open, so a closed draft maps to Closed, not Draft.
        var state = pr.Merged ? PullRequestState.Merged
            : pr.State.Value == ItemState.Closed ? PullRequestState.Closed
            : pr.Draft ? PullRequestState.Draft
            : PullRequestState.Open;
        // Feeds only TerminalActorKnown below; a closed-but-unmerged pull request is terminal yet
        // gets no actor here.
        var terminal = state is PullRequestState.Merged or PullRequestState.Closed;
        // Changed files, additions and deletions are nulled together only when all three are zero;
        // one nonzero count keeps all three. An unset Mergeable gives a null HasConflicts rather
        // than false. The merge commit, terminal actor and known flag are filled only for merged
        // pull requests whose merger is present.
        return new PrDto(
            Provider: ProviderKind.GitHub,
            ExternalId: pr.Number.ToString(CultureInfo.InvariantCulture),
            ExternalUrl: pr.HtmlUrl,
            Title: pr.Title ?? string.Empty,
            Body: pr.Body ?? string.Empty,
            AuthorExternalId: pr.User?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            AuthorIsMe: IsMe(pr.User, me),
            ReviewerIsMe: pr.RequestedReviewers?.Any(r => IsMe(r, me)) == true,
            SourceBranch: pr.Head?.Ref ?? string.Empty,
            TargetBranch: pr.Base?.Ref ?? string.Empty,
            SourceSha: pr.Head?.Sha ?? string.Empty,
            State: state,
            RepositoryRemoteUrl: remoteUrl,
            AuthorLogin: pr.User?.Login,
            MergedAt: pr.MergedAt,
            MergeCommitSha: pr.Merged ? pr.MergeCommitSha : null,
            ChangedFiles: pr.ChangedFiles == 0 && pr.Additions == 0 && pr.Deletions == 0 ? null : pr.ChangedFiles,
            Additions: pr.ChangedFiles == 0 && pr.Additions == 0 && pr.Deletions == 0 ? null : pr.Additions,
            Deletions: pr.ChangedFiles == 0 && pr.Additions == 0 && pr.Deletions == 0 ? null : pr.Deletions,
            HasConflicts: pr.Mergeable is { } mergeable ? !mergeable : null,
            TerminalActor: pr.Merged && pr.MergedBy is { } by ? new PrTerminalActor(by.Id.ToString(CultureInfo.InvariantCulture), by.Login, IsMe(by, me), pr.MergedAt) : null,
            TerminalActorKnown: terminal && pr.Merged && pr.MergedBy is not null);
    }

    /// <summary>
    /// The token must be non-blank; baseUrl follows Client's rules.
    /// </summary>
    public async Task<ProviderUser> VerifyAsync(string token, string? baseUrl, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var client = Client(token, baseUrl);
        // GetLastApiInfo reads the headers of the client's most recent response, so the scope read
        // must come right after this call on the same client.
        var user = await client.User.Current().ConfigureAwait(false);
        // A missing or empty scope list is reported as null rather than an empty list.
        var scopes = client.GetLastApiInfo()?.OauthScopes;
        return new ProviderUser(user.Id.ToString(CultureInfo.InvariantCulture), user.Login, user.Email, user.Name,
            scopes is { Count: > 0 } ? scopes.ToList() : null);
    }

    /// <summary>
    /// Fetches every open pull request of the repository, all pages, before yielding any, then
    /// keeps only those the user wrote or is asked to review.
    /// </summary>
    public async IAsyncEnumerable<PrDto> ListOpenPrsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        var (owner, name) = ParseRemote(remoteUrl);
        var client = Client(token, baseUrl);
        var open = await client.PullRequest.GetAllForRepository(owner, name,
            new PullRequestRequest { State = ItemStateFilter.Open },
            new ApiOptions { PageSize = PageSize }).ConfigureAwait(false);
        foreach (var pr in open)
        {
            // Cancellation is checked between yielded items; the fetch above has already completed
            // by then.
            cancellationToken.ThrowIfCancellationRequested();
            var dto = Map(pr, me, remoteUrl);
            // Only the user's own pull requests and those waiting on their review.
            if (dto.AuthorIsMe || dto.ReviewerIsMe) yield return dto;
        }
        // Reached only when the caller enumerates to the end; an exception or early stop skips it.
        feedStatus.MarkComplete();
    }

    /// <summary>
    /// Looks up pull requests whose head is branchName in the repository owner's namespace, in any
    /// state.
    /// </summary>
    public async Task<PrDto?> GetPrForBranchAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string branchName, CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var client = Client(token, baseUrl);
        // Head filter "owner:branch" plus PageCount 1 limits the search to the first page of up to
        // 100 matches.
        var found = await client.PullRequest.GetAllForRepository(owner, name,
            new PullRequestRequest { State = ItemStateFilter.All, Head = $"{owner}:{branchName}" },
            new ApiOptions { PageSize = PageSize, PageCount = 1 }).ConfigureAwait(false);
        // An open pull request wins; otherwise the newest by creation date. Example: two closed
        // ones from Monday and Friday yield Friday's.
        var pick = found.FirstOrDefault(p => p.State.Value == ItemState.Open)
                   ?? found.OrderByDescending(p => p.CreatedAt).FirstOrDefault();
        return pick is null ? null : Map(pick, me, remoteUrl);
    }

    /// <summary>
    /// Returns null only for a not-found response; a non-numeric id throws
    /// InvalidOperationException from Number, which this catch does not handle, and other API
    /// errors propagate.
    /// </summary>
    public async Task<PrDto?> GetPrByIdAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        try
        {
            var pr = await Client(token, baseUrl).PullRequest.Get(owner, name, Number(prExternalId)).ConfigureAwait(false);
            return Map(pr, me, remoteUrl);
        }
        catch (NotFoundException)
        {
            return null;
        }
    }

    public async Task<PrTerminalActor?> GetPrTerminalActorAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
    {
        // Reuses the full lookup so the actor comes from Map; closed, open, draft or missing pull
        // requests all yield null.
        var dto = await GetPrByIdAsync(token, baseUrl, me, remoteUrl, prExternalId, cancellationToken).ConfigureAwait(false);
        return dto is { State: PullRequestState.Merged } ? dto.TerminalActor : null;
    }

    /// <summary>
    /// Yields three kinds in order: conversation comments, line review comments, then review
    /// summaries with text. Each id gets a prefix (issue-, review-, reviewsummary-) so ids from the
    /// three GitHub id spaces cannot collide.
    /// </summary>
    public async IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var number = Number(prExternalId);
        var client = Client(token, baseUrl);
        var options = new ApiOptions { PageSize = PageSize };

        foreach (var c in await client.Issue.Comment.GetAllForIssue(owner, name, number, options).ConfigureAwait(false))
        {
            // Conversation comments have no file, line or thread, and a missing UpdatedAt falls
            // back to the creation time.
            yield return new PrCommentDto(ProviderKind.GitHub, prExternalId, "issue-" + c.Id.ToString(CultureInfo.InvariantCulture),
                c.User?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty, c.User?.Login ?? string.Empty, IsMe(c.User, me),
                c.Body ?? string.Empty, c.CreatedAt, c.UpdatedAt ?? c.CreatedAt, null, null, null, false, CommentKind.Issue);
        }

        // Line comments thread on the first comment they reply to; REST does not report whether a
        // thread is resolved.
        foreach (var c in await client.PullRequest.ReviewComment.GetAll(owner, name, number, options).ConfigureAwait(false))
        {
            // A reply names the comment it answers; a top comment names itself. Example: comment 7
            // replying to 5 gets thread "5", and comment 5 also gets "5".
            var thread = (c.InReplyToId ?? c.Id).ToString(CultureInfo.InvariantCulture);
            // When the comment has no position in the current diff, its original position is used
            // instead.
            yield return new PrCommentDto(ProviderKind.GitHub, prExternalId, "review-" + c.Id.ToString(CultureInfo.InvariantCulture),
                c.User?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty, c.User?.Login ?? string.Empty, IsMe(c.User, me),
                c.Body ?? string.Empty, c.CreatedAt, c.UpdatedAt, c.Path, c.Position ?? c.OriginalPosition, thread, false, CommentKind.Review,
                ResolutionKnown: false);
        }

        // Reviews carry their own top-level body; the list uses default options, so each is
        // fetched under Octokit's default paging.
        foreach (var r in await client.PullRequest.Review.GetAll(owner, name, number, options).ConfigureAwait(false))
        {
            // Approvals or rejections without text are skipped; they appear as verdicts through
            // ListPrReviewsAsync instead.
            if (string.IsNullOrWhiteSpace(r.Body)) continue;
            yield return new PrCommentDto(ProviderKind.GitHub, prExternalId, "reviewsummary-" + r.Id.ToString(CultureInfo.InvariantCulture),
                r.User?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty, r.User?.Login ?? string.Empty, IsMe(r.User, me),
                r.Body, r.SubmittedAt, r.SubmittedAt, null, null, null, false, CommentKind.ReviewSummary);
        }
    }

    /// <summary>
    /// Lists open issues assigned to the signed-in user across every repository the token can see,
    /// all pages fetched before the first yield.
    /// </summary>
    public async IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        var client = Client(token, baseUrl);
        var issues = await client.Issue.GetAllForCurrent(
            new IssueRequest { Filter = IssueFilter.Assigned, State = ItemStateFilter.Open },
            new ApiOptions { PageSize = PageSize }).ConfigureAwait(false);
        foreach (var issue in issues)
        {
            // Checked per item, after the whole list has arrived.
            cancellationToken.ThrowIfCancellationRequested();
            // The issues list carries pull requests too; they are not issues here.
            if (issue.PullRequest is not null) continue;
            // The repository can be absent on an item, leaving full name and URL empty.
            var repo = issue.Repository;
            // State is fixed to Open because the request filtered on open issues; images are
            // pulled out of the Markdown body.
            yield return new IssueDto(
                ProviderKind.GitHub,
                issue.Id.ToString(CultureInfo.InvariantCulture),
                issue.Number,
                issue.HtmlUrl,
                issue.Title ?? string.Empty,
                issue.Body ?? string.Empty,
                repo?.FullName ?? string.Empty,
                repo?.HtmlUrl ?? string.Empty,
                IssueState.Open,
                issue.Labels?.Select(l => l.Name).ToList() ?? [],
                issue.CreatedAt,
                issue.UpdatedAt ?? issue.CreatedAt,
                Images: IssueImageUrlExtractor.FromMarkdown(issue.Body),
                ClosedAt: issue.ClosedAt);
        }
        feedStatus.MarkComplete();
    }

    /// <summary>A GitHub issue's status is its state: open, or closed as completed or as not planned.</summary>
    public async Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(string token, string? baseUrl, IssueRef issue, CancellationToken cancellationToken = default)
    {
        // Only Number and RepositoryUrl of the reference are used; the latter goes through
        // ParseRemote like any remote.
        ArgumentNullException.ThrowIfNull(issue);
        var (owner, name) = ParseRemote(issue.RepositoryUrl);
        var current = await Client(token, baseUrl).Issue.Get(owner, name, issue.Number).ConfigureAwait(false);
        // Current state becomes the label "Open" or "Closed", matching the labels of the two fixed
        // options offered back.
        return new IssueStatusSnapshot(
            current.State.Value == ItemState.Open ? "Open" : "Closed",
            [new IssueStatusOption("open", "Open"), new IssueStatusOption("closed", "Closed")]);
    }

    public async Task SetIssueStatusAsync(string token, string? baseUrl, IssueRef issue, IssueStatusOption option, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(option);
        var (owner, name) = ParseRemote(issue.RepositoryUrl);
        // Only the id "closed" closes; "open" or any other id reopens.
        var update = new IssueUpdate { State = option.Id == "closed" ? ItemState.Closed : ItemState.Open };
        // The client is built inside the lambda, so its construction also runs under Write's error
        // handling.
        await Write(() => Client(token, baseUrl).Issue.Update(owner, name, issue.Number, update)).ConfigureAwait(false);
    }

    /// <summary>
    /// Issues are requested for review from this login, through the shared search.
    /// </summary>
    public IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        SearchOpenPrsAsync(token, baseUrl, me, feedStatus, $"review-requested:{me.Login}", cancellationToken);

    /// <summary>
    /// Pull requests this login authored.
    /// </summary>
    public IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        SearchOpenPrsAsync(token, baseUrl, me, feedStatus, $"author:{me.Login}", cancellationToken);

    /// <summary>
    /// Pull requests whose text mentions this login.
    /// </summary>
    public IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        SearchOpenPrsAsync(token, baseUrl, me, feedStatus, $"mentions:{me.Login}", cancellationToken);

    /// <summary>
    /// One issue search for open pull requests, each hit read as a pull request for its branches;
    /// a search that reports more hits than its pages held leaves the feed truncated.
    /// </summary>
    private async IAsyncEnumerable<PrDto> SearchOpenPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, string qualifier, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The request narrows the qualifier to open pull requests, newest update first.
        ArgumentNullException.ThrowIfNull(feedStatus);
        var client = Client(token, baseUrl);
        var request = new SearchIssuesRequest(qualifier)
        {
            Type = IssueTypeQualifier.PullRequest,
            State = ItemState.Open,
            PerPage = PageSize,
            SortField = IssueSearchSort.Updated,
            Order = SortDirection.Descending,
        };
        // One search call, so at most one page of 100 hits is read.
        var result = await client.Search.SearchIssues(request).ConfigureAwait(false);
        foreach (var hit in result.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Falls back to cutting the pull request's HTML URL when the hit carries no
            // repository.
            var repoUrl = hit.Repository?.HtmlUrl ?? RepositoryUrlOf(hit.HtmlUrl);
            var (owner, name) = ParseRemote(repoUrl);
            // Search hits lack branch data, so each hit costs one more request to load the full
            // pull request before mapping.
            var pr = await client.PullRequest.Get(owner, name, hit.Number).ConfigureAwait(false);
            yield return Map(pr, me, repoUrl);
        }
        // Example: 250 reported hits with 100 returned marks the feed truncated with "100 of 250";
        // GitHub's own incomplete-results flag does the same.
        if (result.TotalCount > result.Items.Count || result.IncompleteResults)
            feedStatus.MarkIncomplete(FeedIncompleteReason.Truncated, $"{result.Items.Count} of {result.TotalCount}");
        else
            feedStatus.MarkComplete();
    }

    /// <summary><c>https://github.com/o/r/pull/1</c> → <c>https://github.com/o/r</c>.</summary>
    private static string RepositoryUrlOf(string htmlUrl)
    {
        // Ordinal search; a URL without "/pull/" comes back unchanged.
        var cut = htmlUrl.IndexOf("/pull/", StringComparison.Ordinal);
        return cut > 0 ? htmlUrl[..cut] : htmlUrl;
    }

    /// <summary>
    /// Reduces the review history to one verdict per reviewer.
    /// </summary>
    public async IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var reviews = await Client(token, baseUrl).PullRequest.Review.GetAll(owner, name, Number(prExternalId)).ConfigureAwait(false);
        // The latest verdict per reviewer; pending (unsubmitted) reviews are nobody's verdict yet.
        var latest = reviews
            .Where(r => r.User is not null && r.State.Value != PullRequestReviewState.Pending)
            .GroupBy(r => r.User.Id)
            .Select(g => g.OrderByDescending(r => r.SubmittedAt).First());
        // Latest by SubmittedAt: a reviewer who approved and then commented shows as Commented.
        foreach (var r in latest)
        {
            // Any state other than approved, changes requested or dismissed, including commented,
            // maps to Commented.
            var verdict = r.State.Value switch
            {
                PullRequestReviewState.Approved => PrReviewVerdict.Approved,
                PullRequestReviewState.ChangesRequested => PrReviewVerdict.ChangesRequested,
                PullRequestReviewState.Dismissed => PrReviewVerdict.Dismissed,
                _ => PrReviewVerdict.Commented,
            };
            yield return new PrReviewDto(ProviderKind.GitHub, prExternalId, r.Id.ToString(CultureInfo.InvariantCulture),
                r.User.Id.ToString(CultureInfo.InvariantCulture), r.User.Login, IsMe(r.User, me), verdict, r.SubmittedAt);
        }
    }

    public async Task<RepositoryVisibility> GetRepositoryVisibilityAsync(string token, string? baseUrl, string remoteUrl, CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var repo = await Client(token, baseUrl).Repository.Get(owner, name).ConfigureAwait(false);
        // Only the Private flag is read; every repository without it reports Public.
        return repo.Private ? RepositoryVisibility.Private : RepositoryVisibility.Public;
    }

    /// <summary>
    /// Returns the new pull request's number as its external id and its web URL.
    /// </summary>
    public async Task<PrWriteResult> CreatePullRequestAsync(string token, string? baseUrl, string remoteUrl, CreatePrRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var (owner, name) = ParseRemote(remoteUrl);
        // Draft is passed through, so the pull request can be opened as a draft directly.
        var created = await Write(() => Client(token, baseUrl).PullRequest.Create(owner, name,
            new NewPullRequest(request.Title, request.SourceBranch, request.TargetBranch) { Body = request.Body, Draft = request.Draft })).ConfigureAwait(false);
        return new PrWriteResult(created.Number.ToString(CultureInfo.InvariantCulture), created.HtmlUrl);
    }

    public async Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, string? headSha, CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var client = Client(token, baseUrl);
        // With no head SHA given, one extra request reads it from the pull request.
        headSha ??= (await client.PullRequest.Get(owner, name, Number(prExternalId)).ConfigureAwait(false)).Head.Sha;

        // Check runs are added first, then legacy commit statuses, into one list for the same
        // commit.
        var checks = new List<PrCheck>();
        var runs = await client.Check.Run.GetAllForReference(owner, name, headSha).ConfigureAwait(false);
        foreach (var run in runs.CheckRuns)
        {
            // Unfinished runs are pending; finished ones map by conclusion, with timeouts and
            // action-required counted as failures and a missing or unknown conclusion left
            // pending.
            var state = run.Status.Value != CheckStatus.Completed ? PrCheckState.Pending : run.Conclusion?.Value switch
            {
                CheckConclusion.Success => PrCheckState.Success,
                CheckConclusion.Failure or CheckConclusion.TimedOut or CheckConclusion.ActionRequired => PrCheckState.Failure,
                CheckConclusion.Cancelled => PrCheckState.Canceled,
                CheckConclusion.Skipped => PrCheckState.Skipped,
                CheckConclusion.Neutral => PrCheckState.Neutral,
                _ => PrCheckState.Pending,
            };
            // Prefers the run's HTML page, then its details URL, else empty.
            checks.Add(new PrCheck(run.Name, state, run.HtmlUrl ?? run.DetailsUrl ?? string.Empty, run.Output?.Title ?? string.Empty));
        }

        var combined = await client.Repository.Status.GetCombined(owner, name, headSha).ConfigureAwait(false);
        foreach (var status in combined.Statuses)
        {
            // Success, failure and error map directly; pending and anything else stay pending.
            var state = status.State.Value switch
            {
                CommitState.Success => PrCheckState.Success,
                CommitState.Failure => PrCheckState.Failure,
                CommitState.Error => PrCheckState.Error,
                _ => PrCheckState.Pending,
            };
            checks.Add(new PrCheck(status.Context, state, status.TargetUrl ?? string.Empty, status.Description ?? string.Empty));
        }
        return checks;
    }

    public async Task MergePullRequestAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var number = Number(prExternalId);
        var client = Client(token, baseUrl);
        var method = strategy switch
        {
            PrMergeStrategy.Squash => PullRequestMergeMethod.Squash,
            PrMergeStrategy.Rebase => PullRequestMergeMethod.Rebase,
            _ => PullRequestMergeMethod.Merge,
        };
        // The pull request is read first for its head SHA and branch repositories.
        var pr = await client.PullRequest.Get(owner, name, number).ConfigureAwait(false);
        // Passing the SHA makes GitHub refuse the merge if the head moved after the read above.
        await Write(() => client.PullRequest.Merge(owner, name, number, new MergePullRequest { MergeMethod = method, Sha = pr.Head.Sha })).ConfigureAwait(false);
        // GitHub's merge call cannot delete the branch; a branch of a fork is not ours to delete.
        if (deleteSourceBranch && pr.Head.Repository?.FullName == pr.Base.Repository?.FullName)
            await Write(() => client.Git.Reference.Delete(owner, name, "heads/" + pr.Head.Ref)).ConfigureAwait(false);
    }

    /// <summary>GitHub switches draft state through GraphQL only: one mutation on the pull request's node id.</summary>
    public async Task SetPullRequestDraftAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, bool isDraft, CancellationToken cancellationToken = default)
    {
        // The pull request is loaded only for its node id, the global id GraphQL expects.
        var (owner, name) = ParseRemote(remoteUrl);
        var pr = await Client(token, baseUrl).PullRequest.Get(owner, name, Number(prExternalId)).ConfigureAwait(false);
        var mutation = isDraft
            ? "mutation($id:ID!){convertPullRequestToDraft(input:{pullRequestId:$id}){pullRequest{isDraft}}}"
            : "mutation($id:ID!){markPullRequestReadyForReview(input:{pullRequestId:$id}){pullRequest{isDraft}}}";
        var graphql = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.github.com/graphql" : baseUrl.TrimEnd('/') + "/api/graphql";

        // A factory client, disposed when the method returns.
        using var http = _httpClientFactory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, graphql)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { query = mutation, variables = new { id = pr.NodeId } }), Encoding.UTF8, "application/json"),
        };
        // The same token Octokit uses, sent as a bearer token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // GitHub's API rejects requests without a User-Agent header, which this raw request must
        // set itself.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Zensavex", "1.0"));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An HTTP failure reports only the status code.
        if (!response.IsSuccessStatusCode)
            throw new ProviderWriteException($"GitHub refused the draft change ({(int)response.StatusCode}).");
        using var doc = JsonDocument.Parse(text);
        // GraphQL can answer a successful status with an errors array; the first error's message
        // is surfaced.
        if (doc.RootElement.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            throw new ProviderWriteException("GitHub refused the draft change: " + errors[0].GetProperty("message").GetString());
    }

    public async Task SetPullRequestStateAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, bool open, CancellationToken cancellationToken = default)
    {
        var (owner, name) = ParseRemote(remoteUrl);
        var client = Client(token, baseUrl);
        var number = Number(prExternalId);
        var pr = await client.PullRequest.Get(owner, name, number).ConfigureAwait(false);
        // A merged pull request cannot be reopened or closed again, so this refuses before any
        // update is sent; a failed read above propagates as Octokit raised it.
        if (pr.Merged) throw new ProviderWriteException("This pull request has already been merged.");
        await Write(() => client.PullRequest.Update(owner, name, number,
            new PullRequestUpdate { State = open ? ItemState.Open : ItemState.Closed })).ConfigureAwait(false);
    }

    /// <summary>
    /// One review: the verdict, its body and the line comments, each anchored on the right side at
    /// its line (which Octokit's own review type cannot say, so the request is sent as JSON).
    /// </summary>
    public async Task SubmitReviewAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, ReviewSubmission review, CancellationToken cancellationToken = default)
    {
        // Built as a raw dictionary so each comment can carry "side"; a null comment list becomes
        // an empty one, and null body becomes empty text.
        ArgumentNullException.ThrowIfNull(review);
        var (owner, name) = ParseRemote(remoteUrl);
        var client = Client(token, baseUrl);
        var body = new Dictionary<string, object?>
        {
            ["event"] = review.Verdict switch
            {
                ReviewVerdict.Approve => "APPROVE",
                ReviewVerdict.RequestChanges => "REQUEST_CHANGES",
                _ => "COMMENT",
            },
            ["body"] = review.Body ?? string.Empty,
            ["comments"] = (review.Comments ?? []).Select(c => new Dictionary<string, object>
            {
                ["path"] = c.FilePath,
                ["line"] = c.Line,
                ["side"] = "RIGHT",
                ["body"] = c.Body,
            }).ToList(),
        };
        // Relative, so Octokit resolves it against the client's API base, github.com or an
        // Enterprise host alike.
        var uri = new Uri($"repos/{owner}/{name}/pulls/{Number(prExternalId)}/reviews", UriKind.Relative);
        // The POST goes through Write, so a refused review surfaces as ProviderWriteException.
        await Write(() => client.Connection.Post<PullRequestReview>(uri, body, "application/vnd.github+json", "application/json")).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<RemoteRepository> ListRepositoriesAsync(string token, string? baseUrl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Every repository of the current user, all pages fetched before the first yield.
        var repos = await Client(token, baseUrl).Repository.GetAllForCurrent(new ApiOptions { PageSize = PageSize }).ConfigureAwait(false);
        foreach (var repo in repos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Last activity is the push time, or the update time when no push is recorded.
            yield return new RemoteRepository(repo.Id.ToString(CultureInfo.InvariantCulture), repo.FullName, repo.Name,
                repo.CloneUrl, repo.SshUrl, repo.HtmlUrl,
                repo.Private ? RepositoryVisibility.Private : RepositoryVisibility.Public,
                repo.PushedAt ?? repo.UpdatedAt);
        }
    }

    /// <summary>
    /// A write GitHub refused surfaces as <see cref="ProviderWriteException"/> with GitHub's own
    /// words (a rate limit stays as Octokit raised it, for the failure classifier).
    /// </summary>
    private async Task<T> Write<T>(Func<Task<T>> write)
    {
        // Rate-limit and abuse exceptions are excluded from the catch so they reach the caller as
        // Octokit raised them.
        try
        {
            return await write().ConfigureAwait(false);
        }
        catch (ApiException e) when (e is not RateLimitExceededException and not SecondaryRateLimitExceededException and not AbuseException)
        {
            // Logs only the numeric status, not the response text or token.
            _logger.LogWarning("GitHub write failed: {Status}", (int)e.StatusCode);
            var reason = e.ApiError?.Message ?? e.Message;
            // A 401 or 403 appends a hint about expired or underscoped tokens; other refusals
            // carry GitHub's message alone, with the original exception kept as inner.
            throw new ProviderWriteException(e.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                ? WriteErrorHint.Append(reason, "The token may have expired or lack the repo scope. Check Settings > Accounts.")
                : reason, e);
        }
    }

    /// <summary>
    /// Adapts a write with no result to the generic form, returning a discarded true so the same
    /// error handling applies.
    /// </summary>
    private async Task Write(Func<Task> write) => await Write(async () => { await write().ConfigureAwait(false); return true; }).ConfigureAwait(false);
}
