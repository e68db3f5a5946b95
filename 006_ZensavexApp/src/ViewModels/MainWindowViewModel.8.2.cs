using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private async Task RecoverInterruptedApplyAsync(
            FolderSessionNodeViewModel session,
            FolderSessionRecoveryAction action)
        {
            var rollBack = action == FolderSessionRecoveryAction.RollBack;
            var title = rollBack ? "Couldn't roll back" : "Couldn't finish applying";
            var folder = FolderNameOf(session);

            var analysis = await AnalyzeInterruptedApplyAsync(session, title);
            if (analysis is null) return;

            // Only ask for confirmation when the apply touched files or the analysis found a
            // problem; an apply that wrote nothing goes straight to recovery with no prompt.
            if (analysis.WroteAnything || analysis.Problem is not null)
            {
                // A problem with the matching Can flag still set lets the action proceed; the
                // problem text is shown only when the action is not possible.
                var doable = rollBack ? analysis.CanRollBack : analysis.CanFinish;
                if (!doable)
                {
                    await ShowErrorDialogAsync(
                        rollBack ? "Can't roll back" : "Can't finish applying",
                        analysis.Problem ?? (rollBack
                            ? $"Zensavex can't put back the files in {folder} from the backups it kept. Nothing was changed."
                            : $"Some files in {folder} changed after Zensavex stopped, so it can't finish applying. Roll back instead, or mark it as fixed."));
                    return;
                }

                var prompt = new FolderRecoveryActionPrompt(
                    Action: action,
                    ItemName: session.DisplayName,
                    FolderName: folder,
                    ChangesDone: rollBack ? analysis.ChangesUndone : analysis.ChangesDone,
                    ChangesTotal: analysis.ChangesTotal,
                    UnknownPaths: analysis.UnknownPaths);

                using var scope = _scopeFactory.CreateScope();
                var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
                // Without a confirm dialog service the action is dropped rather than run
                // unconfirmed.
                if (confirm is null) return;
                if (!await confirm.ConfirmFolderRecoveryActionAsync(prompt)) return;
            }

            IsBusy = true;
            LooseApplyResult? result = null;
            try
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var apply = scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>();
                    result = rollBack
                        ? await apply.RollBackInterruptedAsync(session.Id)
                        : await apply.ResumeInterruptedAsync(session.Id);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Recovering the unfinished apply of folder session {SessionId} failed",
                        session.Id);
                    await ShowErrorDialogAsync(title, ex.Message);
                    return;
                }
            }
            finally
            {
                IsBusy = false;
                // Runs even when the recovery threw, so the card reflects whatever state the store
                // ended in after a partial attempt.
                await RefreshAfterFolderSessionChangeAsync(session.Id);
            }

            // result is non-null here: every path that leaves the inner try without assigning it
            // returns early.
            switch (result.Outcome)
            {
                case LooseApplyOutcome.Succeeded:
                    Toasts.Show("Finished applying files to " + folder);
                    break;
                // A roll back the user asked for is a success; the same outcome when finishing
                // means the service undid the apply instead, so it is reported as an error.
                case LooseApplyOutcome.RolledBack when rollBack:
                    Toasts.Show("Put the files in " + folder + " back as they were");
                    break;
                case LooseApplyOutcome.RolledBack:
                    await ShowErrorDialogAsync(title,
                        result.FailureMessage is { Length: > 0 }
                            ? result.FailureMessage
                            : folder + " is as it was before the apply: Zensavex put back every file it had changed.");
                    break;
                // Unchanged prefers the service's message, which may be empty; only null falls
                // back to the default text.
                case LooseApplyOutcome.Unchanged:
                    Toasts.Show(result.FailureMessage ?? "Nothing in " + folder + " was changed", null, null, null);
                    break;
                case LooseApplyOutcome.Failed:
                    // Failed leaves the session listed, so both messages point the user back to
                    // its card.
                    await ShowErrorDialogAsync(title,
                        result.FailureMessage is { Length: > 0 }
                            ? result.FailureMessage + " The session's card is still on its page."
                            : folder + " may still be partly updated; backups are kept, and the session's card is still on its page.");
                    break;
            }
        }

        private async Task ShowFolderSessionBackupsAsync(FolderSessionNodeViewModel session)
        {
            var analysis = await AnalyzeInterruptedApplyAsync(session, "Couldn't show the backups");
            if (analysis is null) return;

            if (!analysis.WroteAnything && analysis.Problem is null)
            {
                await ShowErrorDialogAsync("No backups",
                    $"Zensavex stopped before it wrote anything to {FolderNameOf(session)}, so it kept no backups.");
                return;
            }

            var recoveryFolder = analysis.RecoveryFolder;
            // Something was written but nothing replaced or deleted, so there is no backup folder
            // to open.
            if (recoveryFolder is null or { Length: 0 })
            {
                await ShowErrorDialogAsync("No backups",
                    $"The unfinished apply to {FolderNameOf(session)} replaced or deleted nothing, so Zensavex kept no backups.");
                return;
            }

            await OpenFolderSessionFolderAsync(session, recoveryFolder);
        }

        private async Task OpenFolderSessionFolderAsync(FolderSessionNodeViewModel session, string path)
        {
            // Without an opener the request is silently ignored.
            if (_filesystemOpener is null) return;

            try
            {
                await _filesystemOpener.OpenFolderAsync(path);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Showing a folder of folder session {SessionId} failed", session.Id);
                await ShowErrorDialogAsync("Couldn't open the folder", ex.Message);
            }
        }

        private async Task MarkFolderSessionRecoveredAsync(FolderSessionNodeViewModel session)
        {
            var folder = FolderNameOf(session);

            // The confirm scope is disposed before the service call, which runs in its own scope.
            using (var scope = _scopeFactory.CreateScope())
            {
                var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
                if (confirm is null) return;

                var prompt = new FolderRecoveryActionPrompt(
                    Action: FolderSessionRecoveryAction.MarkAsFixed,
                    ItemName: session.DisplayName,
                    FolderName: folder,
                    ChangesDone: 0,
                    ChangesTotal: 0);
                if (!await confirm.ConfirmFolderRecoveryActionAsync(prompt)) return;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var recovery = scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>();
                await recovery.MarkRecoveredAsync(session.Id);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Marking folder session {SessionId} as recovered failed", session.Id);
                await ShowErrorDialogAsync("Couldn't mark it as fixed", ex.Message);
                return;
            }
            finally
            {
                // Refreshes on both success and failure; on failure the return in catch still runs
                // this first, before leaving.
                await RefreshAfterFolderSessionChangeAsync(session.Id);
            }

            // Reached only when marking succeeded.
            Toasts.Show(session.DisplayName + " is back in review");
        }

        private async Task ForgetFolderSessionAsync(FolderSessionNodeViewModel session)
        {
            var sessionFolder = SessionFolderOf(session);

            using (var scope = _scopeFactory.CreateScope())
            {
                var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
                if (confirm is null) return;

                var prompt = new FolderRecoveryActionPrompt(
                    Action: FolderSessionRecoveryAction.Forget,
                    ItemName: session.DisplayName,
                    FolderName: FolderNameOf(session),
                    ChangesDone: 0,
                    ChangesTotal: 0,
                    SessionFolder: sessionFolder);
                if (!await confirm.ConfirmFolderRecoveryActionAsync(prompt)) return;
            }

            FolderSessionForgetResult result;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var sessions = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
                result = await sessions.ForgetAsync(session.Id);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Forgetting folder session {SessionId} failed", session.Id);
                await ShowErrorDialogAsync("Couldn't forget the session", ex.Message);
                // Refresh even on failure, since the forget may have partly run before it threw.
                await RefreshAfterFolderSessionChangeAsync(session.Id);
                return;
            }

            // Agent state for the session is cleared only after the store confirms the forget.
            ForgetDeletedFolderSessionAgentState(session);
            await RefreshAfterFolderSessionChangeAsync(session.Id);

            // Kept paths are counted as workspaces: 0 gives the short text, 1 gives "1 workspace",
            // 3 gives "3 workspaces".
            var kept = result.KeptPaths.Count;
            Toasts.Show(kept == 0
                ? $"Forgot {session.DisplayName}; its files stay on disk"
                : $"Forgot {session.DisplayName}; its files and {(kept == 1 ? "1 workspace" : $"{kept} workspaces")} stay on disk");
        }

        private async Task RetryFolderSessionCleanupAsync(FolderSessionNodeViewModel session)
        {
            // The card shows as being removed while the retry runs; both the failure and success
            // paths end that state before anything else.
            BeginRemovingHere(session);

            FolderSessionDiscardResult result;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var recovery = scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>();
                result = await recovery.RetryCleanupAsync(session.Id);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Retrying the cleanup of folder session {SessionId} failed", session.Id);
                EndRemovingHere(session);
                await ShowErrorDialogAsync("Couldn't remove the session", ex.Message);
                await RefreshAfterFolderSessionChangeAsync(session.Id);
                return;
            }

            EndRemovingHere(session);
            await AfterFolderSessionDiscardedAsync(session, result);
        }

        /// <summary>
        /// Picks the sessions the startup check found still owing a recovery decision,
        /// those owing an apply recovery first, and builds the offer for the first one's
        /// folder. Returns null when there is nothing to offer.
        /// </summary>
        private FolderRecoveryStartupOffer? BuildFolderRecoveryOffer(FolderSessionStartupReport report)
        {
            // Items without a session id are dropped and duplicates collapse, so a session listed
            // twice is offered once. Sessions whose card is gone or that no longer need recovery
            // are skipped.
            var owing = report.NeedsAttention
                .Select(i => i.SessionId)
                .OfType<Guid>()
                .Distinct()
                .Select(id => FindFolderSessionById(id))
                .OfType<FolderSessionNodeViewModel>()
                .Where(s => s.NeedsRecovery)
                .OrderBy(s => s.OwesApplyRecovery ? 0 : 1)
                .ToList();
            if (owing.Count == 0) return null;

            var first = owing[0];
            // A card not yet linked to its folder node falls back to a lookup by folder id; with
            // neither, nothing is offered.
            var folder = first.Folder ?? AllFolders.FirstOrDefault(f => f.Id == first.FolderId);
            if (folder is null) return null;

            var names = owing
                .Select(s => s.Folder is { } other && other.Id != folder.Id
                    ? s.DisplayName + " · " + other.DisplayName
                    : s.DisplayName)
                .ToList();

            return new FolderRecoveryStartupOffer(
                new FolderRecoveryOffer(folder.DisplayName, names, first.RecoveryKind),
                folder.Id,
                first.Id);
        }

        /// <summary>
        /// Offers, at startup, to work through what the folders carry over from the last
        /// run. Accepting opens the folder's page on the session that owes the work.
        /// </summary>
        private async Task OfferFolderRecoveryAsync(FolderRecoveryStartupOffer offer)
        {
            // Off the synchronous startup pass.
            await Task.Yield();
            if (_scopeFactory is null || _dialogService is null) return;

            try
            {
                // The offer is skipped rather than queued when there is no window to own the
                // dialog or another modal, a break or the type-and-enter step is showing.
                if (!_dialogService.HasOwner || _dialogService.IsModalOpen) return;
                if (Health.IsBreakActive || Onboarding.IsTypeAndEnterOpen) return;

                using var scope = _scopeFactory.CreateScope();
                var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
                if (confirm is null) return;
                if (!await confirm.ConfirmOpenFolderRecoveryAsync(offer.Prompt)) return;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Offering to recover folder sessions failed");
                return;
            }

            // The folder is looked up again because it may have disappeared while the dialog was
            // open.
            var folder = AllFolders.FirstOrDefault(f => f.Id == offer.FolderId);
            if (folder is null) return;

            // Open the page and land it on the item with the unfinished business.
            ShowFolderPage();
            SelectFolderCore(folder);
            ShowFolderPageFor(folder, FindFolderSessionById(offer.SessionId));
            UpdateSidebarHighlights();
        }

        public bool IsFolderPageSelected
        {
            get => SelectedActivityTab == ActivityTab.FolderPage;
            set
            {
                // Setting false is ignored; leaving the page happens by selecting another tab.
                if (value)
                {
                    SelectedActivityTab = ActivityTab.FolderPage;
                }
            }
        }

        /// <summary>Shows the per-folder page in the main area.</summary>
        private void ShowFolderPage()
        {
            SelectedActivityTab = ActivityTab.FolderPage;
        }

        /// <summary>
        /// Runs the startup check of the folder sessions and remembers which sessions
        /// ended with the last run and which still have cleanup pending. Returns
        /// <see cref="FolderSessionStartupReport.Empty"/> when it cannot run.
        /// </summary>
        private async Task<FolderSessionStartupReport> ReconcileFolderSessionsAsync()
        {
            if (_scopeFactory is null) return FolderSessionStartupReport.Empty;

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var recovery = scope.ServiceProvider.GetService<IFolderSessionRecoveryService>();
                if (recovery is null) return FolderSessionStartupReport.Empty;

                var report = await recovery.ReconcileAtStartupAsync();

                // Sessions whose agent ended along with the last run.
                foreach (var item in report.AgentsEndedWithZensavex)
                {
                    // Consumed once by ReconcileFolderSessionNodes, which removes each id as it
                    // marks the card.
                    if (item.SessionId is { } id) _folderSessionsStoppedWithZensavex.Add(id);
                }

                // Sessions with a discard or preparation rollback still pending show as being removed.
                foreach (var item in report.PendingCleanups.Concat(report.PendingPreparationRollback))
                {
                    // Marked before the cards are built so they come up showing removal;
                    // ResumeFolderSessionWorkAsync clears these marks.
                    if (item.SessionId is { } id) _folderSessionsRemovingHere.Add(id);
                }

                return report;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "The startup check of folder sessions failed");
                return FolderSessionStartupReport.Empty;
            }
        }

        /// <summary>
        /// Finishes the work the last run left pending: cleanups and preparation
        /// rollbacks. Runs in the background; the page reloads once it is done.
        /// </summary>
        private async Task ResumeFolderSessionWorkAsync(FolderSessionStartupReport report)
        {
            if (_scopeFactory is null || !report.HasPendingWork) return;

            try
            {
                // Copied to a local so the background lambda captures the factory, not this view
                // model's field.
                var scopes = _scopeFactory;
                try
                {
                    // The pending work runs on the thread pool, so only the scope and service live
                    // inside the lambda; the removing marks are touched back on the caller's
                    // context.
                    await Task.Run(async () =>
                    {
                        using var scope = scopes.CreateScope();
                        var recovery = scope.ServiceProvider.GetService<IFolderSessionRecoveryService>();
                        if (recovery is not null)
                            await recovery.ResumePendingWorkAsync(report);
                    });
                }
                finally
                {
                    // Marks clear even when the work threw, so cards never stay stuck as being
                    // removed; the refresh after is skipped in that case.
                    foreach (var item in report.PendingCleanups.Concat(report.PendingPreparationRollback))
                    {
                        if (item.SessionId is { } id) _folderSessionsRemovingHere.Remove(id);
                    }
                }

                await RefreshAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Finishing folder-session work left from the last run failed");
            }
        }

        /// <summary>
        /// Reloads the browser when folder sessions change outside the page's own
        /// commands. Skipped while the window is busy.
        /// </summary>
        private void OnFolderSessionsChanged(object? sender, EventArgs e)
        {
            // The event may come from any thread; the refresh is posted to the UI thread, and
            // posted async work has its exceptions caught here since nothing awaits it.
            Dispatcher.UIThread.Post(async () =>
            {
                // Checked when the post runs, not when the event fired; a busy command refreshes
                // on its own when it ends.
                if (IsBusy) return;

                try
                {
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Refreshing after a folder-session change failed");
                }
            });
        }

        /// <summary>
        /// Lists the folders and reconciles the folder cards with them. If listing
        /// fails, the sidebar keeps the cards it shows.
        /// </summary>
        private async Task ReconcileFolderNodesAsync(IServiceScope scope)
        {
            var folders = scope.ServiceProvider.GetService<IFolderService>();
            if (folders is null) return;

            IReadOnlyList<FolderSummary> listed;
            try
            {
                listed = await folders.ListAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Listing the folders failed; the sidebar keeps the ones it shows");
                return;
            }

            ReconcileFolderNodes(listed);
        }

        /// <summary>
        /// Keeps or creates a card for every folder and its sessions, shows them in that
        /// order, and removes the ones the list no longer holds — the store is the
        /// authority on which cards exist.
        /// </summary>
        private void ReconcileFolderNodes(IReadOnlyList<FolderSummary> listed)
        {
            // Throws on duplicate folder ids in AllFolders, so the collection must hold each id
            // once.
            var existingFolders = AllFolders.ToDictionary(f => f.Id);
            var desired = new List<FolderNodeViewModel>(listed.Count);

            // Folders are shown by name ignoring case; sessions keep the store's order.
            foreach (var folder in listed.OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                if (!existingFolders.TryGetValue(folder.Id, out var node))
                {
                    node = new FolderNodeViewModel(folder);
                }
                else
                {
                    node.Apply(folder);
                }

                ReconcileFolderSessionNodes(node, folder.Sessions);
                desired.Add(node);
            }

            // Remove cards the folder list no longer holds, sessions first.
            var desiredIds = desired.Select(f => f.Id).ToHashSet();
            // Sessions of a vanished folder are dropped one by one so each passes its activity to
            // the folder and clears its agent status before the folder card goes.
            foreach (var stale in AllFolders.Where(f => !desiredIds.Contains(f.Id)).ToList())
            {
                foreach (var staleSession in stale.Sessions.ToList())
                {
                    DropFolderSessionNode(stale, staleSession);
                }
            }

            NodeReconciler.ReconcileById(AllFolders, desired, f => f.Id);
        }

        /// <summary>
        /// Keeps or creates a session card for every session the folder holds, removes the
        /// ones the folder no longer lists (the store is the authority on which exist),
        /// and shows them in the order it gave.
        /// </summary>
        private void ReconcileFolderSessionNodes(
            FolderNodeViewModel folder,
            IReadOnlyList<FolderSessionSummary> sessions)
        {
            var listedIds = sessions.Select(s => s.Id).ToHashSet();

            // Remove sessions the folder list no longer holds.
            foreach (var stale in folder.Sessions.Where(s => !listedIds.Contains(s.Id)).ToList())
            {
                DropFolderSessionNode(folder, stale);
            }

            // Built after stale sessions are removed, so only surviving cards are reused.
            var existing = folder.Sessions.ToDictionary(s => s.Id);
            var desired = new List<FolderSessionNodeViewModel>(sessions.Count);

            foreach (var session in sessions)
            {
                if (!existing.TryGetValue(session.Id, out var node))
                {
                    node = new FolderSessionNodeViewModel(session);
                }
                else
                {
                    node.Apply(session);
                }

                // Set on every pass so a session moved between folders points at its current
                // folder.
                node.Folder = folder;
                node.IsRemovingHere = _folderSessionsRemovingHere.Contains(session.Id);

                // A running session whose agent ended along with the last run.
                if (_folderSessionsStoppedWithZensavex.Remove(session.Id)
                    && session.State == FolderSessionState.Running)
                {
                    node.AgentStoppedWithZensavex = true;
                }

                desired.Add(node);
            }

            NodeReconciler.ReconcileById(folder.Sessions, desired, s => s.Id);
            folder.RaiseSessionsDerived();
        }

        /// <summary>Removes a session card from a folder.</summary>
        private void DropFolderSessionNode(FolderNodeViewModel folder, FolderSessionNodeViewModel session)
        {
            // The folder keeps the session's last activity time after the card is gone.
            folder.BumpPersistedAgentActivity(session.LastActivityAt);
            session.ClearAgentStatus();
            folder.Sessions.Remove(session);
        }
    }
}
