/*
 * Wraps GitLab's REST API (v4) behind the provider and repository-catalog contracts. Every network
 * method builds its own authenticated HttpClient with Client, sends through SendAsync (writes go
 * through WriteAsync, which turns refusals into ProviderWriteException), reads the JSON with small
 * accessors that yield null or defaults instead of throwing, and turns merge requests into PrDto
 * through Map. Project-scoped calls address the project by ProjectId, the escaped path taken from
 * a remote URL. Paged lists go through PagesAsync, and the feed methods report its page cap to
 * FeedStatus through Finish once their enumeration has run to the end. Apart from the injected
 * factory and logger, no state is shared between calls.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using NGitLab;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// <see cref="IProvider"/> and repository catalog over GitLab's REST API (v4). The base URL is the
/// instance root; none means gitlab.com. A failed answer throws <see cref="GitLabException"/>
/// carrying its status; a refused write becomes <see cref="ProviderWriteException"/>.
/// </summary>
public sealed class GitLabProvider : IProvider, IProviderRepositoryCatalog
{
    /// <summary>
    /// Used whenever the caller passes a null or blank base URL; Client appends "/api/v4/" to
    /// whichever root is chosen.
    /// </summary>
    internal const string DefaultBaseUrl = "https://gitlab.com";
    /// <summary>
    /// 100 items per request times MaxPages 20 gives at most 2000 items per paged listing before
    /// truncation is reported.
    /// </summary>
    private const int PageSize = 100;
    private const int MaxPages = 20;

    /// <summary>
    /// Each call creates its own client from the factory and disposes it through a using
    /// declaration, so per-call token headers never leak into another call.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<GitLabProvider> _logger;

    public GitLabProvider(IHttpClientFactory httpClientFactory, ILogger<GitLabProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public ProviderKind Kind => ProviderKind.GitLab;

    private HttpClient Client(string token, string? baseUrl)
    {
        var http = _httpClientFactory.CreateClient();
        // The trailing slash matters: without it, Uri resolution of a relative path would replace
        // the final "v4" segment instead of appending to it.
        http.BaseAddress = new Uri((string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/')) + "/api/v4/");
        http.DefaultRequestHeaders.Add("PRIVATE-TOKEN", token);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    /// <summary>The project path of a remote (<c>group/sub/repo</c>), escaped as one id.</summary>
    internal static string ProjectId(string remoteUrl)
    {
        var url = remoteUrl.Trim();
        string path;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" or "ssh")
            path = uri.AbsolutePath;
        else if (url.IndexOf(':') is var colon and > 0 && !url.Contains("://", StringComparison.Ordinal))
            path = url[(colon + 1)..];
        else
            throw new InvalidOperationException("Could not parse GitLab remote URL '" + remoteUrl + "'.");
        path = path.Trim('/');
        // Strips GitLab's "/-/" route suffix so a web URL also works. Example:
        // "g/r/-/merge_requests/1" becomes "g/r". An index of 0 is left alone.
        var dash = path.IndexOf("/-/", StringComparison.Ordinal);
        if (dash > 0) path = path[..dash];
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) path = path[..^4];
        // A project path needs at least group/project; a single segment is rejected.
        if (!path.Contains('/')) throw new InvalidOperationException("Could not parse GitLab remote URL '" + remoteUrl + "'.");
        // Escaping turns "/" into "%2F", so "group/sub/repo" travels as the single path segment
        // "group%2Fsub%2Frepo" that GitLab accepts as a project id.
        return Uri.EscapeDataString(path);
    }

    /// <summary>
    /// Anonymous bodies are serialized with their property names as written, which is why callers
    /// spell them in GitLab's snake_case. The caller owns and must dispose the returned document.
    /// Null is returned for an empty success body, and also for a 404 when nullOn404 is set.
    /// </summary>
    private static async Task<JsonDocument?> SendAsync(HttpClient http, HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool nullOn404 = false)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so the error text can go into the exception.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (nullOn404 && response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode)
        {
            var message = ErrorText(text);
            // Callers such as WriteAsync and the unapprove branch of SubmitReviewAsync match on
            // StatusCode, so it must be set here.
            throw new GitLabException($"GitLab answered {(int)response.StatusCode}: {message}") { StatusCode = response.StatusCode, ErrorMessage = message };
        }
        return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
    }

    /// <summary>
    /// Tries "message", then "error", on an object root; a string value is returned as is, any
    /// other kind as raw JSON text. Non-JSON bodies, including an empty one, fall through to the
    /// raw text cut to 200 characters, so a 5000-character HTML error page yields its first 200
    /// characters.
    /// </summary>
    private static string ErrorText(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            foreach (var name in new[] { "message", "error" })
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var m))
                    return m.ValueKind == JsonValueKind.String ? m.GetString()! : m.GetRawText();
            }
        }
        catch (JsonException) { }
        return text.Length > 200 ? text[..200] : text;
    }

    private static Task<JsonDocument?> GetAsync(HttpClient http, string path, CancellationToken cancellationToken, bool nullOn404 = false) =>
        SendAsync(http, HttpMethod.Get, path, null, cancellationToken, nullOn404);

    /// <summary>Every element of a paged list, page by page; true in Truncated when the page cap cut it.</summary>
    private static async IAsyncEnumerable<JsonElement> PagesAsync(HttpClient http, string path, Action? truncated, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Keeps existing query strings intact. Example: "merge_requests?state=opened" becomes
        // "merge_requests?state=opened&per_page=100&page=1".
        var separator = path.Contains('?') ? '&' : '?';
        for (var page = 1; ; page++)
        {
            // The cap is checked before fetching, so after 20 full pages the callback fires and
            // page 21 is never requested; a list of exactly 2000 items is therefore also reported
            // as truncated.
            if (page > MaxPages) { truncated?.Invoke(); yield break; }
            using var doc = await GetAsync(http, $"{path}{separator}per_page={PageSize}&page={page}", cancellationToken).ConfigureAwait(false);
            // A non-array or empty body ends the listing without marking truncation.
            if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Array) yield break;
            var count = 0;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                count++;
                // The document is disposed at the end of each loop pass, so each element is cloned
                // to stay readable after its page is gone.
                yield return item.Clone();
            }
            // Only a full page of 100 leads to another request. A final page of exactly 100
            // therefore costs one more request that comes back empty and ends the loop above.
            if (count < PageSize) yield break;
        }
    }

    /// <summary>
    /// These accessors return null or false when the property is missing, null or of another JSON
    /// kind, so a missing field in a payload maps to a default instead of throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only integral numbers that fit in Int64 are read; fractions and out-of-range values give
    /// null.
    /// </summary>
    private static long? Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

    private static JsonElement? Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    /// <summary>
    /// Only a literal true counts; false, null, a string "true" or a missing property all give
    /// false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// AssumeUniversal reads a timestamp without an offset as UTC. A missing field passes null to
    /// TryParse, which fails, so the result is null.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement e, string name) =>
        DateTimeOffset.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>
    /// The numeric id as an invariant string, or empty when absent; this is the form compared with
    /// ProviderUser.ExternalId.
    /// </summary>
    private static string IdOf(JsonElement? user) => user is { } u && Long(u, "id") is { } id ? id.ToString(CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Either a matching id or a case-insensitive username match is enough; a null user is never
    /// "me".
    /// </summary>
    private static bool IsMe(JsonElement? user, ProviderUser me) =>
        user is { } u && (IdOf(u) == me.ExternalId || string.Equals(Str(u, "username"), me.Login, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// NumberStyles.None allows digits only: "42" passes unchanged into the URL, while "-1", "+3"
    /// or " 42" throw before any request is made.
    /// </summary>
    private static string Iid(string prExternalId) =>
        long.TryParse(prExternalId, NumberStyles.None, CultureInfo.InvariantCulture, out _)
            ? prExternalId
            : throw new InvalidOperationException($"GitLab merge request id '{prExternalId}' is not numeric.");

    internal static PrDto Map(JsonElement mr, ProviderUser me, string remoteUrl)
    {
        var stateText = Str(mr, "state");
        var draft = Bool(mr, "draft") || Bool(mr, "work_in_progress");
        // Any state other than merged or closed, opened included, becomes Draft when either the
        // "draft" or the older "work_in_progress" flag is true, otherwise Open.
        var state = stateText switch
        {
            "merged" => PullRequestState.Merged,
            "closed" => PullRequestState.Closed,
            _ => draft ? PullRequestState.Draft : PullRequestState.Open,
        };
        var author = Obj(mr, "author");
        // Null rather than an empty list when the array is absent, so ReviewersKnown can tell "not
        // a reviewer" apart from "not reported".
        var reviewers = mr.TryGetProperty("reviewers", out var r) && r.ValueKind == JsonValueKind.Array ? r.EnumerateArray().ToList() : null;
        // Prefers merge_user and falls back to merged_by when the payload carries only the older
        // field.
        var merger = Obj(mr, "merge_user") ?? Obj(mr, "merged_by");
        var closer = Obj(mr, "closed_by");
        // Merged takes the merger, Closed the closer, and Open or Draft has no actor, which also
        // makes TerminalActorKnown false.
        var actor = state == PullRequestState.Merged ? merger : state == PullRequestState.Closed ? closer : null;
        // For open merge requests this reads closed_at, but no actor is built then, so the value
        // goes unused.
        var at = state == PullRequestState.Merged ? Date(mr, "merged_at") : Date(mr, "closed_at");
        return new PrDto(
            Provider: ProviderKind.GitLab,
            ExternalId: Long(mr, "iid")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ExternalUrl: Str(mr, "web_url") ?? string.Empty,
            Title: Str(mr, "title") ?? string.Empty,
            Body: Str(mr, "description") ?? string.Empty,
            AuthorExternalId: IdOf(author),
            AuthorIsMe: IsMe(author, me),
            ReviewerIsMe: reviewers?.Any(x => IsMe(x, me)) == true,
            SourceBranch: Str(mr, "source_branch") ?? string.Empty,
            TargetBranch: Str(mr, "target_branch") ?? string.Empty,
            SourceSha: Str(mr, "sha") ?? string.Empty,
            State: state,
            RepositoryRemoteUrl: remoteUrl,
            ReviewersKnown: reviewers is not null,
            AuthorLogin: author is { } a ? Str(a, "username") : null,
            MergedAt: state == PullRequestState.Merged ? Date(mr, "merged_at") : null,
            MergeCommitSha: state == PullRequestState.Merged ? Str(mr, "merge_commit_sha") ?? Str(mr, "squash_commit_sha") : null,
            HasConflicts: mr.TryGetProperty("has_conflicts", out var hc) && hc.ValueKind is JsonValueKind.True or JsonValueKind.False ? hc.GetBoolean() : null,
            TerminalActor: actor is { } who ? new PrTerminalActor(IdOf(who), Str(who, "username"), IsMe(who, me), at) : null,
            TerminalActorKnown: actor is not null);
    }

    /// <summary>
    /// A bad token surfaces as GitLabException from GetAsync (typically 401). The email falls back
    /// from "email" to "public_email", and an empty string is stored as null.
    /// </summary>
    public async Task<ProviderUser> VerifyAsync(string token, string? baseUrl, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        using var http = Client(token, baseUrl);
        using var doc = await GetAsync(http, "user", cancellationToken).ConfigureAwait(false);
        var user = doc!.RootElement;
        var email = Str(user, "email") ?? Str(user, "public_email");
        return new ProviderUser(IdOf(user), Str(user, "username") ?? string.Empty, string.IsNullOrEmpty(email) ? null : email, Str(user, "name"));
    }

    /// <summary>
    /// As an async iterator, the feedStatus check and any ProjectId parse failure throw on the
    /// first MoveNextAsync, not when the method is called. Only merge requests the user authored or
    /// reviews are yielded, but every page is still fetched.
    /// </summary>
    public async IAsyncEnumerable<PrDto> ListOpenPrsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        using var http = Client(token, baseUrl);
        var truncated = false;
        await foreach (var mr in PagesAsync(http, $"projects/{ProjectId(remoteUrl)}/merge_requests?state=opened", () => truncated = true, cancellationToken).ConfigureAwait(false))
        {
            var dto = Map(mr, me, remoteUrl);
            if (dto.AuthorIsMe || dto.ReviewerIsMe) yield return dto;
        }
        // Reached only when the consumer enumerates to the end; stopping early or an exception
        // leaves feedStatus untouched.
        Finish(feedStatus, truncated);
    }

    /// <summary>
    /// Shared by every feed listing: the truncated flag set by PagesAsync's callback chooses
    /// between incomplete, with the page cap as detail, and complete.
    /// </summary>
    private static void Finish(FeedStatus feedStatus, bool truncated)
    {
        if (truncated) feedStatus.MarkIncomplete(FeedIncompleteReason.Truncated, $"hit MaxPages={MaxPages}");
        else feedStatus.MarkComplete();
    }

    /// <summary>
    /// Makes a single request for up to 100 merge requests in any state whose source branch
    /// matches; matches beyond that page are not considered. An opened one wins, else the most
    /// recently created; no match gives null.
    /// </summary>
    public async Task<PrDto?> GetPrForBranchAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string branchName, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        using var doc = await GetAsync(http, $"projects/{ProjectId(remoteUrl)}/merge_requests?state=all&source_branch={Uri.EscapeDataString(branchName)}&per_page={PageSize}", cancellationToken).ConfigureAwait(false);
        var all = doc?.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : [];
        // Casting to JsonElement? makes FirstOrDefault return null instead of an Undefined default
        // element, so the ?? fallback works. In the descending order, entries without created_at
        // sort last.
        var pick = all.Cast<JsonElement?>().FirstOrDefault(m => Str(m!.Value, "state") == "opened")
                   ?? all.Cast<JsonElement?>().OrderByDescending(m => Date(m!.Value, "created_at")).FirstOrDefault();
        return pick is { } found ? Map(found, me, remoteUrl) : null;
    }

    /// <summary>
    /// A 404 yields null through nullOn404; any other failure still throws GitLabException.
    /// </summary>
    public async Task<PrDto?> GetPrByIdAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        using var doc = await GetAsync(http, $"projects/{ProjectId(remoteUrl)}/merge_requests/{Iid(prExternalId)}", cancellationToken, nullOn404: true).ConfigureAwait(false);
        return doc is null ? null : Map(doc.RootElement, me, remoteUrl);
    }

    /// <summary>
    /// Reuses GetPrByIdAsync and returns an actor only for a merged merge request; open, closed and
    /// missing ones all give null.
    /// </summary>
    public async Task<PrTerminalActor?> GetPrTerminalActorAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
    {
        var dto = await GetPrByIdAsync(token, baseUrl, me, remoteUrl, prExternalId, cancellationToken).ConfigureAwait(false);
        return dto is { State: PullRequestState.Merged } ? dto.TerminalActor : null;
    }

    /// <summary>
    /// Flattens each discussion's notes into comments, giving every note its discussion id as
    /// thread id. Paging here passes no truncation callback, so a very long thread stops silently
    /// at the page cap.
    /// </summary>
    public async IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        await foreach (var discussion in PagesAsync(http, $"projects/{ProjectId(remoteUrl)}/merge_requests/{Iid(prExternalId)}/discussions", null, cancellationToken).ConfigureAwait(false))
        {
            if (!discussion.TryGetProperty("notes", out var notes) || notes.ValueKind != JsonValueKind.Array) continue;
            var threadId = Str(discussion, "id");
            foreach (var note in notes.EnumerateArray())
            {
                // Pushes, label changes and approvals are system notes, not anything a person wrote.
                if (Bool(note, "system")) continue;
                var position = Obj(note, "position");
                // A note with a diff position becomes a Review comment on its file and line,
                // preferring the new side over the old; a note without one is an Issue comment.
                var path = position is { } p ? Str(p, "new_path") ?? Str(p, "old_path") : null;
                var line = position is { } q ? (int?)(Long(q, "new_line") ?? Long(q, "old_line")) : null;
                // Resolved is only reported for resolvable notes, and ResolutionKnown tells the
                // caller whether the flag means anything.
                var resolvable = Bool(note, "resolvable");
                var author = Obj(note, "author");
                // A missing creation time becomes DateTimeOffset.MinValue, and a missing update
                // time falls back to the creation time.
                var created = Date(note, "created_at") ?? DateTimeOffset.MinValue;
                yield return new PrCommentDto(ProviderKind.GitLab, prExternalId,
                    Long(note, "id")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    IdOf(author), author is { } a ? Str(a, "username") ?? string.Empty : string.Empty, IsMe(author, me),
                    Str(note, "body") ?? string.Empty, created, Date(note, "updated_at") ?? created,
                    path, line, threadId, resolvable && Bool(note, "resolved"),
                    path is null ? CommentKind.Issue : CommentKind.Review,
                    ResolutionKnown: resolvable);
            }
        }
    }

    /// <summary>
    /// Uses the instance-wide issues endpoint, so no remote URL is needed. Every issue is yielded
    /// as Open because the query already asks only for opened ones.
    /// </summary>
    public async IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        using var http = Client(token, baseUrl);
        var truncated = false;
        await foreach (var issue in PagesAsync(http, "issues?scope=assigned_to_me&state=opened", () => truncated = true, cancellationToken).ConfigureAwait(false))
        {
            var web = Str(issue, "web_url") ?? string.Empty;
            var cut = web.IndexOf("/-/issues/", StringComparison.Ordinal);
            var repoUrl = cut > 0 ? web[..cut] : web;
            // Example: references.full "g/r#7" gives the name "g/r"; LastIndexOf cuts at the final
            // '#'. Without a usable reference the repository URL doubles as the name.
            var repoName = Obj(issue, "references") is { } refs && Str(refs, "full") is { } full && full.Contains('#') ? full[..full.LastIndexOf('#')] : repoUrl;
            var body = Str(issue, "description") ?? string.Empty;
            var created = Date(issue, "created_at") ?? DateTimeOffset.MinValue;
            yield return new IssueDto(
                ProviderKind.GitLab,
                Long(issue, "id")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                (int)(Long(issue, "iid") ?? 0),
                web,
                Str(issue, "title") ?? string.Empty,
                body,
                repoName,
                repoUrl,
                IssueState.Open,
                issue.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Array
                    ? labels.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.String).Select(l => l.GetString()!).ToList()
                    : [],
                created,
                Date(issue, "updated_at") ?? created,
                Images: IssueImageUrlExtractor.FromMarkdown(body),
                IssueType: Str(issue, "issue_type"));
        }
        Finish(feedStatus, truncated);
    }

    /// <summary>A GitLab issue's status is its state, opened or closed.</summary>
    public async Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(string token, string? baseUrl, IssueRef issue, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(issue);
        using var http = Client(token, baseUrl);
        using var doc = await GetAsync(http, $"projects/{ProjectId(issue.RepositoryUrl)}/issues/{issue.Number}", cancellationToken).ConfigureAwait(false);
        var state = doc is null ? null : Str(doc.RootElement, "state");
        return new IssueStatusSnapshot(state == "closed" ? "Closed" : "Open",
            [new IssueStatusOption("reopen", "Open"), new IssueStatusOption("close", "Closed")]);
    }

    public async Task SetIssueStatusAsync(string token, string? baseUrl, IssueRef issue, IssueStatusOption option, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(option);
        using var http = Client(token, baseUrl);
        // Only the id "close" closes the issue; any other option id reopens it.
        await WriteAsync(http, HttpMethod.Put, $"projects/{ProjectId(issue.RepositoryUrl)}/issues/{issue.Number}",
            new { state_event = option.Id == "close" ? "close" : "reopen" }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Filters on the user's numeric ExternalId across every project the token can see.
    /// </summary>
    public IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        ListAcrossProjectsAsync(token, baseUrl, me, feedStatus, $"merge_requests?scope=all&state=opened&reviewer_id={Uri.EscapeDataString(me.ExternalId)}", cancellationToken);

    public IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, CancellationToken cancellationToken = default) =>
        ListAcrossProjectsAsync(token, baseUrl, me, feedStatus, "merge_requests?scope=created_by_me&state=opened", cancellationToken);

    /// <summary>
    /// No remote URL is known here, so each merge request's repository URL is derived from its
    /// web_url. Every page entry is yielded without the author or reviewer filtering that
    /// ListOpenPrsAsync applies.
    /// </summary>
    private async IAsyncEnumerable<PrDto> ListAcrossProjectsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, string path, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        using var http = Client(token, baseUrl);
        var truncated = false;
        await foreach (var mr in PagesAsync(http, path, () => truncated = true, cancellationToken).ConfigureAwait(false))
            yield return Map(mr, me, RepositoryUrlOf(Str(mr, "web_url")));
        Finish(feedStatus, truncated);
    }

    /// <summary><c>https://gitlab.com/g/r/-/merge_requests/1</c> → <c>https://gitlab.com/g/r</c>.</summary>
    private static string RepositoryUrlOf(string? webUrl)
    {
        webUrl ??= string.Empty;
        // A missing or empty web URL returns an empty string, and a URL without "/-/" is returned
        // whole.
        var cut = webUrl.IndexOf("/-/", StringComparison.Ordinal);
        return cut > 0 ? webUrl[..cut] : webUrl;
    }

    /// <summary>The open merge requests the user has a pending "mentioned" to-do on.</summary>
    public async IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Walks the user's pending mention to-dos and uses each one's embedded merge request as
        // the source. To-dos whose target is missing or not opened are skipped.
        ArgumentNullException.ThrowIfNull(feedStatus);
        using var http = Client(token, baseUrl);
        var truncated = false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        await foreach (var todo in PagesAsync(http, "todos?action=mentioned&type=MergeRequest&state=pending", () => truncated = true, cancellationToken).ConfigureAwait(false))
        {
            if (Obj(todo, "target") is not { } mr || Str(mr, "state") != "opened") continue;
            var url = Str(mr, "web_url") ?? string.Empty;
            // Several to-dos can point at the same merge request, so repeats are dropped by web
            // URL.
            if (!seen.Add(url)) continue;
            yield return Map(mr, me, RepositoryUrlOf(url));
        }
        Finish(feedStatus, truncated);
    }

    /// <summary>GitLab's verdicts are approvals: one per approving user, dated by the merge request's last update.</summary>
    public async IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Makes one request to the approvals endpoint and yields an Approved verdict for every
        // approved_by entry that carries a user. Without the array, nothing is yielded.
        using var http = Client(token, baseUrl);
        var project = ProjectId(remoteUrl);
        using var approvals = await GetAsync(http, $"projects/{project}/merge_requests/{Iid(prExternalId)}/approvals", cancellationToken).ConfigureAwait(false);
        if (approvals is null || !approvals.RootElement.TryGetProperty("approved_by", out var by) || by.ValueKind != JsonValueKind.Array) yield break;
        // With no updated_at, the current time is used, so the reported date can differ from one
        // call to the next.
        var at = Date(approvals.RootElement, "updated_at") ?? DateTimeOffset.UtcNow;
        foreach (var entry in by.EnumerateArray())
        {
            if (Obj(entry, "user") is not { } user) continue;
            // The user's id serves as both the review id and the reviewer id.
            yield return new PrReviewDto(ProviderKind.GitLab, prExternalId, IdOf(user), IdOf(user), Str(user, "username"), IsMe(user, me), PrReviewVerdict.Approved, at);
        }
    }

    /// <summary>
    /// An empty body, or a missing or unrecognized visibility value, maps to Unknown.
    /// </summary>
    public async Task<RepositoryVisibility> GetRepositoryVisibilityAsync(string token, string? baseUrl, string remoteUrl, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        using var doc = await GetAsync(http, $"projects/{ProjectId(remoteUrl)}", cancellationToken).ConfigureAwait(false);
        return VisibilityOf(doc?.RootElement);
    }

    private static RepositoryVisibility VisibilityOf(JsonElement? project) => project is { } p ? Str(p, "visibility") switch
    {
        "public" => RepositoryVisibility.Public,
        "internal" => RepositoryVisibility.Internal,
        "private" => RepositoryVisibility.Private,
        _ => RepositoryVisibility.Unknown,
    } : RepositoryVisibility.Unknown;

    public async Task<PrWriteResult> CreatePullRequestAsync(string token, string? baseUrl, string remoteUrl, CreatePrRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var http = Client(token, baseUrl);
        using var doc = await WriteAsync(http, HttpMethod.Post, $"projects/{ProjectId(remoteUrl)}/merge_requests", new
        {
            source_branch = request.SourceBranch,
            target_branch = request.TargetBranch,
            title = request.Draft ? "Draft: " + request.Title : request.Title,
            description = request.Body,
        }, cancellationToken).ConfigureAwait(false);
        var mr = doc!.RootElement;
        return new PrWriteResult(Long(mr, "iid")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Str(mr, "web_url") ?? string.Empty);
    }

    /// <summary>
    /// When no head SHA is given, it is read from the merge request first; a merge request without
    /// a sha gives an empty list. Statuses are paged without a truncation callback, so more than
    /// 2000 stop silently.
    /// </summary>
    public async Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, string? headSha, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        var project = ProjectId(remoteUrl);
        if (headSha is null)
        {
            using var mr = await GetAsync(http, $"projects/{project}/merge_requests/{Iid(prExternalId)}", cancellationToken).ConfigureAwait(false);
            headSha = mr is null ? null : Str(mr.RootElement, "sha");
            if (headSha is null) return [];
        }
        var checks = new List<PrCheck>();
        await foreach (var status in PagesAsync(http, $"projects/{project}/repository/commits/{Uri.EscapeDataString(headSha)}/statuses", null, cancellationToken).ConfigureAwait(false))
        {
            // Any status not listed here, such as pending or running, counts as Pending.
            var state = Str(status, "status") switch
            {
                "success" => PrCheckState.Success,
                "failed" => PrCheckState.Failure,
                "canceled" => PrCheckState.Canceled,
                "skipped" => PrCheckState.Skipped,
                "manual" => PrCheckState.Neutral,
                _ => PrCheckState.Pending,
            };
            checks.Add(new PrCheck(Str(status, "name") ?? string.Empty, state, Str(status, "target_url") ?? string.Empty, Str(status, "description") ?? string.Empty));
        }
        return checks;
    }

    /// <summary>GitLab decides merge commit or fast-forward per project; squash and branch removal ride in the call.</summary>
    public async Task MergePullRequestAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        using var _ = await WriteAsync(http, HttpMethod.Put, $"projects/{ProjectId(remoteUrl)}/merge_requests/{Iid(prExternalId)}/merge",
            new { squash = strategy == PrMergeStrategy.Squash, should_remove_source_branch = deleteSourceBranch }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>GitLab marks a draft by the "Draft:" prefix of its title.</summary>
    public async Task SetPullRequestDraftAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, bool isDraft, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        var path = $"projects/{ProjectId(remoteUrl)}/merge_requests/{Iid(prExternalId)}";
        using var current = await GetAsync(http, path, cancellationToken).ConfigureAwait(false);
        var title = Str(current!.RootElement, "title") ?? string.Empty;
        var bare = System.Text.RegularExpressions.Regex.Replace(title, @"^\s*(\[?(draft|wip)\]?:?\s*)+", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        using var _ = await WriteAsync(http, HttpMethod.Put, path, new { title = isDraft ? "Draft: " + bare : bare }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A merged merge request is refused before any write. Otherwise the PUT sends reopen or close.
    /// </summary>
    public async Task SetPullRequestStateAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, bool open, CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        var path = $"projects/{ProjectId(remoteUrl)}/merge_requests/{Iid(prExternalId)}";
        using var current = await GetAsync(http, path, cancellationToken).ConfigureAwait(false);
        if (Str(current!.RootElement, "state") == "merged") throw new ProviderWriteException("This merge request has already been merged.");
        using var _ = await WriteAsync(http, HttpMethod.Put, path, new { state_event = open ? "reopen" : "close" }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The approval (or its withdrawal for request-changes), the body as a note, and each line
    /// comment as a discussion positioned on the new side of the merge request's latest diff.
    /// </summary>
    public async Task SubmitReviewAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, ReviewSubmission review, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        using var http = Client(token, baseUrl);
        var path = $"projects/{ProjectId(remoteUrl)}/merge_requests/{Iid(prExternalId)}";

        foreach (var comment in review.Comments ?? [])
        {
            // The merge request is refetched for each comment, so every discussion is anchored to
            // the diff_refs current at that moment.
            using var mr = await GetAsync(http, path, cancellationToken).ConfigureAwait(false);
            var refs = Obj(mr!.RootElement, "diff_refs");
            using var __ = await WriteAsync(http, HttpMethod.Post, path + "/discussions", new
            {
                body = comment.Body,
                position = new
                {
                    position_type = "text",
                    base_sha = refs is { } r1 ? Str(r1, "base_sha") : null,
                    start_sha = refs is { } r2 ? Str(r2, "start_sha") : null,
                    head_sha = refs is { } r3 ? Str(r3, "head_sha") : null,
                    new_path = comment.FilePath,
                    old_path = comment.FilePath,
                    new_line = comment.Line,
                },
            }, cancellationToken).ConfigureAwait(false);
        }
        if (!string.IsNullOrWhiteSpace(review.Body))
        {
            using var _ = await WriteAsync(http, HttpMethod.Post, path + "/notes", new { body = review.Body }, cancellationToken).ConfigureAwait(false);
        }
        if (review.Verdict == ReviewVerdict.Approve)
        {
            using var _ = await WriteAsync(http, HttpMethod.Post, path + "/approve", new { }, cancellationToken).ConfigureAwait(false);
        }
        else if (review.Verdict == ReviewVerdict.RequestChanges)
        {
            // Withdrawing an approval that was never given answers 404, which leaves nothing to undo.
            try
            {
                // Called through SendAsync instead of WriteAsync so that a 404 stays a
                // GitLabException the filter below can catch. Other failures propagate as
                // GitLabException, not ProviderWriteException.
                using var _ = await SendAsync(http, HttpMethod.Post, path + "/unapprove", new { }, cancellationToken).ConfigureAwait(false);
            }
            catch (GitLabException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
            }
        }
    }

    /// <summary>
    /// Lists non-archived projects the user is a member of, most recently active first.
    /// simple=false asks for the full project fields this mapping reads, visibility among them.
    /// Paging has no truncation callback, so the list stops silently after 2000 projects.
    /// </summary>
    public async IAsyncEnumerable<RemoteRepository> ListRepositoriesAsync(string token, string? baseUrl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var http = Client(token, baseUrl);
        await foreach (var p in PagesAsync(http, "projects?membership=true&archived=false&order_by=last_activity_at&simple=false", null, cancellationToken).ConfigureAwait(false))
        {
            yield return new RemoteRepository(
                Long(p, "id")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                Str(p, "path_with_namespace") ?? string.Empty,
                Str(p, "name") ?? string.Empty,
                Str(p, "http_url_to_repo") ?? string.Empty,
                Str(p, "ssh_url_to_repo") ?? string.Empty,
                Str(p, "web_url") ?? string.Empty,
                VisibilityOf(p),
                Date(p, "last_activity_at"));
        }
    }

    /// <summary>
    /// A write GitLab refused surfaces as <see cref="ProviderWriteException"/> with GitLab's words; a
    /// rate limit stays a <see cref="GitLabException"/> for the failure classifier.
    /// </summary>
    private async Task<JsonDocument?> WriteAsync(HttpClient http, HttpMethod method, string path, object body, CancellationToken cancellationToken)
    {
        // A 429 passes through unchanged so its status stays visible. Any other GitLab error
        // becomes ProviderWriteException carrying GitLab's message, with a token hint appended for
        // 401 and 403. The warning log records only the status code.
        try
        {
            return await SendAsync(http, method, path, body, cancellationToken).ConfigureAwait(false);
        }
        catch (GitLabException e) when (e.StatusCode != HttpStatusCode.TooManyRequests)
        {
            _logger.LogWarning("GitLab write failed: {Status}", (int)e.StatusCode);
            var reason = e.ErrorMessage ?? e.Message;
            throw new ProviderWriteException(e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? WriteErrorHint.Append(reason, "The token may have expired or lack the api scope. Check Settings > Accounts.")
                : reason, e);
        }
    }
}
