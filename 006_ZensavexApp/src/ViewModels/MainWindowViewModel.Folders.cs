using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {


        /// <summary>
        /// Opens the file manager at the folder's canonical path. A failure is reported
        /// in the status message and a toast.
        /// </summary>
        [RelayCommand]
        private async Task OpenFolderInFinderAsync(FolderNodeViewModel node)
        {
            if (_filesystemOpener is null) return;
            // A null node gives a null path, and the method then returns without opening anything.
            var path = node?.CanonicalPath;
            // An empty path has nothing to open.
            if (path is null or "") return;
            try
            {
                await _filesystemOpener.OpenFolderAsync(path);
            }
            catch (Exception ex)
            {
                // This catch block is reached only after the path check, so node was non-null when
                // the path was read.
                _logger?.LogWarning(ex, "Failed to open the file manager at folder {FolderId}", node!.Id);
                StatusMessage = "Failed to open file manager: " + ex.Message;
                Toasts.Show("Couldn't open the folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a terminal at the folder's canonical path. Same failure handling as
        /// <see cref="OpenFolderInFinderCommand"/>.
        /// </summary>
        [RelayCommand]
        private async Task OpenFolderInTerminalAsync(FolderNodeViewModel node)
        {
            if (_terminalLauncher is null) return;
            var path = node?.CanonicalPath;
            if (path is null or "") return; // see OpenFolderInFinderAsync
            try
            {
                await _terminalLauncher.LaunchAsync(path);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to open a terminal at folder {FolderId}", node!.Id);
                StatusMessage = "Failed to open terminal: " + ex.Message;
                Toasts.Show("Couldn't open a terminal: " + ex.Message);
            }
        }

        /// <summary>
        /// Launches the external editor at the folder's canonical path.
        /// </summary>
        [RelayCommand]
        private async Task OpenFolderInEditorAsync(FolderNodeViewModel node)
        {
            if (_externalEditorLauncher is null) return;
            var path = node?.CanonicalPath;
            if (path is null or "") return; // see OpenFolderInFinderAsync
            try
            {
                await _externalEditorLauncher.LaunchAsync(path);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to open the external editor at folder {FolderId}", node!.Id);
                StatusMessage = "Failed to open external editor: " + ex.Message;
                Toasts.Show("Couldn't open the editor: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes a folder after confirmation, then drops its node and shows a toast.
        /// Folders that still have sessions are refused with a dialog. When the removed
        /// folder's page was showing, navigation moves to the inbox.
        /// </summary>
        [RelayCommand]
        private async Task RemoveFolderAsync(FolderNodeViewModel? folder)
        {
            if (folder is null || _scopeFactory is null) return;
            // Removal is refused while any session remains; the message uses "1 session" for one
            // and, for example, "3 sessions" for three.
            if (folder.Sessions.Count > 0)
            {
                await ShowErrorDialogAsync("Discard its sessions first",
                    folder.DisplayName + " has "
                    + (folder.Sessions.Count == 1 ? "1 session" : $"{folder.Sessions.Count} sessions")
                    + ". Discard them on the folder's page; then remove the folder.");
                return;
            }
            using (var scope = _scopeFactory.CreateScope())
            {
                var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
                // With no confirmation service the removal is skipped rather than done without
                // asking.
                if (confirm is null) return;
                if (!await confirm.ConfirmRemoveFolderAsync(folder.DisplayName, folder.CanonicalPath)) return;
            }
            try
            {
#pragma warning disable CA2007
                // A second scope, separate from the confirmation scope, which is disposed before
                // the removal starts.
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IFolderService>()
                    .RemoveFolderAsync(folder.Id);
#pragma warning restore CA2007
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Removing folder {FolderId} failed", folder.Id);
                await ShowErrorDialogAsync("Couldn't remove the folder", ex.Message);
                return;
            }
            // Read before RemoveFolderNodeAsync drops the node, so it still reflects whether this
            // folder's page was the one showing; reading it afterwards could miss that.
            var pageWasShown = IsFolderPageSelected && ReferenceEquals(FolderPage.Node, folder);
            await RemoveFolderNodeAsync(folder);
            if (pageWasShown)
            {
                // Only when this folder was showing — removing any other folder
                // leaves the user's navigation where it is.
                SelectedActivityTab = ActivityTab.Inbox;
            }
            Toasts.Show("Folder removed: " + folder.DisplayName);
        }

        /// <summary>
        /// Adds a picked local path. The folder service classifies it; without that
        /// service the path is added as a repository. Depending on the verdict the path
        /// is added as a repository or as a folder, an already tracked folder is opened,
        /// or, for a folder inside a repository, the user is asked what to add.
        /// </summary>
        internal async Task AddLocalPathAsync(string? picked)
        {
            if (_scopeFactory is null) return;
            FolderRootClassification? verdict;
            try
            {
#pragma warning disable CA2007
                using var scope = _scopeFactory.CreateScope();
                var folderService = scope.ServiceProvider.GetService<IFolderService>();
                if (folderService is null)
                {
                    // With no folder service the path is added as a repository without
                    // classification; the return also skips the switch, where verdict would
                    // otherwise be unassigned.
                    await AddLocalRepositoryByPathAsync(picked);
                    return;
                }
                verdict = await folderService.ClassifyAsync(picked);
#pragma warning restore CA2007
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Classifying a picked folder failed");
                await ShowErrorDialogAsync("Couldn't add the folder", ex.Message);
                return;
            }
            switch (verdict.Kind)
            {
                // A repository root and an already tracked repository both go through the
                // repository path, which handles either case.
                case FolderRootKind.RepositoryRoot:
                    await AddLocalRepositoryByPathAsync(picked);
                    break;
                case FolderRootKind.PlainFolder:
                    // allowInsideRepository stays false because the service classified the path as
                    // a plain folder; only the explicit choice in AddInsideRepositoryAsync passes
                    // true.
                    await AddFolderAsync(verdict.CanonicalPath!, allowInsideRepository: false);
                    break;
                case FolderRootKind.AlreadyAdded:
                    await OpenAddedFolderAsync(verdict.ExistingFolderId);
                    break;
                case FolderRootKind.InsideRepository:
                    await AddInsideRepositoryAsync(verdict);
                    break;
                // Any kind not listed above ends here; when the verdict carries no rejection, the
                // AddConsentMismatch message is used.
                default: // Rejected: the service's message, or the one for its rejection.
                    await ShowErrorDialogAsync("Couldn't add the folder",
                        verdict.Message ?? FolderRejectedException.MessageFor(verdict.Rejection ?? FolderRejection.AddConsentMismatch));
                    break;
            }
        }


        /// <summary>
        /// Registers a folder via IFolderService.AddFolderAsync, refreshes and lands on
        /// its page. A failure is reported in the status message and a dialog.
        /// </summary>
        private async Task AddFolderAsync(string canonicalPath, bool allowInsideRepository)
        {
            if (_scopeFactory is null) return;
            IsBusy = true;
            StatusMessage = "Adding the folder…";
            try
            {
                FolderSummary added;
#pragma warning disable CA2007
                using (var scope = _scopeFactory.CreateScope())
                {
                    added = await scope.ServiceProvider.GetRequiredService<IFolderService>()
                        .AddFolderAsync(canonicalPath, allowInsideRepository);
                }
#pragma warning restore CA2007
                // Refreshing first makes the new folder present in the lists, so that
                // SelectFolderById can find it.
                await RefreshAsync();
                SelectFolderById(added.Id);
                StatusMessage = "Added " + added.DisplayName;
                Toasts.Show("Folder added: " + added.DisplayName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Adding a folder failed");
                StatusMessage = "Failed: " + ex.Message;
                // IsBusy is cleared here, before the dialog is awaited, so the window is not left
                // busy while the error dialog is open; finally clears it again on every path.
                IsBusy = false;
                await ShowErrorDialogAsync("Couldn't add the folder", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Lands on an already tracked folder's page, refreshing first when the folder
        /// isn't listed yet.
        /// </summary>
        private async Task OpenAddedFolderAsync(Guid? folderId)
        {
            // A null id lands nowhere.
            if (folderId is not { } id) return;
            // Refreshes only when the id is missing, which avoids a reload when the folder is
            // already listed.
            if (AllFolders.All(f => f.Id != id))
                await RefreshAsync();
            SelectFolderById(id);
        }
    }
}
