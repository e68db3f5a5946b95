using System;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// How often the Git view refreshes while open.
    /// </summary>
    internal static readonly TimeSpan GitViewRefreshInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How often the Git view checks for on-disk changes when neither app nor
    /// agent activity has forced a refresh.
    /// </summary>
    internal static readonly TimeSpan GitViewPollInterval = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How often the automation probe re-runs while the Git view is open.
    /// </summary>
    internal static readonly TimeSpan AutomationProbeInterval = TimeSpan.FromSeconds(2);

    internal static readonly TimeSpan ReviewCountRefreshInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long the workspace delete flow waits for the liveness snapshot
    /// before showing a couldn't-check confirmation.
    /// </summary>
    private static readonly TimeSpan WorkspaceDeleteCheckTimeout = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan FolderSessionDiscardCheckTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Far longer than the three-second checks, so slow repository inspection of a folder gets time
    /// to finish.
    /// </summary>
    private static readonly TimeSpan FolderRepositoryFactsTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Whether a cached workspace checkout is genuinely usable.
    /// </summary>
    private bool CheckoutUsable(string path) => IsCheckoutUsable.Invoke(path);

    private void OnRefreshNeeded(object? sender, EventArgs e)
    {
        // Discarded task: the event handler stays synchronous, so RefreshAsync must handle its own
        // failures because nothing here observes them.
        _ = RefreshAsync();
    }

    private void OnWorkspaceHighlightChanged(object? sender, EventArgs e) => ReconcileWorkspaceHighlight();

    private void OnWorkspaceDestroyed(object? sender, string dir)
    {
        // Every per-directory record of the destroyed workspace is dropped before the scheduled
        // Enter check, so nothing stale survives for a later workspace that reuses the directory.
        ClearStaleAgentStatus(dir);
        ForgetAgentTabsOf(dir);
        ForgetWorkspaceUsage(dir);
        // The destroyed workspace's directory is handed back for reuse, so a
        // pending Enter must not survive to act on a terminal elsewhere.
        if (ScheduledEnters.Cancel(dir))
            Toasts.Show("Scheduled Enter cancelled. The workspace terminal exited.");
    }

    /// <summary>
    /// Re-focus only while the workspace is on screen: switching away must
    /// never steal the screen.
    /// </summary>
    private void onFocusRequestPending(object? sender, EventArgs e)
    {
        // Re-selecting the current repository before the current folder means a repository wins
        // when both are set; with neither set, nothing happens.
        if (!IsWorkspaceTabSelected) return;
        if (CurrentRepository is { } repo) SelectRepository(repo);
        else if (CurrentFolder is { } folder) SelectFolder(folder);
    }


    /// <summary>
    /// Refresh requested by the panel itself: bring the workspace screen back up.
    /// </summary>
    private void OnWorkspaceRefreshRequested(object? sender, EventArgs e) => ShowWorkspaceScreen();

    /// <summary>
    /// The Files tab's diff viewer wants the working diff on screen: switch to
    /// the git view and the review tab.
    /// </summary>
    private void OnShowDiffRequested(object? sender, EventArgs e)
    {
        // The workspace screen comes up first so the Git view and review tab switch inside the
        // visible screen.
        ShowWorkspaceScreen();
        AiPanel.ShowGit();
        _worktreeDetail?.SwitchToReviewTab();
    }

    /// <summary>
    /// The Files tab's "Create PR" button: switch to the Git view, then kick
    /// the review tab's own PR creation.
    /// </summary>
    private void OnCreatePrRequested(object? sender, EventArgs e)
    {
        ShowWorkspaceScreen();
        AiPanel.ShowGit();
        // Ask the command first so the review tab's own rules decide whether a PR can be created;
        // when the detail view is absent or refuses, the view still switches but nothing is
        // created.
        if (_worktreeDetail?.CreatePrCommand.CanExecute(null) == true)
            _worktreeDetail.CreatePrCommand.Execute(null);
    }

    /// <summary>
    /// Jump to the repository Skills page.
    /// </summary>
    private void OnOpenSkillsRequested(object? sender, EventArgs e)
    {
        ShowWorkspaceScreen();
        AiPanel.ShowRepoSkills();
    }
}
