using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The issue feed of Jira, its deployment detected at first contact and
/// remembered.
/// </summary>
public partial class JiraProvider
{
    /// <summary>The results one page of the feed query returns.</summary>
    private const int PageSize = 100;

    /// <summary>The most pages the feed query walks.</summary>
    private const int MaxPages = 10;

    /// <summary>
    /// The deployment of each site is cached, with keys compared case-insensitively, so only the
    /// first call probes serverInfo.
    /// </summary>
    private readonly ILogger<JiraProvider> _logger;
    private readonly IHttpClientFactory? _httpClientFactory;

    private readonly ConcurrentDictionary<string, JiraDeployment> _deploymentCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both arguments are optional. Without a factory, a new HttpClient is created for each call.
    /// </summary>
    public JiraProvider(IHttpClientFactory? httpClientFactory = null, ILogger<JiraProvider>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger ?? NullLogger<JiraProvider>.Instance;
    }
    /// <summary>A client from the factory when one was given, otherwise a new one.</summary>
    private HttpClient NewHttpClient() => _httpClientFactory?.CreateClient() ?? new HttpClient();

    public ProviderKind Kind => ProviderKind.Jira;
    /// <summary>
    /// Checks the token by asking for the current user. A failure status throws
    /// HttpRequestException through EnsureSuccessStatusCode.
    /// </summary>
    public async Task<ProviderUser> VerifyAsync(string token, string? baseUrl, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Site URL is required for Jira.", nameof(baseUrl));

        var deployment = await DetectDeploymentAsync(baseUrl, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, baseUrl, deployment);
        using var response = await http.GetAsync(ApiBase(deployment) + "/myself", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = doc.RootElement;
        var accountId = root.TryGetProperty("accountId", out var a) ? a.GetString() : null;
        var userKey = root.TryGetProperty("key", out var k) ? k.GetString() : null;
        var name = root.TryGetProperty("name", out var n) ? n.GetString() : null;
        var email = root.TryGetProperty("emailAddress", out var e) ? e.GetString() : null;
        var displayName = root.TryGetProperty("displayName", out var d) ? d.GetString() : null;

        // The Cloud identifies the user by accountId, and the Server by key or name; if none is
        // present, verification fails.
        var externalId = FirstNonEmpty(accountId, userKey, name);
        if (string.IsNullOrWhiteSpace(externalId))
            throw new InvalidOperationException("Jira did not return a user id.");

        // The user name falls back from name to email to the id; the display name falls back to
        // that user name.
        var userName = FirstNonEmpty(name, email, externalId);
        return new ProviderUser(externalId, userName, email, string.IsNullOrWhiteSpace(displayName) ? userName : displayName, TokenScopes: null);
    }
    /// <summary>
    /// The issues are fetched in full first and yielded afterwards, so a failure throws before any
    /// issue is returned.
    /// </summary>
    public async IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(feedStatus);

        // Without a site URL the feed is marked incomplete instead of throwing, so other providers
        // can still report.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured, "no Jira site URL configured");
            yield break;
        }
        var issues = await FetchAssignedIssuesAsync(token, baseUrl, feedStatus, cancellationToken).ConfigureAwait(false);
        foreach (var issue in issues)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return issue;
        }
    }
    private async Task<List<IssueDto>> FetchAssignedIssuesAsync(string token, string baseUrl, FeedStatus feedStatus, CancellationToken cancellationToken)
    {
        var deployment = await DetectDeploymentAsync(baseUrl, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, baseUrl, deployment);

        var siteBaseUrl = baseUrl.TrimEnd('/');
        // The feed always posts to /search under the deployment's API version; AutomationSearch
        // uses /search/jql on the Cloud instead.
        var searchUri = ApiBase(deployment) + "/search";
        var issues = new List<IssueDto>();
        var startAt = 0;
        var complete = false;
        for (var page = 0; page < MaxPages; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The issues assigned to whoever the token belongs to whose status
            // category is anything but done, the most recently updated first.
            var query = new
            {
                jql = "assignee = currentUser() AND statusCategory != Done ORDER BY updated DESC",
                startAt,
                maxResults = PageSize,
                fields = new[] { "summary", "description", "status", "labels", "issuetype", "created", "updated", "project", "parent", "attachment" },
            };
            var returned = 0;
            // If total is missing it reads as zero, which ends the loop after the first page.
            var total = 0;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, searchUri)
                {
                    Content = new StringContent(JsonSerializer.Serialize(query), Encoding.UTF8, "application/json")
                };
                using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                var root = doc.RootElement;
                total = root.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number
                    ? t.GetInt32()
                    : 0;
                if (root.TryGetProperty("issues", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    returned = list.GetArrayLength();
                    foreach (var issue in list.EnumerateArray())
                        if (MapIssue(issue, siteBaseUrl) is { } dto) issues.Add(dto);
                }
            }
            catch (Exception e)
            {
                // The failure is logged with its offset and rethrown unchanged, so the caller
                // still sees it.
                _logger.LogWarning(e, "Jira issue search failed for {BaseUrl} (startAt={StartAt})", baseUrl, startAt);
                throw;
            }

            // startAt moves by the count returned, since the server may cap the page size below
            // the one asked; an empty page ends the loop.
            startAt += returned;
            if (returned == 0 || startAt >= total)
            {
                complete = true;
                break;
            }
        }
        // The feed is complete only if the loop saw the end. Stopping at 10 pages of 100 marks it
        // incomplete.
        if (complete)
        {
            feedStatus.MarkComplete();
        }
        else
        {
            _logger.LogWarning("Jira assigned-issue fetch hit MaxPages={Max}; results may be truncated.", MaxPages);
            feedStatus.MarkIncomplete(FeedIncompleteReason.Truncated, $"hit MaxPages={MaxPages}");
        }
        return issues;
    }

    /// <summary>
    /// Maps one Jira issue of a search answer to the neutral <see cref="IssueDto"/>, or
    /// null when the issue carries no key or is already completed.
    /// </summary>
    /// <remarks>
    /// The description is the plain text of its document or its string. The issue type name
    /// is translated to its English name, since a Jira site is frequently localized, and it
    /// leads the labels.
    /// </remarks>
    internal static IssueDto? MapIssue(JsonElement issue, string siteBaseUrl)
    {
        // An issue without a key returns null; the feed skips it instead of failing.
        var key = issue.TryGetProperty("key", out var keyElem) ? keyElem.GetString() : null;
        if (string.IsNullOrWhiteSpace(key)) return null;

        var hasFields = issue.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object;

        string? status = null;
        if (hasFields && fields.TryGetProperty("status", out var statusElem) && statusElem.ValueKind == JsonValueKind.Object)
        {
            var category = statusElem.TryGetProperty("statusCategory", out var cat) && cat.ValueKind == JsonValueKind.Object
                           && cat.TryGetProperty("key", out var catKey) ? catKey.GetString() : null;
            status = statusElem.TryGetProperty("name", out var sName) ? sName.GetString() : null;

            // Done issues are dropped here as well as by the JQL, because a status whose name is
            // terminal can sit outside the Done category.
            if (IsCompletedStatus(category, status))
            {
                return null; // The issue already completed, not one to return.
            }
        }

        var summary = FieldText("summary") ?? string.Empty;

        string? description = null;
        if (hasFields && fields.TryGetProperty("description", out var descriptionElem))
        {
            description = descriptionElem.ValueKind switch
            {
                JsonValueKind.Object => JiraAdf.ToPlainText(descriptionElem),
                JsonValueKind.String => descriptionElem.GetString(),
                _ => null,
            };
        }

        // The issue type display name, Jira marks a sub-task on the type itself,
        // the name translated to its English name.
        var issueType = FieldObject("issuetype");
        var issueTypeName = issueType is { } typeElem && typeElem.TryGetProperty("name", out var typeName)
            ? NormalizeIssueType(typeName.GetString()) : null;
        var isSubtask = issueType is { } subtaskType && subtaskType.TryGetProperty("subtask", out var subtask)
            && subtask.ValueKind == JsonValueKind.True;

        var project = FieldObject("project");
        var projectName = project is { } nameProject && nameProject.TryGetProperty("name", out var pName) ? pName.GetString() : null;
        var projectKey = project is { } keyProject && keyProject.TryGetProperty("key", out var pKey) ? pKey.GetString() : null;

        var labels = new List<string>();
        // The issue type leads the labels so consumers can read the kind from the first label.
        if (!string.IsNullOrWhiteSpace(issueTypeName)) labels.Add(issueTypeName);
        if (hasFields && fields.TryGetProperty("labels", out var labelsElem) && labelsElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var label in labelsElem.EnumerateArray())
            {
                if (label.ValueKind != JsonValueKind.String) continue;
                var name = label.GetString();
                if (!string.IsNullOrWhiteSpace(name)) labels.Add(name);
            }
        }

        // The project link falls back to the site root when no project key was returned.
        var projectUrl = string.IsNullOrWhiteSpace(projectKey) ? siteBaseUrl : $"{siteBaseUrl}/browse/{projectKey}";

        var parent = FieldObject("parent");
        var parentKey = parent is { } parentElem && parentElem.TryGetProperty("key", out var parentKeyElem) ? parentKeyElem.GetString() : null;

        return new IssueDto(
            ProviderKind.Jira,
            key,
            ParseIssueNumber(key),
            $"{siteBaseUrl}/browse/{key}",
            summary,
            description,
            string.IsNullOrWhiteSpace(projectName) ? "Jira" : projectName,
            projectUrl,
            IssueState.Open,
            labels,
            GetDate(fields, "created"),
            GetDate(fields, "updated"),
            string.IsNullOrWhiteSpace(parentKey) ? null : parentKey,
            null,
            ExtractImageAttachments(fields),
            string.IsNullOrWhiteSpace(status) ? null : status,
            null,
            null,
            false,
            string.IsNullOrWhiteSpace(issueTypeName) ? null : issueTypeName.Trim(),
            isSubtask);

        string? FieldText(string name) =>
            hasFields && fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        JsonElement? FieldObject(string name) =>
            hasFields && fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;
    }

    /// <summary>
    /// The image attachments of one issue's fields, each with its content URL and its file
    /// name when it has one.
    /// </summary>
    internal static IReadOnlyList<IssueImageRef> ExtractImageAttachments(JsonElement fields)
    {
        if (fields.ValueKind != JsonValueKind.Object
            || !fields.TryGetProperty("attachment", out var attachments)
            || attachments.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<IssueImageRef>();
        }

        var result = new List<IssueImageRef>();
        foreach (var attachment in attachments.EnumerateArray())
        {
            if (attachment.ValueKind != JsonValueKind.Object) continue;
            var mimeType = attachment.TryGetProperty("mimeType", out var mime) && mime.ValueKind == JsonValueKind.String ? mime.GetString() : null;
            if (mimeType == null || !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) continue;
            var content = attachment.TryGetProperty("content", out var url) && url.ValueKind == JsonValueKind.String ? url.GetString() : null;
            if (string.IsNullOrWhiteSpace(content)) continue;
            var fileName = attachment.TryGetProperty("filename", out var fn) && fn.ValueKind == JsonValueKind.String ? fn.GetString() : null;
            result.Add(new IssueImageRef(content, string.IsNullOrWhiteSpace(fileName) ? null : fileName));
        }
        return result;
    }

    /// <summary>
    /// The English name of an issue type of Jira, the known types translated, every
    /// other one kept, an absent one stays absent.
    /// </summary>
    internal static string? NormalizeIssueType(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;
        return IssueTypeTranslations.TryGetValue(name.Trim(), out var english) ? english : name;
    }

    /// <summary>The number of one issue key, the part after its last dash, or zero.</summary>
    internal static int ParseIssueNumber(string key)
    {
        // A dash that comes last, or text after it that is not a number, yields zero. For example,
        // "ABC-" gives 0.
        var dash = key.LastIndexOf('-');
        return dash >= 0 && dash < key.Length - 1 && int.TryParse(key[(dash + 1)..], out var number) ? number : 0;
    }

    /// <summary>
    /// One date of an issue, the offset the Cloud writes, or now for a field
    /// that is absent or unreadable.
    /// </summary>
    private static DateTimeOffset GetDate(JsonElement fields, string name) =>
        fields.ValueKind == JsonValueKind.Object && fields.TryGetProperty(name, out var d)
        && d.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(d.GetString(), out var dto)
            ? dto : DateTimeOffset.UtcNow;

    /// <summary>
    /// The REST base path of one deployment, version 3 on the Cloud, version 2 on
    /// the Server, relative to the site URL so a context path is kept.
    /// </summary>
    private static string ApiBase(JiraDeployment deployment) => deployment == JiraDeployment.Cloud
        ? "rest/api/3" : "rest/api/2";

    /// <summary>
    /// The personal token of a composite token, the part after its first colon,
    /// or the whole token when there is no such part.
    /// </summary>
    internal static string ExtractPat(string composite)
    {
        // "user@x:secret" gives "secret". A token with no colon, or one ending in a colon, is
        // returned whole.
        var idx = composite.IndexOf(':');
        return idx < 0 || idx >= composite.Length - 1 ? composite : composite[(idx + 1)..];
    }

    /// <summary>The first argument that is not empty or all whitespace, otherwise null.</summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Whether a status is terminal: its category is done, or its name is one of the
    /// known terminal names.
    /// </summary>
    internal static bool IsCompletedStatus(string? statusCategoryKey, string? statusName)
    {
        // The Jira status category "done" covers completed and cancelled.
        if (string.Equals(statusCategoryKey, "done", StringComparison.OrdinalIgnoreCase)) return true;
        // The name is trimmed and compared without regard to case, so "Closed " counts as
        // terminal.
        return statusName != null && CompletedStatusNames.Contains(statusName.Trim());
    }
    private async Task<JiraDeployment> DetectDeploymentAsync(string baseUrl, CancellationToken cancellationToken)
    {
        // The cache key drops trailing slashes, so "site/" and "site" share one entry.
        var key = baseUrl.TrimEnd('/');
        if (_deploymentCache.TryGetValue(key, out var known)) return known;

        try
        {
            using var probe = NewHttpClient();
            probe.BaseAddress = new Uri(key + "/");
            probe.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // serverInfo is served under v2 on both deployments, so it can be probed before the
            // deployment is known.
            using var response = await probe.GetAsync("rest/api/2/serverInfo", cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                using var info = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                var kind = info.RootElement.TryGetProperty("deploymentType", out var type)
                           && string.Equals(type.GetString(), "Cloud", StringComparison.OrdinalIgnoreCase)
                    ? JiraDeployment.Cloud : JiraDeployment.Server;
                // Only a successful probe is cached; a guess made from the host name is tried
                // again on the next call.
                _deploymentCache[key] = kind;
                return kind;
            }
        }
        catch { /* The host is not reachable or is not Jira, the name decides. */ }

        // If the probe fails, any host under .atlassian.net is taken as the Cloud and any other
        // host as the Server.
        return key.Contains(".atlassian.net", StringComparison.OrdinalIgnoreCase)
            ? JiraDeployment.Cloud : JiraDeployment.Server;
    }
    /// <summary>
    /// A client for one deployment, Basic with the composite token on the Cloud,
    /// Bearer with its personal token on the Server.
    /// </summary>
    private HttpClient CreateClient(string compositeToken, string baseUrl, JiraDeployment deployment)
    {
        var http = NewHttpClient();
        http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        if (deployment == JiraDeployment.Cloud)
        {
            // The Cloud takes the whole composite token, email:token, as Basic credentials; the
            // Server takes only the part after the colon, as a Bearer token.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(compositeToken));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
        }
        else
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ExtractPat(compositeToken));
        }
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }
}
