/*
 * Automation calls on Jira issues run through one fixed sequence. The arguments are checked,
 * RequireSite normalizes the site URL, DetectDeploymentAsync picks Cloud or Server from its
 * per-site cache, and CreateClient builds a client with the matching authentication. Reads then go
 * through GetJsonAsync, which returns a JsonDocument the caller disposes, and writes go through
 * SendWriteAsync. The static Map helpers turn JsonElements into domain records, tolerating missing
 * or mistyped properties. CompleteAsync then fetches the remaining comment and history pages
 * whenever an embedded list is shorter than its stated total. Searches page by nextPageToken on
 * the Cloud and by startAt on the Server.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The issue automation of Jira Cloud and Jira Server or Data Center: reading an issue,
/// its transitions, its project's statuses and searches, adding a comment and moving an
/// issue through a transition. An answer that is wanting throws, and a refused write is
/// reported with Jira's own words. The Cloud gets a comment in the Atlassian Document
/// Format, the Server in wiki text. Jira is not a Git host, so its pull request surface
/// says so by throwing.
/// </summary>
public partial class JiraProvider : IIssueTrackerAutomation, IProvider
{
    /// <summary>The issue fields asked from Jira, the same set for both its deployments.</summary>
    private const string IssueFields = "summary,description,status,issuetype,project,assignee,reporter,labels,created,updated";

    /// <summary>The page size of the automation reads.</summary>
    private const int AutomationPage = 100;

    /// <summary>The most pages one automation read walks for a search, comments or history.</summary>
    private const int MaxAutomationPages = 50;

    /// <summary>The most results one search returns.</summary>
    private const int MaxSearchResults = MaxPages * PageSize;

    /// <summary>
    /// The JsonDocument must stay alive until CompleteAsync returns, because that method reads
    /// elements of doc.RootElement. The using var disposes it only when this method ends.
    /// </summary>
    public async Task<IssueDetail> GetIssueAsync(string token, string? baseUrl, string key, IssueReadOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(options);

        var site = RequireSite(baseUrl);
        var deployment = await DetectDeploymentAsync(site, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, site, deployment);

        var changelog = options.Changelog ? "&expand=changelog" : "";
        // With comments requested, the fields list gains ",comment" at the end, and with the
        // changelog requested, "&expand=changelog" is appended. The key is trimmed and escaped as
        // one path segment.
        var path = $"{ApiBase(deployment)}/issue/{Escape(key)}?fields={FieldsFor(options)}{changelog}";
        using var doc = await GetJsonAsync(http, path, "issue " + key, cancellationToken).ConfigureAwait(false);

        // MapIssueDetail returns null only for a root that is not an object or has no string key.
        // That case becomes a read exception rather than an empty detail.
        var issue = MapIssueDetail(doc.RootElement, site, options)
            ?? throw new ProviderReadException($"Jira's answer for issue {key} is not an issue.");
        return await CompleteAsync(http, deployment, doc.RootElement, issue, options, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<IssueTransition>> GetTransitionsAsync(string token, string? baseUrl, string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var site = RequireSite(baseUrl);
        var deployment = await DetectDeploymentAsync(site, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, site, deployment);

        using var doc = await GetJsonAsync(http, $"{ApiBase(deployment)}/issue/{Escape(key)}/transitions",
            "the transitions of " + key, cancellationToken).ConfigureAwait(false);
        // A missing transition list is an error here, unlike in MapTransitionsDetailed, which
        // would return an empty list. This keeps "no transitions available" apart from "not a
        // transition answer".
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("transitions", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            throw new ProviderReadException($"Jira's answer for the transitions of {key} has no transition list.");
        }
        // Entries without an id, or without a destination status that has an id, are dropped by
        // the mapper, so the result can be shorter than Jira's list.
        return MapTransitionsDetailed(doc.RootElement);
    }

    public async Task<IReadOnlyList<ProjectIssueTypeStatuses>> GetProjectStatusesAsync(string token, string? baseUrl, string projectKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectKey);

        var site = RequireSite(baseUrl);
        var deployment = await DetectDeploymentAsync(site, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, site, deployment);

        using var doc = await GetJsonAsync(http, $"{ApiBase(deployment)}/project/{Escape(projectKey)}/statuses",
            "the statuses of project " + projectKey, cancellationToken).ConfigureAwait(false);
        // The project statuses answer is an array of issue types, so any other root kind throws
        // rather than mapping to an empty list.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new ProviderReadException($"Jira's answer for the statuses of project {projectKey} is not a list.");
        }
        return MapProjectStatuses(doc.RootElement);
    }

    public async Task<IssueSearchResult> SearchAsync(string token, string? baseUrl, string jql, int maxResults, IssueReadOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(jql);
        ArgumentNullException.ThrowIfNull(options);

        var site = RequireSite(baseUrl);
        var deployment = await DetectDeploymentAsync(site, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, site, deployment);

        // Clamps the request to at least one and at most MaxSearchResults (10 × 100 = 1000). A
        // maxResults of 0 asks for 1, and 5000 asks for 1000.
        var wanted = Math.Clamp(maxResults, 1, MaxSearchResults);
        var issues = new List<IssueDetail>();
        int? total = null;
        var exhausted = false;
        var startAt = 0;
        string? nextPageToken = null;
        // Stops at MaxAutomationPages or as soon as enough issues are collected. Issues that fail
        // to map do not count, so more pages can be fetched to make up for them.
        for (var page = 0; page < MaxAutomationPages && issues.Count < wanted; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Asks only for what is still missing. With 250 wanted and 200 collected, the next
            // page asks for 50.
            var pageSize = Math.Min(AutomationPage, wanted - issues.Count);
            var fields = FieldsFor(options);
            var changelog = options.Changelog ? "&expand=changelog" : "";
            // The Cloud uses the search/jql endpoint with an opaque nextPageToken, sent only after
            // the first page. The Server uses the search endpoint with a numeric startAt offset.
            // Both escape the JQL as a query value.
            var path = deployment == JiraDeployment.Cloud
                ? $"{ApiBase(deployment)}/search/jql?jql={Uri.EscapeDataString(jql)}&maxResults={pageSize}&fields={fields}{changelog}" + (nextPageToken == null ? "" : "&nextPageToken=" + Uri.EscapeDataString(nextPageToken))
                : $"{ApiBase(deployment)}/search?jql={Uri.EscapeDataString(jql)}&startAt={startAt}&maxResults={pageSize}&fields={fields}{changelog}";

            using var doc = await GetJsonAsync(http, path, "an issue search", cancellationToken).ConfigureAwait(false);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("issues", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                throw new ProviderReadException("Jira's answer for an issue search has no issue list.");
            }
            // Total is updated from any page that carries a numeric total. Otherwise it keeps its
            // last value, or null if no page carried one.
            if (root.TryGetProperty("total", out var totalValue) && totalValue.ValueKind == JsonValueKind.Number)
            {
                total = totalValue.GetInt32();
            }
            var returned = 0;
            // Every array entry is counted, including entries past the wanted count and entries
            // without a key. This keeps startAt in step with the server's own position. Each
            // mapped issue also goes through CompleteAsync, which can send further requests for
            // that issue.
            foreach (var issue in list.EnumerateArray())
            {
                returned++;
                if (issues.Count >= wanted) continue;
                var mapped = MapIssueDetail(issue, site, options);
                if (mapped != null)
                {
                    issues.Add(await CompleteAsync(http, deployment, issue, mapped, options, cancellationToken).ConfigureAwait(false));
                }
            }
            startAt += returned;
            nextPageToken = root.TryGetProperty("nextPageToken", out var next) && next.ValueKind == JsonValueKind.String
                ? next.GetString() : null;

            // The Cloud has finished when no next token comes back or isLast is true. The Server
            // has finished on an empty page, or when the offset reaches the known total.
            bool done = deployment == JiraDeployment.Cloud
                ? nextPageToken == null || (root.TryGetProperty("isLast", out var last) && last.ValueKind == JsonValueKind.True)
                : returned == 0 || (total.HasValue && startAt >= total.Value);
            if (done)
            {
                exhausted = true;
                break;
            }
        }
        // With a total, the result is truncated whenever Jira holds more than was collected. For
        // example, a total of 1200 with 1000 collected is truncated. Without a total, it is
        // truncated unless paging reached its end, so stopping because enough issues were
        // collected also counts as truncated.
        var truncated = total.HasValue ? total.Value > issues.Count : !exhausted;
        return new IssueSearchResult(issues, total, truncated);
    }

    /// <summary>
    /// The site check uses write: true, so a missing URL throws ProviderWriteException. The body
    /// may be empty but not null. Its format follows the deployment, through CommentPayload.
    /// </summary>
    public async Task<IssueCommentRef> AddCommentAsync(string token, string? baseUrl, string key, string body, string? marker, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(body);

        var site = RequireSite(baseUrl, write: true);
        var deployment = await DetectDeploymentAsync(site, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, site, deployment);

        var payload = CommentPayload(body, marker, deployment == JiraDeployment.Cloud);
        using var doc = await SendWriteAsync(http, HttpMethod.Post, $"{ApiBase(deployment)}/issue/{Escape(key)}/comment",
            payload, "the comment on " + key, cancellationToken).ConfigureAwait(false);
        // A success with an empty or non-JSON body gives a null document. The default JsonElement
        // then has an Undefined kind, the id reads as null, and the method throws below.
        var root = doc?.RootElement ?? default;
        var id = root.ValueKind == JsonValueKind.Object ? Text(root, "id") : null;
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ProviderWriteException($"Jira accepted the comment on {key} but named no comment id.");
        }
        // The returned URL points at the comment on the issue page, built as
        // site/browse/KEY?focusedCommentId=ID#comment-ID. The created time is null when Jira's
        // answer has none or it cannot be parsed.
        return new IssueCommentRef(id, $"{site}/browse/{key}?focusedCommentId={id}#comment-{id}",
            ParseJiraTime(Text(root, "created")));
    }

    /// <summary>
    /// Success is the absence of an exception. Any body Jira returns is parsed by SendWriteAsync
    /// and disposed unread.
    /// </summary>
    public async Task TransitionAsync(string token, string? baseUrl, string key, string transitionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(transitionId);

        var site = RequireSite(baseUrl, write: true);
        var deployment = await DetectDeploymentAsync(site, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, site, deployment);

        var payload = new JsonObject { ["transition"] = new JsonObject { ["id"] = transitionId } };
        using var doc = await SendWriteAsync(http, HttpMethod.Post, $"{ApiBase(deployment)}/issue/{Escape(key)}/transitions",
            payload, "transition " + transitionId + " of " + key, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps one issue of a read to its detail given the read options, its issuetype a
    /// translated name, its status changes oldest first. An issue without a key is not an
    /// issue, and null is returned for it.
    /// </summary>
    internal static IssueDetail? MapIssueDetail(JsonElement issue, string siteBaseUrl, IssueReadOptions options)
    {
        // A key must be a non-empty string. When fields is absent, it stays the default
        // JsonElement, and the Text and Object helpers return null for every lookup on it.
        if (issue.ValueKind != JsonValueKind.Object || Text(issue, "key") is not { Length: > 0 } key) return null;
        var baseTrimmed = siteBaseUrl.TrimEnd('/');
        var fields = issue.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;

        // A missing or id-less status becomes a placeholder with an empty id and name below, so
        // Status is never null.
        var status = Object(fields, "status") is { } st ? MapStatus(st) : null;
        var issueTypeElem = Object(fields, "issuetype");
        var projectElem = Object(fields, "project");
        var labels = new List<string>();
        if (fields.ValueKind == JsonValueKind.Object
            && fields.TryGetProperty("labels", out var labelsElem)
            && labelsElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var label in labelsElem.EnumerateArray())
            {
                // Only length is checked, so a whitespace-only label is kept here. The issue type
                // is not added to the labels in this mapping.
                if (label.ValueKind == JsonValueKind.String && label.GetString() is { Length: > 0 } name)
                {
                    labels.Add(name);
                }
            }
        }
        // The comment list is read only when comments were requested and the fields carry a
        // comment object. The changelog is likewise read only when requested, from the embedded
        // histories list.
        var comments = options.Comments && Object(fields, "comment") is { } commentContainer
            ? MapComments(commentContainer) : Array.Empty<IssueComment>();
        var (changes, latestChangelogId) = options.Changelog && Object(issue, "changelog") is { } changelog
            ? MapChangelog(changelog, "histories") : (Array.Empty<IssueStatusChange>(), null);

        return new IssueDetail(
            Key: key,
            Id: Text(issue, "id") ?? "",
            Summary: Text(fields, "summary") ?? "",
            Description: BodyText(fields, "description"),
            Status: status ?? new IssueStatusInfo("", "", null),
            IssueTypeId: issueTypeElem is { } it ? Text(it, "id") : null,
            IssueType: issueTypeElem is { } it2 ? NormalizeIssueType(Text(it2, "name")) : null,
            IsSubtask: issueTypeElem is { } it3 && it3.TryGetProperty("subtask", out var sub) && sub.ValueKind == JsonValueKind.True,
            ProjectKey: projectElem is { } pr ? Text(pr, "key") : null,
            ProjectName: projectElem is { } pr2 ? Text(pr2, "name") : null,
            Assignee: Object(fields, "assignee") is { } ase ? MapPerson(ase) : null,
            Reporter: Object(fields, "reporter") is { } rep ? MapPerson(rep) : null,
            Labels: labels,
            Created: ParseJiraTime(Text(fields, "created")),
            Updated: ParseJiraTime(Text(fields, "updated")),
            Url: baseTrimmed + "/browse/" + key,
            Comments: comments,
            StatusChanges: changes,
            LatestChangelogId: latestChangelogId,
            CommentsRead: options.Comments,
            ChangelogRead: options.Changelog);
    }

    /// <summary>The comments of one comment container, those without an id skipped.</summary>
    internal static IReadOnlyList<IssueComment> MapComments(JsonElement container)
    {
        // Returns an empty list when the container has no comments array. An entry needs an object
        // with a non-empty string id, and a missing body becomes an empty string.
        if (container.ValueKind != JsonValueKind.Object
            || !container.TryGetProperty("comments", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<IssueComment>();
        }
        var result = new List<IssueComment>();
        foreach (var comment in list.EnumerateArray())
        {
            if (comment.ValueKind != JsonValueKind.Object || Text(comment, "id") is not { Length: > 0 } id) continue;
            result.Add(new IssueComment(id,
                Object(comment, "author") is { } author ? MapPerson(author) : null,
                BodyText(comment, "body") ?? "",
                ParseJiraTime(Text(comment, "created")),
                ParseJiraTime(Text(comment, "updated"))));
        }
        return result;
    }

    /// <summary>
    /// The status changes of one history container, read from the list named by
    /// <paramref name="listName"/> (<c>histories</c> inside an issue, <c>values</c> on a
    /// changelog page), oldest first, with the highest history id seen.
    /// </summary>
    internal static (IReadOnlyList<IssueStatusChange>, string?) MapChangelog(JsonElement container, string listName)
    {
        // Returns an empty list and a null id when the named list is missing, so a caller can pass
        // any container.
        if (container.ValueKind != JsonValueKind.Object
            || !container.TryGetProperty(listName, out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return (Array.Empty<IssueStatusChange>(), null);
        }
        var changes = new List<IssueStatusChange>();
        string? latest = null;
        foreach (var history in list.EnumerateArray())
        {
            if (history.ValueKind != JsonValueKind.Object || Text(history, "id") is not { Length: > 0 } id) continue;
            // The latest id is taken from every history that has an id, even one later skipped for
            // a missing time or missing items. Ids compare as numbers when both parse, so "1000"
            // beats "9", where string order would not.
            if (latest == null || CompareHistoryIds(id, latest) > 0) latest = id;
            // A history without a parsable created time is dropped entirely, because a change
            // needs a timestamp to be sorted.
            if (ParseJiraTime(Text(history, "created")) is not { } at
                || !history.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array) continue;
            var author = Object(history, "author") is { } authorElem ? MapPerson(authorElem) : null;
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A fieldId of exactly "status" decides the match. Without a fieldId, the field
                // name "status" counts in any case, as long as the fieldtype is not "custom", so a
                // custom field that happens to be called Status is not taken for the workflow
                // status.
                var isStatus = string.Equals(Text(item, "fieldId"), "status", StringComparison.Ordinal)
                    || (Text(item, "fieldId") == null
                        && string.Equals(Text(item, "field"), "status", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Text(item, "fieldtype"), "custom", StringComparison.OrdinalIgnoreCase));
                // A status item without a destination id is skipped. The from values may be null.
                if (!isStatus || Text(item, "to") is not { Length: > 0 }) continue;
                changes.Add(new IssueStatusChange(id, at, author, Text(item, "from"), Text(item, "fromString"), Text(item, "to")!, Text(item, "toString")));
            }
        }
        // Sorted by time, and then by history id for equal times. This orders changes across
        // histories regardless of the order Jira listed them in.
        changes.Sort((x, y) => x.At != y.At ? x.At.CompareTo(y.At) : CompareHistoryIds(x.Id, y.Id));
        return (changes, latest);
    }

    /// <summary>
    /// The transitions of a transition answer, each with its destination status, named by
    /// the destination when the transition has no name of its own.
    /// </summary>
    internal static IReadOnlyList<IssueTransition> MapTransitionsDetailed(JsonElement root)
    {
        // Returns an empty list for a root without a transitions array. An entry needs a non-empty
        // string id and a destination status that MapStatus accepts.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("transitions", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<IssueTransition>();
        }
        var result = new List<IssueTransition>();
        foreach (var transition in list.EnumerateArray())
        {
            if (transition.ValueKind != JsonValueKind.Object || Text(transition, "id") is not { Length: > 0 } id) continue;
            if (Object(transition, "to") is { } destination && MapStatus(destination) is { } to)
            {
                // A transition without its own name takes the destination status name.
                result.Add(new IssueTransition(id, Text(transition, "name") ?? to.Name, to));
            }
        }
        return result;
    }

    /// <summary>
    /// The issue type lists of one project statuses answer, each carrying the statuses that
    /// type reaches in the order the project answered.
    /// </summary>
    internal static IReadOnlyList<ProjectIssueTypeStatuses> MapProjectStatuses(JsonElement root)
    {
        // Each issue type needs a non-empty string id, and its name falls back to that id.
        // Statuses that MapStatus rejects are left out, and the rest keep the project's order.
        if (root.ValueKind != JsonValueKind.Array) return Array.Empty<ProjectIssueTypeStatuses>();
        var result = new List<ProjectIssueTypeStatuses>();
        foreach (var type in root.EnumerateArray())
        {
            if (type.ValueKind != JsonValueKind.Object || Text(type, "id") is not { Length: > 0 } id) continue;
            var statuses = new List<IssueStatusInfo>();
            if (type.TryGetProperty("statuses", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var status in list.EnumerateArray())
                {
                    if (MapStatus(status) is { } mapped) statuses.Add(mapped);
                }
            }
            result.Add(new ProjectIssueTypeStatuses(id, Text(type, "name") ?? id,
                type.TryGetProperty("subtask", out var sub) && sub.ValueKind == JsonValueKind.True, statuses));
        }
        return result;
    }

    /// <summary>The status of one answer, the name and the category key, the one the terminal state is read from.</summary>
    internal static IssueStatusInfo? MapStatus(JsonElement status)
    {
        // A status needs a non-empty string id. Its name falls back to that id, and the category
        // key is null when statusCategory is missing.
        if (status.ValueKind != JsonValueKind.Object || Text(status, "id") is not { Length: > 0 } id) return null;
        var category = Object(status, "statusCategory") is { } sc ? Text(sc, "key") : null;
        return new IssueStatusInfo(id, Text(status, "name") ?? id, category);
    }

    /// <summary>One person of an automation answer, keyed by the account id, the name or the key the answer carries.</summary>
    internal static IssuePerson? MapPerson(JsonElement user)
    {
        // The id is the first non-blank of accountId, key and name. Name still carries only the
        // raw name field, which can be null on the Cloud while accountId supplies the id.
        if (user.ValueKind != JsonValueKind.Object) return null;
        var name = Text(user, "name");
        var id = FirstNonEmpty(Text(user, "accountId"), Text(user, "key"), name);
        if (string.IsNullOrWhiteSpace(id)) return null;
        return new IssuePerson(id, name, Text(user, "displayName"), Text(user, "emailAddress"));
    }

    /// <summary>One time of an automation answer, Jira's own offset forms first, any other form read as universal.</summary>
    internal static DateTimeOffset? ParseJiraTime(string? value)
    {
        // Blank input gives null rather than a fallback time, so callers can tell that a time was
        // missing.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The exact formats are tried first, with three fractional digits or none and an offset.
        // AssumeUniversal only affects input that has no offset.
        if (DateTimeOffset.TryParseExact(value.Trim(), JiraTimeFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed;
        }
        // The general parse catches any other form. A time without an offset is read as UTC, and
        // an unreadable one gives null.
        return DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out parsed) ? parsed : null;
    }

    /// <summary>
    /// The content of one comment in its deployment's own format: on the Cloud an ADF
    /// document with the marker appended as text, on the Server wiki text with the marker's
    /// anchor as an anchor macro.
    /// </summary>
    internal static JsonObject CommentPayload(string body, string? marker, bool cloud)
    {
        // On the Cloud, trailing whitespace is trimmed from the body, the full marker is appended
        // after a blank line, and the text becomes an ADF document through JiraAdf.FromPlainText.
        if (cloud)
        {
            var text = string.IsNullOrEmpty(marker) ? body : body.TrimEnd() + "\n\n" + marker;
            return new JsonObject { ["body"] = JiraAdf.FromPlainText(text) };
        }
        // On the Server, only the marker's anchor is used, appended as an {anchor:...} macro. With
        // no marker, or an empty anchor, the body is sent exactly as given, without trimming.
        var anchor = string.IsNullOrEmpty(marker) ? "" : IssueCommentMarker.AnchorOf(marker!);
        return new JsonObject { ["body"] = anchor.Length == 0 ? body : body.TrimEnd() + "\n\n{anchor:" + anchor + "}" };
    }
    /// <summary>
    /// Only the comments and the history of the issue are filled in further. Everything else in the
    /// detail comes from the first answer, and the record is replaced through with-expressions.
    /// </summary>
    private async Task<IssueDetail> CompleteAsync(HttpClient http, JiraDeployment deployment, JsonElement issue, IssueDetail detail, IssueReadOptions options, CancellationToken cancellationToken)
    {
        var fields = issue.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;
        // Paging starts only when the stated total exceeds the embedded count. The pages then
        // replace the embedded list entirely, from offset 0. For example, a total of 130 with 100
        // embedded reads offset 0 (100 comments) and then offset 100 (30 comments).
        if (options.Comments && Object(fields, "comment") is { } commentContainer
            && Total(commentContainer) is int commentTotal && commentTotal > detail.Comments.Count)
        {
            var comments = new List<IssueComment>();
            for (var page = 0; page < MaxAutomationPages && comments.Count < commentTotal; page++)
            {
                using var doc = await GetJsonAsync(http, $"{ApiBase(deployment)}/issue/{Escape(detail.Key)}/comment?startAt={comments.Count}&maxResults={AutomationPage}",
                    "the comments of " + detail.Key, cancellationToken).ConfigureAwait(false);
                var counted = MapComments(doc.RootElement);
                // An empty page ends the loop early. The shortfall check below then throws instead
                // of returning a partial list.
                if (counted.Count == 0) break;
                comments.AddRange(counted);
            }
            if (comments.Count < commentTotal)
            {
                throw new ProviderReadException($"Jira listed {comments.Count} of the {commentTotal} comments of {detail.Key}.");
            }
            detail = detail with { Comments = comments };
        }
        // History pages are fetched only on the Cloud. On the Server, the embedded histories are
        // the whole changelog this method returns.
        if (options.Changelog && deployment == JiraDeployment.Cloud
            && Object(issue, "changelog") is { } changelog
            && Total(changelog) is int historyTotal && historyTotal > Length(changelog, "histories"))
        {
            var changes = new List<IssueStatusChange>();
            string? latest = null;
            var read = 0;
            for (var page = 0; page < MaxAutomationPages && read < historyTotal; page++)
            {
                using var doc = await GetJsonAsync(http, $"{ApiBase(deployment)}/issue/{Escape(detail.Key)}/changelog?startAt={read}&maxResults={AutomationPage}",
                    "the history of " + detail.Key, cancellationToken).ConfigureAwait(false);
                // The offset advances by the raw count of entries in values, not by mapped status
                // changes. Histories that change other fields still move the position forward.
                var counted = Length(doc.RootElement, "values");
                if (counted == 0) break;
                read += counted;
                var (entries, mostRecent) = MapChangelog(doc.RootElement, "values");
                changes.AddRange(entries);
                // Merges the most recent id of each page, so LatestChangelogId is the highest id
                // across all pages.
                if (mostRecent != null && (latest == null || CompareHistoryIds(mostRecent, latest) > 0)) latest = mostRecent;
            }
            if (read < historyTotal)
            {
                throw new ProviderReadException($"Jira listed {read} of the {historyTotal} history entries of {detail.Key}.");
            }
            // The pages are sorted separately, so the merged list is sorted again as a whole, by
            // time and then by history id.
            changes.Sort((x, y) => x.At != y.At ? x.At.CompareTo(y.At) : CompareHistoryIds(x.Id, y.Id));
            detail = detail with { StatusChanges = changes, LatestChangelogId = latest };
        }
        return detail;
    }

    /// <summary>One read answer as JSON; an unreachable host, a rate limit, a failure status or a body that is not JSON throws.</summary>
    private static async Task<JsonDocument> GetJsonAsync(HttpClient http, string path, string what, CancellationToken cancellationToken)
    {
        // Only connection-level HttpRequestException is wrapped, with no status code. Cancellation
        // passes through.
        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new ProviderReadException("Jira could not be reached to read " + what + ": " + e.Message, null, e);
        }
        using (response)
        {
            // The body is read before the status checks, so an error answer's text can go into the
            // exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // The delay is Retry-After's delta. It is null when the header is absent or gives
                // a date instead of seconds.
                throw new ProviderRateLimitedException("Jira is rate limiting the read of " + what + ".", response.Headers.RetryAfter?.Delta);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ProviderReadException($"Jira answered {(int)response.StatusCode} reading {what}: {SummarizeErrorBody(body)}", (int)response.StatusCode);
            }
            try
            {
                // The caller owns the returned document and must dispose it.
                return JsonDocument.Parse(body);
            }
            catch (JsonException e)
            {
                throw new ProviderReadException("Jira's answer reading " + what + " is not JSON.", (int)response.StatusCode, e);
            }
        }
    }

    /// <summary>
    /// A JSON answer of what was written, the one a comment returns, an answer with no body
    /// or one that is not JSON surfaces without it, a refusal is recorded with Jira's words.
    /// </summary>
    private static async Task<JsonDocument?> SendWriteAsync(HttpClient http, HttpMethod method, string path, JsonObject payload, string what, CancellationToken cancellationToken)
    {
        // Checks run in this order: 429 becomes rate limited, 500 and above become
        // HttpRequestException with the status code, any other failure becomes
        // ProviderWriteException, and a success with an empty or non-JSON body returns null.
        // Errors from SendAsync itself are not wrapped here.
        using var request = new HttpRequestMessage(method, path)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new ProviderRateLimitedException("Jira is rate limiting " + what + ".", response.Headers.RetryAfter?.Delta);
        }
        if (status >= 500)
        {
            throw new HttpRequestException($"Jira answered {status} to {what}: {SummarizeErrorBody(body)}", null, response.StatusCode);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new ProviderWriteException($"Jira refused {what} ({status}): {SummarizeErrorBody(body)}");
        }
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A site, trimmed, naming its missing URL in words naming Jira.</summary>
    private static string RequireSite(string? baseUrl, bool write = false)
    {
        // Surrounding whitespace and every trailing slash are removed, so building "/browse/KEY"
        // never produces a double slash.
        if (!string.IsNullOrWhiteSpace(baseUrl)) return baseUrl.Trim().TrimEnd('/');
        // The exception type follows the caller's kind, so a write reports a write failure and a
        // read a read failure.
        throw write ? new ProviderWriteException("Site URL is required for Jira.") : new ProviderReadException("Site URL is required for Jira.");
    }

    /// <summary>The fields asked for one read, with the comment field when comments are read.</summary>
    private static string FieldsFor(IssueReadOptions options) =>
        options.Comments ? IssueFields + ",comment" : IssueFields;

    /// <summary>A key made safe for the path, the segment a key is one of.</summary>
    private static string Escape(string value) => Uri.EscapeDataString(value.Trim());

    /// <summary>
    /// Returns a value only for a JSON string. A numeric id, for example, reads as null, which is
    /// why numeric ids are skipped by the mappers.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Returns null for a missing property and for any non-object value, including JSON null.
    /// </summary>
    private static JsonElement? Object(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object ? p : null;

    /// <summary>A description in its text, the Server's plain string or the Cloud's document plain.</summary>
    private static string? BodyText(JsonElement element, string name)
    {
        // An ADF object, as sent by the Cloud, is flattened to plain text, and a string, as sent
        // by the Server, is returned as is. Null or any other kind gives null.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.Object => JiraAdf.ToPlainText(value),
            JsonValueKind.String => value.GetString(),
            _ => null,
        };
    }

    /// <summary>A container's total, the number its page says the collection holds.</summary>
    private static int? Total(JsonElement container) =>
        container.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number && total.TryGetInt32(out var value) ? value : null;

    /// <summary>How many entries one named list of a container holds.</summary>
    private static int Length(JsonElement container, string name) =>
        container.ValueKind == JsonValueKind.Object && container.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array ? list.GetArrayLength() : 0;

    /// <summary>
    /// The order two history ids stand in, the numbers Jira keeps being numbers, read as
    /// numbers so nine does not stand past a thousand, the rest kept in string order.
    /// </summary>
    private static int CompareHistoryIds(string left, string right) =>
        long.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out var l)
        && long.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out var r)
            ? l.CompareTo(r)
            : string.CompareOrdinal(left, right);

    /// <summary>
    /// Both exact forms require a zzz offset. One takes exactly three fractional digits and the
    /// other none. Anything else is left to the general parse in ParseJiraTime.
    /// </summary>
    private static readonly string[] JiraTimeFormats =
        [
            "yyyy-MM-dd'T'HH:mm:ss.fffzzz",
            "yyyy-MM-dd'T'HH:mm:sszzz"
        ];
}
