using Zensavex.App;
using Zensavex.App.Services;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Avalonia.Threading;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using VDomain = Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

public
    partial class MainWindowViewModel
{
    // --- Folder session startup ---

    /// <summary>Which folder still has something for the user to decide about after the check
    /// on a new launch, so that one question waits until the app is up instead of shouting from
    /// behind the splash. Null when there is nothing to ask.</summary>
    private FolderRecoveryStartupOffer? BuildFolderRecoveryOffer(FolderSessionStartupReport report)
    {
        if (!IsolatedFolderSessions)
        {
            // Without the switch a leftover folder session has no surface of its own: its
            // agent would be adoptable but the user could not see it or choose the other
            // answer. Nothing hidden should ask a question, so this offer holds until the
            // switch is on again.
            return null;
        }

        // Ids are deduplicated and items without a session id are dropped. Only rows that are
        // already listed in the sidebar and still report NeedsRecovery count. OrderBy is stable,
        // so sessions owing the same kind keep the report's order.
        List<FolderSessionNodeViewModel> sessions = report.NeedsAttention
            .Select(i => i.SessionId)
            .OfType<Guid>()
            .Distinct()
            .Select(id => FindFolderSessionById(id))
            .OfType<FolderSessionNodeViewModel>()
            .Where(s => s.NeedsRecovery)

            // Work that never produced an answer is the one people miss most, so it leads
            // when a folder owes more than one kind.
            .OrderBy(s => s.OwesApplyRecovery ? 0 : 1)
            .ToList();
        if (sessions.Count == 0)
        {
            return null;
        }

        // The first row after ordering decides the folder and the recovery kind the prompt names.
        // For example, if the report lists A (other kind) and then B (owes apply), B leads and its
        // folder is the one offered.
        FolderSessionNodeViewModel session = sessions[0];
        // Folder can be unset on a row, so fall back to looking it up by FolderId. If neither
        // finds it, nothing is offered.
        FolderNodeViewModel? folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        if (folder is null)
        {
            return null;
        }

        // A session from another folder carries that folder's name, as in "fix-login · api". Rows
        // of the leading folder, and rows whose Folder is not yet set, show the bare session name.
        List<string> names = sessions
            .Select(s => s.Folder is { } f && f.Id != folder.Id ? $"{s.DisplayName} · {f.DisplayName}" : s.DisplayName)
            .ToList();

        return new FolderRecoveryStartupOffer(
            new FolderRecoveryOffer(folder.DisplayName, names, session.RecoveryKind),
            folder.Id,
            session.Id);
    }

    private async Task OfferFolderRecoveryAsync(FolderRecoveryStartupOffer offer)
    {
        // The prompt must wait until the splash is already gone.
        await Task.Yield();

        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            // The window and its dialog awaiter arrive one post later than the ViewModel, so
            // ask for it only once that post has run - otherwise a window that is already
            // there is mistaken for one that has not been created yet.
            IDialogService? dialogs = _dialogService;
            // When the window is not ready or another modal is open, the offer is simply dropped;
            // nothing here asks again.
            if (dialogs is not { HasOwner: true, IsModalOpen: false })
            {
                return;
            }

            // A break or the first-run card still covers the window, so a new dialog here
            // would be hidden behind it.
            if (Health.IsBreakActive ||
                Onboarding.IsTypeAndEnterOpen)
            {
                return;
            }

            using IServiceScope scope = _scopeFactory.CreateScope();
            IConfirmDialogService? confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (confirm is null)
            {
                return;
            }

            if (!await confirm.ConfirmOpenFolderRecoveryAsync(offer.Prompt))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Offering to recover folder sessions failed");
            return;
        }

        // Lookup by id again after the dialog, because a refresh while it was open may have
        // replaced or removed the node. If the folder is gone, accepting does nothing.
        FolderNodeViewModel? folder = AllFolders.FirstOrDefault(f => f.Id == offer.FolderId);
        if (folder is null)
        {
            return;
        }

        // The page is selected first, then the folder (which clears every workspace highlight),
        // then the page is focused on the session. That session is null if its row has gone.
        // Highlights are recomputed last so they reflect all of this.
        ShowFolderPage();
        SelectFolderCore(folder);
        ShowFolderPageFor(folder, FindFolderSessionById(offer.SessionId));
        UpdateSidebarHighlights();
    }


    // ------------------------------------------------------------------
    // Folder sessions
    // ------------------------------------------------------------------

    /// <summary>
    /// Looks back at folder sessions at startup and records which ones ended with Zensavex and
    /// which ones still have cleanup or a rolled-back preparation pending. Errors go to the
    /// log with no dialog.
    /// </summary>
    private async Task<FolderSessionStartupReport> ReconcileFolderSessionsAsync()
    {
        if (_scopeFactory is null)
        {
            return FolderSessionStartupReport.Empty;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IFolderSessionRecoveryService? recovery =
                scope.ServiceProvider.GetService<IFolderSessionRecoveryService>();
            if (recovery is null)
            {
                return FolderSessionStartupReport.Empty;
            }

            FolderSessionStartupReport report = await recovery.ReconcileAtStartupAsync();
            // These ids wait until a listing shows the session; see ReconcileFolderSessionNodes.
            // Items without a session id are skipped.
            foreach (FolderSessionReconcileItem item in report.AgentsEndedWithZensavex)
            {
                if (item.SessionId is { } id)
                {
                    _folderSessionsStoppedWithZensavex.Add(id);
                }
            }

            // Listings read this set to mark rows as being removed here until the resumed work
            // finishes.
            foreach (FolderSessionReconcileItem item in report.PendingCleanups.Concat(report.PendingPreparationRollback))
            {
                if (item.SessionId is { } id)
                {
                    // Cleaning this up is not an invitation to remove it too afterwards.
                    _folderSessionsRemovingHere.Add(id);
                }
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
    /// Finishes work a folder session left in the middle of the last time. It happens on its
    /// own scope, off the UI thread.
    /// </summary>
    private async Task ResumeFolderSessionWorkAsync(FolderSessionStartupReport report)
    {
        // With nothing pending, no work runs and no refresh follows.
        if (_scopeFactory is null || !report.HasPendingWork)
        {
            return;
        }

        try
        {
            // The field is copied so the background lambda captures a local rather than reading
            // the field off the UI thread.
            IServiceScopeFactory scopes = _scopeFactory;
            try
            {
                // Repairing can be slow, so it must not run on the UI thread.
                await Task.Run(async () =>
                {
                    using IServiceScope scope = scopes.CreateScope();
                    IFolderSessionRecoveryService? recovery =
                        scope.ServiceProvider.GetService<IFolderSessionRecoveryService>();
                    if (recovery is not null)
                    {
                        await recovery.ResumePendingWorkAsync(report);
                    }
                });
            }
            finally
            {
                // What was being removed is no longer in flight whatever the work came to.
                foreach (FolderSessionReconcileItem item in report.PendingCleanups.Concat(report.PendingPreparationRollback))
                {
                    if (item.SessionId is { } id)
                    {
                        _folderSessionsRemovingHere.Remove(id);
                    }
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
    /// Folder sessions changed, so the rows here are stale. The event arrives on whichever
    /// thread did the work, and a refresh touches observable collections, so it has to be
    /// marshalled to the UI thread.
    /// </summary>
    private void OnFolderSessionsChanged(object? sender, EventArgs e)
    {
        // The post is an async lambda with nothing awaiting it, so every failure must be caught
        // inside. IsBusy is read when the post runs on the UI thread, not when the event was
        // raised.
        Dispatcher.UIThread.Post(async () =>
        {
            if (IsBusy)
            {
                // Never reload under a user action; the next refresh will see it anyway.
                return;
            }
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


    /// <summary>The part of reconciling that reads no disk. The folders themselves are already
    /// summaries; their sessions arrive along with them.</summary>
    private void ReconcileFolderNodes(IReadOnlyList<FolderSummary> listed)
    {
        // ToDictionary throws on duplicate ids, so AllFolders must hold each folder id once.
        // Existing nodes are reused so that bindings to them survive a listing.
        var existing = AllFolders.ToDictionary(f => f.Id);
        var desired = new List<FolderNodeViewModel>(listed.Count);

        // Sidebar order comes from here: display names compared case-insensitively, not the
        // store's order.
        foreach (FolderSummary summary in listed.OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (!existing.TryGetValue(summary.Id, out FolderNodeViewModel? node))
            {
                node = new FolderNodeViewModel(summary);
            }
            else
            {
                node.Apply(summary);
            }

            node.ShowIsolatedSessions = IsolatedFolderSessions;
            ReconcileFolderSessionNodes(node, summary.Sessions);
            desired.Add(node);
        }


        // A folder that was removed elsewhere stops appearing here rather than lingering as a
        // row that cannot be opened any more.
        HashSet<Guid> desiredIds = desired.Select(f => f.Id).ToHashSet();
        // Both sequences are copied first, because DropFolderSessionNode removes from
        // folder.Sessions while the loop runs. This has to happen before ReconcileById takes the
        // folders out of AllFolders.
        foreach (FolderNodeViewModel folder in AllFolders.Where(f => !desiredIds.Contains(f.Id)).ToList())
        {
            // Every session row under it must let go of its agent status too, not just
            // this node: once the node is out of AllFolders nothing would reach the row again.
            foreach (FolderSessionNodeViewModel session in folder.Sessions.ToList())
            {
                DropFolderSessionNode(folder, session);
            }
        }

        NodeReconciler.ReconcileById(AllFolders, desired, f => f.Id);

        SyncFolderLinkSessions();
    }


    /// <summary>Takes a removed folder session row, and everything still bound to its agent,
    /// off the folder it was listed under.</summary>
    private void DropFolderSessionNode(FolderNodeViewModel folder, FolderSessionNodeViewModel session)
    {
        // The session's time of last activity must not go with its row.
        folder.BumpPersistedAgentActivity(session.LastActivityAt);
        // Status is cleared while the row is still in the folder, before it becomes unreachable.
        session.ClearAgentStatus();
        folder.Sessions.Remove(session);
    }


    /// <summary>
    /// Both bounds are inclusive: activity or an add time exactly at the cutoff counts as recent.
    /// </summary>
    private static bool IsRecentFolder(FolderNodeViewModel folder, DateTime cutoff) =>
        folder.LastAgentActivityAt >= cutoff || folder.AddedAt >= cutoff;

    /// <summary>Keeps folder rows and folder-session rows in step with whichever surface
    /// currently owns the right-hand side. Repository and worktree rows follow in
    /// UpdateSidebarHighlights.</summary>
    private void UpdateFolderHighlights(bool workspaceActive)
    {
        bool isFolderPageSelected = SelectedActivityTab == ActivityTab.FolderPage;

        // Folders are selectable whenever one is current, even while a worktree is what
        // fills the right-hand side, exactly as repositories are.
        foreach (FolderNodeViewModel folder in AllFolders)
        {
            // A folder is highlighted only when it is the current one, and either the folder page
            // is up or a workspace is active with no row highlighted.
            folder.IsSelected = (isFolderPageSelected ||
                                (workspaceActive && _highlightedRow is null)) &&
                               ReferenceEquals(folder, CurrentFolder);

            foreach (FolderSessionNodeViewModel session in folder.Sessions)
            {
                session.IsSelected = workspaceActive && ReferenceEquals(session, _highlightedRow);
            }
        }
    }

    /// <summary>Every session row on the sidebar, whatever folder carries it.</summary>
    private IEnumerable<FolderSessionNodeViewModel> AllFolderSessions =>
        AllFolders.SelectMany(f => f.Sessions);

    private FolderSessionNodeViewModel? FindFolderSessionById(Guid? sessionId)
    {
        if (sessionId is not { } id)
        {
            return null;
        }

        return AllFolderSessions.FirstOrDefault(s => s.Id == id);
    }


    /// <summary>Used when a listing removes or replaces the node the current selection points at.</summary>
    private void ReconcileCurrentFolder()
    {
        // The panel follows the folder it is showing: a review left pointing at a row the
        // listing removed must not stay open once the node is gone.
        (bool reselectStoppedReview, bool reselectItsFolder) = (false, false);
        // The flags are worked out before ClearFolderReview runs, while the review is still in
        // place.
        if (_folderReview is { } review && FindFolderSessionById(review.SessionId) is null)
        {
            (reselectStoppedReview, reselectItsFolder) = FolderReviewHostedAlone(review.SessionId);
            ClearFolderReview();
        }

        FolderNodeViewModel? current = CurrentFolder;
        if (current is not null)
        {
            FolderNodeViewModel? refreshed = AllFolders.FirstOrDefault(f => f.Id == current.Id);
            if (refreshed is null)
            {
                // The folder went away. Nothing replaces it: the panel empties rather than
                // guessing another folder.
                CurrentFolder = null;
            }
            else if (!ReferenceEquals(refreshed, current))
            {
                CurrentFolder = refreshed;
            }
        }

        // This runs after CurrentFolder is settled, so it uses the refreshed node, or a null path
        // when the folder is gone.
        if (reselectStoppedReview)
        {
            AiPanel?.ShowRepository(CurrentFolder?.CanonicalPath, null);
        }

        // Skipped when the folder is gone, since CurrentFolder is then null.
        if (reselectItsFolder && CurrentFolder is { } inFolder)
        {
            // SelectFolder puts the folder's surface up itself.
            SelectFolder(inFolder);
        }

        FolderNodeViewModel? folderPage = FolderPage.Node;
        if (folderPage is not null)
        {
            FolderNodeViewModel? stillThere = AllFolders.FirstOrDefault(f => f.Id == folderPage.Id);
            if (stillThere is null)
            {
                FolderPage.Clear();
            }
            else if (!ReferenceEquals(stillThere, folderPage))
            {
                // The page is re-shown on the replacement node. The focused session is looked up
                // among the new rows and is null if it is no longer listed.
                FolderPage.Show(stillThere, FindFolderSessionById(FolderPage.FocusedSessionId));
            }
        }

        if (IsFolderPageSelected && FolderPage.Node is not null)
        {
            RefreshFolderPageFacts();
        }
    }


    [RelayCommand]
    private void SelectFolder(FolderNodeViewModel? folder)
    {
        if (folder is null)
        {
            return;
        }

        ShowFolderPage();
        SelectFolderCore(folder);
        ShowFolderPageFor(folder, null);
    }

    private void SelectFolderCore(FolderNodeViewModel folder)
    {
        // Choosing a folder is deciding to stop looking at that review.
        ClearFolderReview();
        CurrentFolder = folder;
        EnsureSelectedRepositoryVisible();
        CurrentWorktree = null;
        Selection = null;

        // There is at most one highlighted workspace across the whole app: choosing a
        // folder supersedes any repository or worktree highlight.
        ClearWorkspaceSelection();

        // A folder's model controls apply to work in that folder, not to the repository
        // the last conversation happened to be about.
        AiPanel?.ShowRepository(folder.CanonicalPath, null);
        PersistLastRepositoryAsync(folder.Id);
    }

    /// <summary>Selects a folder the store knows about, without entering a session. A folder
    /// that is not listed selects nothing.</summary>
    private void SelectFolderById(Guid folderId)
    {
        if (AllFolders.FirstOrDefault(f => f.Id == folderId) is { } folder)
        {
            SelectFolder(folder);
        }
    }

}
