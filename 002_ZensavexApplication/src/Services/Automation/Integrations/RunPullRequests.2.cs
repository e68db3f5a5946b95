using Zensavex.Application.Dto;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Integrations;

/// <summary>
/// Run-time face of integrations' pull-request side: fetches one PR and its child collections,
/// finds a branch's open one, opens and merges through the right account.
///
/// Every provider-facing method creates its own DI scope, then resolves the repository's account
/// and a provider context with the token attached, and hands that pair to the operation. Opening
/// and merging known PRs go through IPrService.
/// </summary>
public sealed class RunPullRequests : IRunPullRequests
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IGitRemotes _remotes;
    private readonly IGitBranches _branches;
    private readonly ILogger<RunPullRequests> _logger;

    public RunPullRequests(
        IServiceScopeFactory scopes,
        IGitRemotes remotes,
        IGitBranches branches,
        ILogger<RunPullRequests>? logger = null)
    {
        _scopes = scopes;
        _remotes = remotes;
        _branches = branches;
        // A null logger is replaced by the no-op logger, so calls to _logger never need a null
        // check.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<RunPullRequests>.Instance;
    }

    public Task<PrDto> GetAsync(Guid repositoryId, string externalId, CancellationToken ct) =>
        WithPairAsync(repositoryId, (pair, _) => pair.Provider.GetPrByIdAsync(
            pair.Token, pair.BaseUrl, pair.Me, pair.RemoteUrl, externalId, ct), ct);

    // Checks are listed against the head sha the caller already holds.
    public Task<IReadOnlyList<PrCheck>> ChecksAsync(Guid repositoryId, string externalId, string headSha,
        CancellationToken ct)
    {
        // The head sha is required because checks are listed against a specific commit. A blank
        // sha is rejected here, before any scope or account lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(headSha);
        return WithPairAsync(repositoryId, (pair, _) => pair.Provider.ListPrChecksAsync(
            pair.Token, pair.BaseUrl, pair.RemoteUrl, externalId, headSha, ct), ct);
    }

    public Task<IReadOnlyList<PrReviewDto>> ReviewsAsync(Guid repositoryId, string externalId, CancellationToken ct) =>
        WithPairAsync<IReadOnlyList<PrReviewDto>>(repositoryId, async (pair, _) =>
        {
            var reviews = new List<PrReviewDto>();
            // The whole stream is buffered into a list before the scope is disposed. A lazy
            // sequence would outlive the scope and the token.
            await foreach (var review in pair.Provider.ListPrReviewsAsync(pair.Token, pair.BaseUrl, pair.Me,
                               pair.RemoteUrl, externalId, ct).ConfigureAwait(false)) reviews.Add(review);
            return reviews;
        }, ct);

    public Task<IReadOnlyList<PrCommentDto>> CommentsAsync(Guid repositoryId, string externalId, CancellationToken ct) =>
        WithPairAsync<IReadOnlyList<PrCommentDto>>(repositoryId, async (pair, _) =>
        {
            var comments = new List<PrCommentDto>();
            await foreach (var comment in pair.Provider.ListPrCommentsAsync(pair.Token, pair.BaseUrl, pair.Me,
                               pair.RemoteUrl, externalId, ct).ConfigureAwait(false)) comments.Add(comment);
            return comments;
        }, ct);

    public Task<PrDto> FindForBranchAsync(Guid repositoryId, string branch, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        return WithPairAsync(repositoryId, (pair, _) => pair.Provider.GetPrForBranchAsync(
            pair.Token, pair.BaseUrl, pair.Me, pair.RemoteUrl, branch, ct), ct);
    }

    public Task<PrWriteResult> OpenAsync(Guid repositoryId, CreatePrRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Opening a PR resolves IPrService from the same scope, and only the account id is passed
        // on. The provider and token resolved here go unused.
        return WithPairAsync(repositoryId, (pair, services) =>
            services.GetRequiredService<IPrService>().CreatePrAsync(repositoryId, pair.AccountId, request, ct), ct);
    }

    public Task MergeAsync(Guid repositoryId, string externalId, PrMergeStrategy strategy, bool deleteSourceBranch,
        CancellationToken ct) =>
        WithPairAsync(repositoryId, async (pair, services) =>
        {
            var existing = await services.GetRequiredService<IPullRequestRepository>()
                .FindByExternalIdAsync(pair.AccountId, externalId, ct).ConfigureAwait(false);
            // A row found under this account but for another repository is treated as absent.
            // Merging then falls through to the provider, so another repository's row is never
            // merged.
            if (existing != null && existing.RepositoryId == repositoryId)
            {
                await services.GetRequiredService<IPrService>()
                    .MergePrAsync(existing.Id, strategy, deleteSourceBranch, ct).ConfigureAwait(false);
            }
            else
            {
                // No local row for this PR in this repository: merge it directly through the provider.
                _logger.LogInformation(
                    "Merging a pull request Zensavex has no row for yet, through its provider");
                // This path goes straight to the provider and skips IPrService, so no local row is
                // created or updated here.
                await pair.Provider.MergePullRequestAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, externalId,
                    strategy, deleteSourceBranch, ct).ConfigureAwait(false);
            }
            // The value is unused; it only fits the generic WithPairAsync.
            return true;
        }, ct);

    /// <summary>
    /// Pushes <paramref name="branch"/> from a worktree to the repository's remote and sets it as
    /// the branch's upstream, for a run step whose action uploads changes.
    /// </summary>
    public async Task PushBranchAsync(Guid repositoryId, string worktreePath, string branch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);

        // Pushing takes no token, so the lookup and the push run uncancelled with
        // CancellationToken.None. Once started, a push always runs to the end.
        var repo = await FindRepositoryAsync(repositoryId, CancellationToken.None).ConfigureAwait(false);
        // The push goes to the same remote name used for counting, and falls back to "origin" when
        // RemotesJson names none.
        var remoteName = PrRemoteUrlHelper.PickRemoteName(repo.RemotesJson) ?? "origin";
        await _remotes.PushSetUpstreamAsync(worktreePath, remoteName, branch, CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// How many commits <paramref name="branch"/> carries that <paramref name="targetBranch"/> does
    /// not, compared first against the remote's copy of the target and then against the local one.
    /// Null when neither comparison yields a count.
    /// </summary>
    public async Task<int?> CommitsAheadAsync(Guid repositoryId, string worktreePath, string branch,
        string targetBranch, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetBranch);

        var repo = await FindRepositoryAsync(repositoryId, ct).ConfigureAwait(false);
        var remoteName = PrRemoteUrlHelper.PickRemoteName(repo.RemotesJson) ?? "origin";

        // The remote-tracking ref is tried first, because the local target branch may lag behind
        // the remote. For example, with remote "origin" and target "main", "origin/main" is tried
        // and then "main". The first comparison that returns a count wins, even when that count is
        // zero.
        foreach (var candidate in new[] { $"{remoteName}/{targetBranch}", targetBranch })
        {
            var counted = await _branches.GetAheadBehindBetweenAsync(worktreePath, candidate, branch, ct)
                .ConfigureAwait(false);
            if (counted != null) return counted.Ahead;
        }
        return null;
    }

    private async Task<T> WithPairAsync<T>(
        Guid repositoryId,
        Func<Pair, IServiceProvider, Task<T>> body,
        CancellationToken ct)
    {
        // The scope lives until the body's task completes, so services the body resolves from it
        // stay valid for the whole operation and are disposed together afterwards.
        await using var scope = _scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;

        var repo = await services.GetRequiredService<IGitContextResolver>().FindRepoAsync(repositoryId, ct)
                       .ConfigureAwait(false) ??
                   throw new KeyNotFoundException($"Repository {repositoryId} not found.");

        // Several connected accounts can serve the same repository. Narrow to the candidate bound
        // to the repository's remote, and refuse rather than guess when that still names several.
        var accounts = await services.GetRequiredService<IIntegrationAccountService>()
            .ListForRepositoryAsync(repositoryId, ct).ConfigureAwait(false);
        // The remote URL used to match an account comes from the same RemotesJson that
        // PickRemoteName reads when pushing.
        var account = Choose(accounts, PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson)) ??
                      throw new InvalidOperationException(
                          "No connected account can open pull requests for " +
                          $"“{System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(repo.CanonicalPath))}”. " +
                          "Connect one in Settings > Accounts.");

        var p = await services.GetRequiredService<IProviderContextResolver>()
            .ResolveByAccountIdAsync(account.Id, ct).ConfigureAwait(false);

        // The remote URL comes from the chosen account paired with the repository, not from the
        // raw remote picked in Choose above.
        var remoteUrl = PrProviderPairing.RemoteUrlFor(p.Account, repo);
        return await body(new Pair(p.Provider, p.Token, p.Account.BaseUrl, remoteUrl, p.Me, p.Account.Id), services)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The one account to act as, or null when there are none. A single candidate is taken as-is;
    /// several are matched on the remote's host, and ambiguity — or a remote matching none of
    /// them — throws rather than choosing.
    /// </summary>
    internal static IntegrationAccountListItem? Choose(
        IReadOnlyList<IntegrationAccountListItem> candidates, string? remoteUrl)
    {
        // Zero candidates gives null, which the caller turns into the "connect an account" error.
        // One candidate is used even if its host differs from the remote's.
        if (candidates.Count <= 1) return candidates.FirstOrDefault();

        // RepoIdentity.Canonicalize is taken to return host first, then "/" and the path; the host
        // is everything before the first slash. A remote it cannot canonicalize leaves the host
        // null, so no account is bound and several candidates always throw.
        var remoteHost = RepoIdentity.Canonicalize(remoteUrl) is { } canonical
            ? canonical[..canonical.IndexOf('/')]
            : null;
        var bound = remoteHost == null
            ? []
            : candidates.Where(a => string.Equals(HostOf(a.BaseUrl), remoteHost, StringComparison.OrdinalIgnoreCase))
                .ToList();
        if (bound.Count == 1) return bound[0];

        // When several accounts share the remote's host, the message names only those. When none
        // match, it names every candidate, so the user sees what was in play.
        throw new InvalidOperationException(
            $"Multiple integration accounts serve this repository ({string.Join(", ", (bound.Count > 1 ? bound : candidates).Select(a => a.DisplayName))}). " +
            "Cannot infer which one to use for this repository.");
    }

    /// <summary>
    /// The host an account's API lives on, lower-cased and with a leading "api." folded away, so
    /// a github.com remote still matches the github.com account.
    /// </summary>
    private static string? HostOf(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("api.", StringComparison.Ordinal) ? host[4..] : host;
    }

    private async Task<Repository> FindRepositoryAsync(Guid repositoryId, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IGitContextResolver>().FindRepoAsync(repositoryId, ct)
                   .ConfigureAwait(false) ??
               throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    /// <summary>
    /// A provider and the token, endpoint and acting user it authenticates with, plus the remote
    /// URL and the account row's id, resolved once and handed to an operation as a unit.
    /// </summary>
    private sealed record Pair(IProvider Provider, string Token, string BaseUrl, string RemoteUrl, ProviderUser Me,
        Guid AccountId);
}
