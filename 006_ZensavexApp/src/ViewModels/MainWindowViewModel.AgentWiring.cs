using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

// Agent status, transcript probes, desktop notification, window activation
// and session-open routing.
public partial class MainWindowViewModel {


    // Forget every tracker session whose status resolves to this row, plus
    // the sticky keys those sessions (and a session row's own id) held.
    private void ForgetTrackerSessionsOf(WorkspaceRowViewModel wt)
    {
        // Sessions with no cwd are skipped: they cannot resolve to a row, so they are never
        // forgotten through this path.
        var sessionKeys = _agentTracker.Snapshots
            .Where(s => !string.IsNullOrEmpty(s.Cwd) &&
                        ReferenceEquals(ResolveStatusNode(s.SessionKey, s.Cwd), wt))
            .Select(s => s.SessionKey)
            .ToList();
        // Forget the tracker sessions before the sticky keys so both sides drop the same list of
        // keys.
        _agentTracker.Forget(sessionKeys);
        foreach (var sessionKey in sessionKeys)
            ForgetStickySessionKey(sessionKey);

        // Folder and standalone session rows also own sticky keys under their own id, beyond those
        // of the sessions that resolved to them.
        if (wt is FolderSessionNodeViewModel folderSession)
        {
            ForgetStickyFolderSessionKeys(folderSession.Id);
            return;
        }
        if (wt is StandaloneSessionNodeViewModel standaloneSession)
            ForgetStickyStandaloneSessionKeys(standaloneSession.Id);
    }


    // The desktop "X is waiting" nudge, unless the inbox desktop
    // notifications setting is off.
    private async Task ShowAgentWaitingToastAsync(
        WorkspaceRowViewModel wt,
        string message,
        string agentName)
    {
        try
        {
            // Without a scope factory the setting cannot be read, so the notification is shown as
            // if the setting were on.
            if (_scopeFactory is not null)
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider
                    .GetRequiredService<ISettingsService>();
                // The setting defaults to true, so a missing key still notifies.
                if (!await settings.GetBoolAsync("notifications.inboxDesktopOn", true))
                    return;
            }
            var worktreeLabel = wt.InboxContext;
            // An empty or whitespace message leaves just the worktree label as the body, e.g.
            // "repo/feature" rather than "repo/feature: ".
            var body = string.IsNullOrWhiteSpace(message)
                ? worktreeLabel
                : $"{worktreeLabel}: {message}";
            _desktopNotifier?.Show(agentName + " is waiting", body,
                new NotificationTarget.Worktree(wt.Path));
        }
        catch (Exception ex)
        {
            // A failed settings read or notifier call only logs at debug; the agent event that
            // triggered it is not affected.
            _logger?.LogDebug(ex, "Showing the agent-waiting notification failed");
        }
    }


    // A worktree detail is showing either on the Git activity tab or as the
    // opened, selected git tab of the workspace's AI panel.
    private bool IsWorktreeGitViewOnScreen
    {
        get
        {
            if (_worktreeDetail is null)
                return false;
            if (SelectedActivityTab == ActivityTab.Git)
                return true;
            if (SelectedActivityTab != ActivityTab.Workspace)
                return false;
            var panel = AiPanel;
            return panel is not null && panel.GitTabOpened && panel.IsGitTabSelected;
        }
    }


    internal void NotifyWindowActivated()
    {
        _windowActive = true;
        UpdateInboxOnScreen();
        // Activation first marks the window active so WorkspaceInFront can resolve, then
        // acknowledges what is now visible.
        AcknowledgeWorkspaceInFront();
        RefreshVisibleGitView(force: false);
        // A break suppresses the automation probe; the timestamp is reset so the periodic tick
        // waits a full interval after this probe.
        if (IsAutomationOnScreen && !Health.IsBreakActive)
        {
            _automationProbedAt = DateTime.UtcNow;
            Automation.ProbeAsync();
        }
    }

    // The workspace row the user is actually looking at: the active window's
    // workspace tab, outside the startup landing and any break.
    private WorkspaceRowViewModel? WorkspaceInFront()
    {
        // Any of these means the user is not actually looking at a workspace, so nothing gets
        // acknowledged.
        if (!_windowActive || _startupLandingPending || Health.IsBreakActive ||
            !IsWorkspaceTabSelected)
            return null;
        if (AiPanel?.SelectedWorkspacePath is not { Length: > 0 } path)
            return null;
        return ResolveStatusNodeByPath(path);
    }

    private bool IsWorkspaceInFront(WorkspaceRowViewModel wt) =>
        ReferenceEquals(WorkspaceInFront(), wt);

    private void AcknowledgeWorkspaceInFront()
    {
        if (WorkspaceInFront() is not { } wt)
            return;
        Inbox.ClearAgentSessionsForWorktree(wt.Path);
        AcknowledgeAgentStatus(wt);
    }

    internal void NotifyWindowDeactivated()
    {
        _windowActive = false;
        UpdateInboxOnScreen();
    }

    internal void EndStartupLanding()
    {
        _startupLandingPending = false;
        UpdateInboxOnScreen();
    }


    private void OnModalOpening(object? sender, EventArgs e)
    {
        Onboarding.CloseTypeAndEnter();
        Onboarding.CloseChecklist();
    }


    private bool IsAutomationOnScreen =>
        SelectedActivityTab == ActivityTab.Automation;

    internal void TickAutomationProbe(bool windowActive) =>
        TickAutomationProbe(windowActive, DateTime.UtcNow);


    internal void TickDocumentRefresh(bool windowActive)
    {
        // Unlike the git and automation ticks, this one runs with the window inactive and passes
        // windowActive down to the panel.
        if (Health.IsBreakActive || !IsWorkspaceTabSelected)
            return;
        AiPanel?.TickDocumentRefresh(windowActive);
    }


    private void OnAgentSessionActivateRequested(
        object? sender, AgentSessionActivation activation)
    {
        // Bring the requested tab forward first, then focus its worktree.
        if (activation.TabKey is { Length: > 0 } focusTab)
            AiPanel?.SetActiveTab(focusTab);
        FocusWorktree(activation.ActivatePath);
    }


    /// <summary>
    /// Focus a worktree the user chose from an attention surface
    /// (notification click), one dispatcher tick later on the UI thread.
    /// </summary>
    private void OnWorktreeFocusRequested(object? sender, string worktreePath) =>
        Dispatcher.UIThread.Post(() => ActivateAgentWorktree(worktreePath));


    // The handler flips the activity tab and the Inbox tab, optionally
    // focuses a specific entity, and activates the main window.
    private void OnInboxFocusRequested(object? sender, InboxFocusRequest e) =>
        Dispatcher.UIThread.Post(() => ActivateInbox(e.Kind, e.EntityId));

    internal void ActivateInbox(InboxItemKind kind, Guid? entityId = null)
    {
        try
        {
            // A deliberate navigation to the inbox is the user's chosen
            // landing.
            _screenChosenSinceLaunch = true;
            // Forced false first, so an inbox already on screen is re-derived in the finally block
            // after the tab switch rather than keeping a stale value.
            Inbox.IsOnScreen = false;
            // Only handoff items open the Handoffs tab; every other kind lands on Following.
            Inbox.SelectedTab = kind == InboxItemKind.Handoff
                ? InboxTab.Ai
                : InboxTab.All;
            if (entityId is { } id)
                Inbox.FocusEntity(id);
            SelectedActivityTab = ActivityTab.Inbox;
            ActivateMainWindow();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Activating inbox from notification failed");
        }
        finally
        {
            // Re-derive whether the inbox is on screen from the window
            // state and the selected activity tab.
            UpdateInboxOnScreen();
        }
    }

    private void OnAppActivationRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(ActivateMainWindow);

    private void OnSessionOpenRequested(
        object? sender,
        SessionOpenRequest e) =>
        Dispatcher.UIThread.Post(
            async () => await HandleSessionOpenRequestAsync(e));


    // The worktree whose path best matches the cwd.
    internal WorktreeNodeViewModel? FindWorktreeByPath(string cwd) =>
        WorkspacePathMatcher.BestMatch(
            cwd,
            AllRepositories.SelectMany(repo => repo.Worktrees),
            wt => wt.Path);

    internal RepositoryNodeViewModel? FindRepositoryByPath(string cwd) =>
        WorkspacePathMatcher.BestMatch(
            cwd, AllRepositories, repo => repo.CanonicalPath);


    public bool HasActiveInAppAgents
    {
        get
        {
            var (working, waiting) = CountActiveInAppAgents();
            return working + waiting > 0;
        }
    }

    /// <summary>
    /// Whether closing the window needs a confirmation: active in-app AI
    /// sessions, or a workflow with unsaved editor work.
    /// </summary>
    public bool NeedsCloseConfirmation =>
        HasActiveInAppAgents || Automation.HasUnsavedWorkflows;

    /// <summary>
    /// Confirm closing the app while in-app agents run or workflows are
    /// unsaved. Flushes the editor first, so the dialog counts what the
    /// close would really lose; closes without asking when there is no
    /// dialog host.
    /// </summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        var (working, waiting) = CountActiveInAppAgents();
        // Flush first so pending editor parses land before the unsaved list is read.
        Automation.FlushPendingParses();
        var unsavedNames = Automation.UnsavedWorkflowNames;
        if (working + waiting == 0 && unsavedNames.Count == 0) return true;
        // No dialog host (outside the app, or tests that don't supply one):
        // default to closing.
        if (_scopeFactory is null) return true;

        using var scope = _scopeFactory.CreateScope();
        var dialog = scope.ServiceProvider
            .GetRequiredService<IConfirmDialogService>();
        // Unsaved workflows take the dialog that lists them; agent counts are passed to both
        // variants.
        return unsavedNames.Count == 0
            ? await dialog.ConfirmCloseWithActiveAgentsAsync(working, waiting)
            : await dialog.ConfirmCloseWithUnsavedWorkflowsAsync(
                unsavedNames, working, waiting, !ShowAutomation);
    }


    // The worktree-detail callbacks shared by both hosts. The deletion
    // callback is the one split: a detail hosted by the folder review
    // handles deletion differently from a standalone one.
    private void WireWorktreeDetail(
        WorktreeDetailViewModel detail, bool hostedByFolderReview)
    {
        detail.Toasts = Toasts;
        // Exactly one deletion handler is attached; unwiring removes both so it works for either
        // host.
        if (hostedByFolderReview)
            detail.WorktreeDeleted += OnHostedWorktreeDeleteRequested;
        else
            detail.WorktreeDeleted += OnWorktreeDeleted;
        detail.OpenResolverRequested += OnOpenResolverRequested;
        detail.RewordRequested += OnRewordRequested;
        detail.CherryPickRequested += OnCherryPickRequested;
        detail.CreatePrRequested += OnCreatePrRequested;
        detail.PrCreated += OnPrCreated;
        detail.BranchSwitched += OnBranchSwitched;
        detail.PrCheckedOut += OnWorktreeCreated;
        detail.OpenIntegrationsAction = OpenRepositoryAccountsAsync;
    }

}
