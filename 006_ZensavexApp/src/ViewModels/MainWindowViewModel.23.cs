using Zensavex.Application.Dto.AgentUsage;
using Zensavex.Application.Dto.AgentUsageWarning;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.GitAccount;
using Zensavex.Application.Dto.RepositoryMerge;
using Zensavex.Application.Dto.Session;
using System.ComponentModel;
using Zensavex.Application.Dto.Update;
using Zensavex.Application.Dto.Workspace;
using Zensavex.Application.Dto.BlockedPrReview;
using Zensavex.Application.Dto.MergedPrReview;
using Zensavex.Application.Dto.ReadyForReviewPrConflict;
using Zensavex.Application.Dto.TrackedPrReview;
using Zensavex.Domain;
using Avalonia.Threading;
using Zensavex.Application.Dto.HarnessSkill;
using Zensavex.Application.Dto.HarnessSetup;
using Zensavex.Application.Dto.HarnessMcp;
using Zensavex.Application.Dto.ClaudeCode;
using Zensavex.Application.Dto.PluginInstall;
using Zensavex.Application.Dto.PluginVersion;
using Zensavex.Application.Dto.CodexApp;
using Zensavex.Application.Dto.OpenCodeApp;
using Zensavex.Application.Dto.Repository;
using Zensavex.App.Agent.AskUser;
using Zensavex.Application.Dto.Health;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Health;
using Zensavex.Application.Services.AgentConversations;
using Zensavex.Application.Services.GitAccount;
using Zensavex.Application.Services.ReadyForReview;
using Zensavex.Application.Services.SessionHistory;
using Zensavex.Application.Services.TransientState.ClaudeCode;
using Zensavex.Application.Services.TransientState.CodexApp;
using Zensavex.Application.Services.TransientState.KiloApp;
using Zensavex.Application.Workspace;
using Zensavex.App.Services;
using Zensavex.App.Terminal;
using Zensavex.App.ViewModels.Sessions;
using Zensavex.Application.Services.AgentExports;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.TransientState.OpenCodeApp;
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
        // Like the Repositories setter, this ignores true while Automation is hidden.
        set { if (value && ShowAutomation) SelectedActivityTab = ActivityTab.Automation; }
    }

    private void ShowDashboard()
    {
        // The guard mirrors the command's CanExecute, so callers outside the command cannot bypass
        // it.
        if (!ShowRepositoriesDashboard)
        {
            return;
        }

        SelectedActivityTab = ActivityTab.Repositories;
    }


    internal void ShowAutomationScreen()
    {
        // Callers inside the app may call this while Automation is hidden; in that case the
        // selected section stays unchanged.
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
            // The filter is trimmed, so one made only of whitespace shows every worktree. Matching
            // is a case-insensitive substring test on the display name, for example "fix" matches
            // "Bugfix-login".
            var filter = BranchFilter?.Trim();
            if (string.IsNullOrEmpty(filter))
            {
                return worktrees;
            }

            // The result is lazy, so it re-reads the current repository's worktrees each time it
            // is enumerated.
            return worktrees.Where(w => w.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }
    }
}
