using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private async System.Threading.Tasks.Task AddLocalRepositoryByPathAsync(string picked)
        {
            if (_scopeFactory is null) return;
            IsBusy = true;
            StatusMessage = "Adding " + picked + "...";
            try
            {
                RepositoryListItem added;
                // The scope only covers the service call. The returned item is kept outside it,
                // and the refresh and selection run after the scope has been disposed.
                using (var scope = _scopeFactory.CreateScope())
                {
                    added = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                        .AddLocalRepositoryAsync(picked);
                }
                await RefreshAsync();
                // The selection has to come after RefreshAsync, because the new item only appears
                // in AllRepositories once the list is rebuilt.
                SelectRepositoryById(added.Id);
                StatusMessage = "Added " + added.DisplayName;
                Toasts.Show("Repository added: " + added.DisplayName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to add local repository {Path}", picked);
                StatusMessage = "Failed: " + ex.Message;
                // Clear the busy flag before awaiting the modal error dialog, so the busy overlay
                // doesn't stay up behind it. The finally block sets the same value again, which
                // does no harm.
                IsBusy = false;
                await ShowErrorDialogAsync("Couldn't add repository", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// If the id is not in AllRepositories, the current selection is left as it is.
        /// </summary>
        private void SelectRepositoryById(Guid repositoryId)
        {
            var match = AllRepositories.FirstOrDefault(r => r.Id == repositoryId);
            if (match is not null)
                SelectRepository(match);
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task OpenCloneAsync()
        {
            if (_scopeFactory is null || _dialogService is null) return;

            var vm = new CloneDialogViewModel(_scopeFactory);
            var ok = await _dialogService.ShowDialogAsync<bool>(vm);
            if (!ok || vm.Result is null) return;

            IsBusy = true;
            // The status line and the log both show the URL after GitUrlSecurity.Sanitize. The raw
            // URL goes only to the clone service and to CloneFailureText.
            StatusMessage = "Cloning " + Domain.ValueObjects.GitUrlSecurity.Sanitize(vm.Result.Url) + "...";
            try
            {
                CloneRepositoryResult result;
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repoSvc = scope.ServiceProvider.GetRequiredService<IRepoService>();
                    result = await repoSvc.CloneRepositoryAsync(vm.Result);
                }
                await RefreshAsync();
                SelectRepositoryById(result.RepositoryId);
                StatusMessage = "Cloned " + vm.Result.Name;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Clone failed for {Url}", Domain.ValueObjects.GitUrlSecurity.Sanitize(vm.Result.Url));
                // CloneFailureText.For builds the message from both the exception and the URL, so
                // the status line and the dialog show the same text.
                var message = Zensavex.Application.Services.CodeHosts.CloneFailureText.For(ex, vm.Result.Url);
                StatusMessage = "Clone failed: " + message;
                IsBusy = false;
                await ShowErrorDialogAsync("Clone failed", message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task OpenInitRepositoryAsync()
        {
            if (_scopeFactory is null || _dialogService is null) return;

            var vm = new InitRepoDialogViewModel(_scopeFactory);
            var ok = await _dialogService.ShowDialogAsync<bool>(vm);
            if (!ok || vm.Result is null) return;

            IsBusy = true;
            StatusMessage = "Initializing " + vm.Result.Path + "...";
            try
            {
                InitRepositoryResult initialized;
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repoSvc = scope.ServiceProvider.GetRequiredService<IRepoService>();
                    initialized = await repoSvc.InitRepositoryAsync(vm.Result);
                }
                await RefreshAsync();
                SelectRepositoryById(initialized.RepositoryId);
                StatusMessage = "Initialized " + vm.Result.Path;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Init failed for {Path}", vm.Result.Path);
                StatusMessage = "Init failed: " + ex.Message;
                IsBusy = false;
                await ShowErrorDialogAsync("Couldn't create repository", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private System.Threading.Tasks.Task CreateWorktreeAsync(RepositoryNodeViewModel node)
            => OpenCreateWorktreeDialogAsync(node, presetBranch: null);

        [RelayCommand]
        private System.Threading.Tasks.Task OpenCreateWorktreeForBranchAsync(string? branchName)
        {
            if (string.IsNullOrWhiteSpace(branchName)) return System.Threading.Tasks.Task.CompletedTask;
            // Uses CurrentRepository. When no repository is current, the dialog is never shown.
            return OpenCreateWorktreeDialogAsync(CurrentRepository, branchName);
        }

        /// <summary>
        /// Returns the created worktree so callers can act on it, as the cherry-pick flow does.
        /// Returns null if a dependency is missing, the user cancels, or creation fails. A failure
        /// is reported only in the status line here, not in a dialog.
        /// </summary>
        private async System.Threading.Tasks.Task<WorktreeListItem?> OpenCreateWorktreeDialogAsync(RepositoryNodeViewModel? node, string? presetBranch)
        {
            if (node is null || _scopeFactory is null || _dialogService is null) return null;

            var dialogVm = new CreateWorktreeDialogViewModel(node.Id, _scopeFactory);
            // Branches have to be loaded before the preset is applied. Otherwise the load could
            // replace the list and the selection set below would be lost.
            await dialogVm.LoadBranchesAsync();

            if (!string.IsNullOrWhiteSpace(presetBranch))
            {
                // A preset branch always means "use an existing branch", not "create a new one".
                dialogVm.CreateNewBranch = false;
                if (dialogVm.AvailableBranches.Contains(presetBranch))
                    dialogVm.SelectedExistingBranch = presetBranch;
                else
                {
                    // A preset branch that isn't in the loaded list goes to the front of the list,
                    // so the selected value is always one of the available items.
                    dialogVm.AvailableBranches.Insert(0, presetBranch);
                    dialogVm.SelectedExistingBranch = presetBranch;
                }
            }

            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok || dialogVm.Result is null) return null;

            IsBusy = true;
            StatusMessage = "Creating worktree...";
            try
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var wtSvc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                    var created = await wtSvc.CreateWorktreeAsync(dialogVm.Result);
                    await RefreshAsync();
                    StatusMessage = "Created worktree at " + dialogVm.Result.TargetPath;
                    return created;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "CreateWorktree failed");
                StatusMessage = "Failed: " + ex.Message;
                return null;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task MigrateRepositoryAsync(RepositoryNodeViewModel node)
        {
            if (node is null || _scopeFactory is null) return;
            // A bare repository needs no migration. The check runs before the folder-session check
            // and before any dialog.
            if (node.IsBare)
            {
                StatusMessage = "Repository is already bare-structured.";
                return;
            }
            // Refuse before the dialog opens, so the user doesn't fill in a migration that would
            // then be blocked.
            if (await RefuseRepositoryUsedByFolderSessionAsync(node)) return;
            if (_dialogService is null) return;

            var dialogVm = new MigrateToWorktreeDialogViewModel(
                node.Id, node.CanonicalPath, node.DefaultBranch, currentBarePath: null, _scopeFactory);
            await dialogVm.LoadAsync();

            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok || dialogVm.Result is null) return;

            IsBusy = true;
            StatusMessage = "Migrating to worktree structure...";
            // The error dialog is shown after the IsBusy/HUD block: a modal that
            // outlives the busy flag would leave the lock pinned with its message
            // hidden behind it.
            string? failure = null;
            var blockedBySession = false;
            try
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repoSvc = scope.ServiceProvider.GetRequiredService<IRepoService>();
                    var result = await repoSvc.MigrateToWorktreeStructureAsync(dialogVm.Result);
                    await RefreshAsync();
                    StatusMessage = result.OriginalRemoved
                        ? $"Migrated to {result.BarePath} + {result.PrimaryWorktreePath} (original removed)"
                        : "Migrated to " + result.BarePath + " + " + result.PrimaryWorktreePath;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "MigrateRepository failed");
                StatusMessage = "Failed: " + ex.Message;
                // For a blocked migration the dialog shows the exception's Reason. Every other
                // failure shows its Message.
                failure = ex is Zensavex.Domain.Exceptions.MigrationBlockedException blocked
                    ? blocked.Reason : ex.Message;
                blockedBySession = ex is Zensavex.Domain.Exceptions.MigrationBlockedException;
            }
            finally
            {
                IsBusy = false;
            }

            if (failure is not null)
            {
                if (blockedBySession)
                {
                    // Only a blocked migration refreshes at this point. If that refresh fails, the
                    // error is logged and swallowed so the dialog below still appears.
                    try { await RefreshAsync(); }
                    catch (Exception ex) { _logger?.LogWarning(ex, "Refreshing after a refused migration failed"); }
                }
                await ShowErrorDialogAsync("Couldn't migrate the repository", failure);
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task DeleteRepositoryAsync(RepositoryNodeViewModel node)
        {
            if (node is null || _scopeFactory is null) return;

            if (await RefuseRepositoryUsedByFolderSessionAsync(node)) return;

            // Only the count of worktrees with live terminals is passed to the confirmation
            // dialog.
            var liveTerminalPaths = node.Worktrees
                .Where(wt => HasLiveTerminal(wt.Path))
                .ToList();

            RepositoryRemoveChoice? choice;
            using (var scope = _scopeFactory.CreateScope())
            {
                var confirm = scope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
                choice = await confirm.ConfirmDeleteRepositoryAsync(
                    node.DisplayName,
                    node.CanonicalPath,
                    node.AgentWorkspaces.Count,
                    liveTerminalPaths.Count);
            }
            // A null choice means the user cancelled, and nothing has been changed yet.
            if (choice is null) return;

            // Record this before deleting, while the node is still the one being compared.
            var wasCurrent = CurrentRepository is not null && CurrentRepository.Id == node.Id;
            // These UI detach steps run after the user confirms but before the service call, so
            // they also happen if the deletion then fails.
            if (AiPanel != null && node.Worktrees.Any(wt =>
                    string.Equals(AiPanel.SelectedWorkspacePath, wt.Path, StringComparison.Ordinal)))
            {
                AiPanel.ShowRepository(null);
            }

            // Let AI surfaces detach their terminals from the sessions that are
            // about to be closed.
            foreach (var wt in node.Worktrees.ToList())
                AiPanel?.NotifyTerminalExited(wt.Path);

            IsBusy = true;
            StatusMessage = choice.DeleteFolder
                ? "Deleting '" + node.DisplayName + "' from disk…"
                : "Removing '" + node.DisplayName + "' from list…";
            string? failure = null;
            try
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repoSvc = scope.ServiceProvider.GetRequiredService<IRepoService>();
                    await repoSvc.DeleteRepositoryAsync(node.Id, choice.DeleteFolder);
                }

                // Clear the current repository before removing its node, so it never points at a
                // node that has already been removed from the tree.
                if (wasCurrent)
                    CurrentRepository = null;

                await RemoveRepositoryNodeAsync(node);

                StatusMessage = choice.DeleteFolder
                    ? "Removed '" + node.DisplayName + "' and deleted its folder."
                    : "Removed '" + node.DisplayName + "' from list.";
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "DeleteRepository failed");
                StatusMessage = "Failed: " + ex.Message;
                failure = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }

            // Dialogs raised outside the try so the IsBusy HUD has already
            // cleared and the message is readable above the modal.
            if (failure is not null)
                await ShowErrorDialogAsync("Couldn't remove the repository", failure);
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task MergeBranchAsync(WorktreeNodeViewModel sourceNode)
        {
            if (sourceNode is null || _scopeFactory is null) return;
            if (CurrentWorktree is null)
            {
                StatusMessage = "Select a workspace before merging.";
                return;
            }

            var sourceRef = sourceNode.BranchName;
            if (string.IsNullOrWhiteSpace(sourceRef))
            {
                StatusMessage = "Source branch has no name (detached HEAD).";
                return;
            }
            // The comparison is ordinal, so names that differ only in case are treated as
            // different branches.
            if (string.Equals(sourceRef, CurrentWorktree.BranchName, StringComparison.Ordinal))
            {
                StatusMessage = "Cannot merge a branch into itself.";
                return;
            }

            if (_dialogService is null) return;
            var dialogVm = new MergeDialogViewModel(
                sourceNode.RepositoryId,
                CurrentWorktree.Id,
                CurrentWorktree.BranchName,
                sourceRef,
                _scopeFactory);
            await dialogVm.LoadAsync();

            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok || dialogVm.Result is null) return;

            // Capture the target's id and path before the operation starts. Then a selection
            // change while it runs can't redirect the merge or the status messages to another
            // worktree.
            var targetWorktreeId = CurrentWorktree.Id;
            var targetWorktreePath = CurrentWorktree.Path;
            await RunGitOperationAsync(targetWorktreeId, targetWorktreePath, async () =>
            {
                // The compiler doesn't carry the field's earlier null check into the lambda, so
                // the null-forgiving operator is needed here.
                using var scope = _scopeFactory!.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.MergeAsync(
                    targetWorktreeId,
                    dialogVm.Result.SourceRef,
                    dialogVm.Result.Mode,
                    dialogVm.Result.Message);
            }, busyStatus: "Merging " + dialogVm.Result.SourceRef + "...",
               successStatus: "Merged " + dialogVm.Result.SourceRef + ".",
               operationLabel: "Merge");
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task RebaseBranchAsync(WorktreeNodeViewModel sourceNode)
        {
            if (sourceNode is null || _scopeFactory is null) return;
            if (CurrentWorktree is null)
            {
                StatusMessage = "Select a workspace before rebasing.";
                return;
            }

            // The clicked node supplies the branch to rebase onto. The worktree that gets rebased
            // is the current one.
            var ontoRef = sourceNode.BranchName;
            if (string.IsNullOrWhiteSpace(ontoRef))
            {
                StatusMessage = "Onto branch has no name (detached HEAD).";
                return;
            }
            if (string.Equals(ontoRef, CurrentWorktree.BranchName, StringComparison.Ordinal))
            {
                StatusMessage = "Cannot rebase a branch onto itself.";
                return;
            }

            if (_dialogService is null) return;
            var dialogVm = new RebaseDialogViewModel(
                sourceNode.RepositoryId,
                CurrentWorktree.Id,
                CurrentWorktree.BranchName,
                ontoRef,
                _scopeFactory);
            await dialogVm.LoadAsync();

            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok || dialogVm.Result is null) return;

            // Same capture as in the merge: the rebase stays bound to the worktree that was
            // current when the dialog closed.
            var targetWorktreeId = CurrentWorktree.Id;
            var targetWorktreePath = CurrentWorktree.Path;
            await RunGitOperationAsync(targetWorktreeId, targetWorktreePath, async () =>
            {
                using var scope = _scopeFactory!.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.RebaseAsync(
                    targetWorktreeId,
                    dialogVm.Result.OntoRef,
                    dialogVm.Result.Options);
            }, busyStatus: "Rebasing onto " + dialogVm.Result.OntoRef + "...",
               successStatus: "Rebased onto " + dialogVm.Result.OntoRef + ".",
               operationLabel: "Rebase");
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task CherryPickFromBranchAsync(WorktreeNodeViewModel sourceNode)
        {
            if (sourceNode is null || _scopeFactory is null) return;
            if (CurrentWorktree is null)
            {
                StatusMessage = "Select a workspace before cherry-picking.";
                return;
            }

            var sourceRef = sourceNode.BranchName;
            if (string.IsNullOrWhiteSpace(sourceRef))
            {
                StatusMessage = "Source branch has no name (detached HEAD).";
                return;
            }
            if (string.Equals(sourceRef, CurrentWorktree.BranchName, StringComparison.Ordinal))
            {
                StatusMessage = "Cannot cherry-pick from the same branch.";
                return;
            }

            if (_dialogService is null) return;
            var dialogVm = new CherryPickDialogViewModel(
                sourceNode.RepositoryId,
                CurrentWorktree.Id,
                CurrentWorktree.BranchName,
                sourceRef,
                _scopeFactory);
            await dialogVm.LoadAsync();

            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok || dialogVm.Result is null) return;

            await RunCherryPickOntoAsync(
                CurrentWorktree.Id,
                CurrentWorktree.Path,
                dialogVm.Result.Shas,
                dialogVm.Result.NoCommit);
        }

        private async System.Threading.Tasks.Task RunCherryPickOntoAsync(
            Guid targetWorktreeId,
            string targetWorktreePath,
            IReadOnlyList<string> shas,
            bool noCommit)
        {
            // An empty list of commits does nothing at all: no busy state and no status message.
            if (_scopeFactory is null || shas.Count == 0) return;
            await RunGitOperationAsync(targetWorktreeId, targetWorktreePath, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.CherryPickAsync(targetWorktreeId, shas, noCommit);
            }, busyStatus: $"Cherry-picking {shas.Count} commit{(shas.Count == 1 ? "" : "s")}…",
               successStatus: $"Cherry-picked {shas.Count} commit{(shas.Count == 1 ? "" : "s")}.",
               operationLabel: "Cherry-pick");
        }

        private async void OnCherryPickRequested(object? sender, CherryPickRequest req)
        {
            // This is an async void event handler. Any exception that escaped it would not reach a
            // caller, so every failure is caught and reported here.
            try
            {
                if (_scopeFactory is null) return;

                // Prefer the worktree whose history the user was looking at; fall
                // back to CurrentWorktree.
                var source = (sender as WorktreeDetailViewModel)?.Node ?? CurrentWorktree;

                // Without target selection, the commit is picked onto the source worktree itself.
                if (!req.ChooseTarget)
                {
                    if (source is null)
                    {
                        StatusMessage = "Select a workspace before cherry-picking.";
                        return;
                    }
                    await RunCherryPickOntoAsync(source.Id, source.Path, new[] { req.Sha }, noCommit: false);
                    return;
                }

                if (_dialogService is null) return;

                // If the source's repository id is not found in the list, fall back to the current
                // repository.
                var sourceRepository = source is null
                    ? CurrentRepository
                    : AllRepositories.FirstOrDefault(r => r.Id == source.RepositoryId)
                        ?? CurrentRepository;
                // With no repository, the picker gets an empty candidate list and only the
                // new-worktree option can lead anywhere.
                var candidates = sourceRepository?.Worktrees?.ToList() ?? new List<WorktreeNodeViewModel>();

                var pickerVm = new CherryPickTargetDialogViewModel(req.Sha, candidates);
                var ok = await _dialogService.ShowDialogAsync<bool>(pickerVm);
                if (!ok || pickerVm.Result is null) return;

                if (pickerVm.Result.OpenNewWorktree)
                {
                    // Cancelling or failing the worktree creation returns null, and then nothing
                    // is cherry-picked.
                    var created = await OpenCreateWorktreeDialogAsync(sourceRepository, presetBranch: null);
                    if (created is not null)
                        await RunCherryPickOntoAsync(created.Id, created.Path, new[] { req.Sha }, noCommit: false);
                    return;
                }

                await RunCherryPickOntoAsync(
                    pickerVm.Result.WorktreeId,
                    pickerVm.Result.WorktreePath,
                    new[] { req.Sha },
                    noCommit: false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "History cherry-pick failed");
                StatusMessage = "Cherry-pick failed: " + ex.Message;
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task RevertCommitsAsync(WorktreeNodeViewModel? worktreeNode)
        {
            // An explicit node takes priority over the current worktree. The same message covers a
            // missing target and a missing scope factory.
            var target = worktreeNode ?? CurrentWorktree;
            if (target is null || _scopeFactory is null)
            {
                StatusMessage = "Select a workspace before reverting.";
                return;
            }
            if (_dialogService is null) return;

            var dialogVm = new RevertDialogViewModel(target.Id, target.BranchName, _scopeFactory);
            await dialogVm.LoadAsync();

            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok || dialogVm.Result is null) return;

            // Capture the target's id and path before the operation, as the merge and rebase do.
            var targetWorktreeId = target.Id;
            var targetWorktreePath = target.Path;
            await RunGitOperationAsync(targetWorktreeId, targetWorktreePath, async () =>
            {
                using var scope = _scopeFactory!.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                await svc.RevertAsync(
                    targetWorktreeId,
                    dialogVm.Result.Shas,
                    dialogVm.Result.NoCommit);
            }, busyStatus: $"Reverting {dialogVm.Result.Shas.Count} commit{(dialogVm.Result.Shas.Count == 1 ? "" : "s")}…",
               successStatus: $"Reverted {dialogVm.Result.Shas.Count} commit{(dialogVm.Result.Shas.Count == 1 ? "" : "s")}.",
               operationLabel: "Revert");
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task RenameBranchAsync(WorktreeNodeViewModel? node)
        {
            if (node is null || _scopeFactory is null) return;
            if (string.IsNullOrWhiteSpace(node.BranchName))
            {
                StatusMessage = "This workspace has no branch to rename (detached HEAD).";
                return;
            }

            // The primary worktree's branch is never renamed through this command.
            if (node.IsPrimary)
            {
                StatusMessage = "Cannot rename the primary branch from here.";
                return;
            }

            if (_dialogService is null) return;

            var oldName = node.BranchName;
            var dialogVm = new RenameBranchDialogViewModel(oldName);
            var ok = await _dialogService.ShowDialogAsync<bool>(dialogVm);
            if (!ok) return;

            // The name is trimmed first. A name that matches the old one after trimming ends the
            // command without any status change.
            var newName = dialogVm.NewName.Trim();
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return;

            IsBusy = true;
            StatusMessage = $"Renaming '{oldName}' → '{newName}'…";
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var wtSvc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await wtSvc.RenameBranchAsync(node.Id, newName);
                StatusMessage = "Renamed branch to '" + newName + "'.";
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Branch rename failed");
                StatusMessage = "Rename failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
