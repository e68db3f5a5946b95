using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    #region Observable Properties

    [ObservableProperty]
    public partial bool HasNoRepositories { get; set; }


    [ObservableProperty]
    public partial string RepositoryFilter { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string BranchFilter { get; set; } = string.Empty;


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


    /// <summary>True when unsaved user files exist separately from persisted workspaces.</summary>
    [ObservableProperty]
    public partial bool HasStandaloneSessions { get; set; }

    /// <summary>True when archived sessions are available behind the standalone-folder toggle.</summary>
    [ObservableProperty]
    public partial bool HasHiddenStandaloneSessions { get; set; }

    #endregion
    #region Selection & View Switching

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


    #endregion
}
