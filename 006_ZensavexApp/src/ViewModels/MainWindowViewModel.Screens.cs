/*
 * Routes the main window between its activity screens and exposes the sidebar width limit, inbox
 * count and worktree list the view binds to. Tab changes go through SelectedActivityTab, and each
 * switch is refused while the matching feature flag (ShowAutomation or ShowRepositoriesDashboard)
 * is off. The worktree list is filtered by BranchFilter on every read.
 */
using Zensavex.Application.Dto.Automation.Runs;
using System.ComponentModel;
using Zensavex.Domain;
using Avalonia.Threading;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    [ObservableProperty]
    private bool showAutomation;


    public AiPanelViewModel AiPanel { get; }


    /// <summary>
    /// True when experimental features are enabled for this build.
    /// </summary>
    public bool IsExperimentalEnabled => BuildInfo.ExperimentalFeaturesEnabled;

    /// <summary>
    /// The diagnostics status strip is visible in debug builds only.
    /// </summary>
    public bool ShowStatusStrip => BuildInfo.IsDebugBuild;


    public bool IsAutomationTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Automation;
        // Assigning false does nothing, so the tab only changes when another tab is picked;
        // assigning true is ignored while automation is hidden.
        set { if (value && ShowAutomation) SelectedActivityTab = ActivityTab.Automation; }
    }

    private void ShowDashboard()
    {
        // A hidden dashboard leaves the current tab unchanged instead of selecting a screen the
        // view cannot show.
        if (!ShowRepositoriesDashboard)
        {
            return;
        }

        SelectedActivityTab = ActivityTab.Repositories;
    }


    internal void ShowAutomationScreen()
    {
        if (!ShowAutomation)
        {
            return;
        }

        SelectedActivityTab = ActivityTab.Automation;
    }

    /// <summary>The widest the panel reaches via the splitter/window-edge drag.</summary>
    public double SidebarMaxWidth => ShowActivityBar ? (IsSidebarExpanded ? SidebarExpandedMaxWidth : SidebarCollapsedWidth) : 0;


    public int InboxCount => Inbox.UnreadCount;

    public int ReviewsCount => 2;


    public WorktreeDetailViewModel? CurrentWorktreeDetail => _worktreeDetail;


    public IEnumerable<WorktreeNodeViewModel> FilteredCurrentRepositoryWorktrees
    {
        get
        {
            var worktrees = CurrentRepositoryWorktrees;
            // A whitespace-only filter trims to empty and returns the full list.
            var filter = BranchFilter?.Trim();
            if (string.IsNullOrEmpty(filter))
            {
                return worktrees;
            }

            // Case-insensitive substring match, so a filter of "Main" keeps "feature-main"; the
            // Where result is lazy and is re-evaluated on each enumeration.
            return worktrees.Where(w => w.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }
    }
}
