using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;

using AvaloniaThickness = Avalonia.Thickness;
using Zensavex.Domain.Exceptions;
using TmGrammar = TextMateSharp.Grammars.RegistryOptions;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Offers the OpenCode plugin integration at most once. Skipped when the
    /// prompt was already shown (persisted as <c>opencode.pluginPromptShown</c>),
    /// when the OpenCode CLI is missing, or when the plugin is already installed.
    /// Failures are only logged, so it is safe to fire-and-forget.
    /// </summary>
    private async Task CheckAndOfferOpenCodePluginAsync()
    {
        try
        {
            // A null factory makes this throw, and the catch below logs it at debug level only.
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;

            // Shown in an earlier run: only the in-memory flag is synced, and no status check
            // runs.
            if (await settings.GetBoolAsync("opencode.pluginPromptShown", false))
            {
                _openCodePluginPromptShown = true;
                return;
            }

            var pluginService = scope.ServiceProvider.GetService<IOpenCodePluginService>();
            if (pluginService is null) return;

            var status = await pluginService.GetStatusAsync();
            // Recorded before the early returns, so the status is kept even when no prompt is
            // offered.
            RememberStatusPlugin("opencode", status.IsInstalled, status.PluginInstalled);
            // No OpenCode CLI → nothing to integrate with.
            if (!status.IsInstalled) return;
            // Already installed → nothing to offer.
            if (status.PluginInstalled) return;

            // Set in memory before the save and the dialog, so this session counts the prompt as
            // shown even if either of them throws into the catch below.
            _openCodePluginPromptShown = true;

            // Persisted before the dialog opens, so closing the app or failing while the dialog is
            // up still counts as shown. The offer is never repeated.
            await settings.SetBoolAsync("opencode.pluginPromptShown", true);
            await _dialogService!.ShowDialogAsync(
                new OpenCodePluginPromptViewModel(_scopeFactory!));
            // The user may have toggled the plugin or the per-group menu entry
            // off in Settings while the dialog was open.
            RecheckStatusOffHintAsync();
        }
        catch (Exception ex)
        {
            // Debug level only, because a missing offer is not worth surfacing to the user.
            _logger?.LogDebug(ex, "OpenCode plugin prompt check failed");
        }
    }

    /// <summary>
    /// Reads the two experimental toggles and mirrors them into the shell
    /// roots. The coauthors gate is conjunctive: the developer release flag
    /// gates availability (the one-way switch for the released build) and the
    /// user toggle gates visibility on top of it.
    /// </summary>
    private async Task LoadExperimentalSettingsAsync(bool throwOnError = false)
    {
        var coauthors = false;
        var automation = false;
        var isolated = false;
        try
        {
            using var scope = _scopeFactory?.CreateScope();
            var settings = scope?.ServiceProvider.GetService<ISettingsService>();
            if (settings is not null)
            {
                // When the release flag is off, coauthors stays false whatever the saved toggle
                // says; only automation is read.
                if (BuildInfo.ExperimentalFeaturesEnabled)
                {
                    coauthors = await settings.GetBoolAsync("experimental.coauthors", false);
                }
                automation = await settings.GetBoolAsync("experimental.automation", false);
                isolated = await settings.GetBoolAsync("experimental.isolatedFolderSessions", false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to load experimental settings");
            // On failure both sections are hidden rather than left at their previous values.
            ShowCoauthors = false;
            ShowAutomation = false;
            if (throwOnError)
            {
                // Rethrown after the reset, so a caller that asked for errors still sees a
                // consistent UI.
                throw;
            }
            return;
        }
        // Both flags are assigned together and only after every read succeeded, so a failed read
        // never leaves one toggle new and the other stale.
        ShowCoauthors = coauthors;
        ShowAutomation = automation;
        IsolatedFolderSessions = isolated;
    }

    /// <summary>
    /// Re-reads the Claude telemetry toggle into the launcher so a
    /// save applies to the next agent StartInfo build for any workspace. The
    /// launcher is edit-time state, not a live session value, so no notify.
    /// </summary>
    private async Task ReloadClaudeTelemetrySettingAsync(bool throwOnError = false)
    {
        // With no factory this returns quietly, even when throwOnError is true.
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var launcher = scope.ServiceProvider.GetService<Services.Telemetry.ClaudeTelemetryLauncher>();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            // Missing services are a quiet no-op and leave the launcher's current value untouched.
            if (launcher is null || settings is null)
            {
                return;
            }

            // Default ON when the setting has never been saved.
            launcher.Enabled = await settings.GetBoolAsync(
                "claudeCode.telemetryEnabled", defaultValue: true);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to reload the Claude telemetry setting");
            if (throwOnError)
            {
                // Only rethrown on request; the launcher keeps its previous Enabled value either
                // way.
                throw;
            }
        }
    }


    /// <summary>
    /// Adds the local repository at <paramref name="picked"/> without showing
    /// the folder picker, then refreshes and selects it.
    /// </summary>
    private async Task AddLocalRepositoryByPathAsync(string picked)
    {
        // With no factory, IsBusy is never set and nothing is reported.
        if (_scopeFactory is null) return;
        IsBusy = true;
        StatusMessage = $"Adding {picked}...";
        try
        {
            RepositoryListItem added;
            using (var scope = _scopeFactory.CreateScope())
            {
                var repoService = scope.ServiceProvider.GetRequiredService<IRepoService>();
                added = await repoService.AddLocalRepositoryAsync(picked);
            }
            await RefreshAsync();
            // The id comes from the service result, not from the picked path, so a path that
            // resolves to an existing entry still selects the right row.
            SelectRepositoryById(added.Id);
            StatusMessage = $"Added {added.DisplayName}";
            Toasts.Show($"Repository added: {added.DisplayName}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add local repository {Path}", picked);
            StatusMessage = $"Failed: {ex.Message}";
            IsBusy = false;
            await ShowErrorDialogAsync("Couldn't add repository", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }


    [RelayCommand]
    private async Task OpenInitRepositoryAsync()
    {
        if (_scopeFactory is null || _dialogService is null) return;
        var vm = new InitRepoDialogViewModel(_scopeFactory);
        var saved = await _dialogService.ShowDialogAsync<bool>(vm);
        if (!saved || vm.Result is null) return;

        // Same scaffold as cloning: busy for the service call and refresh, with the error dialog
        // shown from the catch.
        IsBusy = true;
        StatusMessage = $"Initializing {vm.Result.Path}...";
        try
        {
            InitRepositoryResult initialized;
            using (var scope = _scopeFactory.CreateScope())
            {
                var repoService = scope.ServiceProvider.GetRequiredService<IRepoService>();
                initialized = await repoService.InitRepositoryAsync(vm.Result);
            }
            await RefreshAsync();
            SelectRepositoryById(initialized.RepositoryId);
            StatusMessage = $"Initialized {vm.Result.Path}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Init failed for {Path}", vm.Result.Path);
            StatusMessage = $"Init failed: {ex.Message}";
            IsBusy = false;
            await ShowErrorDialogAsync("Couldn't create repository", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }


    /// <summary>
    /// Opens the add-workspace dialog for the current repository with <paramref name="branchName"/>
    /// preselected, used by the Branches panel ("+ Add workspace" per branch row).
    /// A blank branch or no open repository is a quiet no-op.
    /// </summary>
    [RelayCommand]
    private Task OpenCreateWorktreeForBranchAsync(string? branchName)
    {
        // This guard also covers a null branch coming from the command parameter.
        if (string.IsNullOrWhiteSpace(branchName)) return Task.CompletedTask;
        return OpenCreateWorktreeDialogAsync(CurrentRepository, branchName);
    }


    [RelayCommand]
    private async Task MigrateRepositoryAsync(RepositoryNodeViewModel? node)
    {
        if (node is null || _scopeFactory is null) return;
        // A bare repository already has the target structure, so no dialog is shown.
        if (node.IsBare)
        {
            StatusMessage = "Repository is already bare-structured.";
            return;
        }

        // A repository used by a folder session is refused before the confirm
        // so the failure modal does not mask the reason.
        if (await RefuseRepositoryUsedByFolderSessionAsync(node)) return;

        // Checked after the folder-session refusal, so that refusal is reported even without a
        // dialog service.
        if (_dialogService is null) return;
        var dialogVm = new MigrateToWorktreeDialogViewModel(
            node.Id, node.CanonicalPath, node.DefaultBranch, originUrl: null, _scopeFactory);
        // Loaded before showing, so the dialog opens with its data already in place.
        await dialogVm.LoadAsync();
        var saved = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (!saved || dialogVm.Result is null) return;

        IsBusy = true;
        StatusMessage = "Migrating to worktree structure...";
        // A service refusal (MigrationBlockedException) is captured here and
        // surfaced after IsBusy clears, so ShowErrorDialogAsync runs with the
        // app un-busy.
        string? failure = null;
        bool blockedBySession = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IRepoService>();
            var result = await svc.MigrateToWorktreeStructureAsync(dialogVm.Result);
            await RefreshAsync();
            StatusMessage = result.OriginalRemoved
                ? $"Migrated to {result.BarePath} + {result.PrimaryWorktreePath} (original removed)"
                : $"Migrated to {result.BarePath} + {result.PrimaryWorktreePath}";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "MigrateRepository failed");
            StatusMessage = $"Failed: {ex.Message}";
            // A blocked migration shows the service's Reason; any other failure shows the
            // exception message.
            failure = ex is MigrationBlockedException refused ? refused.Reason : ex.Message;
            blockedBySession = ex is MigrationBlockedException;
        }
        finally
        {
            IsBusy = false;
        }

        if (failure is not null)
        {
            // A refusal may be stale (a session closed since the tree loaded):
            // refresh so the tree stops offering what the service now refuses.
            if (blockedBySession)
            {
                // A failed refresh is only logged, so the refusal dialog still appears.
                try { await RefreshAsync(); }
                catch (Exception refreshEx) { _logger?.LogWarning(refreshEx, "Refreshing after a refused migration failed"); }
            }
            // Shown after the finally block, so the app is no longer busy while the modal is up.
            await ShowErrorDialogAsync("Couldn't migrate the repository", failure);
        }
    }

    // ---- Branch operations (merge / rebase / cherry-pick) ---------------
    //
    // All three flows share the busy-indicator + refresh scaffold; the
    // difference is which IBranchOpsService method runs and what the
    // op-specific request looks like.

    [RelayCommand]
    private async Task DeleteRepositoryAsync(RepositoryNodeViewModel? node)
    {
        if (node is null || _scopeFactory is null) return;

        // Guarded before the confirm so a refused repository never shows the
        // delete prompt.
        if (await RefuseRepositoryUsedByFolderSessionAsync(node)) return;

        // Counted before the confirm, so the prompt can say how many live terminal sessions the
        // removal will end.
        var terminatedSessions = node.Worktrees.Where(wt => HasLiveTerminal(wt.Path)).ToList();
        RepositoryRemoveChoice? choice;
        using (var scope = _scopeFactory.CreateScope())
        {
            var confirmSvc = scope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
            choice = await confirmSvc.ConfirmDeleteRepositoryAsync(
                node.DisplayName,
                node.CanonicalPath,
                node.AgentWorkspaces.Count,
                terminatedSessions.Count);
        }
        if (choice is null) return;

        // Captured before the delete, because removing the node can change what counts as current.
        var wasCurrent = CurrentRepository is not null && CurrentRepository.Id == node.Id;
        // The AI panel is moved off any workspace of this repository before the service deletes
        // it.
        if (AiPanel is not null
            && node.Worktrees.Any(wt => string.Equals(
                AiPanel.SelectedWorkspacePath, wt.Path, StringComparison.Ordinal)))
        {
            AiPanel.ShowRepository(null);
        }
        // Iterates a copy of the worktree list. Every worktree is notified, whether or not its
        // terminal is live.
        foreach (var wt in node.Worktrees.ToList())
        {
            AiPanel?.NotifyTerminalExited(wt.Path);
        }

        IsBusy = true;
        StatusMessage = choice.DeleteFolder
            ? $"Deleting '{node.DisplayName}' from disk…"
            : $"Removing '{node.DisplayName}' from list…";
        string? failure = null;
        try
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var svc = scope.ServiceProvider.GetRequiredService<IRepoService>();
                await svc.DeleteRepositoryAsync(node.Id, choice.DeleteFolder);
            }
            // Cleared only after the service call succeeds; a failed delete keeps the current
            // selection.
            if (wasCurrent){
                CurrentRepository = null;
            }
            // The node is removed from the tree instead of a full refresh; it is skipped when the
            // service call throws.
            await RemoveRepositoryNodeAsync(node);
            StatusMessage = choice.DeleteFolder
                ? $"Removed '{node.DisplayName}' and deleted its folder."
                : $"Removed '{node.DisplayName}' from list.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "DeleteRepository failed");
            StatusMessage = $"Failed: {ex.Message}";
            failure = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        if (failure is not null)
        {
            // Shown after the finally block, so the modal never runs while IsBusy is still set.
            await ShowErrorDialogAsync("Couldn't remove the repository", failure);
        }
    }

    // Merge dialog: destination worktree fixed to the current Commits
    // panel selection so user intent stays explicit. Source worktree is
    // resolved from the Branches row the hamburger was opened on.
    [RelayCommand]
    private async Task MergeBranchAsync(WorktreeNodeViewModel? sourceNode)
    {
        if (sourceNode is null || _scopeFactory is null) return;
        // The merge target is always the selected workspace, never the row the menu was opened on.
        if (CurrentWorktree is null)
        {
            StatusMessage = "Select a workspace before merging.";
            return;
        }
        var sourceBranchName = sourceNode.BranchName;
        if (string.IsNullOrWhiteSpace(sourceBranchName))
        {
            StatusMessage = "Source branch has no name (detached HEAD).";
            return;
        }
        // Compared ordinally, so names that differ only in case count as different branches.
        if (string.Equals(sourceBranchName, CurrentWorktree.BranchName, StringComparison.Ordinal))
        {
            StatusMessage = "Cannot merge a branch into itself.";
            return;
        }

        if (_dialogService is null) return;
        var dialogVm = new MergeDialogViewModel(
            sourceNode.RepositoryId,
            CurrentWorktree.Id,
            CurrentWorktree.BranchName,
            sourceBranchName,
            _scopeFactory);
        await dialogVm.LoadAsync();
        var saved = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (!saved || dialogVm.Result is null) return;

        // Id and path are captured after the dialog closes. A selection change during the
        // operation therefore does not retarget it.
        var targetWorktreeId = CurrentWorktree.Id;
        var targetWorktreePath = CurrentWorktree.Path;
        await RunGitOperationAsync(
            targetWorktreeId,
            targetWorktreePath,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.MergeAsync(targetWorktreeId, dialogVm.Result.SourceRef, dialogVm.Result.Mode, dialogVm.Result.Message);
            },
            $"Merging {dialogVm.Result.SourceRef}...",
            $"Merged {dialogVm.Result.SourceRef}.",
            "Merge");
    }

    [RelayCommand]
    private async Task RebaseBranchAsync(WorktreeNodeViewModel? sourceNode)
    {
        if (sourceNode is null || _scopeFactory is null) return;
        if (CurrentWorktree is null)
        {
            StatusMessage = "Select a workspace before rebasing.";
            return;
        }
        var ontoBranchName = sourceNode.BranchName;
        if (string.IsNullOrWhiteSpace(ontoBranchName))
        {
            StatusMessage = "Onto branch has no name (detached HEAD).";
            return;
        }
        // A rebase onto the workspace's own branch is refused here, before any dialog opens.
        if (string.Equals(ontoBranchName, CurrentWorktree.BranchName, StringComparison.Ordinal))
        {
            StatusMessage = "Cannot rebase a branch onto itself.";
            return;
        }

        if (_dialogService is null) return;
        var dialogVm = new RebaseDialogViewModel(
            sourceNode.RepositoryId,
            CurrentWorktree.Id,
            CurrentWorktree.BranchName,
            ontoBranchName,
            _scopeFactory);
        await dialogVm.LoadAsync();
        var saved = await _dialogService.ShowDialogAsync<bool>(dialogVm);
        if (!saved || dialogVm.Result is null) return;

        // Captured once, so the lambda and the scaffold both act on the same worktree.
        var targetWorktreeId = CurrentWorktree.Id;
        var targetWorktreePath = CurrentWorktree.Path;
        await RunGitOperationAsync(
            targetWorktreeId,
            targetWorktreePath,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.RebaseAsync(targetWorktreeId, dialogVm.Result.OntoRef, dialogVm.Result.Options);
            },
            $"Rebasing onto {dialogVm.Result.OntoRef}...",
            $"Rebased onto {dialogVm.Result.OntoRef}.",
            "Rebase");
    }


    /// <summary>
    /// Runs a cherry-pick of <paramref name="shas"/> onto an explicit target
    /// worktree, with the same busy-indicator / refresh / error-modal scaffold
    /// as <see cref="RunGitOperationAsync"/>. Takes the target worktree
    /// directly rather than reading <see cref="CurrentWorktree"/>, so callers
    /// can target any worktree.
    /// </summary>
    private async Task RunCherryPickOntoAsync(Guid targetWorktreeId, string targetWorktreePath, IReadOnlyList<string> shas, bool noCommit)
    {
        // An empty commit list is a no-op and opens no busy state.
        if (_scopeFactory is null || shas.Count == 0) return;
        await RunGitOperationAsync(
            targetWorktreeId,
            targetWorktreePath,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.CherryPickAsync(targetWorktreeId, shas, noCommit);
            },
            $"Cherry-picking {shas.Count} commit{(shas.Count == 1 ? "" : "s")}…",
            $"Cherry-picked {shas.Count} commit{(shas.Count == 1 ? "" : "s")}.",
            "Cherry-pick");
    }
}
