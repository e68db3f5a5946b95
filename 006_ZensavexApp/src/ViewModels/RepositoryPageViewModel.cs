using System.Collections.ObjectModel;
using System.Globalization;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Graph;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// Page view model for the repository detail surface (H1): the branch graph centre,
/// open-PR strip, and toolbar context (remote, HEAD, clean/dirty, ahead/behind).
public partial class RepositoryPageViewModel : ViewModelBase
{
    internal const int GraphPageSize = 100;

    private readonly IServiceScopeFactory? _scopeFactory;

    public RepositoryPageViewModel()
    {
    }

    public RepositoryPageViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// Application-level toast service. Session-level (not repository-level) service, so it's set once from DI at
    /// construction rather than via the ShowAsync context, which only carries repository identity.
    internal IToastService? Toasts { get; set; }

    /// Whether a checkout is usable for a repo-level ref operation (e.g. checkout/pull) - DiskExists, IsAccessible,
    /// no state flag set. Set once from DI; a delegate (rather than IRepositoryStateStore directly) so this
    /// view-model can be unit-tested without mocking that store. Defaults to permissive (true) for tests that don't
    /// wire it - SCH-3004 F2.
    internal Func<string, bool> IsCheckoutUsable { get; set; } = _ => true;

    private CancellationTokenSource? _loadCts;
    private int _graphLimit = GraphPageSize;
    private bool _prsAndSyncPending;

    /// Drives which surface the Repository tab shows (H5): an interactive first-run checklist (SSH auth check +
    /// shell-integration hook) until the user completes it, then the normal repo page. Re-evaluated each time the
    /// Repository tab opens via CheckAsync (which re-probes the SSH check).
    [ObservableProperty]
    private OnboardingViewModel onboarding = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRepository))]
    [NotifyCanExecuteChangedFor(nameof(PullCommand))]
    private RepositoryNodeViewModel? node;

    /// <summary>
    /// Also raised from Node's generated setter, so bindings update whenever the repository
    /// changes.
    /// </summary>
    public bool HasRepository => Node is not null;

    public ObservableCollection<CommitGraphRowViewModel> GraphRows { get; } = [];

    [ObservableProperty]
    private int selectedGraphIndex = -1;

    [ObservableProperty]
    private bool isLoadingGraph;

    [ObservableProperty]
    private bool canLoadMore;

    [ObservableProperty]
    private string? graphError;

    public ObservableCollection<PrListItemViewModel> PullRequests { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoOpenPrs))]
    private bool isLoadingPrs;

    /// Whether the open-PRs list is loaded and genuinely empty - drives the "no open pull requests" empty state
    /// explicitly, rather than collapsing it into a binding-converter chain (SCH-3006).
    public bool HasNoOpenPrs => !IsLoadingPrs && PullRequests.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PullCommand))]
    private bool isFetching;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PullCommand))]
    private bool isPulling;

    /// The current branch name in the pull-target checkout. Empty (or null) when the checkout has a detached HEAD or
    /// the load failed - treated as "can't pull" (SCH-2992 AC3/AC4).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PullTooltip))]
    private string? pullBranchName;

    /// Commits the current branch is behind its upstream, per the last fetch. Zero when there's nothing to pull, or
    /// the load failed (SCH-2992 AC3).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBehindBadge), nameof(BehindBadge), nameof(PullTooltip))]
    private int behindCount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PullCommand))]
    [NotifyPropertyChangedFor(nameof(PullTooltip), nameof(PullBlockedNotice))]
    private string? pullUnavailableReason;

    /// A failure from the last Pull attempt, shown in an inline dismissible banner (SCH-2992 AC6). Null when there's
    /// no failure to show; cleared at the start of each new attempt and when the repo changes.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PullBlockedNotice))]
    private string? pullError;

    /// The unavailable reason to show when pull is blocked. Null while a load/pull failure is set, so only the
    /// failure is shown, and null when nothing should be shown.
    public string? PullBlockedNotice => PullError is not null ? null : PullUnavailableReason;

    /// Whether the "behind" badge is showing - the only UI distinction AC3 turns on, since "how many commits" alone
    /// can't distinguish "fail open" (no upstream/merge-base could be resolved) from a genuine 0.
    public bool ShowBehindBadge => BehindCount > 0;

    public string BehindBadge => BehindCount.ToString(CultureInfo.InvariantCulture);

    /// Whether Pull is currently allowed - drives the button's enabled state.
    public bool CanPull => !IsPulling && !IsFetching && Node is not null && _scopeFactory is not null
        && PullUnavailableReason is null;

    public string PullTooltip =>
        PullUnavailableReason ?? (BehindCount > 0
            ? $"Fast-forward '{PullBranchName}' to its upstream ({BehindCount} new commit{(BehindCount == 1 ? "" : "s")})"
            : $"'{PullBranchName}' is up to date as of the last fetch");

    /// Reassigning [Node] clears all per-repo graph-loading state (the page is swapped, not mutated), then reloads.
    public Task ShowAsync(RepositoryNodeViewModel repo)
    {
        // Per-repo state is reset only when the repository actually changes; re-showing the same
        // repo keeps rows, selection and the loaded page size while refreshing.
        if (Node != repo)
        {
            _graphLimit = GraphPageSize;
            GraphRows.Clear();
            PullRequests.Clear();
            // HasNoOpenPrs is computed from the collection count, which doesn't raise its own
            // notification, so it is raised by hand.
            OnPropertyChanged(nameof(HasNoOpenPrs));
            SelectedGraphIndex = -1;
            PullBranchName = null;
            BehindCount = 0;
            PullUnavailableReason = null;
            PullError = null;
        }

        Node = repo;
        return RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (Node is null || _scopeFactory is null)
        {
            return;
        }

        // Cancelling the previous load makes its pending awaits throw at their
        // ThrowIfCancellationRequested checks, so a slower earlier load can never overwrite rows
        // or sync state from this newer one.
        _loadCts?.Cancel();
        // Only the token is handed to the loaders; the replaced source is not disposed here.
        CancellationTokenSource cts = _loadCts = new();

        try
        {
            // The three loads run concurrently and each writes its own properties; cancellation
            // from any of them is swallowed below because a newer refresh has taken over.
            _prsAndSyncPending = true;
            await Task.WhenAll(LoadGraphAsync(cts.Token), LoadPrsAsync(cts.Token), LoadSyncStateAsync(cts.Token));
            _prsAndSyncPending = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task LoadGraphAsync(CancellationToken ct)
    {
        if (Node is null || _scopeFactory is null)
        {
            return;
        }

        IsLoadingGraph = true;
        GraphError = null;

        try
        {
            IReadOnlyList<CommitGraphRow> rows;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IWorktreeService worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                rows = await worktreeService.GetRepositoryGraphAsync(Node.Id, _graphLimit, ct);
            }

            // A load cancelled while the service call was in flight must not touch GraphRows, so
            // it bails out before the clear.
            ct.ThrowIfCancellationRequested();

            // Remember the selected commit by SHA so an in-place refresh (LoadMore, or a fetch/pull) can keep the
            // highlight and diff on the same commit after the rows are recreated below - SCH-3007 review finding.
            string? selectedSha = SelectedGraphIndex >= 0 && SelectedGraphIndex < GraphRows.Count
                ? GraphRows[SelectedGraphIndex].Sha
                : null;

            GraphRows.Clear();
            foreach (CommitGraphRow row in rows)
            {
                GraphRows.Add(new CommitGraphRowViewModel(row));
            }

            // A full page (e.g. 100 rows for a limit of 100) means there may be more history;
            // fewer rows means the graph reached its end, so Load More is hidden.
            CanLoadMore = rows.Count >= _graphLimit;

            // -1 when the previously selected commit is no longer among the loaded rows.
            if (selectedSha is not null)
            {
                // Rows are recreated on every load, so the selection is matched by SHA rather than
                // kept by index.
                int newIndex = GraphRows.ToList().FindIndex(r => r.Sha == selectedSha);
                SelectedGraphIndex = newIndex;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            GraphError = ex.Message;
        }
        finally
        {
            IsLoadingGraph = false;
        }
    }

    private async Task LoadPrsAsync(CancellationToken ct)
    {
        if (Node is null || _scopeFactory is null)
        {
            return;
        }

        IsLoadingPrs = true;

        // The list appears without waiting for CI checks, which load afterwards (SCH-3007).
        try
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IPrService prService = scope.ServiceProvider.GetRequiredService<IPrService>();
                IReadOnlyList<PullRequestListItem> items = await prService.ListAsync(Node.Id, PrFilter.All, ct);

                ct.ThrowIfCancellationRequested();
                PullRequests.Clear();
                foreach (PullRequestListItem item in items.Where(i => i.State is PullRequestState.Open or PullRequestState.Draft))
                {
                    PullRequests.Add(new PrListItemViewModel(item));
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Toasts?.Show($"Couldn't load pull requests: {ex.Message}");
        }
        finally
        {
            IsLoadingPrs = false;
            OnPropertyChanged(nameof(HasNoOpenPrs));
        }

        // Checks are loaded fire-and-forget after the list is shown, so a slow checks call never
        // delays the PR list. It still runs when the list load failed, over whatever rows remain.
        _ = LoadPrChecksAsync(PullRequests.ToList(), ct);
    }

    /// Fetches checks+review for each PR independently, applying each result as it lands (SCH-3007 AC3) rather than
    /// gating until every PR has responded. Also used by the SCH-3007 back-navigation rehydration path (B0).
    internal async Task LoadPrChecksAsync(IReadOnlyList<PrListItemViewModel> rows, CancellationToken ct = default)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        foreach (PrListItemViewModel row in rows)
        {
            // Stops between PRs once a newer load has started; a checks call already in flight is
            // not given the token and runs to completion.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Rows that already have checks are skipped, so rehydrating a reused list doesn't
            // refetch them.
            if (row.ChecksLoaded)
            {
                continue;
            }

            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                IPrService prService = scope.ServiceProvider.GetRequiredService<IPrService>();
                IReadOnlyList<Domain.Dto.PrCheck> checks = await prService.GetPrChecksAsync(row.Item.Id);
                // Each PR's result is applied as soon as it arrives; a failure for one PR is
                // swallowed so the rest still load.
                row.ApplyChecks(checks);
            }
            catch
            {
            }
        }
    }

    [RelayCommand]
    private void LoadMore()
    {
        // The limit grows by one page, e.g. 100 to 200, and the whole graph is reloaded from the
        // start at the new limit rather than appending.
        _graphLimit += GraphPageSize;
        _ = RefreshGraphOnly();
    }

    private async Task RefreshGraphOnly()
    {
        // This shares _loadCts with RefreshAsync, so Load More cancels any in-flight PR and sync
        // loads as well as the graph load, and restarts them when a full refresh hadn't finished.
        _loadCts?.Cancel();
        CancellationTokenSource cts = _loadCts = new CancellationTokenSource();

        try
        {
            if (_prsAndSyncPending)
            {
                await Task.WhenAll(LoadGraphAsync(cts.Token), LoadPrsAsync(cts.Token), LoadSyncStateAsync(cts.Token));
                _prsAndSyncPending = false;
            }
            else
            {
                await LoadGraphAsync(cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private async Task FetchAsync()
    {
        if (Node is null || _scopeFactory is null || IsFetching || IsPulling)
        {
            return;
        }

        // Captured so a result that arrives after the user switched repositories is dropped
        // instead of being applied to the new page.
        RepositoryNodeViewModel requestedFor = Node;
        IsFetching = true;

        try
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IWorktreeService worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await worktreeService.FetchAsync(requestedFor.Id);
            }

            // The user moved to another repository while fetching, so no toast or refresh should
            // hit the new page.
            if (Node != requestedFor)
            {
                return;
            }

            Toasts?.Show("Fetched origin");
            await RefreshGraphAndSyncAsync();
        }
        catch (Exception ex)
        {
            if (Node == requestedFor)
            {
                Toasts?.Show($"Fetch failed: {ex.Message}");
            }
        }
        finally
        {
            IsFetching = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPull))]
    private async Task PullAsync()
    {
        // Rechecked because the command can run before CanExecute has been re-evaluated.
        if (!CanPull || _scopeFactory is null)
        {
            return;
        }

        WorktreeNodeViewModel? target = ResolvePullTarget();
        if (target is null)
        {
            return;
        }

        // Branch and behind count are snapshotted before the await because the sync reload after
        // the pull overwrites them; the toast reports the pre-pull numbers.
        RepositoryNodeViewModel requestedFor = Node!;
        string branch = PullBranchName!;
        int behind = BehindCount;
        IsPulling = true;
        PullError = null;

        try
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IWorktreeService worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                // Only fast-forward is attempted, so a diverged branch surfaces as a refusal,
                // handled in DescribePullFailure.
                await worktreeService.PullAsync(target.Id, PullStrategy.FastForwardOnly);
            }

            if (Node != requestedFor)
            {
                return;
            }

            Toasts?.Show(behind > 0 ? $"Pulled {behind} commit{(behind == 1 ? "" : "s")} into {branch}" : $"{branch} is already up to date");
            await RefreshGraphAndSyncAsync();
        }
        catch (Exception ex)
        {
            // Failures for a repository the user has left are discarded so they don't show in
            // another repo's banner.
            if (Node == requestedFor)
            {
                PullError = DescribePullFailure(ex, branch);
            }
        }
        finally
        {
            IsPulling = false;
        }
    }

    /// Maps a pull failure to inline-banner copy. Fast-forward-only + MergeConflict can't both arise from one attempt,
    /// but the MergeConflict branch is reachable if the strategy is ever user-settable (pull.rebase=false).
    internal static string DescribePullFailure(Exception ex, string branch) => ex switch
    {
        Domain.Exceptions.GitAuthException => $"Pull failed. Check Settings > Git > Authentication. {ex.Message}",
        Domain.Exceptions.GitMergeConflictException => $"Pull failed: pulling {branch} would conflict. Resolve it from the workspace Git tab.",
        _ when IsFastForwardRefusal(ex) => $"{branch} has diverged from its upstream. Choose Rebase or Merge under Settings > Git > Behavior > Pull strategy, then pull from the Git tab.",
        _ => $"Pull failed: {ex.Message}",
    };

    private static bool IsFastForwardRefusal(Exception ex) =>
        ex is InvalidOperationException && ex.Message.StartsWith("Fast-forward pull is not possible", StringComparison.Ordinal);

    /// <summary>
    /// Unlike RefreshAsync, this skips the PR list, since a fetch or pull only changes commits and
    /// branch state.
    /// </summary>
    private async Task RefreshGraphAndSyncAsync()
    {
        _loadCts?.Cancel();
        CancellationTokenSource cts = _loadCts = new CancellationTokenSource();

        try
        {
            await Task.WhenAll(LoadGraphAsync(cts.Token), LoadSyncStateAsync(cts.Token));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// The default-branch checkout this repository is pulled into - resolved by [RepositoryCheckouts.ResolveMain]
    /// (SCH-3004 F2).
    private WorktreeNodeViewModel? ResolvePullTarget() =>
        Node is null ? null : RepositoryCheckouts.ResolveMain(Node, IsCheckoutUsable);

    private async Task LoadSyncStateAsync(CancellationToken ct)
    {
        if (Node is null || _scopeFactory is null)
        {
            return;
        }

        // No usable default-branch checkout means pull stays disabled with an explanatory reason,
        // and no git calls are made.
        WorktreeNodeViewModel? target = ResolvePullTarget();
        if (target is null)
        {
            PullBranchName = null;
            BehindCount = 0;
            PullUnavailableReason = "This repository has no checkout on its default branch to pull into.";
            return;
        }

        try
        {
            MergeState mergeState = MergeState.None;
            string? branch;
            Domain.Dto.AheadBehind ab;

            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IWorktreeService svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                branch = await svc.GetCurrentBranchAsync(target.Id, ct);
                ab = await svc.GetAheadBehindAsync(target.Id, ct);
                // GetService rather than GetRequiredService: when no branch-ops service is
                // registered, merge state stays None and pull isn't blocked on it.
                IBranchOpsService? branchOps = scope.ServiceProvider.GetService<IBranchOpsService>();
                if (branchOps is not null)
                {
                    mergeState = await branchOps.GetMergeStateAsync(target.Id, ct);
                }
            }

            // Ensures a superseded load never writes stale sync state over the newer one's.
            ct.ThrowIfCancellationRequested();

            PullBranchName = branch;
            BehindCount = ab.Behind;
            // A successful read clears any earlier load or pull error so the banner falls back to
            // the blocked reason, if any.
            PullError = null;
            // Precedence is detached HEAD, then an in-progress operation, then a missing upstream;
            // null means pull is allowed.
            PullUnavailableReason = string.IsNullOrEmpty(branch)
                ? "Check out a branch before pulling. This checkout has a detached HEAD."
                : mergeState.Operation != InProgressOperation.None
                    ? $"Finish or abort the {mergeState.Operation} in this checkout first."
                    : !ab.HasUpstream
                        ? $"'{branch}' has no upstream branch, so there is nothing to pull yet."
                        : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Detached HEAD is an expected GetCurrentBranchAsync result, not an exception - only a real failure (git
            // unavailable, mid-refresh race) lands here, so the user is in "check again later," not "check out a
            // branch" - SCH-3006 codex F4.
            PullBranchName = null;
            BehindCount = 0;
            PullUnavailableReason = "Couldn't read this repository's branch state. Refresh to try again.";
            // Setting PullError hides PullBlockedNotice, so only the failure text shows in the
            // banner while the reason still disables Pull and fills the tooltip.
            PullError = ex.Message;
        }
    }
}
