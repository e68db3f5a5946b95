/*
 * Pull request members report Jira as a provider without pull requests in two ways. The feed
 * members mark their FeedStatus complete and yield nothing, so a caller merging feeds sees an
 * empty but finished source. The single-item and write members throw NotSupportedException, built
 * by Unsupported. The issue status pair works differently: each detects the site's deployment
 * through the shared cache, builds an authenticated client and calls the issue's transitions
 * endpoint. GetIssueStatusOptionsAsync reads and maps those transitions and falls back to an empty
 * snapshot on any failure, while SetIssueStatusAsync posts one transition id and reports a failure
 * as a ProviderWriteException.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The pull request members of Jira: Jira is not a Git host, the pull request
/// feed yields nothing, and a direct call throws. Beside them, the issue status
/// options and the status change of one issue.
/// </summary>
public partial class JiraProvider
{
    /// <summary>
    /// The status is marked complete before the yield break, so enumerating this feed always leaves
    /// it complete and never truncated or unconfigured, even with no token or site URL.
    /// </summary>
    public async IAsyncEnumerable<PrDto> ListReviewRequestedPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        feedStatus.MarkComplete();
        yield break;
    }
    public async IAsyncEnumerable<PrDto> ListMyOpenPrsAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        feedStatus.MarkComplete();
        yield break;
    }
    public async IAsyncEnumerable<PrDto> ListPrsMentioningMeAsync(string token, string? baseUrl, ProviderUser me, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        feedStatus.MarkComplete();
        yield break;
    }
    /// <summary>
    /// Jira is not a Git host, so no pull request has a terminal actor.
    /// </summary>
    public Task<PrTerminalActor?> GetPrTerminalActorAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default) =>
        Task.FromResult<PrTerminalActor?>(null);
    /// <summary>
    /// Takes no FeedStatus, so there is nothing to mark, and the sequence is simply empty.
    /// </summary>
    public async IAsyncEnumerable<PrReviewDto> ListPrReviewsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        yield break;
    }
    public async IAsyncEnumerable<PrDto> ListOpenPrsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        feedStatus.MarkComplete();
        yield break;
    }
    public async IAsyncEnumerable<PrCommentDto> ListPrCommentsAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        yield break;
    }

    /// <summary>
    /// The token and the issue are checked first and throw. A missing site URL returns the empty
    /// snapshot instead of throwing. The snapshot's first argument is passed as null, so only the
    /// option list is filled.
    /// </summary>
    public async Task<IssueStatusSnapshot> GetIssueStatusOptionsAsync(string token, string? baseUrl, IssueRef issue, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(issue);

        if (string.IsNullOrWhiteSpace(baseUrl)) return IssueStatusSnapshot.Empty;

        // Every exception inside this block ends in the catch below, including a failure status
        // from EnsureSuccessStatusCode and a body that is not JSON. A cancellation is an exception
        // too, so it also becomes the empty snapshot here.
        try
        {
            var deployment = await DetectDeploymentAsync(baseUrl, cancellationToken).ConfigureAwait(false);
            using var http = CreateClient(token, baseUrl, deployment);
            using var response = await http.GetAsync(ApiBase(deployment) + $"/issue/{issue.ExternalId}/transitions", cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return new IssueStatusSnapshot(null, MapTransitions(doc.RootElement));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Jira transition lookup failed for {IssueKey}", issue.ExternalId);
            return IssueStatusSnapshot.Empty;
        }
    }

    /// <summary>
    /// Sends option.Id as the transition id. This method does not check that the id belongs to the
    /// issue's current transitions. A missing site URL throws ProviderWriteException rather than an
    /// ArgumentException, unlike the token, issue and option checks above it.
    /// </summary>
    public async Task SetIssueStatusAsync(string token, string? baseUrl, IssueRef issue, IssueStatusOption option, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(option);

        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ProviderWriteException("Site URL is required for Jira.");

        var deployment = await DetectDeploymentAsync(baseUrl, cancellationToken).ConfigureAwait(false);
        using var http = CreateClient(token, baseUrl, deployment);

        var body = new { transition = new { id = option.Id } };
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase(deployment) + $"/issue/{issue.ExternalId}/transitions") { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        HttpResponseMessage response;
        // Only HttpRequestException is wrapped into ProviderWriteException. A cancellation or any
        // other exception from SendAsync passes through unchanged.
        try
        {
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new ProviderWriteException("Jira transition request failed: " + e.Message, e);
        }
        // The response is disposed on both paths. Its body is read only on failure, so that Jira's
        // own reason can go into the exception.
        using (response)
        {
            if (response.IsSuccessStatusCode) return;
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Example: a 400 answer with body {"errorMessages":["Transition not allowed"]} for the
            // option "Done" gives "Jira rejected the transition to 'Done' (400): Transition not
            // allowed".
            throw new ProviderWriteException($"Jira rejected the transition to '{option.DisplayName}' ({(int)response.StatusCode}): {SummarizeErrorBody(content)}");
        }
    }


    /// <summary>
    /// Returns an empty list when the root is not an object or has no transitions array. An entry
    /// is kept only when it is an object with a non-empty string id, so a numeric id is skipped.
    /// Order follows Jira's answer.
    /// </summary>
    internal static IReadOnlyList<IssueStatusOption> MapTransitions(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("transitions", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<IssueStatusOption>();
        }

        var options = new List<IssueStatusOption>();
        foreach (var transition in list.EnumerateArray())
        {
            if (transition.ValueKind != JsonValueKind.Object) continue;
            var id = transition.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            if (string.IsNullOrWhiteSpace(id)) continue;
            var toName = transition.TryGetProperty("to", out var to) && to.ValueKind == JsonValueKind.Object && to.TryGetProperty("name", out var tn) && tn.ValueKind == JsonValueKind.String ? tn.GetString() : null;
            var name = transition.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            // The destination status name wins over the transition's own name. A transition named
            // "Start work" that leads to "In Progress" is labelled "In Progress". An entry with
            // neither name is skipped.
            var label = FirstNonEmpty(toName, name);
            if (string.IsNullOrWhiteSpace(label)) continue;
            options.Add(new IssueStatusOption(id, label, null, null));
        }
        return options;
    }

    /// <summary>
    /// A short summary of a Jira error answer: its error messages first, then its field
    /// errors, or otherwise the body itself, cut to 200 characters.
    /// </summary>
    internal static string SummarizeErrorBody(string body)
    {
        // An empty or all-whitespace body gives this fixed phrase, and no parse is attempted.
        if (string.IsNullOrWhiteSpace(body)) return "no response body";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var parts = new List<string>();
            // Valid JSON that is not an object, such as an array or a bare string, adds no parts
            // and falls through to the trimmed body text below.
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("errorMessages", out var messages) && messages.ValueKind == JsonValueKind.Array)
                {
                    foreach (var message in messages.EnumerateArray())
                        if (message.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(message.GetString()))
                            parts.Add(message.GetString()!.Trim());
                }
                if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
                {
                    foreach (var field in errors.EnumerateObject())
                        if (field.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(field.Value.GetString()))
                            parts.Add($"{field.Name}: {field.Value.GetString()!.Trim()}");
                }
            }
            // Messages come before field errors, joined by "; ". For example
            // {"errorMessages":["Bad request"],"errors":{"resolution":"required"}} becomes "Bad
            // request; resolution: required".
            if (parts.Count > 0) return Cap(string.Join("; ", parts), 200);
        }
        catch (JsonException) { /* Not JSON, the cut text below. */ }
        // Reached for a body that is not JSON and for JSON that yields no messages. Either way the
        // raw trimmed text is returned, capped.
        return Cap(body.Trim(), 200);
    }

    /// <summary>
    /// Keeps max − 1 characters and appends an ellipsis, so a capped string is exactly max long.
    /// For example, 250 characters with max 200 become 199 characters plus "…".
    /// </summary>
    private static string Cap(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// The exception of a pull request member Jira does not support, named by the member
    /// that was called.
    /// </summary>
    private static NotSupportedException Unsupported([CallerMemberName] string member = "") =>
        new($"{nameof(JiraProvider)} does not support pull requests ({member}).");

    /// <summary>
    /// These are expression-bodied, not async, so the exception is thrown at the call itself,
    /// before any Task is returned. CallerMemberName fills in the member, for example "JiraProvider
    /// does not support pull requests (GetRepositoryVisibilityAsync).".
    /// </summary>
    public Task<RepositoryVisibility> GetRepositoryVisibilityAsync(string token, string? baseUrl, string remoteUrl, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task<PrDto?> GetPrForBranchAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string branchName, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task<PrDto?> GetPrByIdAsync(string token, string? baseUrl, ProviderUser me, string remoteUrl, string prExternalId, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task<PrWriteResult> CreatePullRequestAsync(string token, string? baseUrl, string remoteUrl, CreatePrRequest request, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task<IReadOnlyList<PrCheck>> ListPrChecksAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, string? headSha, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task MergePullRequestAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task SetPullRequestDraftAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, bool isDraft, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task SetPullRequestStateAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, bool open, CancellationToken cancellationToken = default)
        => throw Unsupported();

    public Task SubmitReviewAsync(string token, string? baseUrl, string remoteUrl, string prExternalId, ReviewSubmission review, CancellationToken cancellationToken = default)
        => throw Unsupported();
}
