using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

using Serilog;

namespace Zensavex.App.ViewModels;

public sealed partial class FolderSessionReviewViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Func<Guid, WorktreeNodeViewModel> _resolveWorktreeNode;
    private readonly FolderReviewLooseGroupViewModel _looseGroup;

    private long _summarySequence;
    private bool _summaryInFlight;
    private bool _summaryPending;
    private Guid? _pendingFocusRepositoryId;
    private bool _landingPending;
    private bool _detached;
    private bool _reconcileMergesPending;

    public ObservableCollection<FolderReviewGroupViewModel> Groups { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedRepositoryGroup), nameof(SelectedLooseGroup),
        nameof(IsRepositoryGroupSelected), nameof(IsLooseGroupSelected),
        nameof(ShowsRepositoryDetail), nameof(CanMergeSelected), nameof(MergeTooltip))]
    [NotifyCanExecuteChangedFor(nameof(MergeSelectedRepositoryCommand))]
    private FolderReviewGroupViewModel? selectedGroup;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? loadError;

    /// <summary>
    /// The summary's heading. It says what is being read until a summary has applied or the read has failed.
    /// </summary>
    [ObservableProperty]
    private string headerText = "Reading the session's changes…";

    /// <summary>
    /// True while any repository of the session is integrating into its original checkout.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMergeSelected), nameof(MergeTooltip))]
    [NotifyCanExecuteChangedFor(nameof(MergeSelectedRepositoryCommand))]
    private bool isMerging;

    private readonly List<WorktreeDetailViewModel> _createdDetails = new();

    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    private DateTime _summaryReadAtUtc = DateTime.MinValue;
    internal static readonly TimeSpan MinPeriodicSummaryInterval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan FactsTimeout = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan FactsRetryTimeout = TimeSpan.FromSeconds(60);

    internal Task SummaryLoad { get; private set; } = Task.CompletedTask;
    internal Task FactsLoad { get; private set; } = Task.CompletedTask;

    public FolderSessionReviewViewModel(
        FolderSessionNodeViewModel session,
        IServiceScopeFactory scopeFactory,
        Func<Guid, WorktreeNodeViewModel> resolveWorktreeNode,
        bool coauthorsEnabled = false)
    {
        Session = session;
        _scopeFactory = scopeFactory;
        _resolveWorktreeNode = resolveWorktreeNode;
        CoauthorsEnabled = coauthorsEnabled;

        Loose = new LooseFilesReviewViewModel(scopeFactory, session.Id, session);
        Loose.ReloadRequested += OnLooseReloadRequested;
        _looseGroup = new FolderReviewLooseGroupViewModel(Loose);

        session.PropertyChanged += OnSessionPropertyChanged;
    }

    public FolderSessionNodeViewModel Session { get; }
    public Guid SessionId => Session.Id;
    public string WorkspaceRoot => Session.Path;
    public LooseFilesReviewViewModel Loose { get; }
    public bool CoauthorsEnabled { get; set; }

    public FolderReviewRepositoryGroupViewModel? SelectedRepositoryGroup => SelectedGroup as FolderReviewRepositoryGroupViewModel;
    public FolderReviewLooseGroupViewModel? SelectedLooseGroup => SelectedGroup as FolderReviewLooseGroupViewModel;
    public bool IsRepositoryGroupSelected => SelectedRepositoryGroup is not null;
    public bool IsLooseGroupSelected => SelectedLooseGroup is not null;

    public bool ShowsRepositoryDetail
    {
        get
        {
            var group = SelectedRepositoryGroup;
            return group is not null && !group.IsBlocked && group.Detail is not null;
        }
    }

    public bool HasLoadError => LoadError is not null;
    public IReadOnlyList<WorktreeDetailViewModel> CreatedDetails => _createdDetails;
    public event EventHandler<WorktreeDetailViewModel>? DetailCreated;
    public event EventHandler<FolderReviewRepositoryGroupViewModel>? MergeRequested;

    /// <summary>
    /// What can be integrated is the session's own working tree — the same truth its changes are read from.
    /// Holding back is still right while anything writes there.
    /// </summary>
    public bool CanMergeSelected
        => MergeHeldBackReason is null && SelectedRepositoryGroup is { IsBlocked: false, WorktreeId: not null, Node: not null };

    public string? MergeTooltip
    {
        get
        {
            var group = SelectedRepositoryGroup;
            if (group is null)
            {
                return null;
            }

            var heldBack = MergeHeldBackReason;

            return heldBack ?? $"Merge the session's work in {group.RelativePath} into {group.SourceBranch ?? "the original branch"} in your original checkout";
        }
    }

    /// <summary>
    /// One reason for each way merging is not allowed right now, in the order they should be believed.
    /// The agent's own state and the integration's outcome are the authoritative signals; the one on the
    /// group is only a hint, and it is stale exactly when it matters — the moment a release is confirmed
    /// and a merge is allowed again.
    /// </summary>
    private string? MergeHeldBackReason
    {
        get
        {
            if (Session.IsAgentWorking)
            {
                return "Wait for the agent to finish its turn";
            }

            if (IsMerging)
            {
                return "Merging…";
            }

            if (Session.IsApplying)
            {
                return "Changes from this session are being brought back. Wait for that to finish.";
            }

            if (Session.IsBeingRemoved)
            {
                return "This session is being removed.";
            }

            var group = SelectedRepositoryGroup;
            // The Merged check runs after the session-wide reasons, because the group's apply
            // state is the least reliable of these signals.
            if (group is not null && group.GroupApply == FolderChangeApplyState.Applied)
            {
                return "Merged into " + (group.SourceBranch ?? "the original branch") + ". Nothing new to merge.";
            }

            return null;
        }
    }

    public event EventHandler? DiscardRequested;

    /// <summary>
    /// Builds the whole review again. Used on open, on an explicit reload, and after an agent finishes
    /// so the counts include its last edit before the reader wonders where it went.
    /// </summary>
    public Task LoadAsync(Guid? focusRepositoryId = null)
    {
        if (focusRepositoryId is { } focus)
        {
            // Focus is remembered until an applied summary contains the repository. A null
            // argument keeps an earlier pending focus.
            _pendingFocusRepositoryId = focus;
        }

        // The spinner shows only for the first load. Reloads keep the existing list on screen.
        if (Groups.Count == 0)
        {
            IsLoading = true;
        }

        // A merge still waiting on its agent's release must be picked up the moment the session is
        // loaded again — reopening the folder or the window is just as authoritative a moment as the
        // agent's own turn finishing.
        _reconcileMergesPending = true;

        return LoadSummaryAsync(FolderChangeRefresh.Gesture, periodic: false);
    }

    /// <summary>
    /// Reads only what a session's agent can have changed while the reader watches: the repository in
    /// front of them (throttled inside the detail) and, cheaply and at most every ten seconds, the
    /// composite summary. Periodic refreshes serialize and never silently cancel another caller's read.
    /// </summary>
    public Task RefreshAsync(bool periodic = false)
    {
        if (_detached)
        {
            return Task.CompletedTask;
        }

        var visible = SelectedRepositoryGroup?.Detail;
        visible?.RefreshWorkingCopyAsync(periodic);

        // A periodic tick skips the summary if the last read, successful or failed, is under ten
        // seconds old. The visible detail has already been asked to refresh, through its own
        // throttle.
        if (periodic && UtcNow() - _summaryReadAtUtc < MinPeriodicSummaryInterval)
        {
            return Task.CompletedTask;
        }

        return LoadSummaryAsync(periodic ? FolderChangeRefresh.Poll : FolderChangeRefresh.Gesture, periodic);
    }

    /// <summary>
    /// Explicit reload: re-read the visible repository's own status, then the board and the loose changes.
    /// </summary>
    public void RequestReload()
    {
        if (_detached)
        {
            return;
        }

        SelectedRepositoryGroup?.Detail?.RequestGitTabReload();

        var group = SelectedRepositoryGroup;
        if (group?.Detail is not null)
        {
            RefreshFacts(group);
        }

        LoadSummaryAsync(FolderChangeRefresh.Gesture, periodic: false);
    }

    /// <summary>
    /// Re-reads the whole review after a merge or a restore into the original checkout, starting with the
    /// group that was just served.
    /// </summary>
    internal Task ReloadAfterIntegrationAsync(FolderReviewRepositoryGroupViewModel group)
    {
        if (_detached)
        {
            return Task.CompletedTask;
        }

        group.Detail?.RequestGitTabReload();

        if (group.Detail is not null)
        {
            RefreshFacts(group);
        }

        return LoadSummaryAsync(FolderChangeRefresh.Gesture, periodic: false);
    }

    /// <summary>
    /// A session that arrived with changes lands on its review. A reader who already opened a group with
    /// changes is never moved off it — they came for that one file.
    /// </summary>
    public void ShowReviewLanding()
    {
        if (Groups.Count == 0)
        {
            _landingPending = true;
            return;
        }

        _landingPending = false;

        var current = SelectedGroup;
        if (current is null || !current.HasChangeCount)
        {
            // The first group with changes wins. If none has changes, the current selection stays,
            // and with no selection the first group is chosen.
            SelectedGroup = Groups.FirstOrDefault(static group => group.HasChangeCount)
                            ?? SelectedGroup
                            ?? Groups.FirstOrDefault();
        }

        SelectedRepositoryGroup?.Detail?.SwitchToReviewTab();
    }

    public void FocusRepository(Guid repositoryId)
    {
        var group = Groups.OfType<FolderReviewRepositoryGroupViewModel>()
            .FirstOrDefault(group => group.RepositoryId == repositoryId);

        if (group is not null)
        {
            _pendingFocusRepositoryId = null;
            SelectedGroup = group;
            return;
        }

        // The repository isn't listed yet, so Apply selects it once a summary shows it.
        _pendingFocusRepositoryId = repositoryId;
    }

    internal void Detach()
    {
        _detached = true;
        // The sequence is bumped so that a summary read already in flight drops its result instead
        // of applying to a detached view.
        _summarySequence++;
        Session.PropertyChanged -= OnSessionPropertyChanged;
        Loose.ReloadRequested -= OnLooseReloadRequested;
        Loose.Detach();
        foreach (var group in Groups.OfType<FolderReviewRepositoryGroupViewModel>())
        {
            group.Detach();
        }
    }

    partial void OnSelectedGroupChanged(FolderReviewGroupViewModel? value)
    {
        if (value is FolderReviewRepositoryGroupViewModel group)
        {
            EnsureDetail(group);
        }
    }

    private void OnLooseReloadRequested(object? sender, EventArgs e)
    {
        if (!_detached)
        {
            LoadSummaryAsync(FolderChangeRefresh.Gesture, periodic: false);
        }
    }

    [RelayCommand]
    private void Discard()
        => DiscardRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Asks for the session's work in this repository to be merged into its original checkout.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMergeSelected))]
    private void MergeSelectedRepository()
    {
        // The command can run from a stale CanExecute, so the state is checked again here.
        if (!CanMergeSelected)
        {
            return;
        }

        if (SelectedRepositoryGroup is { } group)
        {
            MergeRequested?.Invoke(this, group);
        }
    }

    private void OnSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These session flags feed MergeHeldBackReason but aren't tracked by the generated
        // notifications, so they are raised here by hand.
        if (e.PropertyName is nameof(FolderSessionNodeViewModel.IsAgentWorking)
            or nameof(FolderSessionNodeViewModel.IsApplying)
            or nameof(FolderSessionNodeViewModel.IsBeingRemoved))
        {
            RaiseMergeState();
        }
    }

    private void RaiseMergeState()
    {
        OnPropertyChanged(nameof(CanMergeSelected));
        OnPropertyChanged(nameof(MergeTooltip));
        MergeSelectedRepositoryCommand.NotifyCanExecuteChanged();
    }

    private void RefreshFacts(FolderReviewRepositoryGroupViewModel group)
    {
        if (_detached || group.WorktreeId is not { } worktreeId || group.IsBlocked)
        {
            return;
        }

        // The ticket is incremented before the load starts, so any earlier load still running
        // becomes stale.
        FactsLoad = LoadFactsAsync(group, worktreeId, ++group.FactsTicket);
    }

    private async Task LoadFactsAsync(FolderReviewRepositoryGroupViewModel group, Guid worktreeId, long ticket)
    {
        // What the repository would look like coming back. It does not block the changes list — the
        // agent may still be editing — and when it cannot be read it simply stays unsaid rather than
        // being said to be nothing.
        //
        // A slow answer is retried once with a longer cap before it is given up on. An agent writing
        // into what is being compared makes the first read take noticeably longer, and a timeout that
        // throws away the only statement of how the branch relates to its trunk leaves a finished
        // agent — already "Waiting" — sitting there saying something is being read forever.
        RepoGroupIntegrationFacts? facts = null;
        var caps = new[] { FactsTimeout, FactsRetryTimeout };

        // The first try is capped at 3 seconds and the retry at 60. Only a timeout on the first
        // try leads to a retry. Any other failure, or a second timeout, leaves facts null, and
        // null is still written below so that the value stays unsaid.
        for (var attempt = 0; attempt < caps.Length; attempt++)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var integration = scope.ServiceProvider.GetService<IFolderSessionIntegrationService>();
                if (integration is null)
                {
                    return;
                }

                using var timeout = new CancellationTokenSource(caps[attempt]);
                facts = await integration.GetFactsAsync(SessionId, worktreeId, timeout.Token);
                break;
            }
            catch (OperationCanceledException ex) when (attempt + 1 < caps.Length)
            {
                Log.Debug(ex, "Reading how a repository of folder session {SessionId} comes back took too long; trying once more", SessionId);
                // A newer facts request or a detach makes this one stale, so the longer retry is
                // not started.
                if (_detached || ticket != group.FactsTicket)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Reading how a repository of folder session {SessionId} comes back failed", SessionId);
                break;
            }
        }

        // group.FactsTicket is bumped on every RefreshFacts. Only the newest request for the group
        // may write its facts, and reads that finish out of order are dropped.
        if (_detached || ticket != group.FactsTicket)
        {
            return;
        }

        group.Facts = facts;
    }

    /// <summary>
    /// Settles every merge a confirmed release could have unblocked, before the review is read, so the
    /// next review read reports what is left to bring back rather than what used to be.
    /// </summary>
    private async Task ReconcilePendingMergesAsync()
    {
        // Repositories without a worktree can't have a pending merge. Shared worktree ids are
        // settled once.
        var repositories = Session.Repositories
            .Select(static r => r.WorktreeId)
            .OfType<Guid>()
            .Distinct()
            .ToList();

        if (repositories.Count == 0)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var integration = scope.ServiceProvider.GetService<IFolderSessionIntegrationService>();
            if (integration is null)
            {
                return;
            }

            // Each repository is settled on its own. If one fails, it is logged and the rest are
            // still tried. No cancellation token is passed, so settling runs to completion even if
            // the view detaches.
            foreach (var id in repositories)
            {
                try
                {
                    await integration.ReconcileMergeAsync(SessionId, id, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Settling a waiting merge of folder session {SessionId} failed", SessionId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Settling the waiting merges of folder session {SessionId} failed", SessionId);
        }
    }

    [RelayCommand]
    private async Task ShowSessionFilesAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenFolderAsync(WorkspaceRoot);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Opening the files of folder session {SessionId} failed", SessionId);
            ErrorMessage = "Couldn't open the session's files: " + ex.Message;
        }
    }

    private void EnsureDetail(FolderReviewRepositoryGroupViewModel group)
    {
        // A detail is built once per group, and only for a readable group with a resolved node.
        // Once detached, nothing new is created.
        if (_detached || group.Detail is not null || group.Node is not { } node || group.IsBlocked)
        {
            return;
        }

        var detail = new WorktreeDetailViewModel(node, _scopeFactory, CoauthorsEnabled, folderSessionGitReview: true);
        group.Detail = detail;
        // Every detail created is kept in _createdDetails and announced through DetailCreated, so
        // the owner can manage details the groups no longer reference.
        _createdDetails.Add(detail);
        DetailCreated?.Invoke(this, detail);
        detail.SwitchToReviewTab();
        detail.LoadStatusCommand.ExecuteAsync(null);
        RefreshFacts(group);
        OnPropertyChanged(nameof(ShowsRepositoryDetail));
    }

    private Task LoadSummaryAsync(FolderChangeRefresh refresh, bool periodic)
    {
        if (_detached)
        {
            return Task.CompletedTask;
        }

        // Only one summary read runs at a time. Callers who arrive while one is running get the
        // running task back, and RunSummaryAsync loops once more when _summaryPending was set.
        if (_summaryInFlight)
        {
            // A periodic tick has a next interval. A user action, external signal, or deferred current-load
            // request must never be silently converted into a future cached read.
            if (!periodic)
            {
                _summaryPending = true;
            }

            return SummaryLoad;
        }

        _summaryInFlight = true;
        return SummaryLoad = RunSummaryAsync(refresh);
    }

    private async Task RunSummaryAsync(FolderChangeRefresh refresh)
    {
        try
        {
            do
            {
                // The flag is cleared before the read, so a request that arrives during this pass
                // triggers exactly one more pass.
                _summaryPending = false;
                // Only non-periodic callers queue a follow-up pass, and they all ask for a Gesture (fresh) read.
                var passRefresh = refresh;
                refresh = FolderChangeRefresh.Gesture;

                // Merges are settled before the review is read, so the read sees the state after
                // reconciling. The flag is cleared first so that a failure inside reconciling
                // won't retry it on every later pass.
                if (_reconcileMergesPending)
                {
                    _reconcileMergesPending = false;
                    await ReconcilePendingMergesAsync();
                    if (_detached)
                    {
                        return;
                    }
                }

                // Each pass takes a new sequence number, and Detach bumps it too. A read that
                // finishes after a newer pass started, or after detaching, sees a different number
                // and drops its result, so only the latest read ever reaches the screen.
                var sequence = ++_summarySequence;
                // Tickets are taken before the read starts, so the session and each node can tell
                // whether a newer review read began in the meantime. Each repository's worktree
                // gets one ticket even when several repositories share it.
                var sessionTicket = Session.BeginReviewRead();
                var nodeTickets = new Dictionary<Guid, (WorktreeNodeViewModel Node, long Ticket)>();
                foreach (var repository in Session.Repositories)
                {
                    if (repository.WorktreeId is { } id && _resolveWorktreeNode(id) is { } node && !nodeTickets.ContainsKey(id))
                    {
                        nodeTickets[id] = (node, node.BeginReviewRead());
                    }
                }

                FolderSessionReview review;
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    review = await scope.ServiceProvider.GetRequiredService<IFolderSessionReviewService>()
                        .GetReviewAsync(SessionId, passRefresh);
                }
                catch (Exception ex)
                {
                    if (sequence != _summarySequence)
                    {
                        return;
                    }

                    Log.Warning(ex, "Reading the review of folder session {SessionId} failed", SessionId);
                    _summaryReadAtUtc = UtcNow();
                    LoadError = ex.Message;
                    HeaderText = "Zensavex couldn't read this session's changes";
                    // After a failure, the loop still runs again if a newer request is pending.
                    // The read time is stamped so periodic ticks don't hammer a failing service.
                    continue;
                }

                if (sequence != _summarySequence)
                {
                    return;
                }

                _summaryReadAtUtc = UtcNow();
                LoadError = null;
                Apply(review, sessionTicket, nodeTickets);
            }
            while (_summaryPending && !_detached);
        }
        finally
        {
            // This runs on every exit path, including a stale or detached return, so later calls
            // can start a new read and the spinner never sticks.
            _summaryInFlight = false;
            IsLoading = false;
        }
    }

    private void Apply(
        FolderSessionReview review,
        long sessionTicket,
        IReadOnlyDictionary<Guid, (WorktreeNodeViewModel Node, long Ticket)> nodeTickets)
    {
        var now = UtcNow();
        // The review service puts the loose-files group last, and every group before it belongs to
        // a repository. An empty group list would make this index throw before anything is
        // applied.
        var loose = review.Changes.Groups[^1];
        var repoGroups = review.Changes.Groups.Take(review.Changes.Groups.Count - 1).ToList();

        // Existing groups are matched by key, not by identity.
        var existing = Groups.ToDictionary(static group => group.Key, StringComparer.Ordinal);
        var desired = new List<FolderReviewGroupViewModel>(review.Changes.Groups.Count);

        for (var index = 0; index < review.Repositories.Count; index++)
        {
            var repository = review.Repositories[index];
            // A repository is matched to its change group by display path first. Only when no path
            // matches does it fall back to the group at the same position, and past the end of the
            // groups it gets no group, which the code treats as readable with no branch changes.
            var group = repoGroups.FirstOrDefault(g => string.Equals(g.DisplayPath, repository.RelativePath, StringComparison.Ordinal))
                         ?? (index < repoGroups.Count ? repoGroups[index] : null);
            var key = FolderReviewRepositoryGroupViewModel.KeyFor(repository.RelativePath);

            var viewModel = existing.GetValueOrDefault(key) as FolderReviewRepositoryGroupViewModel
                            ?? new FolderReviewRepositoryGroupViewModel(repository.RelativePath);

            var node = repository.WorktreeId is { } id ? _resolveWorktreeNode(id) : null;
            var blockedReason = group is { Health: FolderGroupHealth.Blocked } ? group.BlockedReason ?? "This repository couldn't be read." : null;
            viewModel.Update(repository, blockedReason, node, group?.GroupApply ?? FolderChangeApplyState.NotApplied);
            desired.Add(viewModel);

            // The workspace review is handed only to the node whose ticket was taken for this
            // read. If the worktree now resolves to a different node object, the result belongs to
            // the old node and is skipped.
            if (repository.Review is { } workspaceReview
                && repository.WorktreeId is { } worktreeId
                && nodeTickets.TryGetValue(worktreeId, out var read)
                && ReferenceEquals(read.Node, node))
            {
                read.Node.ApplyReview(workspaceReview, read.Ticket, now);
            }
        }

        Loose.Apply(loose, review.LooseApplyBlock);
        desired.Add(_looseGroup);

        // Repositories the board no longer lists are detached and leave the list.
        foreach (var removed in Groups.OfType<FolderReviewRepositoryGroupViewModel>().Where(g => !desired.Contains(g)).ToList())
        {
            removed.Detach();
        }

        NodeReconciler.ReconcileByKey(Groups, desired, static group => group.Key, StringComparer.Ordinal);

        var looseChanges = FolderSessionChangeCount.LooseCountOf(loose);
        // A repository whose count is unknown adds 0 here. Loose changes that can't be read also
        // add 0 to the session total, while the header still says they can't be read.
        var repositoryChanges = review.Repositories.Sum(static r => r.ChangeCount ?? 0);
        Session.ApplyCompositeReview(repositoryChanges + (looseChanges ?? 0), sessionTicket, now);
        HeaderText = ComposeHeader(
            review.Repositories.Count,
            loose.Health == FolderGroupHealth.Ready ? loose.Changes.Count : null);

        if (_pendingFocusRepositoryId is { } focus)
        {
            var focused = Groups.OfType<FolderReviewRepositoryGroupViewModel>()
                .FirstOrDefault(group => group.RepositoryId == focus);

            if (focused is not null)
            {
                _pendingFocusRepositoryId = null;
                SelectedGroup = focused;
            }
        }

        // The selection is replaced only when it left the list or was never set. Otherwise the
        // reader stays on the group they chose, even when a refresh brings other changes.
        if (SelectedGroup is null || !Groups.Contains(SelectedGroup))
        {
            SelectedGroup = Groups.FirstOrDefault(static group => group.HasChangeCount) ?? Groups.FirstOrDefault();
        }

        if (SelectedRepositoryGroup is { } selected)
        {
            EnsureDetail(selected);
        }

        OnPropertyChanged(nameof(ShowsRepositoryDetail));
        RaiseMergeState();

        // ShowReviewLanding was asked for before any group existed. It is replayed now that the
        // first summary has filled Groups.
        if (_landingPending)
        {
            ShowReviewLanding();
        }
    }

    /// <summary>
    /// Exposed for the view model's tests, which must not poke a control to make the header appear.
    /// </summary>
    internal static string ComposeHeader(int repositories, int? looseChanges)
    {
        var repositoryText = repositories == 1 ? "1 repository" : $"{repositories} repositories";
        // The null case reads "loose files can't be read". For example, ComposeHeader(2, 1) gives
        // "2 repositories · 1 loose change", and ComposeHeader(1, null) gives "1 repository ·
        // loose files can't be read".
        var looseText = looseChanges switch
        {
            1 => "1 loose change",
            int count => $"{count} loose changes",
            null => "loose files can't be read",
        };

        return $"{repositoryText} · {looseText}";
    }
}
