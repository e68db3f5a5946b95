/*
 * Routes a run's pull request calls to a provider account and pushes the run's work with git. The
 * account is either pinned by a webhook (an account id plus a push URL) or chosen from the
 * accounts listed for a repository. Each provider call opens its own async DI scope and resolves
 * the account context inside it. It then passes a bundle of provider, token, base URL, remote URL
 * and current user to a lambda that makes the call, and the scope is disposed only after that
 * call's task completes. Pushes and commit counts go through the git remote and branch services
 * rather than a provider.
 */
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Git;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Integrations;

/// The run's pull request calls. Most come in by repository id, which picks the account
/// whose host serves the repository's origin remote.
public sealed class RunPullRequests : IRunPullRequests, IPinnedPullRequests
{
    /// <summary>
    /// Every operation creates its own async scope from this factory, so scoped services resolved
    /// from it live only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly IGitRemotes _remotes;
    private readonly IGitBranches _branches;
    /// <summary>
    /// Optional; only the pinned push needs it, and without it that push throws before touching
    /// git.
    /// </summary>
    private readonly IAutomationPaths? _paths;
    private readonly ILogger<RunPullRequests> _logger;

    public RunPullRequests(
        IServiceScopeFactory scopes, IGitRemotes remotes, IGitBranches branches,
        IAutomationPaths? paths = null, ILogger<RunPullRequests>? logger = null)
    {
        _scopes = scopes;
        _remotes = remotes;
        _branches = branches;
        _paths = paths;
        // Falls back to the null logger so later logging calls need no null checks.
        _logger = logger ?? NullLogger<RunPullRequests>.Instance;
    }

    // The pinned surface: by the account and the push URL the webhook bound to.

    public async Task<string> PushPinnedAsync(
        ExternalPushPin pin, string worktreePath, string branch)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);

        // A null TmpRoot and a missing paths service end in the same error.
        var scratch = _paths?.TmpRoot;
        if (scratch is null)
        {
            throw new InvalidOperationException(
                "This host has no folder for a webhook's push.");
        }

        // A worktree with no head commit fails here, before the repository lookup or any network
        // work.
        var sha = await _branches.GetHeadShaAsync(worktreePath, CancellationToken.None)
            .ConfigureAwait(false) ??
            throw new InvalidOperationException(
                "The agent's worktree has no commit to push.");
        // The repository supplies only its canonical path, which the isolated push runs against;
        // an unknown id throws KeyNotFoundException.
        var repo = await FindRepositoryAsync(pin.RepositoryId, CancellationToken.None)
            .ConfigureAwait(false);

        // CreateDirectory does nothing if the folder already exists, so repeated pushes can reuse
        // it.
        Directory.CreateDirectory(scratch);
        // The commit goes to the pin's push URL rather than a remote configured on the repository,
        // with the SHA trimmed and lowercased: "ABC123\n" becomes "abc123".
        await _remotes.PushCommitIsolatedAsync(new IsolatedPushRequest(
            ResolvedGitPath: repo.CanonicalPath,
            Sha: sha.Trim().ToLowerInvariant(),
            RemoteUrl: pin.PushUrl,
            RefSpec: "refs/heads/" + branch,
            ScratchDir: scratch), CancellationToken.None).ConfigureAwait(false);
        // Returns the same normalized SHA that was pushed, not the raw output of the head lookup.
        return sha.Trim().ToLowerInvariant();
    }

    public Task<PrDto?> FindForBranchAsync(ExternalPushPin pin, string branch,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        // Pinned lookups pass the pin's push URL as the remote, not a URL derived from the
        // repository.
        return WithPinAsync(pin, (ctx) =>
            ctx.Provider.GetPrForBranchAsync(ctx.Token, ctx.Account.BaseUrl,
                ctx.Me, pin.PushUrl, branch, ct), ct);
    }

    public Task<PrDto> GetAsync(ExternalPushPin pin, string externalId, CancellationToken ct)
        => WithPinAsync(pin, (ctx) =>
            ctx.Provider.GetPrByIdAsync(ctx.Token, ctx.Account.BaseUrl,
                ctx.Me, pin.PushUrl, externalId, ct), ct);

    public Task<PrWriteResult> OpenAsync(ExternalPushPin pin, CreatePrRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unlike the repository-id OpenAsync, the pinned one calls the provider directly and skips
        // IPrService.
        return WithPinAsync(pin, (ctx) =>
            ctx.Provider.CreatePullRequestAsync(ctx.Token, ctx.Account.BaseUrl,
                pin.PushUrl, request, ct), ct);
    }

    private async Task<T> WithPinAsync<T>(ExternalPushPin pin,
        Func<ProviderContext, Task<T>> body, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pin);
        await using var scope = _scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;

        // The pinned account must serve the push URL's provider; a URL of no known
        // provider is let through.
        var account = await services.GetRequiredService<IProviderContextResolver>()
            .ResolveByAccountIdAsync(pin.ProviderAccountId, ct).ConfigureAwait(false);
        // A push URL that names a provider different from the account's throws. When
        // IdentifyProvider returns null, the pattern fails and the check is skipped.
        var kind = PrRemoteUrlHelper.IdentifyProvider(pin.PushUrl);
        if (kind is { } serves && serves != account.Account.Provider)
        {
            throw new InvalidOperationException(
                $"The account pinned for this webhook ({account.Account.Provider}) does not " +
                $"serve its push URL.");
        }

        // Awaited inside the using so the scope, and the provider resolved from it, stay alive
        // until the call finishes.
        return await body(account).ConfigureAwait(false);
    }

    /// <summary>
    /// From here on, calls pick the account from the repository id through WithPairAsync.
    /// </summary>
    public Task<PrDto> GetAsync(Guid repositoryId, string externalId,
        CancellationToken ct)
        => WithPairAsync(repositoryId, (pair, _)
            => pair.Provider.GetPrByIdAsync(pair.Token, pair.BaseUrl, pair.Me,
                pair.RemoteUrl, externalId, ct), ct);

    public Task<IReadOnlyList<PrCheck>> ChecksAsync(Guid repositoryId, string externalId,
        string headSha, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(headSha);
        return WithPairAsync(repositoryId, (pair, _)
            => pair.Provider.ListPrChecksAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl,
                externalId, headSha, ct), ct);
    }

    public Task<IReadOnlyList<PrReviewDto>> ReviewsAsync(Guid repositoryId,
        string externalId, CancellationToken ct)
        => WithPairAsync(repositoryId, async (pair, _) =>
        {
            // The async stream is drained into a list inside the lambda because the provider
            // belongs to the scope WithPairAsync disposes afterwards. Returning the enumerable
            // itself would read from a disposed scope.
            var reviews = new List<PrReviewDto>();
            await foreach (var r in pair.Provider.ListPrReviewsAsync(
                pair.Token, pair.BaseUrl, pair.Me, pair.RemoteUrl, externalId, ct).ConfigureAwait(false))
                reviews.Add(r);
            return (IReadOnlyList<PrReviewDto>)reviews;
        }, ct);

    public Task<IReadOnlyList<PrCommentDto>> CommentsAsync(Guid repositoryId,
        string externalId, CancellationToken ct)
        => WithPairAsync(repositoryId, async (pair, _) =>
        {
            // Drained inside the scope for the same reason as the reviews.
            var comments = new List<PrCommentDto>();
            await foreach (var c in pair.Provider.ListPrCommentsAsync(
                pair.Token, pair.BaseUrl, pair.Me, pair.RemoteUrl, externalId, ct).ConfigureAwait(false))
                comments.Add(c);
            return (IReadOnlyList<PrCommentDto>)comments;
        }, ct);

    public Task<PrDto?> FindForBranchAsync(Guid repositoryId, string branch,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        return WithPairAsync(repositoryId, (pair, _)
            => pair.Provider.GetPrForBranchAsync(pair.Token, pair.BaseUrl, pair.Me,
                pair.RemoteUrl, branch, ct), ct);
    }

    public Task<PrWriteResult> OpenAsync(Guid repositoryId, CreatePrRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Creation goes through IPrService with the chosen account's id; the pair's token and
        // remote URL are not used here.
        return WithPairAsync(repositoryId, (pair, services) =>
            services.GetRequiredService<IPrService>()
                .CreatePrAsync(repositoryId, pair.AccountId, request, ct), ct);
    }

    public Task MergeAsync(Guid repositoryId, string externalId,
        PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken ct)
        => WithPairAsync(repositoryId, async (pair, services) =>
        {
            // The lookup is keyed by account and external id, so the row's repository id is
            // compared as well. A row from another repository of the same account falls through to
            // the direct merge.
            var pr = await services.GetRequiredService<IPullRequestRepository>()
                .FindByExternalIdAsync(pair.AccountId, externalId, ct).ConfigureAwait(false);

            if (pr is not null && pr.RepositoryId == repositoryId)
            {
                // A known row of this repository merges through the service.
                await services.GetRequiredService<IPrService>()
                    .MergePrAsync(pr.Id, strategy, deleteSourceBranch, ct).ConfigureAwait(false);
                // The true only gives WithPairAsync a result type; MergeAsync discards it.
                return true;
            }

            // No row for this pull request in this repository yet: merge it through its
            // provider directly.
            _logger.LogInformation(
                "Merging a pull request Zensavex has no row for yet, through its provider");
            // The provider merges by external id with the repository's derived remote URL, without
            // a database row.
            await pair.Provider.MergePullRequestAsync(
                pair.Token, pair.BaseUrl, pair.RemoteUrl,
                externalId, strategy, deleteSourceBranch, ct).ConfigureAwait(false);
            return true;
        }, ct);

    public async Task PushBranchAsync(Guid repositoryId, string worktreePath,
        string branch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        var repo = await FindRepositoryAsync(repositoryId, CancellationToken.None)
            .ConfigureAwait(false);
        // Uses the remote name picked from the repository's RemotesJson, or "origin" when the
        // helper returns null.
        var remote = PrRemoteUrlHelper.PickRemoteName(repo.RemotesJson) ?? "origin";
        // Runs with CancellationToken.None, so a started push cannot be cancelled from here.
        await _remotes.PushSetUpstreamAsync(worktreePath, remote, branch,
            CancellationToken.None).ConfigureAwait(false);
    }

    public async Task<int?> CommitsAheadAsync(Guid repositoryId, string worktreePath,
        string branch, string targetBranch, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(branch);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetBranch);
        var repo = await FindRepositoryAsync(repositoryId, ct).ConfigureAwait(false);
        var remote = PrRemoteUrlHelper.PickRemoteName(repo.RemotesJson) ?? "origin";

        // Counted against the remote's target first; the bare target name covers a clone
        // with no remote-tracking refs.
        foreach (var baseRef in new[] { $"{remote}/{targetBranch}", targetBranch })
        {
            var ahead = await _branches.GetAheadBehindBetweenAsync(
                worktreePath, baseRef, branch, ct).ConfigureAwait(false);
            if (ahead is not null) return ahead.Ahead;
        }
        return null;
    }

    private async Task<T> WithPairAsync<T>(Guid repositoryId,
        Func<Pair, IServiceProvider, Task<T>> body, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        // Same lookup as FindRepositoryAsync, but done in this scope so the repository and the
        // services share it.
        var repo = await services.GetRequiredService<IGitContextResolver>()
            .FindRepoAsync(repositoryId, ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");

        var candidates = await services.GetRequiredService<IIntegrationAccountService>()
            .ListForRepositoryAsync(repositoryId, ct).ConfigureAwait(false);
        // Choose throws by itself when several accounts remain ambiguous.
        var listed = Choose(candidates, PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson));
        // Choose returns null only for an empty candidate list.
        if (listed is null)
        {
            throw new InvalidOperationException(
                "No connected account can open pull requests for “" +
                Path.GetFileName(Path.TrimEndingDirectorySeparator(repo.CanonicalPath)) +
                "”. Connect one in Settings > Accounts.");
        }

        var ctx = await services.GetRequiredService<IProviderContextResolver>()
            .ResolveByAccountIdAsync(listed.Id, ct).ConfigureAwait(false);
        // The remote URL passed to the body is derived from the account and repository, not reused
        // from the URL given to Choose.
        var remoteUrl = PrProviderPairing.RemoteUrlFor(ctx.Account, repo);
        return await body(new Pair(ctx.Provider, ctx.Token, ctx.Account.BaseUrl,
            remoteUrl, ctx.Me, ctx.Account.Id), services).ConfigureAwait(false);
    }

    /// With a single account it is the one. With several, the one whose host serves the
    /// repository's origin remote; none or more than one is an error naming the accounts.
    internal static Application.Dto.IntegrationAccountListItem? Choose(
        IReadOnlyList<Application.Dto.IntegrationAccountListItem> candidates,
        string? remoteUrl)
    {
        // A single account is used without comparing its host to the remote, even if they differ.
        if (candidates.Count <= 1) return candidates.FirstOrDefault();

        var canonical = RepoIdentity.Canonicalize(remoteUrl);
        // The host is the canonical text before its first slash: "git.example/team/app" gives
        // "git.example".
        var remoteHost = canonical is null ? null : canonical[..canonical.IndexOf('/')];
        // With no usable remote URL, nothing can match, and the error below lists every candidate.
        var matched = remoteHost is null ? [] : candidates
            .Where(a => string.Equals(WebHostOf(a.BaseUrl), remoteHost,
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matched.Count == 1) return matched[0];

        // Names the matched accounts when several tie, or all candidates when none matched.
        var names = string.Join(", ",
            (matched.Count > 1 ? matched : candidates).Select(a => a.DisplayName));
        throw new InvalidOperationException(
            $"Multiple integration accounts serve this repository ({names}). " +
            $"Cannot infer which one to use for this repository.");
    }

    /// The host an account authenticates against, without the `api.` of a forge whose
    /// API lives on its own host: `api.git.example` serves `git.example`.
    internal static string? WebHostOf(string baseUrl)
    {
        // An unparsable base URL gives null, which never equals a remote host, so that account is
        // never matched.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) return null;

        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("api.", StringComparison.Ordinal) ? host[4..] : host;
    }

    private async Task<Repository> FindRepositoryAsync(Guid repositoryId,
        CancellationToken ct)
    {
        // The returned entity is used after this short-lived scope is disposed.
        await using var scope = _scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IGitContextResolver>()
                .FindRepoAsync(repositoryId, ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
    }

    /// <summary>
    /// AccountId lets bodies reach IPrService and the pull request repository, which key on the
    /// account.
    /// </summary>
    private sealed record Pair(IProvider Provider, string Token, string BaseUrl,
        string RemoteUrl, ProviderUser Me, Guid AccountId);
}
