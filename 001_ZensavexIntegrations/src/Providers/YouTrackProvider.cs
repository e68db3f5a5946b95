/*
 * Connects the app to a YouTrack instance over its REST API using a bearer token and a
 * user-entered base URL. The base URL gives two roots: `{base}/api` for REST calls and the bare
 * base for browse and attachment links. VerifyAsync resolves the current user.
 * ListAssignedIssuesAsync pages through unresolved issues assigned to that user and maps each JSON
 * resource through MapIssue into an IssueDto. Status editing is a round trip:
 * GetIssueStatusOptionsAsync builds options through MapStateOptions, each carrying a
 * `fieldName|typeTag` token, and SetIssueStatusAsync splits that token with ParseFieldToken to
 * build its POST body. Pull-request members return nothing, mark their feed complete, or throw
 * NotSupportedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Integrations.Providers;

/// <summary>YouTrack issue provider. PAT + user-entered base URL, no PR concepts.</summary>
/// <remarks>Base URL is stored without <c>/api</c> because hosted and self-hosted instances
/// differ. REST calls use <c>{baseUrl}/api</c> and browse links use the site root.</remarks>
public class YouTrackProvider : IProvider {
    /// <summary>
    /// Sent as `$top` on each search request; a page shorter than this is the only signal that
    /// paging has reached the end.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Caps the search at 10 requests, or 1000 raw issues. If the loop reaches the cap without
    /// seeing a short page, the feed is marked Truncated, even when the tenth page happened to be
    /// the last one.
    /// </summary>
    private const int MaxPages = 10;
    /// <summary>
    /// YouTrack query text, URL-escaped once per fetch. MapIssue's resolved check backs up its
    /// unresolved filter.
    /// </summary>
    private const string AssignedIssuesQuery = "for: me #Unresolved";
    /// <summary>
    /// Every property that MapIssue and its helpers read must be listed here. Anything left out
    /// arrives missing and hits a fallback, e.g. no numberInProject means the number is parsed from
    /// idReadable.
    /// </summary>
    private const string IssueFields = "idReadable,numberInProject,summary,description,created,updated,resolved,"
        + "project(shortName,name),parent(issues(idReadable)),tags(name),"
        + "customFields(name,value(name)),attachments(id,name,mimeType,url)";

    /// <summary>
    /// Never null after construction; the constructor substitutes a no-op logger.
    /// </summary>
    private readonly ILogger<YouTrackProvider> _logger;
    /// <summary>
    /// Null means every client is a plain `new HttpClient()`.
    /// </summary>
    private readonly IHttpClientFactory? _httpClientFactory;

    /// <summary>
    /// Shapes the customFields response that MapStateOptions walks: field name, current value name,
    /// and the project bundle's values with their ordinals.
    /// </summary>
    private const string StateFieldFields = "name,value(name),projectCustomField(field(name),bundle(values(name,ordinal)))";
    /// <summary>
    /// Used by ParseFieldToken when a token has no usable field name, and by MapStateOptions when a
    /// field has no name.
    /// </summary>
    private const string DefaultStateFieldName = "State";
    /// <summary>
    /// Fallback `$type` for the write body when the response or token does not supply one.
    /// </summary>
    private const string DefaultStateFieldType = "StateIssueCustomField";
    /// <summary>
    /// ParseFieldToken splits on the last occurrence, so a field name containing this character
    /// still round-trips as long as the type tag does not.
    /// </summary>
    private const char TokenSeparator = '|';

    /// <param name="httpClientFactory">Optional; null keeps the per-request HttpClient fallback.</param>
    /// <param name="logger">Optional.</param>
    public YouTrackProvider(IHttpClientFactory? httpClientFactory = null,
        ILogger<YouTrackProvider>? logger = null) {
        _httpClientFactory = httpClientFactory;
        _logger = logger ?? NullLogger<YouTrackProvider>.Instance;
    }

    /// <summary>
    /// Each call returns a fresh client, so the per-token headers that CreateClient sets never leak
    /// between calls; every caller disposes it with `using`.
    /// </summary>
    private HttpClient NewHttpClient() => _httpClientFactory?.CreateClient() ?? new HttpClient();

    ///<inheritdoc />
    public ProviderKind Kind => ProviderKind.YouTrack;

    /// <summary>REST (and attachment) root: the instance base URL plus <c>/api</c>.</summary>
    internal static string DeriveApiRoot(string baseUrl) => (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/api";

    /// <summary>Browse-link root: the instance base URL itself (no <c>/api</c>).</summary>
    internal static string DeriveSiteRoot(string baseUrl) => (baseUrl ?? string.Empty).Trim().TrimEnd('/');

    ///<inheritdoc />
    public async Task<ProviderUser> VerifyAsync(string token, string? baseUrl,
        CancellationToken cancellationToken = default) {
        // Unlike the feed methods, verification throws on a missing base URL instead of reporting
        // a feed status.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL is required for YouTrack.", nameof(baseUrl));

        using var http = CreateClient(token);
        // GetJsonAsync throws on a non-success status or a non-JSON body, so the code below only
        // ever sees parsed JSON.
        using var doc = await GetJsonAsync(http, DeriveApiRoot(baseUrl)
            + "/users/me?fields=id,login,fullName,email", cancellationToken).ConfigureAwait(false);
        // Str yields null for a missing or non-string property, so each of these may be null.
        var r = doc.RootElement;
        var id = Str(r, "id");
        // The id is the one required field; everything else has a fallback.
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("YouTrack did not return a user id.");

        var login = Str(r, "login");
        var fullName = Str(r, "fullName");
        var email = Str(r, "email");
        // Handle falls back from login to email to id. The `!` holds because id was checked
        // non-blank above. Example: login blank and email set gives the email as handle.
        var handle = FirstNonEmpty(login, email, id)!;
        // Display name falls back to the handle when fullName is blank.
        return new ProviderUser(id, handle, email, FirstNonEmpty(fullName, handle));
    }

    ///<inheritdoc />
    public async IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(string token, string? baseUrl,
        ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(feedStatus);

        // A missing base URL is not an error here: the feed is marked NotConfigured and the
        // sequence ends empty.
        if (string.IsNullOrWhiteSpace(baseUrl)) {
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured,
                "no YouTrack base URL configured");
            yield break;
        }

        // All pages are fetched before the first issue is yielded, so a failure on any page throws
        // before the caller sees any result.
        foreach (var issue in await FetchAssignedIssuesAsync(token, baseUrl, feedStatus, cancellationToken)
                     .ConfigureAwait(false)) {
            // Lets a consumer cancel between items of the already-fetched list.
            cancellationToken.ThrowIfCancellationRequested();
            yield return issue;
        }
    }

    /// <summary>
    /// Runs the paged search and returns every mapped issue. The feed is marked Complete only when
    /// a short page proves the end; otherwise it is marked Truncated.
    /// </summary>
    private async Task<List<IssueDto>> FetchAssignedIssuesAsync(string token, string baseUrl,
        FeedStatus feedStatus, CancellationToken cancellationToken) {
        // Both roots come from the same base URL: the API root for the request and the site root
        // for the links built by MapIssue.
        var apiRoot = DeriveApiRoot(baseUrl);
        var siteRoot = DeriveSiteRoot(baseUrl);
        // Escaped once outside the loop and reused for every page.
        var query = Uri.EscapeDataString(AssignedIssuesQuery);
        var fields = Uri.EscapeDataString(IssueFields);
        var issues = new List<IssueDto>();
        using var http = CreateClient(token);
        // Stays false if the loop runs out of pages, which selects the Truncated branch below.
        var complete = false;
        for (var page = 0; page < MaxPages; page++) {
            cancellationToken.ThrowIfCancellationRequested();
            // Offset grows by PageSize per page, e.g. page 2 requests `$skip=200`.
            var url = $"{apiRoot}/issues"
                + $"?query={query}&$top={PageSize}&$skip={page * PageSize}&fields={fields}";

            // Holds the raw array length, not the mapped count, so issues dropped by MapIssue do
            // not end paging early.
            int count;
            try {
                using var doc = await GetJsonAsync(http, url, cancellationToken).ConfigureAwait(false);
                var root = doc.RootElement;
                // An object or error payload with a success status lands in the generic catch
                // below, gets logged, and is rethrown.
                if (root.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException("YouTrack did not return an issue array.");

                count = root.GetArrayLength();
                foreach (var el in root.EnumerateArray()) {
                    // MapIssue returns null for elements it cannot use; those are skipped
                    // silently.
                    if (MapIssue(el, siteRoot) is { } issue) issues.Add(issue);
                }
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                // Other failures are logged with the skip offset and rethrown. Issues from earlier
                // pages are discarded along with the list.
                _logger.LogWarning(ex,
                    "YouTrack issue search failed for {BaseUrl} (skip={Skip})",
                    baseUrl, page * PageSize);
                throw;
            }

            // Example: 250 matches gives full pages at skip 0 and 100, then 50 at skip 200, so the
            // loop ends complete after three requests. Zero matches ends complete after one.
            if (count < PageSize) { complete = true; break; }
        }

        if (complete) feedStatus.MarkComplete();
        else {
            _logger.LogWarning("YouTrack assigned-issue fetch hit MaxPages={Max}; results may be truncated.",
                MaxPages);
            // Reached only when all MaxPages requests returned full pages.
            feedStatus.MarkIncomplete(FeedIncompleteReason.Truncated, $"hit MaxPages={MaxPages}");
        }

        return issues;
    }

    /// <summary>Maps a YouTrack issue resource, or null when it lacks the fields the app needs.</summary>
    internal static IssueDto? MapIssue(JsonElement issue, string siteRoot) {
        // Non-object elements are rejected before any property lookup.
        if (issue.ValueKind != JsonValueKind.Object) return null;

        var id = Str(issue, "idReadable");
        // An issue without idReadable cannot form its link or number, so it is dropped.
        if (string.IsNullOrWhiteSpace(id)) return null;
        // The fetch query only asks for unresolved issues; this is a defensive backstop for a
        // server that still returns a stray resolved issue.
        if (issue.TryGetProperty("resolved", out var resolved) && resolved.ValueKind == JsonValueKind.Number) return null;

        // On failure `p` is the default element with an Undefined ValueKind, so both names below
        // become null.
        var project = TryGetObject(issue, "project", out var p) ? p : default;
        var projectName = project.ValueKind == JsonValueKind.Object ? Str(project, "name") : null;
        var projectKey = project.ValueKind == JsonValueKind.Object ? Str(project, "shortName") : null;
        var labels = new List<string>();
        // Tags with blank or non-string names are skipped; the order of the rest is kept.
        if (issue.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array) {
            foreach (var tag in tags.EnumerateArray()) {
                var name = Str(tag, "name");
                if (!string.IsNullOrWhiteSpace(name)) labels.Add(name);
            }
        }

        // Every mapped issue is reported Open. A missing project name becomes "YouTrack", and
        // missing timestamps fall back to the current time inside GetEpochDate. The trailing
        // unnamed arguments bind by position, so their order must follow IssueDto's parameter
        // list. The final argument is true exactly when ReadParentId finds a parent id.
        return new IssueDto(
            Provider: ProviderKind.YouTrack,
            ExternalId: id,
            Number: ReadIssueNumber(issue, id),
            ExternalUrl: $"{siteRoot}/issue/{id}",
            Title: Str(issue, "summary") ?? string.Empty,
            Body: Str(issue, "description"),
            RepositoryName: string.IsNullOrWhiteSpace(projectName) ? "YouTrack" : projectName!,
            RepositoryUrl: BuildProjectUrl(siteRoot, projectKey),
            State: IssueState.Open,
            Labels: labels,
            CreatedAt: GetEpochDate(issue, "created"),
            UpdatedAt: GetEpochDate(issue, "updated"),
            ParentExternalId: ReadParentId(issue),
            null,
            ExtractImageAttachments(issue, siteRoot),
            ReadStateName(issue),
            null,
            null,
            false,
            ReadTypeName(issue),
            ReadParentId(issue) != null);
    }

    /// <summary>
    /// YouTrack's per-project issue number — the digits after the last dash of an
    /// <c>PROJECT-123</c> id (<c>numberInProject</c>). Unlike GitHub's number it is not
    /// unique across projects, but the client only uses it for display, where it is the
    /// number people actually recognise.
    /// </summary>
    internal static int ReadIssueNumber(JsonElement issue, string idReadable) {
        // Uses numberInProject when present and within int range. Example: `PROJ-42` with
        // numberInProject 42 gives 42.
        if (issue.ValueKind == JsonValueKind.Object && issue.TryGetProperty("numberInProject", out var n)
            && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var value))
            return value;
        // Falls back to parsing the id text when the field is missing, non-numeric or overflows.
        return ParseIssueNumber(idReadable);
    }

    /// <summary>
    /// Takes the digits after the last dash, or 0. Examples: `ABC-17` gives 17, `A-B-9` gives 9,
    /// and `ABC-`, `ABC` or `ABC-x` give 0.
    /// </summary>
    internal static int ParseIssueNumber(string idReadable) {
        var dash = idReadable.LastIndexOf('-');
        // The `dash < Length - 1` test rejects a trailing dash before the substring is parsed.
        return dash >= 0 && dash < idReadable.Length - 1
               && int.TryParse(idReadable[(dash + 1)..], out var n) ? n : 0;
    }

    /// <summary>
    /// The parent issue's id, or null. YouTrack returns <c>parent.issues</c> — a list, but a
    /// subtask has exactly one parent, so only the first entry matters.
    /// </summary>
    internal static string? ReadParentId(JsonElement issue) {
        // Any missing or wrongly typed link in `parent.issues` yields null instead of throwing.
        if (!TryGetObject(issue, "parent", out var parent)
            || !parent.TryGetProperty("issues", out var issues)
            || issues.ValueKind != JsonValueKind.Array)
            return null;

        // Entries with a blank or missing idReadable are skipped; the first usable one wins.
        foreach (var el in issues.EnumerateArray()) {
            var id = Str(el, "idReadable");
            if (!string.IsNullOrWhiteSpace(id)) return id;
        }

        return null;
    }

    /// <summary>
    /// A project's issue-list URL on the instance. YouTrack has no stable per-project page
    /// id we could seed a feed with, so the repo link points at a filtered query instead.
    /// </summary>
    internal static string BuildProjectUrl(string siteRoot, string? projectShortName) =>
        string.IsNullOrWhiteSpace(projectShortName)
            ? siteRoot
            : siteRoot + "/issues?q=" + Uri.EscapeDataString("project: " + projectShortName);

    /// <summary>
    /// Looked up case-insensitively after IsStateField trims the name, so " state " matches.
    /// </summary>
    private static readonly HashSet<string> StateFieldNames = new(StringComparer.OrdinalIgnoreCase) {
        "State", "Stage", "Status", "Состояние", "Статус", "Этап",
    };

    /// <summary>
    /// Same matching rules as StateFieldNames, applied by IsTypeField.
    /// </summary>
    private static readonly HashSet<string> TypeFieldNames = new(StringComparer.OrdinalIgnoreCase) {
        "Type", "Issue Type", "Тип", "Тип задачи",
    };

    /// <summary>Workflow custom field name, or null when absent or empty.</summary>
    internal static string? ReadStateName(JsonElement issue) => ReadEnumFieldName(issue, IsStateField);

    /// <summary>Issue-type custom field name, or null when absent or empty.</summary>
    internal static string? ReadTypeName(JsonElement issue) =>
        ReadEnumFieldName(issue, IsTypeField) is { } name && !string.IsNullOrWhiteSpace(name) ? name.Trim() : null;

    /// <summary>
    /// Shared by state and type lookups. It returns at the first matching field whose value is an
    /// object, even if that value has no name. Matching fields with a null value are passed over.
    /// </summary>
    private static string? ReadEnumFieldName(JsonElement issue, Func<string?, bool> isField) {
        if (issue.ValueKind != JsonValueKind.Object ||
            !issue.TryGetProperty("customFields", out var cf) ||
            cf.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var field in cf.EnumerateArray()) {
            if (!isField(Str(field, "name"))) continue;
            if (!TryGetObject(field, "value", out var value)) continue;
            // May be null when the value object lacks a string name; later fields are not tried in
            // that case.
            return Str(value, "name");
        }

        return null;
    }

    /// <summary>True for the YouTrack workflow field (English or Russian instances).</summary>
    internal static bool IsStateField(string? fieldName) =>
        !string.IsNullOrWhiteSpace(fieldName) && StateFieldNames.Contains(fieldName!.Trim());

    /// <summary>True for the YouTrack issue-type field (English or Russian instances).</summary>
    internal static bool IsTypeField(string? fieldName) =>
        !string.IsNullOrWhiteSpace(fieldName) && TypeFieldNames.Contains(fieldName!.Trim());

    /// <summary>
    /// Inline-renderable image attachments (MIME type starting with <c>image/</c>) with
    /// <c>url</c> made absolute, in the order YouTrack returns them, no de-duplication.
    /// </summary>
    internal static IReadOnlyList<IssueImageRef> ExtractImageAttachments(JsonElement issue, string siteRoot) {
        // Returns a shared empty array rather than null, so callers can enumerate without checks.
        if (issue.ValueKind != JsonValueKind.Object ||
            !issue.TryGetProperty("attachments", out var attachments) ||
            attachments.ValueKind != JsonValueKind.Array)
            return Array.Empty<IssueImageRef>();

        var refs = new List<IssueImageRef>();
        foreach (var att in attachments.EnumerateArray()) {
            if (att.ValueKind != JsonValueKind.Object) continue;
            var mimeType = Str(att, "mimeType");
            // Case-insensitive prefix check, so `IMAGE/PNG` also qualifies; a missing MIME type
            // excludes the attachment.
            if (mimeType == null || !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                continue;
            var url = AbsolutizeAttachmentUrl(siteRoot, Str(att, "url"));
            // Attachments whose url cannot be resolved are dropped rather than kept with a
            // relative link.
            if (url == null) continue;
            var name = Str(att, "name");
            // A blank file name is stored as null.
            refs.Add(new IssueImageRef(url, string.IsNullOrWhiteSpace(name) ? null : name));
        }

        return refs;
    }

    /// <summary>
    /// Resolves an attachment url against <paramref name="siteRoot"/>: absolute http(s) URLs pass
    /// through, protocol-relative URLs inherit the site root's scheme, leading-slash URLs resolve
    /// against the site root's scheme + authority (not the API root, which is
    /// <c>{siteRoot}/api</c>), and other relative URLs resolve against the instance root (siteRoot
    /// itself). Null for empty input or an anchor that is not absolute http(s).
    /// </summary>
    internal static string? AbsolutizeAttachmentUrl(string? siteRoot, string? attachmentUrl) {
        // Trimming happens before parsing, so surrounding whitespace does not block a match.
        if (string.IsNullOrWhiteSpace(attachmentUrl)) return null;
        var raw = attachmentUrl.Trim();

        // An absolute http(s) URL is returned as given. On Unix a leading-slash path can parse as
        // an absolute file URI, and the IsHttp check turns it away so it falls through to the
        // resolution below.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var abs) && IsHttp(abs))
            return raw;

        // Without a valid http(s) site root no relative form can be resolved, so the result is
        // null.
        if (!Uri.TryCreate(siteRoot, UriKind.Absolute, out var baseUri) || !IsHttp(baseUri))
            return null;

        // A relative path such as `files/1` is appended to the trimmed site root, keeping any path
        // the root has.
        if (!raw.StartsWith('/'))
            return DeriveSiteRoot(siteRoot!) + "/" + raw;

        // A rooted path keeps only the scheme and authority. With a site root ending in
        // `/youtrack`, the path `/youtrack/api/files/1` is joined without duplicating the prefix.
        return baseUri.Scheme + "://" + baseUri.Authority + raw;
    }

    private static bool IsHttp(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;

    /// <summary>
    /// Headers go on the client's defaults, so every request made through this client carries the
    /// bearer token and asks for JSON.
    /// </summary>
    private HttpClient CreateClient(string token) {
        var http = NewHttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    private static async Task<JsonDocument> GetJsonAsync(HttpClient http, string url,
        CancellationToken cancellationToken) {
        // The body is read before the status check so that error messages can include it.
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfUnsuccessful(response, body);
        // A success response with a non-JSON body is reported with at most 200 characters of it.
        try { return JsonDocument.Parse(body); } catch (JsonException e) {
            throw new InvalidOperationException("YouTrack returned an unexpected response: " + Cap(body), e);
        }
    }

    private static void ThrowIfUnsuccessful(HttpResponseMessage response, string body) {
        if (response.IsSuccessStatusCode) return;
        // HTTP 429 gets its own exception type carrying the server's Retry-After value; every
        // other failure becomes InvalidOperationException.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ProviderRateLimitedException("YouTrack rate limit exceeded.", ReadRetryAfter(response));
        throw new InvalidOperationException($"YouTrack request failed (HTTP {(int)response.StatusCode}): {SummarizeErrorBody(body)}");
    }

    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response) {
        var value = response.Headers.RetryAfter;
        if (value == null) return null;
        // A zero delta yields neither branch's value, so it ends as null.
        if (value.Delta is { } delta && delta > TimeSpan.Zero) return delta;
        if (value.Date is { } date) {
            // An absolute retry date becomes a span from now, e.g. a date 30 seconds ahead gives
            // about 30 seconds; a past date gives null.
            var fromNow = date - DateTimeOffset.UtcNow;
            return fromNow > TimeSpan.Zero ? fromNow : null;
        }

        return null;
    }

    private static bool TryGetObject(JsonElement element, string name, out JsonElement value) {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value)
            && value.ValueKind == JsonValueKind.Object) return true;
        // TryGetProperty may have set value to a non-object element, so it is reset to default
        // before returning false.
        value = default;
        return false;
    }

    /// <summary>
    /// Only JSON strings count; a number or object under that name gives null.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>YouTrack returns timestamps as Unix epoch milliseconds; Zensavex stores UTC.</summary>
    private static DateTimeOffset GetEpochDate(JsonElement element, string name) {
        // Numeric values are read as Unix epoch milliseconds, e.g. 1500 is 1.5 seconds after the
        // epoch, and come back with a zero UTC offset.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var millis))
            return DateTimeOffset.FromUnixTimeMilliseconds(millis);

        // A string value is parsed with invariant culture. Anything unparseable, or a missing
        // property, becomes the current time.
        return DateTimeOffset.TryParse(Str(element, name), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Whitespace-only values count as empty; null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static string Cap(string? s, int max = 200) {
        if (string.IsNullOrWhiteSpace(s)) return "no response body";
        var trimmed = s.Trim();
        // With the default max of 200, a longer text keeps 199 characters plus an ellipsis, 200 in
        // total.
        return trimmed.Length <= max ? trimmed : string.Concat(trimmed.AsSpan(0, max - 1), "…");
    }

    ///<inheritdoc />
    public async IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(string token, string baseUrl,
        ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // YouTrack has no pull requests here, so this feed reports complete with no items.
        feedStatus.MarkComplete();
        yield break;
    }

    ///<inheritdoc />
    public async IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(string token, string baseUrl, ProviderUser me,
        FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // Same empty, complete feed as the other pull-request lists.
        feedStatus.MarkComplete();
        yield break;
    }

    ///<inheritdoc />
    public async IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(string token, string baseUrl,
        ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // Same empty, complete feed as the other pull-request lists.
        feedStatus.MarkComplete();
        yield break;
    }

    ///<inheritdoc />
    public Task<PrTerminalActor?> GetPrTerminalActorAsync(string token, string? baseUrl, ProviderUser? me,
        string remoteUrl, string prExternalId, CancellationToken cancellationToken = default) =>
        Task.FromResult<PrTerminalActor?>(null);

    ///<inheritdoc />
    public async IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(string token, string baseUrl, ProviderUser? me,
        string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // Yields nothing and has no feed status to update.
        yield break;
    }

    ///<inheritdoc />
    public async IAsyncEnumerable<PrDto> ListOpenPrsAsync(string token, string baseUrl, ProviderUser? me,
        string remoteUrl, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // Same empty, complete feed as the other pull-request lists.
        feedStatus.MarkComplete();
        yield break;
    }

    ///<inheritdoc />
    public async IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(string token, string baseUrl,
        ProviderUser? me, string remoteUrl, string prExternalId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default) {
        // Yields nothing, like ListPrReviewsAsync.
        yield break;
    }

    ///<inheritdoc />
    /// <remarks>
    /// Best-effort: reads the workflow custom field's bundle (+ <c>ordinal</c>) and the issue's
    /// current state. Empty bundle returns <see cref="IssueStatusSnapshot.Empty"/>; any failure
    /// other than caller cancellation logs a warning and degrades the same way.
    /// </remarks>
    public async Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(string token, string? baseUrl,
        IssueRef issue, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(issue);
        // A missing base URL degrades to Empty here, whereas SetIssueStatusAsync throws for the
        // same input.
        if (string.IsNullOrWhiteSpace(baseUrl)) return IssueStatusSnapshot.Empty;

        try {
            using var http = CreateClient(token);
            // The issue id is escaped as a single path segment.
            using var doc = await GetJsonAsync(http, $"{DeriveApiRoot(baseUrl)}/issues/{Uri.EscapeDataString(issue.ExternalId)}/customFields"
                + $"?fields={Uri.EscapeDataString(StateFieldFields)}", cancellationToken).ConfigureAwait(false);
            // MapStateOptions returns Empty for an unexpected shape, so only transport, HTTP and
            // parse errors reach the catch below.
            return MapStateOptions(doc.RootElement);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Rethrow caller cancellation instead of degrading to Empty.
            throw;
        } catch (Exception ex) {
            // This branch also catches cancellations that did not come from the caller's token,
            // such as an HttpClient timeout, and degrades them to Empty.
            _logger.LogWarning(ex, "YouTrack state lookup failed for {IssueId}", issue.ExternalId);
            return IssueStatusSnapshot.Empty;
        }
    }

    /// <summary>
    /// Applies a status move by posting the field value back. The token shape round-trips:
    /// <c>POST /api/issues/{id}?fields=idReadable</c> with <c>{ customFields: [{ name, $type, value: { name } }] }</c>.
    /// </summary>
    public async Task SetIssueStatusAsync(string token, string? baseUrl, IssueRef issue, IssueStatusOption option,
        CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(option);
        // Writes fail loudly with the provider's write exception instead of degrading.
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ProviderWriteException("Base URL is required for YouTrack.");

        // A token from MapStateOptions gives back the field name and `$type` it was read with; a
        // bare or blank token falls back to State and StateIssueCustomField.
        var (fieldName, typeTag) = ParseFieldToken(option.Token);
        // Dictionaries are needed because `$type` cannot be written as a C# member name in an
        // anonymous type.
        var bodyObject = new {
            customFields = new[] {
                new Dictionary<string, object> {
                    ["name"] = fieldName,
                    ["$type"] = typeTag,
                    ["value"] = new Dictionary<string, object> { ["name"] = option.Id },
                },
            },
        };
        // Gives `{"customFields":[{"name":…,"$type":…,"value":{"name":…}}]}`, with option.Id sent
        // as the value name.
        var json = JsonSerializer.Serialize(bodyObject);

        using var http = CreateClient(token);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            DeriveApiRoot(baseUrl) + "/issues/" + Uri.EscapeDataString(issue.ExternalId)
            + "?fields=idReadable") {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
        };

        HttpResponseMessage response;
        // Send failures other than caller cancellation, timeouts included, are wrapped in
        // ProviderWriteException with the original as inner exception.
        try { response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false); } catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            throw new ProviderWriteException("YouTrack status request failed: " + ex.Message, ex);
        }

        // The response is disposed on both the success and the failure path.
        using (response) {
            if (response.IsSuccessStatusCode) return;
            // The body is read only on failure and reduced by SummarizeErrorBody before it goes
            // into the message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new ProviderWriteException(
                $"YouTrack rejected the move to '{option.DisplayName}' ({(int)response.StatusCode}): " +
                SummarizeErrorBody(body));
        }
    }

    /// <summary>
    /// Extracts the spinner catalog off a <c>customFields(...)</c> response. Looks up every
    /// workflow custom field (English or Russian field name), picks the
    /// first one with a populated bundle, and sorts its options by <c>ordinal</c>.
    /// Returns <see cref="IssueStatusSnapshot.Empty"/> when the root is unexpected or contains
    /// no populated bundle.
    /// </summary>
    internal static IssueStatusSnapshot MapStateOptions(JsonElement root) {
        // An error object or other non-array root yields Empty instead of throwing.
        if (root.ValueKind != JsonValueKind.Array) return IssueStatusSnapshot.Empty;

        foreach (var field in root.EnumerateArray()) {
            if (field.ValueKind != JsonValueKind.Object) continue;
            var fieldName = Str(field, "name");
            // Non-state custom fields are ignored; the name check is the same one that
            // ReadStateName uses.
            if (!IsStateField(fieldName)) continue;

            // The current value is read before the bundle checks, but it is only used if this
            // field also has a populated bundle.
            var current = TryGetObject(field, "value", out var value) ? Str(value, "name") : null;

            // State fields without a project bundle are skipped, and the next state field is
            // tried.
            if (!TryGetObject(field, "projectCustomField", out var pcf)) continue;
            if (!TryGetObject(pcf, "bundle", out var bundle)) continue;
            if (!bundle.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Array) continue;

            // The `$type` from the response is embedded in each option's token so that
            // SetIssueStatusAsync can echo it back.
            var typeTag = Str(field, "$type") ?? DefaultStateFieldType;

            var ordered = new List<(double ordinal, IssueStatusOption opt)>();
            foreach (var v in values.EnumerateArray()) {
                var name = Str(v, "name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Values without a numeric ordinal sort last via double.MaxValue. Example:
                // ordinals 2, none, 0 come out in the order 0, 2, none.
                var ord = v.TryGetProperty("ordinal", out var ordEl) && ordEl.ValueKind == JsonValueKind.Number && ordEl.TryGetDouble(out var d) ? d : double.MaxValue;
                // Each option's token has the form `{fieldName}|{typeTag}`, e.g.
                // `State|StateIssueCustomField`.
                ordered.Add((ord, new IssueStatusOption(name, name, null, $"{fieldName ?? DefaultStateFieldName}{TokenSeparator}{typeTag}")));
            }

            // A bundle whose values all lack names does not count; the search moves on to the next
            // state field.
            if (ordered.Count == 0) continue;

            // OrderBy is stable, so values with equal ordinals keep their bundle order.
            var options = ordered.OrderBy(o => o.ordinal).Select(o => o.opt).ToList();
            // A blank current value is reported as null; the options list is returned even when
            // the current value is not in it.
            return new IssueStatusSnapshot(string.IsNullOrWhiteSpace(current) ? null : current, options);
        }

        return IssueStatusSnapshot.Empty;
    }

    /// <summary>
    /// Splits a status token into (field name, $type tag). Tokens minted by
    /// <see cref="MapStateOptions"/> are shape <c>{fieldName}|{type}</c>. A bare token (no
    /// separator) defaults to the <see cref="DefaultStateFieldName"/> + <see cref="DefaultStateFieldType"/>
    /// pair.
    /// </summary>
    internal static (string fieldName, string typeTag) ParseFieldToken(string? token) {
        // Any blank token maps to the default pair.
        if (string.IsNullOrWhiteSpace(token)) return (DefaultStateFieldName, DefaultStateFieldType);
        var sep = token.LastIndexOf(TokenSeparator);
        // Example: `Stage` has no separator and maps to (State, StateIssueCustomField), so its
        // field name is replaced; `|X` and `A|` also take the defaults.
        if (sep <= 0 || sep >= token.Length - 1) return (DefaultStateFieldName, DefaultStateFieldType);
        // Because the split is on the last separator, `A|B|C` gives the field name `A|B` and the
        // tag `C`.
        var fieldName = token[..sep].Trim();
        var typeTag = token[(sep + 1)..].Trim();
        // Parts that are blank after trimming fall back one by one to their defaults.
        return (string.IsNullOrWhiteSpace(fieldName) ? DefaultStateFieldName : fieldName,
                string.IsNullOrWhiteSpace(typeTag) ? DefaultStateFieldType : typeTag);
    }

    /// <summary>
    /// Body summarizer: prefers a JSON <c>error_description</c>/<c>error</c>
    /// field, falls back to a leading-trim cap. Never returns the full body.
    /// </summary>
    internal static string SummarizeErrorBody(string? body) {
        // A blank body gives the same placeholder text that Cap uses.
        if (string.IsNullOrWhiteSpace(body)) return "no response body";
        try {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object) {
                var description = Str(root, "error_description");
                var errorValue = Str(root, "error");
                // error_description wins over error when both are non-blank.
                var message = FirstNonEmpty(description, errorValue);
                // Even the extracted message is capped at 200 characters.
                if (!string.IsNullOrWhiteSpace(message)) return Cap(message!);
            }
        } catch (JsonException) { }

        // Non-JSON bodies, arrays and objects without either field are capped from the trimmed raw
        // text.
        return Cap(body);
    }

    /// <summary>
    /// Default fallback for every capability this provider doesn't support (PRs, MRs,
    /// reviews, comments): a <see cref="NotSupportedException"/> named by call site.
    /// </summary>
    private static NotSupportedException Unsupported([CallerMemberName] string member = "")
        => new NotSupportedException("YouTrackProvider does not support pull requests (" + member + ").");

    ///<inheritdoc />
    public Task<RepositoryVisibility> GetRepositoryVisibilityAsync(string token, string? baseUrl, string remoteUrl,
        CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task<PrDto?> GetPrForBranchAsync(string token, string? baseUrl, ProviderUser? me, string remoteUrl,
        string branchName, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task<PrDto?> GetPrByIdAsync(string token, string? baseUrl, ProviderUser? me, string remoteUrl,
        string prExternalId, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task<PrWriteResult> CreatePullRequestAsync(string token, string? baseUrl, string remoteUrl,
        CreatePrRequest request, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(string token, string? baseUrl, string remoteUrl,
        string prExternalId, string headSha, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task MergePullRequestAsync(string token, string? baseUrl, string remoteUrl, string prExternalId,
        PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task SetPullRequestDraftAsync(string token, string? baseUrl, string remoteUrl, string prExternalId,
        bool isDraft, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task SetPullRequestStateAsync(string token, string? baseUrl, string remoteUrl, string prExternalId,
        bool open, CancellationToken cancellationToken = default)
        => throw Unsupported();

    ///<inheritdoc />
    public Task SubmitReviewAsync(string token, string? baseUrl, string remoteUrl, string prExternalId,
        ReviewSubmission review, CancellationToken cancellationToken = default)
        => throw Unsupported();
}
