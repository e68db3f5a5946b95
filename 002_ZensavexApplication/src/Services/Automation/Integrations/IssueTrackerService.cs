using System.Text.RegularExpressions;

using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Integrations;

/// <summary>
/// Runs an <see cref="Domain.Interfaces.IIssueTrackerAutomation"/> against the connected accounts of its provider.
/// An account is resolved per call, so the credentials are read when the call runs.
/// </summary>
/// <remarks>
/// Holds nothing of an open session: each call pairs the adapter with one account, and a scope is disposed as soon as
/// the call's account is resolved.
/// </remarks>
public sealed partial class IssueTrackerService : IIssueTrackerService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IReadOnlyList<IIssueTrackerAutomation> _trackers;
    private readonly ILogger<IssueTrackerService> _logger;

    /// <summary>
    /// Creates a service over the adapters of the known trackers.
    /// </summary>
    /// <param name="scopes">Creates a scope for a call, so the resolved account is disposed when the call returns.</param>
    /// <param name="trackers">The known issue-tracker automation adapters.</param>
    /// <param name="logger">The logger.</param>
    public IssueTrackerService(
        IServiceScopeFactory scopes,
        IEnumerable<IIssueTrackerAutomation> trackers,
        ILogger<IssueTrackerService>? logger = null)
    {
        _scopes = scopes;
        // The adapters are copied into a list once, so each call enumerates a fixed set.
        _trackers = [.. trackers];
        _logger = logger ?? NullLogger<IssueTrackerService>.Instance;
    }

    /// <inheritdoc />
    public async Task<TrackerConnection> ResolveAsync(
        string? connection,
        CancellationToken ct)
    {
        var (_, _, resolved) = await OpenAsync(connection, ct).ConfigureAwait(false);
        return resolved;
    }

    /// <inheritdoc />
    public async Task<IssueDetail> GetIssueAsync(
        string? connection,
        string key,
        IssueReadOptions options,
        CancellationToken ct)
    {
        var (tracker, token, account) = await OpenAsync(connection, ct).ConfigureAwait(false);
        var issue = await tracker.GetIssueAsync(
                token, account.BaseUrl, key, options, ct)
            .ConfigureAwait(false);
        return MarkMine(issue, account);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IssueTransition>> GetTransitionsAsync(
        string? connection,
        string key,
        CancellationToken ct)
    {
        var (tracker, token, account) = await OpenAsync(connection, ct).ConfigureAwait(false);
        return await tracker.GetTransitionsAsync(token, account.BaseUrl, key, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProjectIssueTypeStatuses>> GetProjectStatusesAsync(
        string? connection,
        string projectKey,
        CancellationToken ct)
    {
        var (tracker, token, account) = await OpenAsync(connection, ct).ConfigureAwait(false);
        return await tracker.GetProjectStatusesAsync(
                token, account.BaseUrl, projectKey, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IssueSearchResult> SearchAsync(
        string? connection,
        string jql,
        int maxResults,
        IssueReadOptions options,
        CancellationToken ct)
    {
        var (tracker, token, account) = await OpenAsync(connection, ct).ConfigureAwait(false);
        var page = await tracker.SearchAsync(
                token, account.BaseUrl, jql, maxResults, options, ct)
            .ConfigureAwait(false);
        // Search results are marked the same way as a single issue, so each listed issue's
        // comments carry the flag.
        return page with
        {
            Issues = [..page.Issues.Select(i => MarkMine(i, account))],
        };
    }

    /// <inheritdoc />
    public async Task<IssueCommentRef> AddCommentAsync(
        string? connection,
        string key,
        string body,
        string? marker,
        CancellationToken ct)
    {
        var (tracker, token, account) = await OpenAsync(connection, ct).ConfigureAwait(false);
        return await tracker.AddCommentAsync(
                token, account.BaseUrl, key, body, marker, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task TransitionAsync(
        string? connection,
        string key,
        string transitionId,
        CancellationToken ct)
    {
        var (tracker, token, account) = await OpenAsync(connection, ct).ConfigureAwait(false);
        await tracker.TransitionAsync(
                token, account.BaseUrl, key, transitionId, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Reads the project's statuses, per issue type, and the current status, status changes and transitions of one
    /// sample issue: the one named, or else the project's most recently updated one. A failure is returned with
    /// whatever was read before it.
    /// </remarks>
    public async Task<TrackerProjectProbe> ProbeProjectAsync(
        Guid accountId,
        string projectKey,
        string? sampleIssueKey,
        CancellationToken ct)
    {
        // A null project key becomes empty, which then fails the key check below, so the probe
        // reports a failure instead of throwing.
        var key = (projectKey ?? "").Trim();
        IReadOnlyList<IssueStatusInfo> statuses = [];
        string? sample = null;
        IssueStatusInfo? sampleStatus = null;
        IReadOnlyList<IssueTransition> transitions = [];
        IReadOnlyList<IssueStatusChange> changes = [];

        try
        {
            // This check guards the search query below, where the key is spliced between quotes; a
            // key that passes cannot close the quote or add clauses.
            if (!ProjectKeyPattern().IsMatch(key))
            {
                return Fail("That is not a project key.");
            }

            // The id is passed in its string form, so Choose takes its Guid path and matches by id
            // only, never by a name.
            var (tracker, token, account) = await OpenAsync(accountId.ToString(), ct)
                .ConfigureAwait(false);

            var byIssueType = await tracker
                .GetProjectStatusesAsync(token, account.BaseUrl, key, ct)
                .ConfigureAwait(false);
            // Several issue types usually share statuses, so they are merged by id and the first
            // occurrence of each is kept; three types that each list the same two statuses yield
            // two entries.
            statuses = [.. byIssueType.SelectMany(t => t.Statuses).DistinctBy(s => s.Id, StringComparer.Ordinal)];

            // The issue walked is one the caller named, or else the most recently updated one in the project.
            // An empty project is not a failure: there is simply no sample issue.
            sample = string.IsNullOrWhiteSpace(sampleIssueKey) ? null : sampleIssueKey.Trim();
            if (sample is null)
            {
                var latest = await tracker.SearchAsync(
                        token, account.BaseUrl,
                        $"project = \"{key}\" ORDER BY updated DESC", 1, IssueReadOptions.FieldsOnly, ct)
                    .ConfigureAwait(false);
                // An empty project leaves the sample null, and the probe still succeeds with no
                // sample data.
                sample = latest.Issues.FirstOrDefault()?.Key;
            }

            if (sample is not null)
            {
                var issue = await tracker.GetIssueAsync(
                        token, account.BaseUrl, sample,
                        new IssueReadOptions(Comments: false, Changelog: true), ct)
                    .ConfigureAwait(false);
                sampleStatus = issue.Status;
                changes = issue.StatusChanges;
                // Transitions are read last, so a failure here still returns the sample's status
                // and status changes through Fail.
                transitions = await tracker
                    .GetTransitionsAsync(token, account.BaseUrl, sample, ct)
                    .ConfigureAwait(false);
            }

            return new TrackerProjectProbe(
                true, null, key, statuses, sample, sampleStatus, transitions, changes);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation the caller asked for is rethrown; any other cancellation, such as
            // a timeout in the adapter, is reported as a failed probe.
            throw;
        }
        catch (Exception ex)
        {
            // The failure is logged but not thrown; the caller learns of it from the returned
            // probe.
            _logger.LogInformation(ex, "The tracker probe of a project failed");
            return Fail(ex.Message);
        }

        // Fail captures the locals, so a failed probe carries whatever was read before the
        // failure, and empty lists for anything not yet read.
        TrackerProjectProbe Fail(string error) => new(
            false, error, key, statuses, sample, sampleStatus, transitions, changes);
    }

    /// <summary>
    /// Resolves the account a call reads from and the adapter that speaks to it, in a scope that ends with the call.
    /// </summary>
    /// <param name="connection">The account's id or base URL; <c>null</c> or empty when only one is connected.</param>
    /// <param name="ct">Cancels the read of the connection list.</param>
    private async Task<Opened> OpenAsync(
        string? connection, CancellationToken ct)
    {
        // The scope ends when this method returns; only the adapter, the token string and a copied
        // connection record leave it, so nothing scoped is used after disposal.
        await using var scope = _scopes.CreateAsyncScope();
        var accounts = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
        var account = Choose(
            await accounts.ListAsync(ct).ConfigureAwait(false),
            _trackers.Select(t => t.Kind).ToHashSet(),
            connection);

        // First cannot fail here, because Choose only returns accounts whose provider is one of
        // the adapters' kinds.
        var tracker = _trackers.First(t => t.Kind == account.Provider);
        // A missing token is an error that names the account, not a call that goes on without
        // credentials.
        var token = await accounts.GetTokenAsync(account.Id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"Credentials are missing for the {account.Provider} account “{account.DisplayName}”. Reconnect it in Settings > Accounts.");

        return new Opened(tracker, token, new TrackerConnection(
            account.Id, account.Provider, account.DisplayName, account.BaseUrl, account.UserExternalId));
    }

    /// <summary>
    /// Picks the account a name selects, and falls back when no name is given.
    /// </summary>
    /// <param name="all">The accounts, as <see cref="IIntegrationAccountService.ListAsync"/> returns them.</param>
    /// <param name="kinds">The kinds a tracker implementation can speak.</param>
    /// <param name="connection">The account's id, the deployment's base URL, or its name; <c>null</c> or empty for any.</param>
    internal static IntegrationAccountListItem Choose(
        IReadOnlyList<IntegrationAccountListItem> all,
        IReadOnlySet<ProviderKind> kinds, string? connection)
    {
        // Accounts of providers with no adapter are dropped before any name is matched, so they
        // can never be chosen.
        var accounts = all.Where(a => kinds.Contains(a.Provider)).ToList();
        // With a single adapter the messages use its provider's enum name; with several they use
        // the generic word.
        var word = kinds.Count == 1 ? kinds.First().ToString() : "issue tracker";
        if (accounts.Count == 0)
        {
            throw new InvalidOperationException($"No {word} account is connected. Connect one in Settings > Accounts.");
        }

        var name = connection?.Trim();
        // A name made only of whitespace is treated the same as no name.
        if (string.IsNullOrEmpty(name))
        {
            return Single(accounts)
                ?? throw new InvalidOperationException($"Several {word} accounts are connected; name one in the workflow's connection.");
        }

        // A name that parses as a Guid is looked up by id only; if no account has that id, the
        // call fails even when a display name happens to match.
        if (Guid.TryParse(name, out var id))
        {
            return accounts.FirstOrDefault(a => a.Id == id)
                ?? throw new InvalidOperationException($"No {word} account has the id {id}.");
        }

        // An account is reachable under its display name, its provider, the base URL it was added with and its host;
        // a trailing slash must not turn one away from another.
        var spelled = name.TrimEnd('/');
        // Matching ignores case and one side's trailing slashes, so a base URL with or without a
        // trailing slash picks the same account.
        var matching = accounts
            .Where(a => Names(a).Contains(spelled, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (matching.Count > 0)
        {
            // Several matches are resolved the same way as no name at all: a single connected
            // account among them wins.
            return Single(matching)
                ?? throw new InvalidOperationException($"Several {word} accounts match the connection “{name}”.");
        }

        // A lone account is used even when the name matches none of its names, so a stale name
        // keeps working while only one account is connected.
        return accounts.Count == 1
            ? accounts[0]
            : throw new InvalidOperationException($"No {word} account matches the connection “{name}”.");
    }

    /// <summary>The names an account can be picked by.</summary>
    private static IEnumerable<string> Names(IntegrationAccountListItem account)
    {
        yield return account.DisplayName;
        yield return account.Provider.ToString();
        // Accounts without a base URL can only be picked by display name or provider.
        if (!string.IsNullOrWhiteSpace(account.BaseUrl))
        {
            yield return account.BaseUrl.Trim().TrimEnd('/');
            // A base URL that does not parse as an absolute URI adds no host name, but the URL
            // itself is still matched.
            if (Uri.TryCreate(account.BaseUrl.Trim(), UriKind.Absolute, out var uri))
            {
                yield return uri.Host;
            }
        }
    }

    /// <summary>
    /// Marks the comments of an issue that the connected user wrote.
    /// </summary>
    private static IssueDetail MarkMine(IssueDetail issue, TrackerConnection connection)
    {
        // Without the connected user's external id, the comments are returned as the adapter gave
        // them and none is re-marked.
        if (issue.Comments.Count == 0 || string.IsNullOrEmpty(connection.UserExternalId))
        {
            return issue;
        }

        // Each comment is re-marked, so a flag set by the adapter is overwritten; the comparison
        // is ordinal, and a comment with no author is never marked as the user's.
        return issue with
        {
            Comments = [.. issue.Comments.Select(c => c with
            {
                AuthorIsMe = string.Equals(c.Author?.Id, connection.UserExternalId, StringComparison.Ordinal),
            })],
        };
    }

    /// <summary>
    /// The one connected account of a tracker, when it is unambiguous: the only one, or else the only connected
    /// one. A connected and a disconnected account of the same tracker are no ambiguity.
    /// </summary>
    /// <returns>The account; or <c>null</c> when several could be it.</returns>
    internal static IntegrationAccountListItem? Single(
        List<IntegrationAccountListItem> accounts)
    {
        // A single account is returned whatever its status.
        if (accounts.Count == 1)
        {
            return accounts[0];
        }

        var connected = accounts.Where(a => a.Status == IntegrationAccountStatus.Active).ToList();
        // Of three accounts with one connected, that one is returned; with two or more connected,
        // or none, the result is null.
        return connected.Count == 1 ? connected[0] : null;
    }

    /// <summary>
    /// Whether the carried string is a project key: a letter, then letters, digits and underscores. It is spliced into
    /// a JQL query, so nothing outside that set is let in.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9_]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProjectKeyPattern();

    /// <summary>
    /// The tracker and the credentials of an account to call it as.
    /// </summary>
    private sealed record Opened(IIssueTrackerAutomation Tracker, string Token, TrackerConnection Connection);
}
