using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;
using Velopack;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Re-reads the review change count of an agent workspace. Skipped while the
    /// workspace's review tab is on screen, and throttled unless the event kind
    /// forces a refresh.
    /// </summary>
    private async Task RefreshReviewCountAsync(WorktreeNodeViewModel wt, AgentEventKind kind)
    {
        // Only non-primary agent workspaces carry a review count. Without a scope factory, no
        // service can be resolved.
        if (_scopeFactory is null || wt.IsPrimary || !wt.IsAgentWorkspace)
        {
            return;
        }

        // While this workspace's review tab is visible, that tab owns the data, so no background
        // re-read is made.
        if (_worktreeDetail?.Node.Id == wt.Id && IsGitViewOnScreen && _worktreeDetail.IsReviewTabSelected)
        {
            return;
        }

        // The request time is stored before the read starts, so a burst of events for the same
        // workspace is throttled even while an earlier read is still in flight.
        var requestStartedAt = DateTime.UtcNow;
        // Started, Stopped and AttentionCleared always refresh, because those changes alter what
        // the count should show. Every other event kind is dropped if this workspace was refreshed
        // less than ReviewCountRefreshInterval ago.
        if (kind is not (AgentEventKind.Started or AgentEventKind.Ended or AgentEventKind.Idle) &&
            _reviewCountRefreshedAt.TryGetValue(wt.Id, out var last) && requestStartedAt - last < ReviewCountRefreshInterval)
        {
            return;
        }

        _reviewCountRefreshedAt[wt.Id] = requestStartedAt;
        // The ticket is taken before the await and handed to ApplyReview together with this read's
        // result.
        var ticket = wt.BeginReviewRead();
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var review = await service.GetWorkspaceReviewAsync(wt.Id);
            wt.ApplyReview(review, ticket, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // A failed read only logs at debug level. The throttle timestamp stays set, so the
            // next non-forcing event within the interval is still skipped.
            _logger?.LogDebug(ex, "Refreshing review change count failed for {Path}", wt.Path);
        }
    }

    private void OnAgentSessionActivateRequested(object? sender, string worktreePath)
    {
        FocusWorktree(worktreePath);
    }

    /// <summary>
    /// Resolves a filesystem path to the folder session or worktree that owns it
    /// and brings it forward.
    /// </summary>
    private void FocusWorktree(string worktreePath)
    {
        // A folder session that owns the path takes precedence over a worktree matched by path.
        if (TryResolveFolderSessionOwner(worktreePath, null, out var owner))
        {
            FocusFolderSession(owner);
            return;
        }

        var target = FindWorktreeByPath(worktreePath);
        if (target is null)
            return;
        // Act 3: the owning folder is about to show its full detail, so mark its
        // sessions as seen — the primary folder pill no longer carries its count.
        Inbox.ClearAgentSessionsForWorktree(target.Path);
        AcknowledgeAgentStatus(target);
        if (target.IsAgentWorkspace)
        {
            SelectWorkspace(target);
            AiPanel?.ShowAiTerminal();
        }
        else
        {
            SelectWorktree(target);
            ShowWorkspaceScreen();
            AiPanel?.ShowGit();
        }
    }


    // Visible for testing.
    // While a break is active the navigation is deferred until the break ends.
    internal void ActivateAgentWorktree(string worktreePath)
    {
        if (Health.IsBreakActive)
        {
            // Only the latest deferred navigation is kept. A newer request made during the same
            // break replaces this one.
            _deferredNavigation = () => ActivateAgentWorktree(worktreePath);
            return;
        }
        try
        {
            ActivateMainWindow();
            FocusWorktree(worktreePath);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Activating worktree from notification failed");
        }
    }


    // Visible for testing. Opens the requested conversation for its cwd, in the owning
    // folder session if there is one, else in the AI panel.
    // While a break is active the request is deferred until the break ends.
    internal async Task HandleSessionOpenRequestAsync(Zensavex.Application.Services.SessionOpenRequest e)
    {
        try
        {
            if (Health.IsBreakActive)
            {
                // The replay goes through OnSessionOpenRequested, so when the break ends the
                // request is posted to the UI thread again rather than run inline.
                _deferredNavigation = () => OnSessionOpenRequested(this, e);
                return;
            }
            ActivateMainWindow();
            // A folder session owner takes the request before any repository or AI-panel state is
            // changed.
            if (TryResolveFolderSessionOwner(e.Cwd, null, out var owner))
            {
                await OpenFolderSessionAgentAsync(owner, e.SessionId, e.Cwd);
                return;
            }

            // A worktree beside the repository's folder is found by its own path. The workspace opened becomes
            // the window's selection, as a click on its row makes it, so the top bar and properties follow it.
            var wt = FindWorktreeByPath(e.Cwd);
            var repo = wt is null ? FindRepositoryByPath(e.Cwd) : AllRepositories.FirstOrDefault(r => r.Worktrees.Contains(wt));
            if (repo is not null && !ReferenceEquals(CurrentRepository, repo))
                CurrentRepository = repo;
            if (wt is not null)
            {
                SelectWorktree(wt);
                HighlightWorkspace(wt);
            }

            // Resume the requested session, else the one last opened for this cwd,
            // else start a fresh one.
            ShowWorkspaceScreen();
            // The explicit session id wins. Otherwise the session last opened for the normalized
            // cwd is resumed. If neither exists, null starts a fresh session.
            var resumeId = !string.IsNullOrWhiteSpace(e.SessionId)
                ? e.SessionId
                : _sessionByCwd.TryGetValue(WorkspacePathMatcher.Normalize(e.Cwd), out var known)
                    ? known
                    : null;
            if (AiPanel is not null)
                await AiPanel.OpenSessionAsync(e.Cwd, repo?.Id, resumeId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Handling session-open request failed");
        }
    }

    private static void ActivateMainWindow()
    {
        var window = GetMainWindow();
        if (window is null)
            return;
        // A minimized window is restored first, since activating it alone may leave it minimized.
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        window.Activate();
    }


    // Counts active agents running in the app's own terminals, split into those
    // still calculating and those waiting for input.
    internal (int Calculating, int Waiting) CountActiveInAppAgents()
    {
        var running = AiPanel?.RunningTerminals;
        // With no running in-app terminals, the result is (0, 0) without scanning any rows.
        if (running is null || running.Count == 0)
            return (0, 0);

        var calculating = 0;
        var waiting = 0;

        var rows = AllRepositories.SelectMany(repo => repo.Worktrees).Cast<WorkspaceRowViewModel>()
            .Concat(AllFolderSessions);
        foreach (var row in rows)
        {
            if (!row.IsAgentActive)
                continue;
            var path = WorkspacePathMatcher.Normalize(row.Path);
            // A row counts only if it has an active agent and its normalized path matches a
            // running terminal under PathComparison. Agents active outside the app's terminals are
            // not counted.
            if (!running.Any(r => WorkspacePathMatcher.Normalize(r).Equals(path, WorkspacePathMatcher.PathComparison)))
                continue;
            // Each matching row counts once, as waiting if it awaits input and as calculating
            // otherwise.
            if (row.IsAgentWaiting)
                waiting++;
            else
                calculating++;
        }

        return (calculating, waiting);
    }


    /// <summary>Listing refreshed from an autonomous task — surface any change without
    /// disturbing the session: no busy overlay, no navigation. Marshals to the UI
    /// thread since it's raised from a background scan.</summary>
    private void OnRepositoriesChanged(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // When a user-initiated refresh is running, this background change is dropped, not
            // queued.
            if (IsBusy)
                return; // a user-initiated refresh/path op is already in flight
            try
            {
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Auto-refresh after background scan failed");
            }
        });
    }


    private void UnwireWorktreeDetail(WorktreeDetailViewModel detail)
    {
        // Either deletion handler may have been attached depending on hosting, so both are
        // removed. Removing one that was never added has no effect.
        detail.WorktreeDeleted -= OnWorktreeDeleted;
        detail.WorktreeDeleted -= OnHostedWorktreeDeleteRequested;
        detail.OpenResolverRequested -= OnOpenResolverRequested;
        detail.RewordRequested -= OnRewordRequested;
        detail.CherryPickRequested -= OnCherryPickRequested;
        detail.CreatePrRequested -= OnCreatePrRequested;
        detail.PrCreated -= OnPrCreated;
        detail.BranchSwitched -= OnBranchSwitched;
        detail.PrCheckedOut -= OnWorktreeCreated;
        detail.OpenIntegrationsAction = null;
        // The base resolver is cleared here as well, so the detail keeps no callback into this
        // view model.
        detail.PullRequestBaseResolver = null;
    }


    [RelayCommand]
    private async Task OpenWorktreeInFinderAsync(WorktreeNodeViewModel? node)
    {
        if (_filesystemOpener is null)
            return;
        var path = node?.Path;
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _filesystemOpener.OpenFolderAsync(path);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open file manager at {Path}", path);
            StatusMessage = $"Failed to open file manager: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenRepositoryInFinderAsync(RepositoryNodeViewModel? node)
    {
        if (_filesystemOpener is null)
            return;
        var path = node?.CanonicalPath;
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _filesystemOpener.OpenFolderAsync(path);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open file manager at {Path}", path);
            StatusMessage = $"Failed to open file manager: {ex.Message}";
            Toasts.Show($"Couldn't open the folder: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task OpenRepositoryInProviderAsync(RepositoryNodeViewModel? node)
    {
        if (_filesystemOpener is null)
            return;
        var url = node?.WebUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            await _filesystemOpener.OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open repository page {Url}", url);
            StatusMessage = $"Failed to open repository page: {ex.Message}";
            // node is non-null here, because the url was read from it and checked above.
            Toasts.Show($"Couldn't open {node!.ProviderDisplayName ?? "the repository page"}: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task OpenWorktreeInTerminalAsync(WorktreeNodeViewModel? node)
    {
        if (_terminalLauncher is null)
            return;
        var path = node?.Path;
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _terminalLauncher.LaunchAsync(path);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open terminal at {Path}", path);
            StatusMessage = $"Failed to open terminal: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenRepositoryInTerminalAsync(RepositoryNodeViewModel? node)
    {
        if (_terminalLauncher is null)
            return;
        var path = node?.CanonicalPath;
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _terminalLauncher.LaunchAsync(path);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open terminal at {Path}", path);
            StatusMessage = $"Failed to open terminal: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenWorktreeInEditorAsync(WorktreeNodeViewModel? node)
    {
        if (_externalEditorLauncher is null)
            return;
        var path = node?.Path;
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _externalEditorLauncher.LaunchAsync(path);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open external editor at {Path}", path);
            StatusMessage = $"Failed to open external editor: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenRepositoryInEditorAsync(RepositoryNodeViewModel? node)
    {
        if (_externalEditorLauncher is null)
            return;
        var path = node?.CanonicalPath;
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _externalEditorLauncher.LaunchAsync(path);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open external editor at {Path}", path);
            StatusMessage = $"Failed to open external editor: {ex.Message}";
        }
    }


    /// <summary>Switches the chat panel to the given workspace on single click and
    /// settles on the Git tab.</summary>
    [RelayCommand]
    private void SelectWorkspace(WorktreeNodeViewModel? wt)
    {
        if (wt is null)
            return;
        // Workspaces owned by a folder session open there instead, and none of the steps below
        // run.
        if (RouteToOwningFolderSession(wt))
            return;
        Onboarding.NotifyWorkspaceShown(wt.Path);
        // Act 3: opening the owning folder's screen acknowledges its sessions, so
        // the primary folder pill no longer carries their count.
        Inbox.ClearAgentSessionsForWorktree(wt.Path);
        AcknowledgeAgentStatus(wt);
        // This is fire-and-forget. The method catches and logs its own failures.
        _ = RequestPrRefreshAsync(wt);

        // Set CurrentRepository before ShowWorkspaceScreen() so the screen switch
        // already sees the owning repository.
        var owner = AllRepositories.FirstOrDefault(r => r.AgentWorkspaces.Contains(wt));
        if (owner is not null && !ReferenceEquals(CurrentRepository, owner))
            CurrentRepository = owner;

        // Clicking an Agent Workspace enters the workspace mode.
        HighlightWorkspace(wt);
        ShowWorkspaceScreen();

        // SelectWorktree runs after the screen switch. It re-checks the owner, but
        // CurrentRepository is already set, so it does not change it again.
        SelectWorktree(wt);
        AiPanel?.ShowWorkspaceAsync(wt.Path, (owner ?? CurrentRepository)?.Id);
        // Settle on the Git tab.
        AiPanel?.RevealGitTab();
    }

}
