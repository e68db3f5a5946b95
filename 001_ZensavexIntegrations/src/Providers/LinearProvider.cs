using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// <see cref="IProvider"/> over Linear's GraphQL API. Auth is the raw personal API key
/// in the plain <c>Authorization</c> header, set per request; it is never persisted by
/// this type. The base URL configures the Linear platform (a POST per call); it
/// defaults to <c>https://api.linear.app</c>.
/// </summary>
/// <remarks>
/// Linear has no pull requests: the PR feeds are empty and the PR write members throw
/// <see cref="NotSupportedException"/>.
/// </remarks>
public class LinearProvider : IProvider
{
  /// <summary>Default instance root when an account leaves <c>BaseUrl</c> blank.</summary>
  internal const string DefaultBaseUrl = "https://api.linear.app";

  /// <summary>The hosted web app — builds the per-issue and team deep links.</summary>
  private const string AppBaseUrl = "https://linear.app";

  /// <summary>Page size for the assigned-issues query.</summary>
  private const int PageSize = 50;

  /// <summary>Hard ceiling on assigned-issues pages — 20 × 50 = 1,000 issues.</summary>
  private const int MaxPages = 20;

  private readonly ILogger<LinearProvider> _logger;
  private readonly IHttpClientFactory? _httpClientFactory;

  public LinearProvider(IHttpClientFactory? httpClientFactory = null,
    ILogger<LinearProvider>? logger = null)
  {
    this._httpClientFactory = httpClientFactory;
    this._logger = logger ?? NullLogger<LinearProvider>.Instance;
  }

  /// <summary>
  /// A fresh <see cref="HttpClient"/> — from the <see cref="IHttpClientFactory"/> when
  /// one was supplied, else a plain one.
  /// </summary>
  private HttpClient NewHttpClient()
      => this._httpClientFactory?.CreateClient()! ?? new HttpClient();

  public ProviderKind Kind => ProviderKind.Linear;

  // --------------------------------------------------------------- extensions

  /// <summary>
  /// Derives the single GraphQL endpoint from a platform base URL (the cloud default
  /// when blank): <c>{base}/graphql</c>.
  /// </summary>
  internal static string DeriveGraphQlEndpoint(string? baseUrl)
      => ((string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim())
          .TrimEnd('/')) + "/graphql";

  // ------------------------------------------------------------------- queries

  /// <summary>The authenticated user the key resolves to.</summary>
  private const string ViewerQuery = """
    query ZensavexViewer { viewer { id name displayName email } }
    """;

  /// <summary>
  /// Non-terminal assigned issues, newest-updated first, with states/labels/parent/team
  /// — one bounded page; the caller paginates.
  /// </summary>
  private const string AssignedIssuesQuery = """
    query ZensavexAssignedIssues($first: Int!, $after: String) {
      viewer {
        assignedIssues(
          first: $first
          after: $after
          orderBy: updatedAt
          filter: { state: { type: { nin: ["completed", "canceled"] } } }
        ) {
          pageInfo { hasNextPage endCursor }
          nodes {
            id
            identifier
            number
            title
            description
            url
            createdAt
            updatedAt
            state { name type }
            labels(first: 20) { nodes { name } }
            parent { identifier }
            team { key name }
          }
        }
      }
    }
    """;

  /// <summary>
  /// One issue's current status and its team's workflow-state list, in the same
  /// response.
  /// </summary>
  private const string IssueStatesQuery = """
    query ZensavexIssueStates($id: String!) {
      issue(id: $id) {
        id
        identifier
        state { id name type }
        team {
          states(first: 100) {
            nodes { id name type position }
          }
        }
      }
    }
    """;

  /// <summary>Move an issue to a different workflow state.</summary>
  private const string SetIssueStateMutation = """
    mutation ZensavexSetIssueState($id: String!, $stateId: String!) {
      issueUpdate(id: $id, input: { stateId: $stateId }) {
        success
      }
    }
    """;

  // ------------------------------------------------------------------ IProvider

  public async Task<ProviderUser> VerifyAsync(string token, string? baseUrl,
      CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(token);

    using var http = this.NewHttpClient();
    using var document = await PostGraphQlAsync(http, DeriveGraphQlEndpoint(baseUrl),
        token, BuildPayload(ViewerQuery), cancellationToken).ConfigureAwait(false);
    var root = document.RootElement;

    if (!TryGetObject(root, "data", out var data)
        || !TryGetObject(data, "viewer", out var viewer))
      throw new InvalidOperationException("Linear did not return the authenticated user.");

    var id = Str(viewer, "id");
    if (string.IsNullOrWhiteSpace(id))
      throw new InvalidOperationException("Linear did not return a user id.");

    var name = Str(viewer, "name");
    var displayName = Str(viewer, "displayName");
    var email = Str(viewer, "email");
    // No separate login handle — displayName is the primary identity, then name, then
    // email, then the stable id; name then displayName form the precedence list.
    var displayIdentity = FirstNonEmpty(displayName, name, email, id)!;

    // The fallback to displayIdentity means the name slot is never null either, even when Linear
    // sends neither name nor displayName.
    return new ProviderUser(id, displayIdentity, email, FirstNonEmpty(name, displayName, displayIdentity));
  }

  /// <summary>
  /// The authenticated user's open assigned issues, paginated newest-updated first up
  /// to <see cref="MaxPages"/>. Issues whose state type is terminal are skipped
  /// client-side.
  /// </summary>
  public async IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(string token, string? baseUrl,
      ProviderUser me, FeedStatus feedStatus,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(token);
    ArgumentNullException.ThrowIfNull(feedStatus);

    // The whole feed is fetched before the first item is yielded, so a failure on any page throws
    // before the caller sees any issue, and feedStatus is marked only once every page is read.
    var batch = await this.FetchAssignedIssuesAsync(token, baseUrl, feedStatus, cancellationToken)
        .ConfigureAwait(false);
    foreach (var item in batch) {
      cancellationToken.ThrowIfCancellationRequested();
      yield return item;
    }
  }

  /// <summary>Walks the cursor pages up to <see cref="MaxPages"/>, collecting issues.</summary>
  private async Task<List<IssueDto>> FetchAssignedIssuesAsync(string token, string? baseUrl,
      FeedStatus feedStatus, CancellationToken cancellationToken)
  {
    var endpoint = DeriveGraphQlEndpoint(baseUrl);
    using var http = this.NewHttpClient();
    var collected = new List<IssueDto>();
    string? after = null;
    var complete = false;

    for (var page = 0; page < MaxPages; page++) {
      cancellationToken.ThrowIfCancellationRequested();

      // The first request omits "after" altogether rather than sending a null cursor.
      var variables = after is null
          ? new Dictionary<string, object> { ["first"] = PageSize }
          : new Dictionary<string, object> { ["first"] = PageSize, ["after"] = after };

      bool hasNextPage;
      try {
        using var document = await PostGraphQlAsync(http, endpoint, token,
            BuildPayload(AssignedIssuesQuery, variables), cancellationToken).ConfigureAwait(false);

        if (!TryGetObject(document.RootElement, "data", out var data)
            || !TryGetObject(data, "viewer", out var viewer)
            || !TryGetObject(viewer, "assignedIssues", out var connection))
          throw new InvalidOperationException("Linear returned no assignedIssues connection.");

        if (connection.TryGetProperty("nodes", out var nodes)
            && nodes.ValueKind == JsonValueKind.Array)
          foreach (var node in nodes.EnumerateArray()) {
            // MapIssue returns null for terminal or identifier-less nodes, so a page can add fewer
            // than PageSize issues while still reporting a next page.
            var dto = MapIssue(node);
            if (dto is not null) collected.Add(dto);
          }

        (hasNextPage, after) = ReadPageInfo(connection);
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception ex) {
        // The page index is zero-based, so a failure on the first request logs page 0.
        this._logger.LogWarning(ex, "Linear assigned-issue query failed (page {Page})", page);
        throw;
      }

      // A page that claims hasNextPage but gives no usable cursor ends the walk as complete;
      // looping on with a null cursor would only refetch the first page.
      if (!hasNextPage || after is null) {
        complete = true;
        break;
      }
    }

    if (complete) {
      feedStatus.MarkComplete();
    } else {    // loop exhausted with a next page still pending
      this._logger.LogWarning(
          "Linear assigned-issue fetch hit MaxPages={Max}; results may be truncated.", MaxPages);
      feedStatus.MarkIncomplete(FeedIncompleteReason.Truncated,
          $"hit MaxPages={MaxPages}");
    }
    return collected;
  }

  /// <summary>
  /// Reads a Relay <c>pageInfo</c> block: has-next-page plus the end cursor (null when
  /// there is no further page or no cursor).
  /// </summary>
  internal static (bool HasNextPage, string? EndCursor) ReadPageInfo(JsonElement connection)
  {
    if (!TryGetObject(connection, "pageInfo", out var pageInfo))
      return (false, null);

    // Only a JSON true counts; a missing, null or string "true" value ends pagination.
    var hasNextPage = pageInfo.TryGetProperty("hasNextPage", out var hnp)
                      && hnp.ValueKind == JsonValueKind.True;
    var endCursor = Str(pageInfo, "endCursor");
    // A blank cursor becomes null, which the caller treats as the last page.
    return (hasNextPage, string.IsNullOrWhiteSpace(endCursor) ? null : endCursor);
  }

  /// <summary>
  /// Maps one issue node onto the canonical <see cref="IssueDto"/>, or null when it
  /// carries no identifier or sits in a terminal state type (completed/canceled). The
  /// state name rides on the DTO's status name; the team name and the team URL fill
  /// the repository and container slots. Markdown <c>![alt](url)</c> spans in the
  /// description are extracted into the images. Static so it stays unit-testable
  /// without a network.
  /// </summary>
  internal static IssueDto? MapIssue(JsonElement issue)
  {
    if (issue.ValueKind != JsonValueKind.Object)
      return null;

    var identifier = Str(issue, "identifier");
    if (string.IsNullOrWhiteSpace(identifier))
      return null;

    string? stateName = null;
    if (TryGetObject(issue, "state", out var state)) {
      stateName = Str(state, "name");
      var stateType = Str(state, "type");
      // The server filter already excludes completed and canceled; this repeats the check, and
      // also accepts the "cancelled" spelling, in case a node slips through.
      if (IsCompletedStateType(stateType))
        return null;          // completed/canceled
    }

    var url = Str(issue, "url");
    var teamKey = TryGetObject(issue, "team", out var team) ? Str(team, "key") : null;
    // When TryGetObject fails, team is default with an Undefined kind, so this check keeps
    // teamName null instead of reading a non-object.
    var teamName = team.ValueKind == JsonValueKind.Object ? Str(team, "name") : null;

    var labels = new List<string>();
    if (TryGetObject(issue, "labels", out var labelsNode)
        && labelsNode.TryGetProperty("nodes", out var labelNodes)
        && labelNodes.ValueKind == JsonValueKind.Array)
      foreach (var label in labelNodes.EnumerateArray()) {
        var labelName = Str(label, "name");
        if (!string.IsNullOrWhiteSpace(labelName))
          labels.Add(labelName!);
      }

    string? parent = TryGetObject(issue, "parent", out var parentNode)
        ? Str(parentNode, "identifier") : null;
    var description = Str(issue, "description");

    return new IssueDto(
        ProviderKind.Linear,
        identifier, ReadIssueNumber(issue, identifier),
        string.IsNullOrWhiteSpace(url) ? $"https://linear.app/issue/{identifier}" : url!,
        Str(issue, "title") ?? string.Empty, description,
        string.IsNullOrWhiteSpace(teamName) ? "Linear" : teamName!,
        BuildTeamUrl(url, teamKey), IssueState.Open,
        labels, GetDate(issue, "createdAt"), GetDate(issue, "updatedAt"),
        string.IsNullOrWhiteSpace(parent) ? null : parent, null,
        IssueImageUrlExtractor.FromMarkdown(description),
        string.IsNullOrWhiteSpace(stateName) ? null : stateName,
        null, null, false, null,
        !string.IsNullOrWhiteSpace(parent));
  }

  /// <summary>
  /// The per-issue <c>number</c> field, falling back to the trailing hyphen integer of
  /// the identifier (<c>"ABC-123"</c> → <c>123</c>) when the node omits it.
  /// </summary>
  internal static int ReadIssueNumber(JsonElement issue, string identifier)
  {
    if (issue.ValueKind == JsonValueKind.Object
        && issue.TryGetProperty("number", out var n) && n.ValueKind == JsonValueKind.Number) {
      // A non-integer or out-of-range number falls to the double path and is truncated toward zero
      // by the cast.
      if (n.TryGetInt32(out var exact)) return exact;
      if (n.TryGetDouble(out var approx)) return (int)approx;
    }
    return ParseIdentifierNumber(identifier);
  }

  /// <summary>Trailing hyphen integer of an identifier (<c>"ABC-123"</c> → 123), 0 if none.</summary>
  internal static int ParseIdentifierNumber(string identifier)
  {
    var dash = identifier.LastIndexOf('-');
    // The dash must not be the last character; "ABC-" or "ABC" give 0, and "A-B-7" gives 7 from
    // the last dash.
    return dash >= 0 && dash < identifier.Length - 1 && int.TryParse(identifier[(dash + 1)..], out var number)
        ? number
        : 0;
  }

  /// <summary>
  /// The team surface URL — the issue URL minus its <c>/issue/…</c> tail plus
  /// <c>/team/{KEY}/all</c> — a clickable deep link, falling back to the bare app root
  /// when there is no issue URL or no team key.
  /// </summary>
  internal static string BuildTeamUrl(string? issueUrl, string? teamKey)
  {
    var appRoot = AppBaseUrl;
    if (!string.IsNullOrWhiteSpace(issueUrl)) {
      const string marker = "/issue/";
      var at = issueUrl!.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
      if (at > 0) appRoot = issueUrl[..at];
    }
    return string.IsNullOrWhiteSpace(teamKey) ? appRoot : $"{appRoot}/team/{teamKey}/all";
  }

  /// <summary>True for a terminal Linear state type (completed/canceled).</summary>
  internal static bool IsCompletedStateType(string? stateType)
      => string.Equals(stateType, "completed", StringComparison.OrdinalIgnoreCase)
         || string.Equals(stateType, "canceled", StringComparison.OrdinalIgnoreCase)
         || string.Equals(stateType, "cancelled", StringComparison.OrdinalIgnoreCase);

  // ----------------------------------------------------------- client mechanics

  private static string BuildPayload(string query,
      IReadOnlyDictionary<string, object>? variables = null)
  {
    var payload = variables is null
        ? new Dictionary<string, object> { ["query"] = query }
        : new Dictionary<string, object> { ["query"] = query, ["variables"] = variables };
    return JsonSerializer.Serialize(payload);
  }

  /// <summary>
  /// POSTs a GraphQL request and returns the parsed document. A rate limit yields
  /// <see cref="ProviderRateLimitedException"/> — signalled by the top-level
  /// error-extension code, with the wait read from the reset header. Any other
  /// top-level <c>errors</c> entry surface their message as an
  /// <see cref="InvalidOperationException"/>; non-success statuses are "Linear request
  /// failed (HTTP …): …".
  /// </summary>
  private static async Task<JsonDocument> PostGraphQlAsync(HttpClient http, string endpoint,
      string token, string payload, CancellationToken cancellationToken)
  {
    using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) {
      Content = new StringContent(payload, Encoding.UTF8, "application/json")
    };
    // Linear's key auth is the plain `Authorization: <key>` header — no `Bearer ` scheme.
    request.Headers.TryAddWithoutValidation("Authorization", token);
    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

    using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    JsonDocument? document = null;
    try {
      // Parsing comes before the status check so a rate-limit error in the body can be recognized
      // even on a non-success status.
      document = JsonDocument.Parse(body);
    } catch (JsonException) {
      // a non-JSON body (gateway error page) — surfaces through the checks below
    }

    // The rate-limit check runs first so it wins over the generic HTTP failure below, which would
    // otherwise hide the retry wait.
    if (document is not null && IsRateLimited(document.RootElement)) {
      document.Dispose();
      throw new ProviderRateLimitedException("Linear rate limit exceeded.", ReadRateLimitReset(response));
    }

    if (!response.IsSuccessStatusCode) {
      // Every throw path disposes the parsed document, since the caller only owns it on a
      // successful return.
      document?.Dispose();
      throw new InvalidOperationException(
          $"Linear request failed (HTTP {(int)response.StatusCode}): {Cap(body)}");
    }
    if (document is null)
      throw new InvalidOperationException("Linear returned an unexpected response: " + Cap(body));

    // A 2xx response can still carry GraphQL errors, so the body is checked for them before the
    // document is handed back.
    var errors = ExtractTopLevelErrors(document.RootElement);
    if (errors is null)
      return document;
    document.Dispose();
    throw new InvalidOperationException(errors);
  }

  /// <summary>
  /// Extracts a top-level <c>errors</c> array (distinct from per-field <c>userErrors</c>)
  /// into a single message, or null when absent/empty.
  /// </summary>
  internal static string? ExtractTopLevelErrors(JsonElement root)
  {
    if (root.ValueKind != JsonValueKind.Object
        || !root.TryGetProperty("errors", out var errors)
        || errors.ValueKind != JsonValueKind.Array || errors.GetArrayLength() == 0)
      return null;

    var messages = errors.EnumerateArray()
        .Select(e => e.ValueKind == JsonValueKind.Object ? Str(e, "message") : e.ToString())
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .ToList();
    // When no entry yields a message, the raw errors array text is used so the exception never has
    // an empty message.
    return Cap(messages.Count > 0 ? string.Join("; ", messages) : errors.ToString());
  }

  /// <summary>
  /// True when any top-level error entry carries extensions.code <c>RATELIMITED</c>.
  /// </summary>
  internal static bool IsRateLimited(JsonElement root)
  {
    if (root.ValueKind != JsonValueKind.Object
        || !root.TryGetProperty("errors", out var errors)
        || errors.ValueKind != JsonValueKind.Array)
      return false;

    foreach (var error in errors.EnumerateArray()) {
      if (error.ValueKind == JsonValueKind.Object
          && TryGetObject(error, "extensions", out var ext)
          && string.Equals(Str(ext, "code"), "RATELIMITED", StringComparison.OrdinalIgnoreCase))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Time until the Linear request quota resets from the
  /// <c>X-RateLimit-Requests-Reset</c> header (epoch ms), or null when the header is absent,
  /// unparseable or already in the past.
  /// </summary>
  private static TimeSpan? ReadRateLimitReset(HttpResponseMessage response)
  {
    if (!response.Headers.TryGetValues("X-RateLimit-Requests-Reset", out var values))
      return null;

    if (!long.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var epochMs))
      return null;

    var wait = DateTimeOffset.FromUnixTimeMilliseconds(epochMs) - DateTimeOffset.UtcNow;
    // A reset time at or before now gives null rather than a zero or negative wait.
    return wait > TimeSpan.Zero ? wait : null;
  }

  // ----------------------------------------------------- JSON helpers (static)

  /// <summary>An object-valued property of <paramref name="element"/>.</summary>
  private static bool TryGetObject(JsonElement element, string name, out JsonElement value)
  {
    if (element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out value)
        && value.ValueKind == JsonValueKind.Object)
      return true;
    // value is reset to default on failure, so callers can test its ValueKind for Undefined as
    // MapIssue does with team.
    value = default;
    return false;
  }

  /// <summary>A string-valued property of <paramref name="element"/>, or null when absent/non-string.</summary>
  private static string? Str(JsonElement element, string name)
      => element.ValueKind == JsonValueKind.Object
         && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
          ? value.GetString() : null;

  /// <summary>
  /// An ISO-8601 timestamp property, falling back to the current time when missing or
  /// unparseable.
  /// </summary>
  private static DateTimeOffset GetDate(JsonElement element, string name)
      => DateTimeOffset.TryParse(Str(element, name), CultureInfo.InvariantCulture,
          DateTimeStyles.RoundtripKind, out var date) ? date : DateTimeOffset.UtcNow;

  /// <summary>The first non-empty (not merely non-null) string in a priority list.</summary>
  private static string? FirstNonEmpty(params string?[] values)
      => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

  /// <summary>Truncates a response body for an error message, with a placeholder when empty.</summary>
  private static string Cap(string? s, int max = 200)
  {
    if (string.IsNullOrWhiteSpace(s))
      return "no response body";
    var trimmed = s.Trim();
    // The result is at most max characters counting the ellipsis: a 500-character body gives 199
    // characters plus "…".
    return trimmed.Length > max ? trimmed[..(max - 1)] + "…" : trimmed;
  }

  // ============================================================================
  // Linear has no pull requests: the PR feeds below are empty and the PR write
  // members throw NotSupportedException.
  // ============================================================================

  // -------------------------------------------------------------- pull requests

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public async IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(string token, string? baseUrl,
      ProviderUser me, FeedStatus feedStatus,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    // The feed is marked complete, not incomplete, so an empty PR list reads as a full result
    // rather than a failed fetch.
    feedStatus.MarkComplete();
    yield break;
  }

  /// <summary>See <see cref="ListReviewRequestedPrsAsync"/>.</summary>
  public async IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(string token, string? baseUrl,
      ProviderUser me, FeedStatus feedStatus,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    feedStatus.MarkComplete();
    yield break;
  }

  /// <summary>See <see cref="ListReviewRequestedPrsAsync"/>.</summary>
  public async IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(string token, string? baseUrl,
      ProviderUser me, FeedStatus feedStatus,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    feedStatus.MarkComplete();
    yield break;
  }

  /// <summary>No PR — Linear has no pull requests.</summary>
  public Task<PrTerminalActor?> GetPrTerminalActorAsync(string token, string? baseUrl,
      ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
      => Task.FromResult<PrTerminalActor?>(null);

  /// <summary>No PR — Linear has no pull requests.</summary>
  public async IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(string token, string? baseUrl,
      ProviderUser me, string remoteUrl, string prExternalId,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    yield break;
  }

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public async IAsyncEnumerable<PrDto> ListOpenPrsAsync(string token, string? baseUrl,
      ProviderUser me, string remoteUrl, FeedStatus feedStatus,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    feedStatus.MarkComplete();
    yield break;
  }

  /// <summary>No PR — Linear has no pull requests.</summary>
  public async IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(string token, string? baseUrl,
      ProviderUser me, string remoteUrl, string prExternalId,
      [System.Runtime.CompilerServices.EnumeratorCancellation]
      CancellationToken cancellationToken = default)
  {
    yield break;
  }

  // ---------------------------------------------------------------- status moves

  /// <summary>
  /// Read path for the inline status pill: the issue's current state and its team's
  /// workflow states. A failure logs and yields
  /// <see cref="IssueStatusSnapshot.Empty"/>: the issue row stays, the pill paints
  /// nothing.
  /// </summary>
  public async Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(string token, string? baseUrl,
      IssueRef issue, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(token);
    ArgumentNullException.ThrowIfNull(issue);

    try {
      using var http = this.NewHttpClient();
      using var document = await PostGraphQlAsync(http, DeriveGraphQlEndpoint(baseUrl), token,
          BuildPayload(IssueStatesQuery, new Dictionary<string, object> { ["id"] = issue.ExternalId }),
          cancellationToken).ConfigureAwait(false);
      return MapWorkflowStates(document.RootElement);
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      throw;
    } catch (Exception ex) {
      this._logger.LogWarning(ex, "Linear workflow-state lookup failed for {Identifier}", issue.ExternalId);
      // The read path swallows failures, rate limits included, so a status lookup never breaks the
      // issue row.
      return IssueStatusSnapshot.Empty;
    }
  }

  /// <summary>
  /// Write path: moves the issue to the chosen workflow state. A refusal surfaces as
  /// <see cref="ProviderWriteException"/>.
  /// </summary>
  public async Task SetIssueStatusAsync(string token, string? baseUrl, IssueRef issue,
      IssueStatusOption option, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(token);
    ArgumentNullException.ThrowIfNull(issue);
    ArgumentNullException.ThrowIfNull(option);

    try {
      using var http = this.NewHttpClient();
      using var document = await PostGraphQlAsync(http, DeriveGraphQlEndpoint(baseUrl), token,
          BuildPayload(SetIssueStateMutation,
              new Dictionary<string, object> { ["id"] = issue.ExternalId, ["stateId"] = option.Id }),
          cancellationToken).ConfigureAwait(false);
      var error = ExtractMutationError(document.RootElement);
      if (error is not null)
        throw new ProviderWriteException($"Linear rejected the move to '{option.DisplayName}': {error}");
    } catch (ProviderWriteException) {
      throw;
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      throw;
    } catch (Exception ex) {
      // Every other failure, rate limits and HTTP errors included, becomes a
      // ProviderWriteException carrying the original message and exception.
      throw new ProviderWriteException(ex.Message, ex);
    }
  }

  /// <summary>
  /// Reads an issue node's <c>state</c> and its team's <c>states.nodes</c> from one
  /// <see cref="IssueStatesQuery"/> response, ordered by position. Option links stay null.
  /// </summary>
  internal static IssueStatusSnapshot MapWorkflowStates(JsonElement root)
  {
    if (!TryGetObject(root, "data", out var data) || !TryGetObject(data, "issue", out var issue))
      return IssueStatusSnapshot.Empty;

    var currentName = TryGetObject(issue, "state", out var state) ? Str(state, "name") : null;

    if (!TryGetObject(issue, "team", out var team)
        || !TryGetObject(team, "states", out var states)
        || !states.TryGetProperty("nodes", out var nodes)
        || nodes.ValueKind != JsonValueKind.Array)
      return IssueStatusSnapshot.Empty;

    var pairs = new List<(double Position, IssueStatusOption Option)>();
    foreach (var node in nodes.EnumerateArray()) {
      if (node.ValueKind != JsonValueKind.Object)
        continue;
      var id = Str(node, "id");
      var name = Str(node, "name");
      if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
        continue;

      // Triage is Linear's inbox — it is not offered as a move target.
      if (string.Equals(Str(node, "type"), "triage", StringComparison.OrdinalIgnoreCase))
        continue;

      var position = node.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Number
                     && pos.TryGetDouble(out var d) ? d : double.MaxValue;
      pairs.Add((position, new IssueStatusOption(id!, name!, null, null)));
    }

    // A team whose only states are triage, or are all unnamed, gives Empty rather than a snapshot
    // with no options.
    if (pairs.Count == 0)
      return IssueStatusSnapshot.Empty;

    return new IssueStatusSnapshot(string.IsNullOrWhiteSpace(currentName) ? null : currentName,
        pairs.OrderBy(p => p.Position).Select(p => p.Option).ToList());
  }

  /// <summary>
  /// Null when Linear reported <c>issueUpdate.success == true</c>; otherwise a
  /// human-readable message. Tolerant of mutation-level refusals and an absent wrapper.
  /// </summary>
  internal static string? ExtractMutationError(JsonElement root)
  {
    if (!TryGetObject(root, "data", out var data) || !TryGetObject(data, "issueUpdate", out var update))
      return "Linear did not acknowledge the status update.";

    // Only a JSON true counts as success; a false, null or missing success field is reported as
    // not applied.
    if (update.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True)
      return null;
    return "the update was not applied.";
  }

  private static NotSupportedException Unsupported([System.Runtime.CompilerServices.CallerMemberName] string member = "")
      => new($"{nameof(LinearProvider)} does not support pull requests ({member}).");

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task<RepositoryVisibility> GetRepositoryVisibilityAsync(string token, string? baseUrl,
      string remoteUrl, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task<PrDto?> GetPrForBranchAsync(string token, string? baseUrl, ProviderUser me,
      string remoteUrl, string branchName, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task<PrDto?> GetPrByIdAsync(string token, string? baseUrl, ProviderUser me,
      string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task<PrWriteResult> CreatePullRequestAsync(string token, string? baseUrl, string remoteUrl,
      CreatePrRequest request, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>No checks — Linear has no pull requests.</summary>
  public Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(string token, string? baseUrl,
      string remoteUrl, string prExternalId, string headSha, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task MergePullRequestAsync(string token, string? baseUrl, string remoteUrl,
      string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch,
      CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task SetPullRequestDraftAsync(string token, string? baseUrl, string remoteUrl,
      string prExternalId, bool isDraft, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task SetPullRequestStateAsync(string token, string? baseUrl, string remoteUrl,
      string prExternalId, bool open, CancellationToken cancellationToken = default)
      => throw Unsupported();

  /// <summary>Pull requests are unsupported — Linear has no code host.</summary>
  public Task SubmitReviewAsync(string token, string? baseUrl, string remoteUrl,
      string prExternalId, ReviewSubmission review, CancellationToken cancellationToken = default)
      => throw Unsupported();
}
