using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Exceptions;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    // ----------------------------------------------------------------
    // Cherry-pick handler. Without a target request: the raising view's
    // workspace (else the current one). "Cherry-pick onto…"
    // (ChooseTarget): open the target dialog; its new-worktree option
    // hands off to the shared create dialog. Failures surface through
    // StatusMessage.
    // ----------------------------------------------------------------
    private async void OnCherryPickRequested(object? sender, CherryPickRequest req)
    {
        try
        {
            if (_scopeFactory is null)
            {
                // No host scope — nothing to run the cherry-pick through.
                return;
            }

            // Work the view that raised the request, not shared
            // selection: a history row cherry-picks into its own detail
            // pane's workspace, which needn't be the sidebar's.
            var source = (sender as WorktreeDetailViewModel)?.Node ?? CurrentWorktree;
            if (!req.ChooseTarget)
            {
                // Only the direct path needs a source; the target dialog can still offer a
                // repository's worktrees through CurrentRepository.
                if (source is null)
                {
                    StatusMessage = "Select a workspace before cherry-picking.";
                    return;
                }
                await RunCherryPickOntoAsync(source.Id, source.Path, [req.Sha], noCommit: false);
                return;
            }

            // Target dialog case. Both flows need the dialog service —
            // the picker and, from it, the shared create dialog.
            if (_dialogService is null)
            {
                return;
            }
            // The picker lists the source repository's worktrees; with no source it falls back to
            // the current repository, and with neither the list is empty.
            var sourceRepository =
                (source is not null
                    ? AllRepositories.FirstOrDefault(r => r.Id == source.RepositoryId)
                    : null) ?? CurrentRepository;

            var pickerVm = new CherryPickTargetDialogViewModel(
                req.Sha, sourceRepository?.Worktrees.ToList() ?? []);
            // A cancelled dialog and a confirmed dialog without a result are both treated as
            // cancel.
            if (!await _dialogService.ShowDialogAsync<bool>(pickerVm) || pickerVm.Result is null)
            {
                return;
            }

            if (pickerVm.Result.OpenNewWorktree)
            {
                // Shared create dialog, reached through the picker's
                // secondary option. Cancelled creation → nothing to
                // cherry-pick.
                var created = await OpenCreateWorktreeDialogAsync(sourceRepository, presetBranch: null);
                // A null result means the create dialog was cancelled, so nothing is
                // cherry-picked.
                if (created is not null)
                {
                    await RunCherryPickOntoAsync(created.Id, created.Path, [req.Sha], noCommit: false);
                }
                return;
            }
            // Destination fixed by the picker.
            await RunCherryPickOntoAsync(pickerVm.Result.WorktreeId,
                pickerVm.Result.WorktreePath, [req.Sha], noCommit: false);
        }
        catch (Exception ex)
        {
            // async void has no caller to observe exceptions, so everything is caught here; an
            // escaping exception would reach the synchronization context unhandled.
            _logger?.LogError(ex, "History cherry-pick failed");
            StatusMessage = $"Cherry-pick failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RevertCommitsAsync(WorktreeNodeViewModel? worktreeNode)
    {
        var target = worktreeNode ?? CurrentWorktree;
        if (target is null || _scopeFactory is null)
        {
            StatusMessage = "Select a workspace before reverting.";
            return;
        }
        if (_dialogService is null)
        {
            return;
        }
        var dialogVm = new RevertDialogViewModel(
            target.Id, target.BranchName, _scopeFactory);
        await dialogVm.LoadAsync();
        if (!await _dialogService.ShowDialogAsync<bool>(dialogVm) || dialogVm.Result is null)
        {
            return;
        }
        // Id and path are copied into locals before the dialog result is used so the lambda below
        // captures fixed values, not the node, whose properties a refresh could change while the
        // revert runs.
        var targetWorktreeId = target.Id;
        var targetWorktreePath = target.Path;
        await RunGitOperationAsync(targetWorktreeId,
            targetWorktreePath,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var branchOps = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await branchOps.RevertAsync(
                    targetWorktreeId,
                    dialogVm.Result.Shas,
                    dialogVm.Result.NoCommit);
            },
            progressMessage:
                $"Reverting {dialogVm.Result.Shas.Count} commit{(dialogVm.Result.Shas.Count == 1 ? "" : "s")}…",
            doneMessage:
                $"Reverted {dialogVm.Result.Shas.Count} commit{(dialogVm.Result.Shas.Count == 1 ? "" : "s")}.",
            operationNoun: "Revert");
    }

    // ----------------------------------------------------------------
    // Per-row branch commands.
    // ----------------------------------------------------------------
    [RelayCommand]
    private async Task RenameBranchAsync(WorktreeNodeViewModel? node)
    {
        if (node is null || _scopeFactory is null) return;
        // Whitespace-only names count as detached HEAD, the same as null or empty.
        if (string.IsNullOrWhiteSpace(node.BranchName))
        {
            StatusMessage = "This workspace has no branch to rename (detached HEAD).";
            return;
        }
        if (node.IsPrimary)
        {
            StatusMessage = "Cannot rename the primary branch from here.";
            return;
        }
        if (_dialogService is null) return;

        var oldName = node.BranchName;
        var dialogVm = new RenameBranchDialogViewModel(oldName);
        var confirmed = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (!confirmed) return;

        // Trimmed before the comparison, so a name differing only by surrounding spaces counts as
        // unchanged and no rename runs.
        var newName = dialogVm.NewName.Trim();
        // Ordinal comparison: a case-only change such as "Feature" to "feature" still goes through
        // as a rename.
        if (string.Equals(newName, oldName, StringComparison.Ordinal)) return;

        IsBusy = true;
        StatusMessage = $"Renaming '{oldName}' → '{newName}'…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            await worktreeService.RenameBranchAsync(node.Id, newName);

            StatusMessage = $"Renamed branch to '{newName}'.";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Branch rename failed");
            StatusMessage = $"Rename failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }


    /// <summary>
    /// Banner-driven resolver entry for the current worktree.
    /// </summary>
    [RelayCommand]
    private Task OpenConflictResolverFromBannerAsync()
    {
        // With no current worktree the banner command completes without doing anything.
        return CurrentWorktree is null
            ? Task.CompletedTask
            : OpenConflictResolverAsync(CurrentWorktree.Id, CurrentWorktree.Path);
    }


    private async Task OpenConflictResolverAsync(Guid worktreeId, string worktreePath)
    {
        if (_scopeFactory is null || _dialogService is null) return;

        var resolverVm = new ConflictResolverWindowViewModel(worktreeId, worktreePath, _scopeFactory);
        await resolverVm.LoadAsync();
        // The dialog's result is ignored; the tree is refreshed however the resolver closes.
        await _dialogService.ShowDialogAsync(resolverVm);

        try
        {
            // A refresh failure after the resolver is only logged, so it never surfaces as the
            // operation's own failure.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Refresh after resolver close failed");
        }
    }

    [RelayCommand]
    private Task RefreshCommand() => RefreshAsync();

    [RelayCommand]
    private Task OpenSettingsAsync() =>
        OpenSettingsCoreAsync(SettingsPane.Agents);

    [RelayCommand]
    private Task OpenAboutAsync() =>
        OpenSettingsCoreAsync(SettingsPane.General, "DiagnosticsSection");


    [RelayCommand]
    private Task OpenIntegrationsAsync() =>
        OpenSettingsCoreAsync(SettingsPane.Integrations);

    [RelayCommand]
    private Task OpenRepositoryAccountsAsync()
    {
        // A selected repository row takes precedence over the current repository for choosing the
        // accounts provider.
        var repo = Selection as RepositoryNodeViewModel ?? CurrentRepository;
        return OpenSettingsCoreAsync(
            SettingsPane.Integrations,
            accountsProviderKey: repo is null
                ? null
                : IntegrationsSettingsViewModel.ProviderKeyFor(repo.WebProvider, repo.ProviderHint));
    }

    [RelayCommand]
    private Task OpenStatusIntegrationsAsync() =>
        OpenSettingsCoreAsync(SettingsPane.Agents);


    private async Task ApplyCommittedSettingsAsync(SettingsRefresh changes)
    {
        // Account changes reach onboarding, the repository detail and
        // the worktree PR lists.
        if (changes.HasFlag(SettingsRefresh.Accounts))
        {
            await PushOnboardingAccountStateAsync();
            if (_repositoryDetail is not null)
            {
                await _repositoryDetail.ReloadAccountsAsync();
            }
            if (_worktreeDetail is not null)
            {
                await _worktreeDetail.LoadPrAccountsAndPrsCommand.ExecuteAsync(null);
            }
        }

        if (changes.HasFlag(SettingsRefresh.Experimental))
        {
            await LoadExperimentalSettingsAsync();
        }

        if (changes.HasFlag(SettingsRefresh.ClaudeTelemetry))
        {
            await ReloadClaudeTelemetrySettingAsync(true);
        }

        if (changes.HasFlag(SettingsRefresh.Onboarding))
        {
            await Onboarding.LoadAsync();
        }

        if (changes.HasFlag(SettingsRefresh.AgentStatus))
        {
            await RecheckStatusOffHintAsync();
        }

        if (changes.HasFlag(SettingsRefresh.AgentOptions) && AiPanel is not null)
        {
            // Tab-bar menus hold point-in-time snapshots.
            await AiPanel.RefreshAddTabOptionsAsync();
        }

        // Profile edits reach the open workspace's properties at commit
        // rather than at the next workspace switch.
        if (changes.HasFlag(SettingsRefresh.ClaudeProfiles) &&
            AiPanel?.Properties is { Node: not null } propertiesVm)
        {
            await propertiesVm.RefreshAsync(true);
        }

        if (changes.HasFlag(SettingsRefresh.Health))
        {
            await Health.ApplySettingsAsync(DateTime.UtcNow, true);
        }

        // Both loads run for either flag so the issue list and archive stay consistent with the
        // current accounts.
        if (changes.HasFlag(SettingsRefresh.Inbox) || changes.HasFlag(SettingsRefresh.Accounts))
        {
            // Accounts too: the cached issues can go stale when an
            // account is added or removed.
            await Inbox.LoadIssuesAsync();

            // Reload the archive on commit too.
            await Inbox.LoadArchiveAsync();
        }

        // Badge, inbox and account changes all move the app badge.
        if ((changes & (SettingsRefresh.Badge | SettingsRefresh.Inbox | SettingsRefresh.Accounts)) != 0)
        {
            await UpdateAppBadgeAsync(true);
        }
    }

    [RelayCommand]
    private Task CheckForUpdatesAsync() => ShowDialogAsync(
        scope => new UpdateDialogViewModel(scope)
        {
            // Restart confirms through the same prompt as closing.
            ConfirmRestartAsync = ConfirmCloseAsync
        });

    /// <summary>
    /// View-model construction, optional async preload, the modal, then
    /// the optional close callback. Shared by the menu-bar modal-dialog
    /// commands.
    /// </summary>
    private async Task ShowDialogAsync<TVm>(
        Func<IServiceScopeFactory, TVm> createVm,
        Func<TVm, Task>? loadAsync = null,
        Func<TVm, Task>? onClosed = null)
        where TVm : class
    {
        // Without a scope factory or dialog service no view model is created and no callback runs.
        if (_scopeFactory is null || _dialogService is null) return;

        var vm = createVm(_scopeFactory);
        if (loadAsync is not null)
        {
            // The preload finishes before the modal opens, so the dialog never shows unloaded
            // data.
            await loadAsync(vm);
        }

        await _dialogService.ShowDialogAsync(vm);

        if (onClosed is not null)
        {
            await onClosed(vm);
        }
    }


    /// <summary>
    /// Shared success/failure tail for every commit-rewriting rebase
    /// surface (interactive rebase, history-row reword) — the
    /// merge/rebase conflict handling in <see cref="RunGitOperationAsync"/>
    /// applies unchanged.
    /// </summary>
    private async Task RunInteractiveRebaseDialogAsync(
        InteractiveRebaseDialogViewModel dialogVm,
        WorktreeNodeViewModel? target = null)
    {
        // Callers without a target use the current worktree, resolved after the dialog was built.
        target ??= CurrentWorktree;
        if (target is null || _dialogService is null)
        {
            return;
        }
        var confirmed = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        // A confirmed dialog with no result is treated as cancel, so no rebase runs.
        if (!confirmed || dialogVm.Result is null)
        {
            return;
        }
        // From here it runs as the shared git operation (busy + conflict
        // handling).
        var targetWorktreeId = target.Id;
        var targetWorktreePath = target.Path;
        await RunGitOperationAsync(targetWorktreeId,
            targetWorktreePath,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IInteractiveRebaseService>();
                await service.ApplyAsync(targetWorktreeId, dialogVm.Result.BaseRef, dialogVm.Result.Todo);
            },
            progressMessage: $"Rewriting {dialogVm.Result.Todo.Count} commit{(dialogVm.Result.Todo.Count == 1 ? "" : "s")}…",
            doneMessage: "Interactive rebase complete.",
            operationNoun: "Interactive rebase");
    }


    /// <summary>
    /// Removes a repository from the tree optimistically — updates the
    /// collections, rebuilds repository groups, and re-selects — without
    /// a full refresh.
    /// </summary>
    private async Task RemoveRepositoryNodeAsync(RepositoryNodeViewModel node)
    {
        // Takes the same gate as RefreshAsync so removal cannot interleave with a reload that is
        // rebuilding the same collections.
        await _refreshGate.WaitAsync();
        try
        {
            // Match by Id rather than reference: a reload can rebuild
            // AllRepositories with new node instances for the same Ids,
            // which would make a captured reference stale and Remove a
            // silent no-op.
            var managed = AllRepositories.FirstOrDefault(r => r.Id == node.Id);
            if (managed is not null)
            {
                // Clear the per-worktree agent state explicitly —
                // otherwise a re-onboarded repository at the same path
                // inherits stale state.
                ForgetRepositoryAgentState(managed);
                AllRepositories.Remove(managed);
            }

            // Nested session rows are remapped before groups sync, because grouping reads the
            // mapped rows.
            MapNestedSessionRows();
            SyncRepositoryGroups();
            // Selection is reconciled after the collections change so it never points at a removed
            // node.
            ReconcileCurrentSelection();
            // The tree's filtered view is a separate tracked property
            // from AllRepositories, so re-raise it here.
            OnPropertyChanged(nameof(FilteredRepositories));
            OnPropertyChanged(nameof(CurrentRepositoryWorktrees));
            // The empty state counts folders too; a tree with only folders is not shown as empty.
            HasNoRepositories = AllRepositories.Count == 0 && AllFolders.Count == 0;
            PushOnboardingRepositoryState();
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Drops the agent state for the given repository's worktrees and
    /// releases their owning folder session.
    /// </summary>
    private void ForgetRepositoryAgentState(RepositoryNodeViewModel repoNode)
    {
        // ToList snapshots the worktrees so the loop stays valid if forgetting agent state changes
        // the collection.
        foreach (var worktree in repoNode.Worktrees.ToList())
        {
            ForgetDeletedWorktreeAgentState(worktree);
            // Clearing the owning session releases the folder session so it is not held by a
            // removed worktree.
            worktree.OwningFolderSession = null;
        }
    }
}
