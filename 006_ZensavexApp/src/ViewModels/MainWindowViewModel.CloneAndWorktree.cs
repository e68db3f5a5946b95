/*
 * Partial view-model that runs the clone, create-worktree and cherry-pick commands. Each command
 * returns early when a needed service is missing, shows a dialog view-model, and acts only when
 * the dialog returns true and its Result is set. Clone and worktree creation set IsBusy and
 * StatusMessage, resolve the application service from a new DI scope, then reload data through
 * RefreshAsync. Cherry-pick checks the source branch against CurrentWorktree and passes the chosen
 * commits to RunCherryPickOntoAsync.
 */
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


        /// <summary>
        /// Searches AllRepositories, which RefreshAsync reloads, so a repository added since the
        /// last refresh is not found. An unknown id leaves the current selection as it is.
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
            // The URL goes through Sanitize before it is shown or logged. Only CloneFailureText
            // gets the raw URL.
            StatusMessage = "Cloning " + Domain.ValueObjects.GitUrlSecurity.Sanitize(vm.Result.Url) + "...";
            try
            {
                CloneRepositoryResult result;
                // The scope and its repo service are disposed once the clone call finishes, before
                // RefreshAsync runs.
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repoSvc = scope.ServiceProvider.GetRequiredService<IRepoService>();
                    result = await repoSvc.CloneRepositoryAsync(vm.Result);
                }
                await RefreshAsync();
                // Selection has to come after RefreshAsync, because the cloned repository only
                // appears in AllRepositories once the list is reloaded.
                SelectRepositoryById(result.RepositoryId);
                StatusMessage = "Cloned " + vm.Result.Name;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Clone failed for {Url}", Domain.ValueObjects.GitUrlSecurity.Sanitize(vm.Result.Url));
                var message = Zensavex.Application.Services.CodeHosts.CloneFailureText.For(ex, vm.Result.Url);
                StatusMessage = "Clone failed: " + message;
                // IsBusy is cleared before the error dialog is awaited, so the busy state is not
                // kept while the dialog is open. The finally block sets it to false again, which
                // has no further effect.
                IsBusy = false;
                await ShowErrorDialogAsync("Clone failed", message);
            }
            finally
            {
                IsBusy = false;
            }
        }


        [RelayCommand]
        private System.Threading.Tasks.Task CreateWorktreeAsync(RepositoryNodeViewModel node)
            => OpenCreateWorktreeDialogAsync(node, presetBranch: null);


        /// <summary>
        /// Returns the created worktree, or null when a service is missing, the dialog is cancelled
        /// or creation throws. A non-blank presetBranch opens the dialog with that existing branch
        /// selected.
        /// </summary>
        private async System.Threading.Tasks.Task<WorktreeListItem?> OpenCreateWorktreeDialogAsync(RepositoryNodeViewModel? node, string? presetBranch)
        {
            if (node is null || _scopeFactory is null || _dialogService is null) return null;

            var dialogVm = new CreateWorktreeDialogViewModel(node.Id, _scopeFactory);
            // Branches must be loaded first, so the Contains check below sees the real list.
            await dialogVm.LoadBranchesAsync();

            if (!string.IsNullOrWhiteSpace(presetBranch))
            {
                dialogVm.CreateNewBranch = false;
                if (dialogVm.AvailableBranches.Contains(presetBranch))
                    dialogVm.SelectedExistingBranch = presetBranch;
                else
                {
                    // A preset branch missing from the loaded list is added at index 0, so the
                    // selection has a matching entry. For example, a missing "feature/x" becomes
                    // the first item.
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
                // Unlike a clone failure, this one is reported only in the status bar, with no
                // error dialog.
                StatusMessage = "Failed: " + ex.Message;
                return null;
            }
            finally
            {
                IsBusy = false;
            }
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
            // The comparison is ordinal, so it is case-sensitive: "Main" and "main" count as
            // different branches.
            if (string.Equals(sourceRef, CurrentWorktree.BranchName, StringComparison.Ordinal))
            {
                StatusMessage = "Cannot cherry-pick from the same branch.";
                return;
            }

            // This check comes after the branch checks, so their status messages still appear when
            // no dialog service is available.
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

            // The target is the current worktree's id and path. The commit SHAs and the NoCommit
            // flag come from the dialog result.
            await RunCherryPickOntoAsync(
                CurrentWorktree.Id,
                CurrentWorktree.Path,
                dialogVm.Result.Shas,
                dialogVm.Result.NoCommit);
        }

    }
}
