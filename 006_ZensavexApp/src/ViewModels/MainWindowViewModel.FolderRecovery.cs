/*
 * Folder behavior of the main window: it probes the first-launch agent's CLI, copies standalone
 * sessions onto each folder's link page, and creates, focuses and records folder link sessions. It
 * also resolves which folder owns a path, builds the message shown when a folder still has
 * sessions, and loads recovery facts for folder session cards. Its recovery actions finish, roll
 * back, mark fixed, forget or retry cleanup of folder sessions. Each service call opens its own
 * scope from _scopeFactory, and failures are logged and, for user actions, shown in an error
 * dialog. After a change it refreshes through RefreshAfterFolderSessionChangeAsync.
 */
using Zensavex.App.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.StandaloneSessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// True when the CLI of the agent chosen for the first launch is missing. Without a scope
    /// factory or a first-launch attempt, or when the probe itself fails, this is <c>false</c>.
    /// </summary>
    private bool IsFirstAgentCliMissing()
    {
        // The pattern both checks that a first-launch attempt exists and binds it for the agent
        // kind lookup below.
        if (_scopeFactory is null || SetupStore.Current.Attempt is not { } attempt)
        {
            return false;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // If AgentCliPresence isn't registered, the null-conditional chain yields null, and
            // null is not Missing, so the result is false.
            return scope.ServiceProvider.GetService<AgentCliPresence>()?.Probe()
                .StateOf(FirstLaunchAgentKind(attempt)) is AgentInstallState.Missing;
        }
        catch (Exception ex)
        {
            // A failing probe is only logged at debug level and reads as "not missing".
            _logger?.LogDebug(ex, "Probing the first agent's CLI failed");
            return false;
        }
    }

    private void ApplyIsolatedFolderSessionsVisibility()
    {
        // Every folder's flag is set before the nested rows are remapped and the rail is rebuilt.
        foreach (var folder in AllFolders)
        {
            folder.ShowIsolatedSessions = IsolatedFolderSessions;
        }

        MapNestedSessionRows();
        RebuildRailWorkspaces();
    }

    /// <summary>
    /// A session counts as projectless when it has no FolderId or its FolderId matches no loaded
    /// folder.
    /// </summary>
    private bool IsProjectlessRow(StandaloneSessionNodeViewModel session) =>
        session.FolderId is not { } folderId || AllFolders.All(f => f.Id != folderId);

    /// <summary>
    /// Null both for a session without a FolderId and for one whose FolderId matches no loaded
    /// folder.
    /// </summary>
    private FolderNodeViewModel? FolderOf(StandaloneSessionNodeViewModel session) =>
        session.FolderId is not { } id ? null : AllFolders.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// Projects the standalone sessions onto each folder's links page: the rows the folder
    /// page shows are the same rows the left list uses.
    /// </summary>
    private void SyncFolderLinkSessions()
    {
        foreach (var folder in AllFolders)
        {
            // Sessions whose FolderId matches no folder are never touched by this loop.
            var matching = AllStandaloneSessions.Where(s => s.FolderId == folder.Id).ToList();
            foreach (var session in matching)
            {
                // Each matching session carries its folder's current name and canonical path, so a
                // rename reaches these rows on the next sync.
                session.FolderName = folder.DisplayName;
                session.FolderPath = folder.CanonicalPath;
            }

            // Brings the folder's LinkSessions in line with the matching list, keyed by session
            // Id, then raises the folder's derived notifications.
            NodeReconciler.ReconcileById(folder.LinkSessions, matching, s => s.Id);
            folder.RaiseSessionsDerived();
        }
    }

    internal async Task<string?> CreateFolderLinkSessionAndFocusAsync(
        FolderNodeViewModel? folder,
        string? seedPrompt = null,
        OnboardingCreateMode? onboarding = null)
    {
        // Without an explicit folder the current one is used, and with no folder or no AI panel
        // nothing is created.
        folder ??= CurrentFolder;
        if (folder is null || AiPanel is null)
        {
            return null;
        }

        // The picker's choices arrive through the request's callback.
        CreateWorkspaceDialogResult? choices = null;
        // choices stays null if the panel never invokes the callback, which the promptless check
        // below then receives.
        var root = await AiPanel.CreateFolderLinkSessionAsync(
            FolderSessionLaunchTarget.For(folder), seedPrompt, chosen => choices = chosen, onboarding);
        // A null root means no session was created, so nothing is focused.
        if (root is null)
        {
            return null;
        }

        await FocusCreatedStandaloneSessionAsync(root);
        // An onboarding launch only selects the primary tab. Otherwise a promptless agent launch
        // arms type-and-enter on the new session. At most one of the two runs.
        if (onboarding is not null)
        {
            AiPanel.SelectPrimaryTab(root);
        }
        else if (OnboardingViewModel.IsPromptlessAgentLaunch(choices))
        {
            Onboarding.ArmTypeAndEnter(root);
        }

        return root;
    }

    /// <summary>
    /// Records the agent session id a folder link's primary tab reports, so the card can resume
    /// that conversation later.
    /// </summary>
    private void RecordFolderLinkConversation(StandaloneSessionNodeViewModel session, AgentStatusEvent e)
    {
        // Events for non-link sessions, exit events and events without a tab id never change the
        // recorded conversation.
        if (!session.IsFolderLink || e.Kind == AgentEventKind.Exited || string.IsNullOrEmpty(e.TabId))
        {
            return;
        }

        // Only an opaque resume token becomes the conversation the card re-launches.
        if (!AiHarness.IsResumableSessionId(e.SessionId)
            || !StandaloneSession.IsResumeToken(e.SessionId))
        {
            return;
        }

        // Only the session's own primary tab speaks for it.
        if (AiPanel?.PrimaryTabKeyFor(session.Path) is not { } primaryTabKey
            || !string.Equals(primaryTabKey, e.TabId, StringComparison.Ordinal))
        {
            return;
        }

        // The event's agent has to be this card's agent. A null, empty or "custom" card kind
        // is unidentified, so it accepts whatever speaks.
        var eventAgent = e.AgentKind ?? "claude";
        var cardKind = session.HarnessKind;
        if (cardKind is { Length: > 0 } kind and not "custom"
            && !string.Equals(kind, eventAgent, StringComparison.Ordinal))
        {
            return;
        }

        // The id is already recorded, so no write is started.
        if (string.Equals(session.ResumeSessionId, e.SessionId, StringComparison.Ordinal))
        {
            return;
        }

        // The in-memory value changes at once. The store write runs in the background, and its
        // task is kept in FolderLinkConversationWrite rather than awaited here.
        session.ResumeSessionId = e.SessionId;

        var sessionId = session.Id;
        FolderLinkConversationWrite = PersistFolderLinkConversationAsync(sessionId, e.SessionId);
    }

    private async Task PersistFolderLinkConversationAsync(Guid sessionId, string agentSessionId)
    {
        // Without a scope factory nothing is stored, though the card's in-memory resume id stays
        // set.
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>()
                .RecordResumeSessionAsync(sessionId, agentSessionId);
        }
        catch (Exception ex)
        {
            // A failed write is only logged at debug level, and the card keeps the new id in
            // memory.
            _logger?.LogDebug(ex, "Recording the conversation of session {SessionId} failed", sessionId);
        }
    }

    /// <summary>
    /// The imported folder containing <paramref name="path"/> (deepest match), unless a
    /// workspace row nested deeper inside that folder owns the path.
    /// </summary>
    private FolderNodeViewModel? FolderAt(string path)
    {
        // A blank or whitespace path matches no folder.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Deepest prefix wins.
        var folder = AllFolders
            .Where(f => IsSameOrUnderPath(path, f.CanonicalPath))
            .MaxBy(f => f.CanonicalPath.Length);

        if (folder is null)
        {
            return null;
        }

        // Example: folder /a, a status node at /a/w, and the path /a/w/x. The node is deeper than
        // /a and inside it, so null is returned and the folder doesn't claim the path.
        var nested = ResolveStatusNodeByPath(path);
        return nested is not null
            && nested.Path.Length > folder.CanonicalPath.Length
            && IsSameOrUnderPath(nested.Path, folder.CanonicalPath)
            ? null
            : folder;
    }

    /// <summary>
    /// Opens the folder link that recorded <paramref name="agentSessionId"/> when there is one;
    /// otherwise selects the folder's page.
    /// </summary>
    private async Task OpenAddedFolderAtAsync(FolderNodeViewModel folder, string? agentSessionId)
    {
        // A blank agent session id skips the search and goes straight to the folder page.
        if (!string.IsNullOrWhiteSpace(agentSessionId))
        {
            // Takes the first link session whose recorded resume id matches exactly, ordinal and
            // case-sensitive.
            var existing = folder.LinkSessions.FirstOrDefault(s =>
                string.Equals(s.ResumeSessionId, agentSessionId, StringComparison.Ordinal));
            if (existing is not null)
            {
                await OpenStandaloneSessionAtAsync(existing, agentSessionId, existing.Path);
                return;
            }
        }

        SelectFolder(folder);
    }

    /// <summary>
    /// Returns false, meaning not refused, when isolated sessions are shown. Otherwise the folder's
    /// page is selected instead and it returns true, even when no folder was found.
    /// </summary>
    private bool RefuseHiddenFolderSession(FolderSessionNodeViewModel session)
    {
        if (IsolatedFolderSessions)
        {
            return false;
        }

        // The session's own Folder reference comes first, and lookup by FolderId is the fallback.
        var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        if (folder is not null)
        {
            SelectFolder(folder);
        }

        return true;
    }

    /// <summary>Expands the section a folder row lives under and remembers it as the selection's section.</summary>
    private void EnsureFolderRowVisible(FolderNodeViewModel folder)
    {
        // The two checks are independent. A folder listed in both ends with the Other section
        // recorded, because that assignment runs last.
        if (RecentFolders.Contains(folder))
        {
            _recentGroup!.IsExpanded = true;
            _lastSelectionSection = (folder.Id, true);
        }

        if (OtherFolders.Contains(folder))
        {
            _otherGroup!.IsExpanded = true;
            _lastSelectionSection = (folder.Id, false);
        }
    }

    private static (string Title, string Message) FolderStillHasSessions(
        FolderNodeViewModel folder, bool isolatedShown)
    {
        // Count(1) gives "1 session" and Count(3) gives "3 sessions".
        static string Count(int n) => n == 1 ? "1 session" : $"{n} sessions";

        // Example: with isolated sessions shown, 2 links and 1 session give total 3, stored 0 and
        // "Delete or discard them". With them hidden, the same folder gives total 2, stored 1 and
        // "Delete them".
        var total = folder.LinkSessions.Count + (isolatedShown ? folder.Sessions.Count : 0);
        var stored = isolatedShown ? 0 : folder.Sessions.Count;

        var howToClear = isolatedShown && folder.Sessions.Count > 0
            ? folder.LinkSessions.Count > 0 ? "Delete or discard them" : "Discard them"
            : "Delete them";

        // With no stored sessions, the message only tells the user to clear the counted sessions
        // on the folder's page.
        if (stored == 0)
        {
            return (
                "Remove its sessions first",
                $"{folder.DisplayName} has {Count(total)}. {howToClear} on the folder's page; then remove the folder.");
        }

        var storedPart = $"{folder.DisplayName} still has "
            + Count(stored)
            + " from an earlier version of Zensavex, kept on disk with their copies of the folder, so Zensavex keeps the folder too.";

        return (
            "This folder still has sessions",
            total == 0 ? storedPart : $"{storedPart} Its other {Count(total)}: {howToClear.ToLowerInvariant()} on the folder's page.");
    }


    /// <summary>
    /// Reads each of the folder's sessions and fills its card with the recovery facts built from
    /// it. All facts are applied together once the reads complete; a session whose read fails
    /// keeps its card unchanged.
    /// </summary>
    private async Task LoadFolderRecoveryFactsAsync(FolderNodeViewModel folder, long ticket)
    {
        // Results are collected first and applied only after all reads and the ticket check, so a
        // stale load changes no card.
        var read = new List<(FolderSessionNodeViewModel Session, FolderSessionRecoveryFacts Facts)>();
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var sessions = scope.ServiceProvider.GetService<IFolderSessionService>();
            // Without a registered IFolderSessionService the load ends quietly and the cards stay
            // as they are.
            if (sessions is null)
            {
                return;
            }

            // A snapshot is iterated, so changes to folder.Sessions during the awaits can't break
            // the enumeration.
            foreach (var session in folder.Sessions.ToList())
            {
                try
                {
                    // A failed read skips only that session, and the others are still collected.
                    read.Add((session, FolderSessionRecoveryFacts.From(await sessions.GetAsync(session.Id))));
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Reading folder session {SessionId} for its card failed", session.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Reading the sessions of folder {FolderId} for their cards failed", folder.Id);
            return;
        }

        if (ticket != _folderRecoveryFactsTicket)
        {
            return;  // the page moved on while the read ran; its own load owns the cards now
        }

        // A session that was skipped keeps its previous RecoveryFacts.
        foreach (var (session, facts) in read)
        {
            session.RecoveryFacts = facts;
        }
    }

    private void BeginRemovingHere(FolderSessionNodeViewModel session)
    {
        // The removal is marked both in the id set and on the node itself.
        _folderSessionsRemovingHere.Add(session.Id);
        session.IsRemovingHere = true;
    }


    /// <summary>The directory holding the session's path, or the path itself when it has none.</summary>
    private static string SessionFolderOf(FolderSessionNodeViewModel session)
    {
        // Trimming first makes "/x/y/" give "/x" rather than "/x/y". A root such as "/" has no
        // directory name, so the path itself is returned.
        var trimmed = Path.TrimEndingDirectorySeparator(session.Path);
        var parent = Path.GetDirectoryName(trimmed);
        return parent is { Length: > 0 } ? parent : session.Path;
    }


    /// <summary>
    /// Acts on an unfinished apply: finishes it, or rolls every changed path back from its
    /// recorded backup, after confirmation when the apply already wrote something.
    /// </summary>
    private async Task RecoverInterruptedApplyAsync(FolderSessionNodeViewModel session,
        FolderSessionRecoveryAction action)
    {
        // The title chosen here heads every error dialog of this action, whichever step fails.
        var rollBack = action == FolderSessionRecoveryAction.RollBack;
        var title = rollBack ? "Couldn't roll back" : "Couldn't finish applying";
        var folder = FolderNameOf(session);

        // A null analysis ends the action here, with no confirmation and no service call.
        var analysis = await AnalyzeInterruptedApplyAsync(session, title);
        if (analysis is null)
        {
            return;
        }

        // Confirmation is asked only when the apply wrote something or reported a problem.
        // Otherwise the action runs at once.
        if (analysis.WroteAnything || analysis.Problem is not null)
        {
            // When the chosen action isn't possible, the analysis's own problem text is preferred
            // over the default message.
            if (rollBack ? !analysis.CanRollBack : !analysis.CanFinish)
            {
                await ShowErrorDialogAsync(
                    rollBack ? "Can't roll back" : "Can't finish applying",
                    analysis.Problem ?? (rollBack
                        ? $"Zensavex can't put back the files in {folder} from the backups it kept. Nothing was changed."
                        : $"Some files in {folder} changed after Zensavex stopped, so it can't finish applying. Roll back instead, or mark it as fixed."));
                return;
            }

            // A rollback prompt counts the changes it will undo and a finish prompt the changes
            // already done. Both carry the total and the unknown paths.
            var prompt = new FolderRecoveryActionPrompt(
                action,
                session.DisplayName,
                folder,
                rollBack ? analysis.ChangesUndone : analysis.ChangesDone,
                analysis.ChangesTotal,
                analysis.UnknownPaths);

            using var confirmScope = _scopeFactory.CreateScope();
            // A missing confirm service counts the same as the user declining.
            if (confirmScope.ServiceProvider.GetService<IConfirmDialogService>() is not { } confirm
                || !await confirm.ConfirmFolderRecoveryActionAsync(prompt))
            {
                return;
            }
        }

        // The finally block clears IsBusy and refreshes the session even when the catch returns,
        // after its error dialog has closed.
        IsBusy = true;
        LooseApplyResult result;
        try
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>();
                result = rollBack
                    ? await service.RollBackInterruptedAsync(session.Id, progress: null)
                    : await service.ResumeInterruptedAsync(session.Id, progress: null);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Recovering the unfinished apply of folder session {SessionId} failed", session.Id);
                await ShowErrorDialogAsync(title, ex.Message);
                return;
            }
        }
        finally
        {
            IsBusy = false;
            await RefreshAfterFolderSessionChangeAsync(session.Id);
        }

        // Outcomes with no case here, if any, show nothing.
        switch (result.Outcome)
        {
            case LooseApplyOutcome.Applied:
                Toasts.Show($"Finished applying files to {folder}");
                break;
            // This guarded case has to come before the plain RolledBack case, which catches a
            // finish attempt that ended up reverting and reports it as an error.
            case LooseApplyOutcome.RolledBack when rollBack:
                Toasts.Show($"Put the files in {folder} back as they were");
                break;
            case LooseApplyOutcome.RolledBack:
                await ShowErrorDialogAsync(
                    title,
                    result.FailureMessage is { Length: > 0 } rb
                        ? rb
                        : $"{folder} is as it was before the apply: Zensavex put back every file it had changed.");
                break;
            case LooseApplyOutcome.StoppedBeforeWriting:
                Toasts.Show(result.FailureMessage ?? $"Nothing in {folder} was changed");
                break;
            case LooseApplyOutcome.NeedsRecovery:
                await ShowErrorDialogAsync(title,
                    result.FailureMessage is { Length: > 0 } f
                        ? $"{f} The session's card is still on its page."
                        : $"{folder} may still be partly updated; backups are kept, and the session's card is still on its page.");
                break;
        }
    }

    /// <summary>
    /// Opens the folder holding the backups an unfinished apply kept, as the analysis of that
    /// apply reports it.
    /// </summary>
    private async Task ShowFolderSessionBackupsAsync(FolderSessionNodeViewModel session)
    {
        var analysis = await AnalyzeInterruptedApplyAsync(session, "Couldn't show the backups");
        if (analysis is null)
        {
            return;
        }

        // Nothing written and no problem reported means there are no backups to show.
        if (!analysis.WroteAnything && analysis.Problem is null)
        {
            await ShowErrorDialogAsync("No backups", $"Zensavex stopped before it wrote anything to {FolderNameOf(session)}, so it kept no backups.");
            return;
        }

        var backups = analysis.RecoveryFolder;
        // A null or empty recovery folder means the apply replaced or deleted nothing.
        if (backups is not { Length: > 0 })
        {
            await ShowErrorDialogAsync("No backups", $"The unfinished apply to {FolderNameOf(session)} replaced or deleted nothing, so Zensavex kept no backups.");
            return;
        }

        await OpenFolderSessionFolderAsync(session, backups);
    }

    private async Task OpenFolderSessionFolderAsync(FolderSessionNodeViewModel session, string path)
    {
        // Without a filesystem opener the request does nothing and shows no message.
        if (_filesystemOpener is null)
        {
            return;
        }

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

    /// <summary>
    /// After confirmation, marks the session's unfinished apply as fixed by hand, putting the
    /// session back in review.
    /// </summary>
    private async Task MarkFolderSessionRecoveredAsync(FolderSessionNodeViewModel session)
    {
        var folder = FolderNameOf(session);

        // The confirmation scope is disposed before the recovery call opens its own scope.
        using (var scope = _scopeFactory.CreateScope())
        {
            // Marking as fixed changes no files, so the prompt carries zero counts and no unknown
            // paths.
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is not { } confirm
                || !await confirm.ConfirmFolderRecoveryActionAsync(new FolderRecoveryActionPrompt(
                    FolderSessionRecoveryAction.MarkAsFixed,
                    session.DisplayName,
                    folder,
                    0,
                    0,
                    null)))
            {
                return;
            }
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>()
                .MarkRecoveredAsync(session.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Marking folder session {SessionId} as recovered failed", session.Id);
            await ShowErrorDialogAsync("Couldn't mark it as fixed", ex.Message);
            return;
        }
        finally
        {
            // The refresh runs on success and on failure, but the toast appears only on success.
            await RefreshAfterFolderSessionChangeAsync(session.Id);
        }

        Toasts.Show($"{session.DisplayName} is back in review");
    }

    /// <summary>
    /// After confirmation, forgets a session while the files it left on disk are kept.
    /// </summary>
    private async Task ForgetFolderSessionAsync(FolderSessionNodeViewModel session)
    {
        // The directory holding the session is shown in the prompt as the place where the files
        // stay.
        var folder = SessionFolderOf(session);

        using (var scope = _scopeFactory.CreateScope())
        {
            if (scope.ServiceProvider.GetService<IConfirmDialogService>() is not { } confirm
                || !await confirm.ConfirmFolderRecoveryActionAsync(new FolderRecoveryActionPrompt(
                    FolderSessionRecoveryAction.Forget,
                    session.DisplayName,
                    FolderNameOf(session),
                    0,
                    0,
                    null,
                    folder)))
            {
                return;
            }
        }

        FolderSessionForgetResult result;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>()
                .ForgetAsync(session.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Forgetting folder session {SessionId} failed", session.Id);
            await ShowErrorDialogAsync("Couldn't forget the session", ex.Message);
            // A failed forget still refreshes, so the card matches whatever the service left
            // behind.
            await RefreshAfterFolderSessionChangeAsync(session.Id);
            return;
        }

        // On success the agent state is dropped first, then the card is refreshed, then the
        // first-launch state is refreshed.
        ForgetDeletedFolderSessionAgentState(session);
        await RefreshAfterFolderSessionChangeAsync(session.Id);
        RefreshFirstLaunchAfterRemoval();

        // Example: 0 kept paths give "its files stay on disk", 1 gives "1 workspace" and 3 give "3
        // workspaces".
        var kept = result.KeptPaths.Count;
        Toasts.Show(kept == 0
            ? $"Forgot {session.DisplayName}; its files stay on disk"
            : $"Forgot {session.DisplayName}; its files and {(kept == 1 ? "1 workspace" : $"{kept} workspaces")} stay on disk");
    }

    /// <summary>
    /// Retries the cleanup of a session whose removal couldn't finish; success continues
    /// exactly as if the discard had finished.
    /// </summary>
    private async Task RetryFolderSessionCleanupAsync(FolderSessionNodeViewModel session)
    {
        // The removing mark is set before the service call and cleared on both the failure and the
        // success path before anything else runs.
        BeginRemovingHere(session);
        FolderSessionDiscardResult result;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>()
                .RetryCleanupAsync(session.Id);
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
        // A successful retry follows the same continuation as a finished discard.
        await AfterFolderSessionDiscardedAsync(session, result);
    }
}
