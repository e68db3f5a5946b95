/*
 * Routes timer ticks and notifier events to the main window's state. Inbox unread changes refresh
 * the app badge. Each shell reminder tick drives the health break state machine and delivers
 * scheduled Enter keystrokes. Break events suppress or restore terminals and replay a held
 * navigation. Background update finds go to the open settings page, wait out the setup hand-off,
 * or open the update dialog guarded by `_updateDialogShown`. Agent status results are merged per
 * workspace row and then pushed to the rail, dashboard, review counts, git view, toasts and inbox.
 * `Unsubscribe` detaches all of these handlers when the window closes.
 */
using System.ComponentModel;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Does nothing without an AI panel. A null result from creating the workspace stops the flow,
    /// so issues reload and the status-change offer happen only after a workspace was actually
    /// created and focused.
    /// </summary>
    internal async Task HandleInboxStartWorkspaceRequestedAsync(StartWorkspaceRequest request)
    {
        if (AiPanel is null)
        {
            return;
        }

        var worktreeCreated = await CreateWorkspaceAndFocusAsync(request.RepositoryId, request.SeedPrompt, request.SourceIssue, request.PrCheckout);
        if (worktreeCreated is null)
        {
            return;
        }

        await Inbox.LoadIssuesAsync();
        // The status-change offer runs only when the request names an issue, and only after the
        // reload above has finished.
        if (request.IssueId is { } issueId)
        {
            await MaybeOfferIssueStatusChangeAsync(IssueStatusSurface.WorkspaceCreation, issueId);
        }
    }

    private void OnInboxPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InboxPanelViewModel.UnreadCount))
        {
            // Only an `UnreadCount` change is acted on; `InboxCount` is re-announced so its
            // bindings refresh, and the badge is recomputed.
            OnPropertyChanged(nameof(InboxCount));
            // Fire-and-forget; the method handles its own failure and logging.
            _ = UpdateAppBadgeAsync();
        }
    }

    /// <summary>
    /// Reads the badge setting on each call, defaulting to on when no scope factory exists or the
    /// setting is absent. For example, with 5 unread and the setting off, the badge count is set to
    /// 0. Failures are logged at debug level and swallowed unless `throwOnError` asks for them to
    /// propagate.
    /// </summary>
    private async Task UpdateAppBadgeAsync(bool throwOnError = false)
    {
        if (_appBadgeService is null)
        {
            return;
        }

        try
        {
            var showBadge = true;
            if (_scopeFactory is not null)
            {
                // A fresh scope per call; the settings service resolved from it is disposed with
                // the scope when the block ends.
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                showBadge = await settings.GetBoolAsync("notifications.inboxBadgeOn", true);
            }

            _appBadgeService.SetCount(showBadge ? Inbox.UnreadCount : 0);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "App badge update failed");
            if (throwOnError)
            {
                throw;
            }
        }
    }

    public void Unsubscribe()
    {
        // Optional notifiers are null-checked, while Inbox, Health and Onboarding are detached
        // unconditionally. Handlers are removed before `Health.Stop` and `Onboarding.Stop`, so
        // anything those raise while stopping no longer reaches this view-model.
        if (_repositoryListChangeNotifier is not null)
        {
            _repositoryListChangeNotifier.RepositoriesChanged -= OnRepositoriesChanged;
        }
        if (_updateAvailableNotifier is not null)
        {
            _updateAvailableNotifier.UpdateAvailable -= OnUpdateAvailable;
        }
        if (_agentStatusNotifier is not null)
        {
            _agentStatusNotifier.AgentStatusChanged -= OnAgentStatusChanged;
        }
        if (_sessionOpenNotifier is not null)
        {
            _sessionOpenNotifier.SessionOpenRequested -= OnSessionOpenRequested;
        }
        if (_worktreeFocusNotifier is not null)
        {
            _worktreeFocusNotifier.WorktreeFocusRequested -= OnWorktreeFocusRequested;
        }
        if (_inboxFocusNotifier is not null)
        {
            _inboxFocusNotifier.InboxFocusRequested -= OnInboxFocusRequested;
        }
        if (_appActivationNotifier is not null)
        {
            _appActivationNotifier.ActivationRequested -= OnAppActivationRequested;
        }
        if (_folderSessionChangeNotifier is not null)
        {
            _folderSessionChangeNotifier.Changed -= OnFolderSessionsChanged;
        }
        Inbox.PropertyChanged -= OnInboxPropertyChanged;
        Inbox.AgentSessionActivateRequested -= OnAgentSessionActivateRequested;
        Inbox.StartWorkspaceRequested -= OnInboxStartWorkspaceRequested;
        Inbox.Unsubscribe();
        Health.BreakStarted -= OnHealthBreakStarted;
        Health.BreakEnded -= OnHealthBreakEnded;
        Health.Stop();
        // Dropping pending entries means a later tick has nothing left to deliver into a closed
        // window.
        ScheduledEnters.Clear();
        if (_dialogService is not null)
        {
            _dialogService.ModalOpening -= OnModalOpening;
        }
        Onboarding.TipsReenabled -= OnOnboardingTipsReenabled;
        Onboarding.Stop();
        ZensavexAccount.Dispose();
        // A closing window must not leave its terminals suppressed, in case something keeps
        // the otherwise-discarded view-model reachable.
        if (AiPanel is not null)
        {
            AiPanel.AreTerminalsSuppressed = false;
        }
    }

    /// <summary>
    /// Called by the shell on every reminder timer tick. Reads the shared dialog-modal
    /// state itself and hands it to the health state machine.
    /// </summary>
    internal void TickHealth() => Health.Tick(DateTime.UtcNow, _dialogService?.IsModalOpen == true);

    /// <summary>
    /// Called by the shell on every reminder timer tick. Delivers any
    /// scheduled <c>@enter</c> whose delay has elapsed.
    /// </summary>
    internal void TickScheduledEnter()
    {
        // `Tick` yields the entries whose delay has elapsed as of the current UTC time; each is
        // delivered in the order returned.
        foreach (var entry in ScheduledEnters.Tick(DateTime.UtcNow))
        {
            DeliverScheduledEnter(entry);
        }
    }

    private void DeliverScheduledEnter(ScheduledEnter entry)
    {
        // Deliver the keystroke through the AI panel, into the terminal tab that scheduled it.
        var name = ResolveStatusNodeByPath(entry.Directory)?.WorkspaceDisplayName
            ?? System.IO.Path.GetFileName(entry.Directory);
        // The panel reports the outcome on the request object, which is why the toast reads
        // `Delivered` after the call rather than using a return value.
        var request = new AiPanelViewModel.EnterDeliveryRequest(entry.Directory, entry.TabKey);
        AiPanel?.RequestEnterDelivery(request);

        Toasts.Show(request.Delivered
            ? $"Enter sent to {name}"
            : $"Scheduled Enter not sent. The {name} terminal is no longer running.");
    }

    // Break start suppresses the terminals and closes the type-and-enter balloon and the
    // setup checklist.
    private void OnHealthBreakStarted(object? sender, EventArgs e)
    {
        if (AiPanel is not null)
        {
            AiPanel.AreTerminalsSuppressed = true;
        }
        Onboarding.CloseTypeAndEnter();
        Onboarding.CloseChecklist();
        // `Remaining` is logged after terminals are suppressed and onboarding popups are closed.
        _logger?.LogInformation("Health break started ({Remaining} left)", Health.Remaining);
        // Listeners hear `BreakStarted` only after this view-model has applied its own
        // suppression.
        BreakStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnHealthBreakEnded(object? sender, EventArgs e)
    {
        if (AiPanel is not null)
        {
            AiPanel.AreTerminalsSuppressed = false;
        }
        _logger?.LogInformation("Health break ended; terminals restored");
        BreakEnded?.Invoke(this, EventArgs.Empty);
        // Navigation held during the break runs last, once terminals are restored and listeners
        // have been told the break ended.
        ReplayDeferredNavigation();
    }

    public event EventHandler? BreakStarted;
    public event EventHandler? BreakEnded;

    /// <summary>
    /// The field is cleared before invoking. A navigation that is deferred again while this one
    /// runs is therefore kept for the next replay instead of being wiped, and the taken navigation
    /// runs at most once.
    /// </summary>
    private void ReplayDeferredNavigation()
    {
        var navigation = _deferredNavigation;
        _deferredNavigation = null;
        navigation?.Invoke();
    }

    private void OnUpdateAvailable(object? sender, UpdateInfoDto info)
    {
        // The notifier's thread is not assumed to be the UI thread; posting to Avalonia's UI
        // dispatcher makes the settings and dialog state below touched only there.
        Dispatcher.UIThread.Post(() => OnScheduledUpdateFound(info));
    }

    /// <summary>
    /// Apply a background update check's outcome on the UI thread. A found update lands
    /// on the About page if settings is open, otherwise the update dialog opens itself,
    /// at most once per session. Internal for tests.
    /// </summary>
    internal void OnScheduledUpdateFound(UpdateInfoDto info)
    {
        if (_openSettings is { } settings)
        {
            // App settings is modal over this window; leave the dialog to the user.
            settings.About.ApplyScheduledFind(info);
            if (!_updateDialogShown)
            {
                // The find is kept only while no dialog has been shown yet, so a later replay can
                // still open it.
                _deferredUpdateFind = info;
            }
            return;
        }
        if (_setupHandoffActive)
        {
            // The setup hand-off is in progress; the find replays once the hand-off settles.
            if (!_updateDialogShown)
            {
                _deferredUpdateFind = info;
            }
            return;
        }
        // The flag is set before the dialog starts, so a second find arriving while the first
        // dialog is opening is ignored.
        if (_updateDialogShown)
        {
            return;
        }
        _updateDialogShown = true;
        // Fire-and-forget is acceptable here because the awaited method catches and logs its own
        // failures.
        _ = OpenScheduledUpdateDialogAsync();
    }

    /// <summary>
    /// While the hand-off is still active, only the About page's shown version is recorded, and
    /// `??=` keeps the first one recorded. The stored find stays for a later call. Otherwise the
    /// find is taken and cleared. The dialog is marked shown even when About already displayed the
    /// same `AvailableVersion` string, so that ordinal match suppresses any second window for the
    /// session.
    /// </summary>
    private async Task ReplayDeferredUpdateFindAsync(string? shownByAbout)
    {
        if (_setupHandoffActive)
        {
            _deferredUpdateFindShownByAbout ??= shownByAbout;
            return;
        }
        var find = _deferredUpdateFind;
        _deferredUpdateFind = null;
        if (find is null || _updateDialogShown)
        {
            return;
        }
        _updateDialogShown = true;
        if (string.Equals(shownByAbout, find.AvailableVersion, StringComparison.Ordinal))
        {
            return; // The About page already showed the find; do not pop a second window.
        }
        await OpenScheduledUpdateDialogAsync();
    }

    private async Task OpenScheduledUpdateDialogAsync()
    {
        try
        {
            // Any exception from the update check is logged as a warning and never reaches the
            // fire-and-forget callers.
            await CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Auto-opening update dialog failed");
        }
    }


    /// <summary>
    /// Resolves the row by session key and working directory, and drops results whose directory
    /// matches no row after logging it. `EndedWithoutTurn` results re-merge the remaining tabs
    /// without an event of their own; all other results merge with the event. Status, failed and
    /// paused are captured beforehand so the dashboard is notified only on a real change.
    /// </summary>
    private void ApplyVisibleAgentStatus(
        AgentSessionStatusTracker.TrackerResult result,
        AgentEventKind boundaryKind,
        string? reportedAgentKind)
    {
        var worktree = ResolveStatusNode(result.SessionKey, result.Cwd);
        if (worktree is null)
        {
            LogUnmatchedAgentCwd(result.Cwd);
            return;
        }

        var worktreeNode = worktree as WorktreeNodeViewModel;
        var displayName = AgentDisplayName(worktree, reportedAgentKind);
        var before = worktree.AgentStatus;
        var wasFailed = worktree.IsAgentFailed;
        var wasPaused = worktree.IsAgentPaused;
        AgentEventKind? descriptorStatus;
        string? descriptorMessage;
        bool descriptorFailed;
        bool descriptorPaused;
        // With no event kind the starting rank is -1, so any remaining tab under this row wins; if
        // none remains, an active indicator is cleared.
        if (result.EndedWithoutTurn)
        {
            (descriptorStatus, descriptorMessage, descriptorFailed, descriptorPaused) = AggregateWorktreeStatus(
                worktree,
                eventKind: null,
                eventMessage: null,
                eventFailed: false,
                eventPaused: false);
            if (descriptorStatus is { } aggregate)
            {
                worktree.ApplyAgentStatus(aggregate, descriptorMessage, descriptorFailed, descriptorPaused);
            }
            else if (worktree.IsAgentActive)
            {
                worktree.ClearAgentStatus();
            }

            RebuildRailWorkspaces();
            if (before != worktree.AgentStatus
                || wasFailed != worktree.IsAgentFailed
                || wasPaused != worktree.IsAgentPaused)
            {
                Dashboard.NotifyAgentStatusChanged();
            }

            // A clean end still leaves a completed unread item to clear. The descriptor carries
            // no message.
            Inbox.ApplyAgentEvent(
                AgentEventKind.Ended,
                result.SessionKey,
                result.Cwd,
                message: null,
                context: worktree.InboxContext,
                activatePath: worktree.Path,
                agentName: displayName,
                announceDone: false,
                repositoryName: null);
            return;
        }

        (descriptorStatus, descriptorMessage, descriptorFailed, descriptorPaused) = AggregateWorktreeStatus(
            worktree,
            result.VisibleKind!.Value,
            result.Message,
            result.Failed,
            result.Paused);
        // Non-null here because `bestKind` starts as the event's kind and is only replaced by
        // non-null snapshot kinds. This relies on `VisibleKind` being set whenever
        // `EndedWithoutTurn` is false.
        worktree.ApplyAgentStatus(
            descriptorStatus!.Value,
            descriptorMessage,
            descriptorFailed,
            descriptorPaused);

        // Logged only on the transition into paused; `shows` reports what the row displays after
        // merging, which another tab's higher-ranked status may override.
        if (result.Paused && !wasPaused)
        {
            _logger?.LogInformation(
                "agent paused (usage limit) session={Session} shows={Shows}",
                result.SessionKey,
                worktree.IsAgentPaused ? "Paused" : (worktree.AgentStatus?.ToString() ?? "-"));
        }

        // An agent starting work is reported to onboarding.
        if (descriptorStatus == AgentEventKind.Working)
        {
            Onboarding.NotifyAgentWorking(worktree.Path);
        }

        RebuildRailWorkspaces();
        if (before != worktree.AgentStatus
            || wasFailed != worktree.IsAgentFailed
            || wasPaused != worktree.IsAgentPaused)
        {
            Dashboard.NotifyAgentStatusChanged();
        }

        // Worktree rows and folder sessions have separate review-count refreshes; other row types
        // get none.
        if (worktreeNode is not null)
        {
            RefreshReviewCountAsync(worktreeNode, boundaryKind);
        }
        else if (worktree is FolderSessionNodeViewModel sessionNode)
        {
            RefreshFolderSessionReviewCountAsync(sessionNode, boundaryKind);
        }

        // Only the row currently open in worktree detail or folder review has its git view
        // refreshed. The refresh is forced when the boundary is Waiting, Idle or Ended.
        if ((worktreeNode is not null && _worktreeDetail?.Node.Id == worktreeNode.Id)
            || (worktree is FolderSessionNodeViewModel node && _folderReview?.SessionId == node.Id))
        {
            RefreshVisibleGitView(
                force: boundaryKind
                    is AgentEventKind.Waiting or AgentEventKind.Idle or AgentEventKind.Ended);
        }

        if (result.BecameWaiting)
        {
            // The message is assumed non-null when `BecameWaiting` is set.
            ShowAgentWaitingToastAsync(worktree, result.Message!, displayName);
        }

        // No inbox entry for a workspace the user is already watching; its agent items
        // are cleared instead.
        if (IsWorkspaceInFront(worktree))
        {
            Inbox.ClearAgentSessionsForWorktree(worktree.Path);
        }
        else
        {
            // The repository name comes from the owning repository for worktree rows, from the
            // folder for folder sessions, from `FolderName` for standalone sessions, and is null
            // otherwise.
            Inbox.ApplyAgentEvent(
                result.VisibleKind!.Value,
                result.SessionKey,
                result.Cwd,
                result.Message,
                worktree.InboxContext,
                worktree.Path,
                displayName,
                announceDone: result.AnnounceDone,
                repositoryName: worktreeNode is not null
                    ? AllRepositories
                        .FirstOrDefault(repo => repo.Id == worktreeNode.RepositoryId)
                        ?.DisplayName
                    : (worktree as FolderSessionNodeViewModel)?.Folder?.DisplayName
                      ?? (worktree as StandaloneSessionNodeViewModel)?.FolderName,
                worktree.WorkspaceDisplayName,
                sourceIssueUrl: worktreeNode?.SourceIssueUrl,
                sourceIssueTitle: worktreeNode?.SourceIssueTitle,
                harnessKind: worktree.HarnessKind,
                failed: result.Failed);
        }
    }


    /// <summary>
    /// The signal on a chat tab belongs to the worktree the chat is working in. What shows
    /// on that worktree is the most urgent status reported by any chat tab under it, so one
    /// tab cannot erase what another still needs the user for.
    /// </summary>
    private (AgentEventKind? Status, string? Message, bool Failed, bool Paused)
        AggregateWorktreeStatus(
            WorkspaceRowViewModel wt,
            AgentEventKind? eventKind,
            string? eventMessage,
            bool eventFailed,
            bool eventPaused)
    {
        // Starts from the event's own rank, or -1 without an event, then scans every tracker
        // snapshot. Ties keep the earlier candidate because the comparison is strict, so the event
        // wins a tie. A higher-ranked snapshot replaces kind, message, failed and paused together,
        // which keeps the four fields consistent with one source.
        var bestKind = eventKind;
        var bestRank = eventKind is { } kind
            ? AgentStatusRank(kind, eventFailed)
            : -1;
        var bestMessage = eventMessage;
        var bestFailed = eventFailed;
        var bestPaused = eventPaused;

        foreach (var snap in _agentTracker.Snapshots)
        {
            // Snapshots without a visible kind or a working directory are skipped. Reference
            // equality requires the snapshot to resolve to this very row instance.
            if (snap.VisibleKind is not { } snapKind
                || string.IsNullOrEmpty(snap.Cwd)
                || !ReferenceEquals(ResolveStatusNode(snap.SessionKey, snap.Cwd), wt))
            {
                continue;
            }
            var rank = AgentStatusRank(snapKind, snap.Failed);
            if (rank > bestRank)
            {
                bestKind = snapKind;
                bestRank = rank;
                bestMessage = snap.Message;
                bestFailed = snap.Failed;
                bestPaused = snap.Paused;
            }
        }

        return (bestKind, bestMessage, bestFailed, bestPaused);
    }


    /// <summary>
    /// Linear scan of the tab map with an ordinal key comparison, returning the first tab whose
    /// session matches, or null when no tab hosts the session.
    /// </summary>
    private string? TabHostingSession(string sessionKey)
    {
        foreach (var (tabKey, tab) in _agentSessionByTab)
        {
            if (string.Equals(tab.SessionKey, sessionKey, StringComparison.Ordinal))
            {
                return tabKey;
            }
        }
        return null;
    }

}
