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
        if (kind is not (AgentEventKind.Started or AgentEventKind.Stopped or AgentEventKind.AttentionCleared) &&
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

    private void OnWorktreeFocusRequested(object? sender, string worktreePath)
    {
        // Focus requests may arrive off the UI thread, so they are posted to the dispatcher before
        // touching view-model state.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ActivateAgentWorktree(worktreePath));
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

    private void OnInboxFocusRequested(object? sender, Zensavex.Application.Services.InboxFocusRequest e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ActivateInbox(e.Kind, e.EntityId));
    }

    // Visible for testing.
    // Selects the tab matching the item kind, focuses the item if given, and activates the window.
    internal void ActivateInbox(Zensavex.Application.Services.InboxItemKind kind, Guid? entityId = default)
    {
        try
        {
            // Acting on a notification surfaces the inbox, which counts as a chosen screen.
            _screenChosenSinceLaunch = true;
            // On-screen state is cleared here and recomputed in the finally block, after the tab
            // and activity switch, so it reflects the final screen.
            Inbox.IsOnScreen = false;
            Inbox.SelectedTab = kind == Zensavex.Application.Services.InboxItemKind.Session
                ? InboxTab.Running
                : InboxTab.Notified;
            if (entityId is { } id)
                Inbox.FocusEntity(id);
            SelectedActivityTab = ActivityTab.Inbox;
            ActivateMainWindow();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Activating inbox from notification failed");
        }
        finally
        {
            // This runs even when activation threw, so the inbox's on-screen flag is never left
            // cleared.
            UpdateInboxOnScreen();
        }
    }

    private void OnAppActivationRequested(object? sender, EventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(ActivateMainWindow);

    private void OnSessionOpenRequested(object? sender, Zensavex.Application.Services.SessionOpenRequest e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await HandleSessionOpenRequestAsync(e));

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

            var repo = FindRepositoryByPath(e.Cwd);
            if (repo is not null && !ReferenceEquals(CurrentRepository, repo))
                CurrentRepository = repo;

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

    // Act 6: delegates to the shared WorkspacePathMatcher.
    internal WorktreeNodeViewModel? FindWorktreeByPath(string cwd) =>
        WorkspacePathMatcher.BestMatch(cwd,
            AllRepositories.SelectMany(repo => repo.Worktrees),
            wt => wt.Path);

    internal RepositoryNodeViewModel? FindRepositoryByPath(string cwd) =>
        WorkspacePathMatcher.BestMatch(cwd, AllRepositories, repo => repo.CanonicalPath);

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

    public bool HasActiveInAppAgents
    {
        get
        {
            var (c, w) = CountActiveInAppAgents();
            return c + w > 0;
        }
    }

    public bool NeedsCloseConfirmation => HasActiveInAppAgents || Automation.HasUnsavedWorkflows;

    /// <summary>Asks the user to confirm closing while agents are active or workflows
    /// are unsaved. Returns true when closing may proceed.</summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        var (calculating, waiting) = CountActiveInAppAgents();
        // Pending parses are flushed first, so edits not yet parsed are included in the
        // unsaved-workflow names.
        Automation.FlushPendingParses();
        var unsavedWorkflows = Automation.UnsavedWorkflowNames;
        if (calculating + waiting == 0 && unsavedWorkflows.Count == 0)
            return true;
        // Without a scope factory no dialog can be shown, so closing is allowed.
        if (_scopeFactory is null)
            return true;

        using var scope = _scopeFactory.CreateScope();
        var dialogs = scope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
        // With only active agents, the simpler dialog is shown. Otherwise the unsaved-workflow
        // dialog also reports the agent counts and whether the automation screen is hidden.
        if (unsavedWorkflows.Count == 0)
            return await dialogs.ConfirmCloseWithActiveAgentsAsync(calculating, waiting);
        return await dialogs.ConfirmCloseWithUnsavedWorkflowsAsync(unsavedWorkflows, calculating, waiting, !ShowAutomation);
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

    private void WireWorktreeDetail(WorktreeDetailViewModel detail, bool hostedByFolderReview)
    {
        detail.Toasts = Toasts;
        if (hostedByFolderReview)
        {
            // Hosted inside a folder review, the deletion is handed to the host.
            detail.WorktreeDeleted += OnHostedWorktreeDeleteRequested;
        }
        else
        {
            detail.WorktreeDeleted += OnWorktreeDeleted;
        }
        detail.OpenResolverRequested += OnOpenResolverRequested;
        detail.RewordRequested += OnRewordRequested;
        detail.CherryPickRequested += OnCherryPickRequested;
        detail.CreatePrRequested += OnCreatePrRequested;
        detail.PrCreated += OnPrCreated;
        detail.BranchSwitched += OnBranchSwitched;
        detail.PrCheckedOut += OnWorktreeCreated;
        detail.OpenIntegrationsAction = OpenRepositoryAccountsAsync;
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

    private async Task LoadAllLocalBranchesAsync()
    {
        if (_scopeFactory is null || CurrentRepository is null)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var branches = await service.ListBranchesAsync(CurrentRepository.Id);
            // The list is cleared only after the branches were fetched, so a failed fetch leaves
            // the previous list in place.
            AllLocalBranches.Clear();
            foreach (var b in branches)
                AllLocalBranches.Add(b);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to load local branches");
        }
        finally
        {
            // The picker is notified on success and on failure alike.
            OnPropertyChanged(nameof(FilteredBranchPickerItems));
        }
    }

    /// <summary>The localized file-manager name (Finder, Windows Explorer, …) for the
    /// workspace context-menu entry, taken from <see cref="FileManagerLabels"/>.</summary>
    public string FileManagerLabel => FileManagerLabels.ShowInFileManager;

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

    [RelayCommand]
    private void SelectRepository(RepositoryNodeViewModel? repo)
    {
        if (repo is null)
            return;
        ShowRepositoryPage();
        SelectRepositoryCore(repo);
        RepositoryPage.ShowAsync(repo);
    }

    private void SelectRepositoryCore(RepositoryNodeViewModel repo)
    {
        CurrentRepository = repo;
        EnsureSelectedRepositoryVisible();
        // When no usable checkout exists, the worktree selection is cleared rather than left on
        // another repository's checkout.
        var gitTarget = RepositoryCheckouts.ResolveForGitView(repo, IsCheckoutUsable);
        WorktreeNodeViewModel? gitCheckout = gitTarget?.Node;
        if (gitCheckout is not null)
        {
            SelectWorktree(gitCheckout);
        }
        else
        {
            CurrentWorktree = null;
            Selection = null;
        }
        ClearWorkspaceSelection();
        AiPanel?.ShowRepository(repo.CanonicalPath, repo.Id);

        // Persist as the last-opened repository so it's restored on next launch.
        PersistLastRepositoryAsync(repo.Id);
    }

    /// <summary>Selects an Agent Workspace tree node (git ops).</summary>
    [RelayCommand]
    private void SelectWorktree(WorktreeNodeViewModel? wt)
    {
        if (wt is null)
            return;
        // The owner is found through Worktrees here, while workspace selection looks it up through
        // AgentWorkspaces.
        var owner = AllRepositories.FirstOrDefault(r => r.Worktrees.Contains(wt));
        // Only move the active repository when it actually changes.
        if (owner is not null && !ReferenceEquals(CurrentRepository, owner))
            CurrentRepository = owner;
        CurrentWorktree = wt;
        Selection = wt;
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

    [RelayCommand]
    private void OpenWorkspaceRow(WorkspaceRowViewModel row)
    {
        if (row is WorktreeNodeViewModel workspace)
            SelectWorkspace(workspace);
        else if (row is FolderSessionNodeViewModel folderSession)
            SelectFolderSession(folderSession);
    }

    [RelayCommand]
    private async Task OpenWorkspaceInClaudeAiAsync(WorktreeNodeViewModel? wt)
    {
        var url = wt?.CloudSessionUrl;
        // An empty or missing cloud url does nothing.
        if (url is not { Length: > 0 } || _scopeFactory is null)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenUrlAsync(url);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to open cloud session page for {Path}", wt!.Path);
        }
    }

    /// <summary>Continues a cloud session locally in a teleport tab opened for the
    /// workspace in its owning repository.</summary>
    [RelayCommand]
    private void ContinueCloudLocally(WorktreeNodeViewModel? wt)
    {
        // Folder-session routing is checked before the session id, so an owned workspace is routed
        // even without a cloud session.
        if (wt is not null && RouteToOwningFolderSession(wt))
            return;
        var sessionId = wt?.CloudSessionId;
        if (sessionId is not { Length: > 0 })
            return;
        var command = AiHarness.ComposeTeleportCommand(sessionId);
        // ComposeTeleportCommand returns null for an id it rejects. In that case no tab is opened
        // and nothing is acknowledged.
        if (command is null)
        {
            _logger?.LogWarning("Cloud session id on {Path} is not a valid session token", wt!.Path);
            return;
        }

        // Acknowledge the sessions, resolve the owning repository, and open the
        // teleport tab directly.
        Inbox.ClearAgentSessionsForWorktree(wt!.Path);
        AcknowledgeAgentStatus(wt);

        var owner = AllRepositories.FirstOrDefault(r => r.AgentWorkspaces.Contains(wt));
        if (owner is not null && !ReferenceEquals(CurrentRepository, owner))
            CurrentRepository = owner;

        HighlightWorkspace(wt);
        ShowWorkspaceScreen();
        SelectWorktree(wt);
        AiPanel?.OpenTeleportTabAsync(wt.Path, (owner ?? CurrentRepository)?.Id, command);
        AiPanel?.RevealGitTab();
    }

    internal async Task RequestPrRefreshAsync(WorktreeNodeViewModel wt)
    {
        if (_scopeFactory is null)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            string? branch = null;
            // Failure to read the live branch is ignored, and the branch name stored on the node
            // is used instead.
            try
            {
                var worktrees = scope.ServiceProvider.GetService<IWorktreeService>();
                if (worktrees is not null)
                    branch = await worktrees.GetCurrentBranchAsync(wt.Id);
            }
            catch
            {
            }
            branch ??= wt.BranchName;
            // Without any branch name there is nothing to refresh, so no request is made.
            if (string.IsNullOrWhiteSpace(branch))
                return;
            var svc = scope.ServiceProvider.GetService<IPrRefreshService>();
            if (svc is null)
                return;
            // This only queues a refresh with the service and does not wait for it.
            svc.RequestRefresh(wt.RepositoryId, branch);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "PR refresh request failed for {Path}", wt.Path);
        }
    }
}
