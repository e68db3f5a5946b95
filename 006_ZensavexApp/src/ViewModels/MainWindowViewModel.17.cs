using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    #region Observable Properties

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = AboutViewModel.StatusReady;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool HasNoRepositories { get; set; }

    [ObservableProperty]
    public partial RepositoryNodeViewModel? CurrentRepository { get; set; }

    [ObservableProperty]
    public partial WorktreeNodeViewModel? CurrentWorktree { get; set; }

    [ObservableProperty]
    public partial string RepositoryFilter { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string BranchFilter { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowAllBranches { get; set; }

    /// <summary>Index of the tab currently displayed in the Branch Picker flyout.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBranchesTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsPrsTabSelected))]
    [NotifyPropertyChangedFor(nameof(BranchPickerTab))]
    public partial int BranchPickerTabIndex { get; set; }

    /// <summary>
    /// When <c>false</c>, the activity bar is collapsed and the selected tab falls
    /// back to the inbox.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarMinWidth))]
    [NotifyPropertyChangedFor(nameof(SidebarMaxWidth))]
    public partial bool ShowActivityBar { get; set; } = true;

    /// <summary>
    /// When <c>true</c>, worktree cards render <c>Co-authored-by</c> contributor
    /// avatars. Changes propagate to the current worktree detail and the folder
    /// review in <see cref="OnShowCoauthorsChanged"/>.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowCoauthors { get; set; }

    /// <summary>
    /// When <c>true</c>, the center pane shows the Repositories dashboard (all
    /// repositories) instead of the single-repository worktree/branch view.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDashboardCommand))]
    public partial bool ShowRepositoriesDashboard { get; set; }

    /// <summary>Which view is shown in the left sidebar panel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInboxTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsRepositoriesTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsRepositoryPageSelected))]
    [NotifyPropertyChangedFor(nameof(IsWorkspaceTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsReviewsTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsSkillsTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsFolderPageSelected))]
    [NotifyPropertyChangedFor(nameof(IsAutomationTabSelected))]
    public partial ActivityTab SelectedActivityTab { get; set; } = ActivityTab.Inbox;

    /// <summary>
    /// Whether the sidebar is in its wide (default) state. Independent of
    /// <see cref="ShowActivityBar"/>; when <c>true</c>, the sidebar column uses
    /// <see cref="SidebarWidth"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidebarCollapsed))]
    [NotifyPropertyChangedFor(nameof(SidebarMinWidth))]
    [NotifyPropertyChangedFor(nameof(SidebarMaxWidth))]
    public partial bool IsSidebarExpanded { get; set; } = true;

    /// <summary>The current expanded width of the sidebar panel.</summary>
    [ObservableProperty]
    public partial double SidebarWidth { get; set; } = 320.0;

    /// <summary>
    /// Count of workspace folders that did not fit in the rail's single-row strip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRailOverflow))]
    [NotifyPropertyChangedFor(nameof(RailOverflowLabel))]
    [NotifyPropertyChangedFor(nameof(HasRailWorkspaces))]
    public partial int RailOverflowCount { get; set; }

    /// <summary>
    /// When <c>true</c>, a newly-opened folder workspace lands in its own session
    /// instead of merging into the active one.
    /// </summary>
    [ObservableProperty]
    public partial bool IsolatedFolderSessions { get; set; }

    /// <summary>
    /// The currently active folder workspace, or <c>null</c> when no folder view is shown.
    /// </summary>
    [ObservableProperty]
    public partial FolderNodeViewModel? CurrentFolder { get; set; }

    /// <summary>True when unsaved user files exist separately from persisted workspaces.</summary>
    [ObservableProperty]
    public partial bool HasStandaloneSessions { get; set; }

    /// <summary>True when archived sessions are available behind the standalone-folder toggle.</summary>
    [ObservableProperty]
    public partial bool HasHiddenStandaloneSessions { get; set; }

    [ObservableProperty]
    public partial bool ShowAllStandaloneSessions { get; set; }

    #endregion

    #region Selection & View Switching

    /// <summary>
    /// Switches the detail pane to the new selection. The old detail is unwired before the fields
    /// are cleared, so its events and commands no longer reach this view model. A null selection
    /// leaves both details null and the folder review untouched.
    /// </summary>
    private void OnSelectionChanged(object? value)
    {
        if (_worktreeDetail is not null)
            UnwireWorktreeDetail(_worktreeDetail);

        // Only a real selection displaces the folder review; clearing the selection keeps it.
        if (value is not null)
            ClearFolderReview();

        if (_repositoryDetail is not null)
        {
            // Unsubscribing here keeps the discarded repository detail from raising
            // WorktreeCreated or CommentsRequested into this window.
            _repositoryDetail.WorktreeCreated -= OnWorktreeCreated;
            _repositoryDetail.CommentsRequested -= OnCommentsRequested;
        }

        _worktreeDetail = null;
        _repositoryDetail = null;

        // Without a scope factory, no detail is built and both detail properties report null.
        if (value is WorktreeNodeViewModel worktree && _scopeFactory is not null)
        {
            // The current coauthor setting is passed at construction; later toggles reach it
            // through OnShowCoauthorsChanged.
            _worktreeDetail = new WorktreeDetailViewModel(worktree, _scopeFactory, ShowCoauthors, true);
            WireWorktreeDetail(_worktreeDetail, isFolderAuthoritative: false);
            // The load is not awaited, so the detail appears first and fills in its status as the
            // load completes.
            _worktreeDetail.LoadStatusCommand.ExecuteAsync(null);
        }
        else if (value is RepositoryNodeViewModel repository && _scopeFactory is not null)
        {
            _repositoryDetail = new RepositoryDetailViewModel(repository, _scopeFactory);
            _repositoryDetail.WorktreeCreated += OnWorktreeCreated;
            _repositoryDetail.CommentsRequested += OnCommentsRequested;
            _repositoryDetail.OpenIntegrationsAction = OpenRepositoryAccountsAsync;
            _repositoryDetail.InitializeAsync(CancellationToken.None);
        }

        // Raised only after both fields are reassigned, so bindings read the new detail and never
        // the old one.
        OnPropertyChanged("Detail");
        OnPropertyChanged("CurrentWorktreeDetail");

        if (AiPanel is not null)
        {
            // Set even when null, so the assistant panel drops the previous worktree's detail.
            AiPanel.GitDetail = _worktreeDetail;
            AiPanel.Properties.SetContext(value as WorktreeNodeViewModel);
            RefreshStatusOffHintAsync(value as WorktreeNodeViewModel);
        }
    }

    partial void OnCurrentRepositoryChanged(RepositoryNodeViewModel? value)
    {
        // A repository and a folder are never shown together. The check skips a needless change
        // notice when no folder is open.
        if (value is not null && CurrentFolder is not null)
            CurrentFolder = null;

        if (value is not null)
            ClearFolderReview();

        EnsureSelectedRepositoryVisible();
        // The stale row highlight is dropped before the highlights are recomputed for the new
        // repository.
        _highlightedRow = null;
        UpdateSidebarHighlights();
        AiPanel?.ShowRepository(value?.CanonicalPath, value?.Id);

        OnPropertyChanged("CurrentRepositoryWorktrees");
        OnPropertyChanged("FilteredCurrentRepositoryWorktrees");
        // The cached branches belong to the previous repository. They are refilled only when the
        // all-branches view is on.
        AllLocalBranches.Clear();
        OnPropertyChanged("FilteredBranchPickerItems");

        if (ShowAllBranches)
            LoadAllLocalBranchesAsync();
    }

    partial void OnRepositoryFilterChanged(string value)
    {
        OnPropertyChanged("FilteredRepositories");
    }

    partial void OnBranchFilterChanged(string value)
    {
        OnPropertyChanged("FilteredCurrentRepositoryWorktrees");
        OnPropertyChanged("FilteredBranchPickerItems");
    }

    partial void OnShowAllBranchesChanged(bool value)
    {
        // Turning the option on starts a branch load. Turning it off reloads nothing and only
        // re-raises the picker list.
        if (value)
        {
            LoadAllLocalBranchesAsync();
            return;
        }

        OnPropertyChanged("FilteredBranchPickerItems");
    }

    partial void OnBranchPickerTabIndexChanged(int value)
    {
        // BranchPickerTab is derived from the index. Pull requests are loaded each time that tab
        // is chosen, and only when a worktree detail exists.
        if (BranchPickerTab == BranchPickerTab.PullRequests && _worktreeDetail is not null)
            _worktreeDetail.LoadPrAccountsAndPrsCommand.ExecuteAsync(null);
    }

    partial void OnShowActivityBarChanged(bool value)
    {
        if (!value)
            SelectedActivityTab = ActivityTab.Inbox;
    }

    partial void OnShowCoauthorsChanged(bool value)
    {
        if (_worktreeDetail is not null)
            _worktreeDetail.CoauthorsEnabled = value;

        if (_folderReview is not null)
        {
            _folderReview.CoauthorsEnabled = value;
            // Worktree details created by the folder review are updated as well, so every card
            // shown follows the toggle.
            foreach (WorktreeDetailViewModel detail in _folderReview.CreatedDetails)
                detail.CoauthorsEnabled = value;
        }
    }

    partial void OnShowRepositoriesDashboardChanged(bool value)
    {
        // Leaving the dashboard while its Repositories tab is selected would leave the sidebar on
        // a tab with nothing behind it, so it falls back to the inbox.
        if (!value && SelectedActivityTab == ActivityTab.Repositories)
            SelectedActivityTab = ActivityTab.Inbox;
    }

    #endregion
}
