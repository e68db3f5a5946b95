using Avalonia.Threading;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zensavex.Application;
using Velopack;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Dialog, settings, git-operation and worktree-delete methods of
/// <see cref="MainWindowViewModel"/>.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Deletes a worktree together with its local branch after the user confirms. The
    /// confirmation warns about unmerged branches and uncommitted changes; an unmerged
    /// branch is force-deleted.
    /// </summary>
    [RelayCommand]
    private async Task DeleteBranchAsync(WorktreeNodeViewModel? node)
    {
        if (node == null || _scopeFactory == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(node.BranchName))
        {
            StatusMessage = "This workspace has no branch to delete (detached HEAD).";
            return;
        }

        if (node.IsPrimary)
        {
            StatusMessage = "Cannot delete the primary branch.";
            return;
        }

        // Deleting the open workspace is refused; the user must switch away first.
        if (CurrentWorktree != null && node.Id == CurrentWorktree.Id)
        {
            StatusMessage = "Switch to another workspace before deleting this one.";
            return;
        }

        // Defaults to unmerged, so a failed check both warns the user and force-deletes the branch
        // after confirmation.
        var merged = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            merged = await worktreeService.IsBranchMergedIntoDefaultAsync(node.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to check merged status; treating as unmerged");
        }

        // This probe runs before the confirm dialog so the warning can mention uncommitted work;
        // it returns false on any failure.
        var hasUncommittedChanges = await HasUncommittedChangesAsync(node.Id);

        using var confirmScope = _scopeFactory.CreateScope();
        var confirm = confirmScope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
        var confirmed = await confirm.ConfirmDeleteBranchAsync(
            node.BranchName!,
            isUnmerged: !merged,
            hasUncommittedChanges: hasUncommittedChanges);
        if (!confirmed)
        {
            return;
        }

        StatusMessage = $"Deleting branch '{node.BranchName}'…";

        // forceBranchDelete follows the merged check: an unmerged branch cannot be deleted without
        // force.
        await DeleteWorktreeOptimisticAsync(
            node,
            deleteLocalBranch: true,
            forceBranchDelete: !merged,
            successMessage: $"Deleted branch '{node.BranchName}'.");
    }

    /// <summary>
    /// Best-effort uncommitted-changes probe. Used by the branch-delete confirmation
    /// dialog so the user knows their working tree will be wiped if they confirm. Returns
    /// <c>false</c> on any failure (better to under-warn than to block the delete path).
    /// </summary>
    private async Task<bool> HasUncommittedChangesAsync(Guid worktreeId)
    {
        if (_scopeFactory == null)
        {
            return false;
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var files = await worktreeService.GetStatusAsync(worktreeId);
            // Any status entry, tracked or untracked, counts as uncommitted changes; an empty list
            // means a clean tree.
            return files.Count > 0;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Uncommitted-changes check failed before delete confirmation");
            return false;
        }
    }


    /// <summary>
    /// Wraps a git op (reset / stash pop / revert) with the busy flag and conflict
    /// detection. When the op throws one of the git-conflict exceptions the resolver
    /// opens automatically.
    /// </summary>
    internal async Task RunGitOperationAsync(
        Guid targetWorktreeId,
        string targetWorktreePath,
        Func<Task> body,
        string progressMessage,
        string doneMessage,
        string operationNoun,
        Func<Exception, Task>? onFailure = null)
    {
        // The busy flag is set before anything else so the screen locks for the whole operation;
        // the outer finally always clears it, whichever path returns.
        IsBusy = true;
        StatusMessage = progressMessage;
        try
        {
            // Exceptions are captured and handled after the catch blocks because awaiting the
            // resolver dialog happens outside the catch; the kind code picks the branch below.
            object? captured = null;
            var captureKind = 0;
            try
            {
                await body();
                StatusMessage = doneMessage;
                await RefreshAsync();
                return;
            }
            catch (GitMergeConflictException ex) { captured = ex; captureKind = 1; }
            catch (GitRebaseConflictException ex) { captured = ex; captureKind = 2; }
            catch (GitCherryPickConflictException ex) { captured = ex; captureKind = 3; }
            catch (GitOperationInProgressException ex) { captured = ex; captureKind = 4; }
            catch (Exception ex) { captured = ex; captureKind = 5; }

            switch (captureKind)
            {
                case 1:
                    // The message pluralises on the count: one file reads "1 conflicted file",
                    // three read "3 conflicted files".
                    var mergeEx = (GitMergeConflictException)captured!;
                    StatusMessage = $"{operationNoun}: {mergeEx.ConflictedFiles.Count} conflicted file{(mergeEx.ConflictedFiles.Count == 1 ? "" : "s")}. Opening resolver…";
                    // The busy flag is dropped before the resolver opens so the modal dialog is
                    // not shown over a locked screen.
                    IsBusy = false;
                    await OpenConflictResolverAsync(targetWorktreeId, targetWorktreePath);
                    return;
                case 2:
                    var rebaseEx = (GitRebaseConflictException)captured!;
                    StatusMessage = $"{operationNoun}: {rebaseEx.ConflictedFiles.Count} conflicted file{(rebaseEx.ConflictedFiles.Count == 1 ? "" : "s")}. Opening resolver…";
                    IsBusy = false;
                    await OpenConflictResolverAsync(targetWorktreeId, targetWorktreePath);
                    return;
                case 3:
                    var cherryEx = (GitCherryPickConflictException)captured!;
                    StatusMessage = $"{operationNoun}: {cherryEx.ConflictedFiles.Count} conflicted file{(cherryEx.ConflictedFiles.Count == 1 ? "" : "s")}. Opening resolver…";
                    IsBusy = false;
                    await OpenConflictResolverAsync(targetWorktreeId, targetWorktreePath);
                    return;
                // An operation already in progress is treated like a conflict: the resolver opens
                // so the user can finish or abort it.
                case 4:
                    StatusMessage = "An operation is already in progress; opening resolver…";
                    IsBusy = false;
                    await OpenConflictResolverAsync(targetWorktreeId, targetWorktreePath);
                    return;
                // Any other failure is logged and shown in the status bar; no resolver opens and
                // no refresh runs.
                case 5:
                    var ex = (Exception)captured!;
                    _logger?.LogError(ex, "{Operation} failed", operationNoun);
                    StatusMessage = $"{operationNoun} failed: " + ex.Message;

                    // The busy flag is cleared before the failure callback so the screen
                    // isn't left locked while it runs.
                    if (onFailure != null)
                    {
                        IsBusy = false;
                        // A throwing failure callback is only logged, so the original failure
                        // message stays in the status bar.
                        try
                        {
                            await onFailure(ex);
                        }
                        catch (Exception reportEx)
                        {
                            _logger?.LogWarning(reportEx, "Reporting a failed {Operation} failed", operationNoun);
                        }
                    }
                    return;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }


    /// <summary>
    /// <see langword="true"/> while a menu-bar command may start: no break is active, no modal
    /// dialog is open and no setup handoff is running.
    /// </summary>
    internal bool CanRunMenuBarCommand =>
        !Health.IsBreakActive
        && _dialogService?.IsModalOpen != true
        && !_setupHandoffActive;


    /// <summary>See <see cref="OpenSettingsCoreAsync"/> for the full pattern.</summary>
    [RelayCommand]
    internal Task OpenZensavexAccountSettingsAsync() =>
        OpenSettingsCoreAsync(SettingsPane.Account);

    /// <summary>
    /// Opens settings straight to the Automation tab and reveals one connection.
    /// <paramref name="connection"/> is <c>"telegram"</c> or <c>"zensavex-server"</c> — the toast
    /// buttons are bound off-screen, so the connection has to be a parameter and not a literal
    /// baked into the command.
    /// </summary>
    [RelayCommand]
    private Task OpenAutomationSettingsAsync(string? connection)
    {
        // Any other connection value opens the Automation tab without a reveal anchor, but the raw
        // value is still passed on.
        var anchor = connection switch
        {
            "telegram" => "TelegramConnection",
            "zensavex-server" => "ZensavexServerConnection",
            _ => null,
        };
        return OpenSettingsCoreAsync(SettingsPane.Automation, anchor, automationConnection: connection);
    }

    /// <summary>
    /// The one settings-window flow. <paramref name="initialPane"/> / <paramref
    /// name="revealAnchor"/> / <paramref name="accountsProviderKey"/> / <paramref
    /// name="automationConnection"/> are open-time targets only; the changes committed in
    /// the window are applied by <see cref="ApplyCommittedSettingsAsync"/> once it closes.
    /// </summary>
    private async Task OpenSettingsCoreAsync(
        SettingsPane initialPane,
        string? revealAnchor = null,
        string? accountsProviderKey = null,
        string? automationConnection = null)
    {
        SettingsViewModel? opened = null;
        try
        {
            // Built in its written form: the pane and anchor to open on are set on it, and the
            // changes it commits reach ApplyCommittedSettingsAsync through its callback.
            await ShowDialogAsync<SettingsViewModel>(
                scopeFactory =>
                {
                    opened = new SettingsViewModel(scopeFactory)
                    {
                        SelectedPane = initialPane,
                        RevealOnOpen = accountsProviderKey is not null
                            ? SettingsViewModel.AccountRevealPrefix + accountsProviderKey
                            : revealAnchor,
                        ApplyChangesAsync = ApplyCommittedSettingsAsync,
                    };
                    if (automationConnection is not null)
                        opened.Automation.ExpandedConnection = automationConnection;
                    return opened;
                },
                // What the window asked for on its way out runs once it is gone.
                onClosed: async settings =>
                {
                    if (settings.PendingReportProblem) await OpenReportProblemAsync();
                    else if (settings.PendingSetupWizard) await RunGettingStartedAsync();
                    else if (settings.PendingUpdateDownload is not null) await CheckForUpdatesAsync();
                    else if (settings.PendingClaudeLogin is { } profile && _terminalLauncher is not null
                        && Zensavex.App.Services.AgentTerminalCommands.SignIn("claude", null, profile.ConfigDirectory) is { } signIn)
                    {
                        try { await _terminalLauncher.RunAsync(signIn); }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Opening a terminal to sign in to Claude failed");
                            Toasts.Show($"Couldn't open a terminal to sign in: {ex.Message}");
                        }
                    }
                });
        }
        finally
        {
            // Only clear the tracked window if it is still the one this flow opened.
            if (opened != null && ReferenceEquals(_openSettings, opened))
            {
                _openSettings = null;
            }
        }
    }



    [RelayCommand]
    private async Task OpenStashAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        if (CurrentWorktree == null || CurrentRepository == null)
        {
            StatusMessage = "Select a workspace before stashing.";
            return;
        }
        if (_dialogService == null)
        {
            return;
        }
        var dialogVm = new StashDialogViewModel(
            CurrentRepository.Id,
            CurrentWorktree.Id,
            _scopeFactory);
        await dialogVm.LoadAsync();
        // The dialog result reports whether the stash changed anything; the tree refreshes only
        // then.
        var changed = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (changed)
        {
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private async Task OpenBisectAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        if (CurrentWorktree == null)
        {
            StatusMessage = "Select a workspace before bisecting.";
            return;
        }
        if (_dialogService == null)
        {
            return;
        }
        var dialogVm = new BisectDialogViewModel(CurrentWorktree.Id, _scopeFactory);
        await dialogVm.LoadAsync();
        await _dialogService.ShowDialogAsync(dialogVm);
    }

    [RelayCommand]
    private async Task OpenLfsAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        if (CurrentRepository == null || CurrentWorktree == null)
        {
            StatusMessage = "Select a workspace before managing Git LFS.";
            return;
        }
        if (_dialogService == null)
        {
            return;
        }
        var dialogVm = new LfsDialogViewModel(
            CurrentWorktree.Id,
            _scopeFactory);
        await dialogVm.LoadAsync();
        await _dialogService.ShowDialogAsync(dialogVm);
    }

    [RelayCommand]
    private async Task OpenTagsAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        if (CurrentRepository == null)
        {
            StatusMessage = "Select a repository before managing tags.";
            return;
        }
        if (_dialogService == null)
        {
            return;
        }
        var dialogVm = new TagsDialogViewModel(CurrentRepository.Id, _scopeFactory);
        await dialogVm.LoadAsync();
        var changed = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (changed)
        {
            await RefreshAsync();
        }
    }


    [RelayCommand]
    private async Task OpenReflogAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        if (CurrentRepository == null)
        {
            StatusMessage = "Select a repository before viewing the reflog.";
            return;
        }
        if (_dialogService == null)
        {
            return;
        }
        var dialogVm = new ReflogDialogViewModel(CurrentRepository.Id, _scopeFactory);
        await dialogVm.LoadAsync();
        var checkoutPickedRef = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (checkoutPickedRef)
        {
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private async Task OpenInteractiveRebaseAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        if (CurrentWorktree == null)
        {
            StatusMessage = "Select a workspace before rebasing.";
            return;
        }
        if (_dialogService == null)
        {
            return;
        }
        var dialogVm = new InteractiveRebaseDialogViewModel(
            CurrentWorktree.Id,
            CurrentWorktree.BranchName,
            _scopeFactory);
        await dialogVm.LoadAsync();
        await RunInteractiveRebaseDialogAsync(dialogVm);
    }

    /// <summary>
    /// Async void event handler: every exception must be caught here, because nothing awaits this
    /// method.
    /// </summary>
    private async void OnRewordRequested(object? sender, RewordRequest req)
    {
        try
        {
            // The request comes from the worktree tab that raised it; fall back to
            // CurrentWorktree if that has no node.
            var target = (sender as WorktreeDetailViewModel)?.Node ?? CurrentWorktree;
            if (_scopeFactory == null || target == null)
            {
                return;
            }
            if (_dialogService == null)
            {
                return;
            }
            var dialogVm = new InteractiveRebaseDialogViewModel(
                target.Id,
                target.BranchName,
                _scopeFactory);
            await dialogVm.LoadForRewordAsync(req.Sha, req.CommitCount);
            await RunInteractiveRebaseDialogAsync(dialogVm, target);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Reword failed");
            StatusMessage = "Reword failed: " + ex.Message;
        }
    }


    /// <summary>
    /// Single gate for every tree reload + selection pass, serialized through
    /// <see cref="_refreshGate"/>.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (_scopeFactory == null)
        {
            return;
        }
        // The gate serialises refreshes with the node-removal methods, so a reload never
        // interleaves with an optimistic removal.
        await _refreshGate.WaitAsync();
        try
        {
            await RefreshCoreAsync();
        }
        finally
        {
            _refreshGate.Release();
        }
    }


    /// <summary>
    /// Drops one worktree node from its repo. An agent workspace first bumps the repo's
    /// persisted agent activity.
    /// </summary>
    private void DropWorktreeNode(RepositoryNodeViewModel repoNode, WorktreeNodeViewModel wt)
    {
        if (wt.IsAgentWorkspace)
        {
            // The activity is recorded on the repository first so the last agent activity is not
            // lost with the node.
            repoNode.BumpPersistedAgentActivity(wt.LastActivityAt);
        }

        ForgetDeletedWorktreeAgentState(wt);
        wt.OwningFolderSession = null;
        repoNode.Worktrees.Remove(wt);
    }

    /// <summary>
    /// Removes a worktree's sidebar node the instant the user confirms deletion, before the
    /// filesystem + DB delete has finished.
    /// </summary>
    /// <param name="node">The worktree node to remove (matched against every repo by Id).</param>
    private async Task RemoveWorktreeNodeAsync(WorktreeNodeViewModel node)
    {
        await _refreshGate.WaitAsync();
        try
        {
            // Every repository is searched, so the node is removed wherever its Id appears.
            foreach (var r in AllRepositories)
            {
                var w = r.Worktrees.FirstOrDefault(x => x.Id == node.Id);
                if (w != null)
                {
                    DropWorktreeNode(r, w);

                    // The count is never decremented below zero, even when it is already out of
                    // step with the list.
                    if (r.WorktreeCount > 0)
                    {
                        r.WorktreeCount--;
                    }

                    r.SyncAgentWorkspaces();
                }
            }

            ReconcileCurrentSelection();
            OnPropertyChanged(nameof(CurrentRepositoryWorktrees));
            OnPropertyChanged(nameof(FilteredCurrentRepositoryWorktrees));
            OnPropertyChanged(nameof(FilteredRepositories));
        }
        finally
        {
            _refreshGate.Release();
        }
    }


    /// <summary>
    /// Removes a worktree's sidebar node immediately (<see cref="RemoveWorktreeNodeAsync"/>),
    /// then runs the delete, optionally removing the local branch as well.
    /// <paramref name="refresh"/> lets a caller run its own refresh after the delete.
    /// </summary>
    private async Task RemoveAndDeleteWorktreeAsync(
        WorktreeNodeViewModel node,
        bool deleteLocalBranch,
        bool forceBranchDelete,
        string? successMessage = null,
        Func<Task>? refresh = null)
    {
        if (_scopeFactory == null)
        {
            return;
        }

        // Keep the row gone across any refresh landing while the delete is in flight.
        _pendingWorktreeDeletions.Add(node.Id);

        // Optimistic close: drop the row before the filesystem cleanup. If the
        // underlying service call throws we just re-run a full refresh — the
        // worst case is the row briefly reappears, which is rare.
        await RemoveWorktreeNodeAsync(node);

        WorktreeDeleteResult result;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            result = await worktreeService.DeleteWorktreeAsync(
                node.Id,
                deleteLocalBranch: deleteLocalBranch,
                forceBranchDelete: forceBranchDelete);
        }
        catch (Exception ex)
        {
            // The pending id is removed before the refresh so the failed worktree's row can
            // reappear.
            _pendingWorktreeDeletions.Remove(node.Id);
            _logger?.LogError(ex, "Worktree delete failed; restoring row");
            StatusMessage = "Delete failed: " + ex.Message;
            try
            {
                await RefreshAsync();
            }
            catch (Exception refreshEx)
            {
                _logger?.LogWarning(refreshEx, "Restoring the row after a failed delete failed");
            }
            // The error dialog opens only after the refresh, so the restored row is visible behind
            // it.
            await ShowErrorDialogAsync("Couldn't delete the workspace", ex.Message);
            return;
        }

        // The id is cleared only once the delete has returned, so refreshes during the delete keep
        // hiding the row.
        _pendingWorktreeDeletions.Remove(node.Id);

        if (successMessage != null)
        {
            StatusMessage = successMessage;
        }

        await AfterWorkspaceDeletedAsync(node, result, refresh);
    }

    private async Task AfterWorkspaceDeletedAsync(
        WorktreeNodeViewModel node,
        WorktreeDeleteResult result,
        Func<Task>? refresh = null)
    {
        // The delete succeeded regardless of what any follow-up does: a failed refresh or a
        // failed dialog must not surface as a failed delete.
        if (refresh != null)
        {
            try
            {
                await refresh();
            }
            catch (Exception refreshEx)
            {
                _logger?.LogWarning(refreshEx, "Workspace {WorktreeId} was deleted, but the refresh after it failed", node.Id);
            }
        }

        try
        {
            await ShowFolderLeftBehindDialogAsync(node, result);
        }
        catch (Exception dialogEx)
        {
            _logger?.LogWarning(dialogEx, "Workspace {WorktreeId} was deleted, but its folder-left-behind notice failed", node.Id);
        }

        RefreshFirstLaunchAfterRemoval();
    }

    /// <summary>
    /// Modal error for a failed manual delete. Goes through <see cref="IDialogService"/> so it obeys
    /// the dialog host's single-modal-window gate.
    /// </summary>
    private async Task ShowErrorDialogAsync(string title, string message)
    {
        if (_dialogService == null)
        {
            return;
        }
        await _dialogService.ShowDialogAsync(new ErrorDialogViewModel(title, message));
    }

    /// <summary>
    /// Tells the user when the workspace folder could not be removed and offers to reveal it.
    /// </summary>
    private async Task ShowFolderLeftBehindDialogAsync(WorktreeNodeViewModel node, WorktreeDeleteResult result)
    {
        // Nothing is shown when the folder was removed; the dialog appears only when the delete
        // left the folder on disk.
        if (result.FolderRemoved || _dialogService == null)
        {
            return;
        }

        // Agent workspaces are named by their workspace display name, others by their display
        // name.
        var name = node.IsAgentWorkspace ? node.WorkspaceDisplayName : node.DisplayName;
        var dialog = new WorktreeRemoveFailedDialogViewModel(name, result.Detail ?? "", node.Path);
        var open = await _dialogService.ShowDialogAsync<bool>(dialog);
        if (open)
        {
            await OpenWorktreeInFinderAsync(node);
        }
    }
}
