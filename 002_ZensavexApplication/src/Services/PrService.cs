/*
 * Keeps a local cache of pull requests per repository and integration account in step with the
 * code host and forwards write actions to it. Host calls go through LoadAsync for the tracked
 * repository and account, then PrProviderPairing.ResolveAsync for the provider, token, base URL
 * and remote URL. Full syncs hand the host's open-PR feed to SyncReconciler, while branch
 * refreshes and write actions change one row. Paths that add or change pull request rows save and
 * then raise IPrChangedNotifier for the repository, except a refresh that found nothing changed.
 * Diffs and checkout use the local git clone instead of the host.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>What refreshing one branch's pull request found.</summary>
public enum PrRefreshOutcome
{
    /// <summary>The branch has no pull request on the host.</summary>
    NoPullRequest,
    /// <summary>
    /// RefreshPrForBranchAsync returns Added when no stored row existed. It returns Updated or
    /// Unchanged according to whether ApplyProviderSnapshot reported a change.
    /// </summary>
    Added,
    Updated,
    Unchanged
}

/// <summary>
/// The pull requests of tracked repositories: syncs them from the code host into the local cache,
/// lists the cache, and carries the write actions (merge, draft, close/reopen, review, create) and
/// the checkout and diff views to the repository's provider and git.
/// </summary>
public sealed class PrService(
    ZensavexDbContext db,
    IEnumerable<IProvider> providers,
    IIntegrationAccountService accounts,
    IProviderContextResolver providerContext,
    IGitEngine git,
    IWorktreeService worktrees,
    IPrChangedNotifier changed,
    ILogger<PrService> logger,
    TimeProvider? timeProvider = null) : IPrService
{
    private readonly ZensavexDbContext _db = db;
    private readonly IEnumerable<IProvider> _providers = providers;
    private readonly IIntegrationAccountService _accounts = accounts;
    private readonly IProviderContextResolver _providerContext = providerContext;
    private readonly IGitEngine _git = git;
    private readonly IWorktreeService _worktrees = worktrees;
    private readonly IPrChangedNotifier _changed = changed;
    private readonly ILogger<PrService> _logger = logger;
    /// <summary>
    /// Clock for the sync, refresh and state-change timestamps written to pull request rows.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Me! asserts that the resolved account context has a current user. The feed and the
    /// reconciler share one FeedStatus instance.
    /// </summary>
    public async Task<PrSyncReport> SyncForRepositoryAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default)
    {
        var (repo, account) = await LoadAsync(repositoryId, integrationAccountId, cancellationToken);
        var pair = await PrProviderPairing.ResolveAsync(account, repo, _providers, _accounts, cancellationToken);
        var me = (await _providerContext.ResolveForAccountAsync(account, cancellationToken)).Me!;
        var existing = await _db.PullRequests
            .Where(p => p.RepositoryId == repositoryId && p.IntegrationAccountId == integrationAccountId)
            .ToListAsync(cancellationToken);
        var now = _time.GetUtcNow().UtcDateTime;
        var feedStatus = new FeedStatus();

        // Rows are matched to feed items by ExternalId. Matches get the new snapshot and unmatched
        // feed items become new rows. The last two lambdas decide which stored rows may be closed
        // as stale (only Open or Draft, never Merged or Closed) and how they are closed.
        var result = await SyncReconciler.ReconcileAsync(
            existing,
            pair.Provider.ListOpenPrsAsync(pair.Token, pair.BaseUrl, me, pair.RemoteUrl, feedStatus, cancellationToken),
            feedStatus,
            p => p.ExternalId,
            dto => dto.ExternalId,
            (stored, dto) => stored.ApplyProviderSnapshot(dto, now),
            dto => PullRequest.FromProviderSnapshot(repositoryId, integrationAccountId, dto, now),
            created => _db.PullRequests.Add(created),
            stored => stored.State is PullRequestState.Open or PullRequestState.Draft,
            stored => stored.CloseAsStale(now));

        // One save covers the whole reconcile, and the notifier fires even when every count is
        // zero.
        await _db.SaveChangesAsync(cancellationToken);
        _changed.NotifyChanged(repositoryId);
        return new PrSyncReport(result.Added, result.Updated, result.Closed);
    }

    /// <summary>
    /// Only active repositories and active GitHub, GitLab or Azure DevOps accounts take part, and
    /// the totals sum every repository and account pair.
    /// </summary>
    public async Task<PrSyncReport> SyncAllAsync(CancellationToken cancellationToken = default)
    {
        var repositories = await _db.Repositories.AsNoTracking()
            .Where(r => r.Status == RepositoryStatus.Active)
            .Select(r => new { r.Id, r.RemotesJson })
            .ToListAsync(cancellationToken);
        var accounts = await _db.IntegrationAccounts.AsNoTracking()
            .Where(a => a.Status == IntegrationAccountStatus.Active
                        && (a.Provider == ProviderKind.GitHub || a.Provider == ProviderKind.GitLab || a.Provider == ProviderKind.AzureDevOps))
            .ToListAsync(cancellationToken);

        int added = 0, updated = 0, closed = 0;
        foreach (var repo in repositories)
        {
            // The host is worked out from the repository's remote URL, not from any stored
            // provider field.
            var remote = PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson);
            var serving = PrRemoteUrlHelper.IdentifyProvider(remote);
            // Only the accounts of the host serving the repository are asked.
            foreach (var account in accounts.Where(a => a.Provider == serving
                         && (a.Provider != ProviderKind.AzureDevOps || PrRemoteUrlHelper.AzureOrgMatches(remote, a.BaseUrl))))
            {
                // Cancellation is checked between pairs, so a cancelled run stops before starting
                // the next host call.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var report = await SyncForRepositoryAsync(repo.Id, account.Id, cancellationToken);
                    added += report.Added;
                    updated += report.Updated;
                    closed += report.Closed;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "PR sync failed for repository {RepoId} with account {AccountId}", repo.Id, account.Id);
                }
            }
        }
        return new PrSyncReport(added, updated, closed);
    }

    /// <summary>
    /// Single-branch counterpart of the full sync; unlike the reconciler, it never closes a stored
    /// row.
    /// </summary>
    public async Task<PrRefreshOutcome> RefreshPrForBranchAsync(Guid repositoryId, Guid integrationAccountId, string branchName, CancellationToken cancellationToken = default)
    {
        var (repo, account) = await LoadAsync(repositoryId, integrationAccountId, cancellationToken);
        var pair = await PrProviderPairing.ResolveAsync(account, repo, _providers, _accounts, cancellationToken);
        var me = (await _providerContext.ResolveForAccountAsync(account, cancellationToken)).Me!;
        var dto = await pair.Provider.GetPrForBranchAsync(pair.Token, pair.BaseUrl, me, pair.RemoteUrl, branchName, cancellationToken);
        // With no pull request on the host, nothing is saved and no stored row for the branch is
        // touched.
        if (dto is null)
            return PrRefreshOutcome.NoPullRequest;

        var now = _time.GetUtcNow().UtcDateTime;
        // The lookup is tracked, so ApplyProviderSnapshot's changes are written by the save below.
        var stored = await _db.PullRequests.FirstOrDefaultAsync(
            p => p.RepositoryId == repositoryId && p.IntegrationAccountId == integrationAccountId && p.ExternalId == dto.ExternalId,
            cancellationToken);
        PrRefreshOutcome outcome;
        if (stored is null)
        {
            _db.PullRequests.Add(PullRequest.FromProviderSnapshot(repositoryId, integrationAccountId, dto, now));
            outcome = PrRefreshOutcome.Added;
        }
        else
        {
            outcome = stored.ApplyProviderSnapshot(dto, now) ? PrRefreshOutcome.Updated : PrRefreshOutcome.Unchanged;
        }
        // The save runs for every outcome here, but listeners are told only about Added or
        // Updated.
        await _db.SaveChangesAsync(cancellationToken);
        if (outcome != PrRefreshOutcome.Unchanged)
            _changed.NotifyChanged(repositoryId);
        return outcome;
    }

    /// <summary>
    /// Mine and Reviewing narrow to rows flagged for the current user; any other filter returns
    /// every row of the repository.
    /// </summary>
    public async Task<IReadOnlyList<PullRequestListItem>> ListAsync(Guid repositoryId, PrFilter filter, CancellationToken cancellationToken = default)
    {
        var query = _db.PullRequests.AsNoTracking().Where(p => p.RepositoryId == repositoryId);
        query = filter switch
        {
            PrFilter.Mine => query.Where(p => p.AuthorIsMe),
            PrFilter.Reviewing => query.Where(p => p.ReviewerIsMe),
            _ => query,
        };
        var rows = await query.ToListAsync(cancellationToken);
        // Ordering runs in memory after loading, newest LastSyncedAt first, and null branch, URL
        // and author values become empty strings.
        return rows
            .OrderByDescending(p => p.LastSyncedAt)
            .Select(p => new PullRequestListItem(
                p.Id, p.ExternalId, p.ExternalUrl ?? string.Empty, p.Title,
                p.SourceBranch ?? string.Empty, p.TargetBranch ?? string.Empty, p.SourceSha,
                p.State, p.AuthorIsMe, p.ReviewerIsMe, p.AuthorExternalId ?? string.Empty, p.LastSyncedAt))
            .ToList();
    }

    public async Task<RepositoryVisibility> GetRepositoryVisibilityAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The repository is tracked, so the visibility the host returns is written back to it
            // by the save.
            var (repo, account) = await LoadAsync(repositoryId, integrationAccountId, cancellationToken);
            var pair = await PrProviderPairing.ResolveAsync(account, repo, _providers, _accounts, cancellationToken);
            var visibility = await pair.Provider.GetRepositoryVisibilityAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, cancellationToken);
            repo.Visibility = visibility;
            await _db.SaveChangesAsync(cancellationToken);
            return visibility;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unknown or unreadable is reported as Private, the conservative answer.
            _logger.LogDebug(ex, "Visibility probe failed for repository {RepoId}", repositoryId);
            // No save happens on this path, so any stored visibility stays as it was.
            return RepositoryVisibility.Private;
        }
    }

    /// <summary>
    /// The host merge runs first; the local state becomes Merged only after it returns.
    /// </summary>
    public async Task MergePrAsync(Guid pullRequestId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default)
    {
        var (pr, pair) = await ResolvePrAsync(pullRequestId, cancellationToken);
        await pair.Provider.MergePullRequestAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, pr.ExternalId, strategy, deleteSourceBranch, cancellationToken);
        await RecordStateAsync(pr, PullRequestState.Merged, cancellationToken);
    }

    public async Task SetPrDraftAsync(Guid pullRequestId, bool isDraft, CancellationToken cancellationToken = default)
    {
        var (pr, pair) = await ResolvePrAsync(pullRequestId, cancellationToken);
        await pair.Provider.SetPullRequestDraftAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, pr.ExternalId, isDraft, cancellationToken);
        // Example: isDraft false records Open, true records Draft.
        await RecordStateAsync(pr, isDraft ? PullRequestState.Draft : PullRequestState.Open, cancellationToken);
    }

    public async Task SetPrStateAsync(Guid pullRequestId, bool open, CancellationToken cancellationToken = default)
    {
        var (pr, pair) = await ResolvePrAsync(pullRequestId, cancellationToken);
        await pair.Provider.SetPullRequestStateAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, pr.ExternalId, open, cancellationToken);
        // Example: open false records Closed, true records Open.
        await RecordStateAsync(pr, open ? PullRequestState.Open : PullRequestState.Closed, cancellationToken);
    }

    public async Task SubmitReviewAsync(Guid pullRequestId, ReviewSubmission review, CancellationToken cancellationToken = default)
    {
        var (pr, pair) = await ResolvePrAsync(pullRequestId, cancellationToken);
        // A review changes no stored row, so nothing is saved or notified.
        await pair.Provider.SubmitReviewAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, pr.ExternalId, review, cancellationToken);
    }

    /// <summary>
    /// Returns an existing worktree on the pull request's source branch in the same repository,
    /// flagged AlreadyExisted, before any fetch or git work.
    /// </summary>
    public async Task<PrCheckoutResult> CheckoutPrAsync(Guid pullRequestId, CancellationToken cancellationToken = default)
    {
        var pr = await _db.PullRequests.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken)
            ?? throw new KeyNotFoundException($"Pull request {pullRequestId} not found.");
        var repo = await _db.Repositories.AsNoTracking().FirstAsync(r => r.Id == pr.RepositoryId, cancellationToken);
        var branch = pr.SourceBranch;

        // A worktree already on the branch is reused.
        var existing = await _db.Worktrees.AsNoTracking()
            .FirstOrDefaultAsync(w => w.RepositoryId == repo.Id && w.BranchName == branch, cancellationToken);
        if (existing is not null)
            return new PrCheckoutResult(existing.Id, existing.Path, branch, AlreadyExisted: true);

        // Fetching origin first lets the origin/<branch> base below resolve to the host's current
        // branch.
        await _git.FetchAsync(repo.CanonicalPath, "origin", cancellationToken);
        // For a bare repository the trailing separator is trimmed first, so a path such as
        // "/src/app.git/" gives the parent "/src" rather than the repository folder itself.
        var root = repo.IsBare
            ? Path.GetDirectoryName(repo.CanonicalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!
            : Path.GetDirectoryName(repo.CanonicalPath)!;
        // Example: branch "feature/login" under root "/src" becomes "/src/feature-login".
        var target = Path.Combine(root, branch.Replace('/', '-'));
        // If the branch already exists locally, the worktree uses it as is. Otherwise a new local
        // branch is created from origin/<branch>.
        var localExists = (await _git.ListBranchesAsync(repo.CanonicalPath, cancellationToken)).Contains(branch);
        var created = await _worktrees.CreateWorktreeAsync(new CreateWorktreeRequest(
            repo.Id,
            target,
            branch,
            CreateNewBranch: !localExists,
            BaseBranch: localExists ? string.Empty : "origin/" + branch,
            Purpose: WorktreePurpose.Review), cancellationToken);
        return new PrCheckoutResult(created.Id, created.Path, branch, AlreadyExisted: false);
    }

    public async Task<IReadOnlyList<PrChangedFile>> GetChangedFilesAsync(Guid pullRequestId, CancellationToken cancellationToken = default)
    {
        var (pr, repoPath) = await PrWithRepoPathAsync(pullRequestId, cancellationToken);
        // The diff runs from origin/<target branch> to the stored source commit, so it reflects
        // the last synced SHA, not the remote branch head.
        var files = await _git.GetPrChangedFilesAsync(repoPath, "origin/" + pr.TargetBranch, pr.SourceSha.ToString(), cancellationToken);
        return files.Select(f => new PrChangedFile(f.Path, f.Status.ToString())).ToList();
    }

    public async Task<string> GetFileDiffAsync(Guid pullRequestId, string filePath, CancellationToken cancellationToken = default)
    {
        var (pr, repoPath) = await PrWithRepoPathAsync(pullRequestId, cancellationToken);
        return await _git.GetFileDiffBetweenRefsAsync(repoPath, "origin/" + pr.TargetBranch, pr.SourceSha.ToString(), filePath, cancellationToken);
    }

    /// <summary>
    /// The host creates the pull request first. The new row is then added locally from the request
    /// and the result, so it appears in the list before the next sync.
    /// </summary>
    public async Task<PrWriteResult> CreatePrAsync(Guid repositoryId, Guid integrationAccountId, CreatePrRequest request, CancellationToken cancellationToken = default)
    {
        var (repo, account) = await LoadAsync(repositoryId, integrationAccountId, cancellationToken);
        var pair = await PrProviderPairing.ResolveAsync(account, repo, _providers, _accounts, cancellationToken);
        var result = await pair.Provider.CreatePullRequestAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, request, cancellationToken);
        _db.PullRequests.Add(PullRequest.ForLocallyCreatedPr(repositoryId, integrationAccountId, account.Provider, request, result, _time.GetUtcNow().UtcDateTime));
        await _db.SaveChangesAsync(cancellationToken);
        _changed.NotifyChanged(repositoryId);
        return result;
    }

    public async Task<IReadOnlyList<PrCheck>> GetPrChecksAsync(Guid pullRequestId, CancellationToken cancellationToken = default)
    {
        var (pr, pair) = await ResolvePrAsync(pullRequestId, cancellationToken);
        // Checks are asked for the stored source commit, so they match the last synced SHA.
        return await pair.Provider.ListPrChecksAsync(pair.Token, pair.BaseUrl, pair.RemoteUrl, pr.ExternalId, pr.SourceSha.ToString(), cancellationToken);
    }

    /// <summary>
    /// Both entities are tracked, so later changes to them are saved. The account message is
    /// user-facing because a stored pull request can outlive its account.
    /// </summary>
    private async Task<(Repository Repo, IntegrationAccount Account)> LoadAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken)
    {
        var repo = await _db.Repositories.FirstOrDefaultAsync(r => r.Id == repositoryId, cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
        var account = await _db.IntegrationAccounts.FirstOrDefaultAsync(a => a.Id == integrationAccountId, cancellationToken)
            ?? throw new KeyNotFoundException(
                "The selected account is no longer available. Choose another account or reconnect it in Settings > Accounts.");
        return (repo, account);
    }

    private async Task<(PullRequest Pr, PrProviderPair Pair)> ResolvePrAsync(Guid pullRequestId, CancellationToken cancellationToken)
    {
        // The pull request is tracked, so RecordStateAsync's change to it is persisted.
        var pr = await _db.PullRequests.FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken)
            ?? throw new KeyNotFoundException($"Pull request {pullRequestId} not found.");
        var (repo, account) = await LoadAsync(pr.RepositoryId, pr.IntegrationAccountId, cancellationToken);
        return (pr, await PrProviderPairing.ResolveAsync(account, repo, _providers, _accounts, cancellationToken));
    }

    private async Task<(PullRequest Pr, string RepoPath)> PrWithRepoPathAsync(Guid pullRequestId, CancellationToken cancellationToken)
    {
        var pr = await _db.PullRequests.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken)
            ?? throw new KeyNotFoundException($"Pull request {pullRequestId} not found.");
        // FirstAsync throws when the repository row is gone, unlike the KeyNotFoundException used
        // for a missing pull request.
        var repoPath = await _db.Repositories.Where(r => r.Id == pr.RepositoryId).Select(r => r.CanonicalPath).FirstAsync(cancellationToken);
        return (pr, repoPath);
    }

    /// <summary>
    /// Called only after the host call has returned, so the cache never records a state the host
    /// rejected.
    /// </summary>
    private async Task RecordStateAsync(PullRequest pr, PullRequestState state, CancellationToken cancellationToken)
    {
        pr.RecordRemoteStateChange(state, _time.GetUtcNow().UtcDateTime);
        await _db.SaveChangesAsync(cancellationToken);
        _changed.NotifyChanged(pr.RepositoryId);
    }
}
