using System.Linq;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Whether a working-copy Git view is on screen — the single "is anybody
    /// looking?" answer that both the boundary auto-refresh and the idle poll
    /// gate on.
    /// </summary>
    private bool IsGitViewOnScreen => IsWorktreeGitViewOnScreen || IsFolderReviewOnScreen;


    private void OnAgentStatusChanged(object? sender, AgentStatusEvent e)
    {
        // Tracker state, tab maps and view models are only touched on the UI thread, so the
        // handler may be raised from any thread and all work is posted there.
        Dispatcher.UIThread.Post(() =>
        {
            // A failure here is logged and dropped; letting it escape the posted callback would
            // surface on the UI dispatcher instead of this one report.
            try
            {
                // The tracker is updated first and unconditionally; everything below reads its
                // result, including the session key that ties tab, node and inbox together.
                var result = _agentTracker.Apply(e);

                // Agent-scoped reports and heartbeat/rejoin reports leave tab
                // tracking, the resume map and scheduled Enters alone.
                if (e.AgentId is null)
                {
                    if (!string.IsNullOrEmpty(e.TabId))
                    {
                        TrackAgentTab(e.TabId, result.SessionKey, e);
                    }

                    // Resolved once and shared by the resume map, the activity notice and the
                    // scheduled-Enter cancel, so all three act on the same workspace.
                    var node = ResolveStatusNode(result.SessionKey, e.Cwd);
                    // A tab-scoped report with no agent kind stays null rather than inheriting the
                    // node's harness, so it still reaches the AI panel below.
                    var agentKind = e.AgentKind ?? (e.TabId is null ? node?.HarnessKind : null);
                    if (agentKind is null or "claude" or "custom")
                    {
                        AiPanel?.NotifyAgentActivity(e.Cwd, e.TranscriptPath, e.Kind, e.TabId);
                    }

                    // Remember the session behind this workspace so a later tab can
                    // resume it. Only a resumable id is remembered. A folder session
                    // also keys the map under its own path.
                    if (!string.IsNullOrWhiteSpace(e.Cwd) && !string.IsNullOrWhiteSpace(e.SessionId))
                    {
                        // A folder session is remembered under both the reported cwd and the
                        // folder's own path; when both normalize to the same string, Distinct
                        // keeps one write.
                        var keys = node is FolderSessionNodeViewModel folderNode && !string.IsNullOrEmpty(node.Path)
                            ? new[] { WorkspacePathMatcher.Normalize(e.Cwd), WorkspacePathMatcher.Normalize(folderNode.Path) }
                            : new[] { WorkspacePathMatcher.Normalize(e.Cwd) };
                        foreach (var key in keys.Distinct(StringComparer.Ordinal))
                        {
                            // A SessionEnd never stores an id, even a resumable one; it can only
                            // remove.
                            if (e.Kind == AgentEventKind.Ended)
                            {
                                // The session behind this cwd just ended: drop the stale
                                // remembered id so the next tab starts fresh instead of
                                // resuming the ended conversation.
                                if (_sessionByCwd.TryGetValue(key, out var ended)
                                    && string.Equals(ended, e.SessionId, StringComparison.Ordinal))
                                {
                                    // Removal is guarded on the same session id, so an end from an
                                    // older session cannot drop an id a newer session has already
                                    // written for this cwd.
                                    _sessionByCwd.Remove(key);
                                }
                            }
                            else if (AiHarness.IsResumableSessionId(e.SessionId))
                            {
                                // A non-resumable id is not written, and it also leaves any
                                // earlier resumable id in place.
                                _sessionByCwd[key] = e.SessionId!;
                            }
                        }
                    }

                    // A tab's agent just exited: drop a pending scheduled Enter
                    // for that workspace — the send would reach the shell behind it.
                    // An OpenCode boot handover (TUI restart) is not an exit, so it
                    // doesn't cancel.
                    if (e.Kind == AgentEventKind.Ended && node is not null
                        && !IsOpenCodeBootHandover(e, node)
                        && ScheduledEnters.TryGet(node.Path) is { } pending)
                    {
                        // A report with no tab cancels whatever is pending for the path; a
                        // tab-scoped report only cancels an Enter scheduled for that same tab.
                        if (e.TabId is null ||
                            string.Equals(e.TabId, pending.TabKey, StringComparison.Ordinal))
                        {
                            if (ScheduledEnters.Cancel(node.Path))
                            {
                                // The toast is shown only when Cancel reports it actually removed
                                // something, so a racing cancel does not announce twice.
                                Toasts.Show("Scheduled Enter cancelled. The agent session ended.");
                            }
                        }
                    }
                }

                // A report that is not visible must not repaint the shared status UI.
                if (result.VisibleKind is not { } visibleKind)
                {
                    // The folder-session mapping is dropped on end even for a report that paints
                    // nothing; returning early would otherwise leak it.
                    if (e.Kind == AgentEventKind.Ended && e.AgentId is null)
                    {
                        _folderSessionBySessionKey.Remove(result.SessionKey);
                    }
                    // Nothing below runs for an invisible report, including the review refresh and
                    // the inbox.
                    return;
                }
                // A heartbeat or rejoin carries no boundary of its own: the
                // tracker's visible kind stands in for it.
                var shownKind = e.Kind;
                // shownKind is what drives the force flag of the Git refresh; the inbox card uses
                // the tracker's own visible kind.
                ApplyVisibleAgentStatus(result, shownKind, e.AgentKind);

                // The session ended: drop its folder-session mapping.
                if (e.Kind == AgentEventKind.Ended && e.AgentId is null)
                {
                    // Removed only after the repaint, because ResolveStatusNode may still need
                    // this mapping to find the folder node.
                    _folderSessionBySessionKey.Remove(result.SessionKey);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional log allows a view model built without a logger.
                _logger?.LogWarning(ex, "Handling agent status event failed");
            }
        });
    }

    /// <summary>
    /// True when <paramref name="e"/> carries an OpenCode boot session id while the
    /// workspace still has a visible tracked session — the TUI's restart handover,
    /// not a real exit. Lets <c>OnAgentStatusChanged</c> skip the scheduled-Enter
    /// cancel that a genuine exit warrants.
    /// </summary>
    private bool IsOpenCodeBootHandover(AgentStatusEvent e, WorkspaceRowViewModel node) =>
        Zensavex.App.Services.AiHarness.IsOpenCodeBootSessionId(e.SessionId)
        && _agentTracker.Snapshots.Any(s => s.VisibleKind is not null
            && !string.IsNullOrEmpty(s.Cwd)
            && ResolveStatusNode(s.SessionKey, s.Cwd) == node);


    /// <summary>
    /// Only the most recent cwd is remembered, so two unmatched cwds that alternate log every time.
    /// </summary>
    private void LogUnmatchedAgentCwd(string cwd)
    {
        // One line per distinct cwd is the signal; repeats of the same cwd are not.
        if (string.Equals(_lastUnmatchedAgentCwd, cwd, StringComparison.Ordinal))
        {
            return;
        }
        _lastUnmatchedAgentCwd = cwd;
        _logger?.LogInformation("agent-event cwd {Cwd} matched no worktree — status not shown", cwd);
    }

    /// <summary>
    /// The status a worktree's icon, rail dot, and attention echo share. A worktree holds one
    /// status at a time, but it can host several agent sessions on one path, so a run must not
    /// simply overwrite the worktree's status: the most attention-worthy visible session that
    /// resolves to this worktree is what is shown.
    /// </summary>
    private (AgentEventKind? Kind, string? Message, bool Failed) AggregateWorktreeStatus(
        WorkspaceRowViewModel wt, AgentEventKind? eventKind, string? eventMessage, bool eventFailed)
    {
        var bestKind = eventKind;
        // Rank -1 sits below every real rank, so any visible snapshot replaces a missing event;
        // for example, with no event and one Idle snapshot, Idle at rank 1 wins.
        var bestRank = eventKind is { } ek ? AgentStatusRank(ek, eventFailed) : -1;
        var message = eventMessage;
        var failed = eventFailed;

        foreach (var snap in _agentTracker.Snapshots)
        {
            if (snap.VisibleKind is not { } kind
                || string.IsNullOrEmpty(snap.Cwd)
                || ResolveStatusNode(snap.SessionKey, snap.Cwd) != wt)
            {
                continue;
            }

            var rank = AgentStatusRank(kind, snap.Failed);
            // Strictly greater: among equal ranks the event, or else the first matching snapshot,
            // keeps its message and failed flag.
            if (rank > bestRank)
            {
                bestKind = kind;
                bestRank = rank;
                message = snap.Message;
                failed = snap.Failed;
            }
        }

        return (bestKind, message, failed);
    }

    /// Usage store resolved lazily through the scope factory.
    private IAgentUsageStore? UsageStore
    {
        get
        {
            // Resolution is retried on every read until it yields a store; a failure in scope
            // creation or lookup leaves the property null instead of throwing.
            if (_usageStore is null && _scopeFactory is not null)
            {
                try
                {
                    // The scope is disposed straight away and the resolved instance outlives it,
                    // so this only holds up for a service whose lifetime does not depend on that
                    // scope.
                    using var scope = _scopeFactory.CreateScope();
                    _usageStore = scope.ServiceProvider.GetService<IAgentUsageStore>();
                }
                catch { }
            }
            return _usageStore;
        }
    }

    /// <summary>Drops a workspace's share of the usage tab on dismantle, best-effort.</summary>
    private void ForgetWorkspaceUsage(string worktreeDirectory)
    {
        try
        {
            // A missing store or a failing Forget is ignored; dismantling a workspace does not
            // wait on the usage tab.
            UsageStore?.Forget(worktreeDirectory);
        }
        catch { }
    }

    /// <summary>Forgets every token number keyed to one (retired agent CLI) tab, best-effort.</summary>
    private void ForgetTabUsage(string tabKey)
    {
        try
        {
            UsageStore?.ForgetTab(tabKey);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records a session-tab hook event's tab → session mapping (latest wins).
    /// A SessionEnd removes the mapping — but only the mapping it is ending: a
    /// SessionStart that won the respawn race could already have re-mapped the
    /// tab to the new session, which an unconditional removal would wipe until
    /// the next event.
    /// </summary>
    private void TrackAgentTab(string tabId, string sessionKey, AgentStatusEvent e)
    {
        // On a miss, existing is the default value, so sameSession compares against a null key and
        // is false for any real session key.
        _agentSessionByTab.TryGetValue(tabId, out var existing);
        var sameSession = existing.SessionKey == sessionKey;
        if (e.Kind == AgentEventKind.Ended)
        {
            if (sameSession)
            {
                // Only the mapping of the session that is ending is removed, so an end that
                // arrives after a respawn's SessionStart keeps the new mapping.
                _agentSessionByTab.Remove(tabId);
            }
            return;
        }

        // A report with no agent kind is recorded as claude, which the interrupt probe then
        // accepts.
        _agentSessionByTab[tabId] = new AgentTabSession(
            sessionKey,
            e.AgentKind ?? "claude",
            // The transcript path scopes the interrupt probe to this chat; a
            // report without one keeps the same session's earlier path.
            e.TranscriptPath ?? (sameSession ? existing.TranscriptPath : null));
    }

    private void ForgetAgentTab(string tabKey)
    {
        _agentSessionByTab.Remove(tabKey);
    }

    private void ForgetAgentTabsOf(string worktreeDirectory)
    {
        // Tab keys are the worktree directory followed by "#", so this prefix matches only that
        // worktree's tabs; the trailing "#" keeps a sibling such as "/a/b2" out when removing
        // "/a/b".
        var prefix = worktreeDirectory + "#";
        // The keys are copied with ToList first, since removing from a dictionary while
        // enumerating it throws.
        foreach (var tabKey in _agentSessionByTab.Keys
                     .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
                     .ToList())
        {
            _agentSessionByTab.Remove(tabKey);
        }
    }

    // MARK: Interrupt probe (write-then-verify)

    /// <summary>
    /// Lazily-resolved transcript probe for the write-then-verify interrupt
    /// check, pulled from a throwaway scope and cached here.
    /// </summary>
    private IAgentTranscriptProbe? TranscriptProbe
    {
        get
        {
            if (_transcriptProbe is null && _scopeFactory is not null)
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    _transcriptProbe = scope.ServiceProvider.GetService<IAgentTranscriptProbe>();
                }
                catch { }
            }
            return _transcriptProbe;
        }
    }

    /// <summary>
    /// Handles an Escape the agent-TUI host saw pass to its foreground agent.
    /// Only Claude Code, custom and Codex tabs with a known transcript are
    /// probed, and only while their session is working or waiting; the probe
    /// then verifies against the transcript whether the turn really ended.
    /// </summary>
    private void OnAgentInterruptKeyTyped(object? sender, AiPanelViewModel.AgentInterruptKey key)
    {
        if (!_agentSessionByTab.TryGetValue(key.TabKey, out var tab))
        {
            return;
        }
        if (tab.AgentKind is not ("claude" or "custom" or "codex"))
        {
            return;
        }

        if (string.IsNullOrEmpty(tab.TranscriptPath))
        {
            return;
        }

        // Only a session the tracker currently has mid-turn can be interrupted;
        // an Escape at an idle prompt must not spawn a probe or a false toast.
        // Waiting is included: a turn that ended with questions outstanding is
        // still cancellable, so its Escape counts like any other.
        var visibleKind = _agentTracker.Snapshots
            .FirstOrDefault(s => s.SessionKey == tab.SessionKey).VisibleKind;
        if (visibleKind is not (AgentEventKind.Working or AgentEventKind.Waiting))
        {
            return;
        }

        var probe = TranscriptProbe;
        if (probe is null)
        {
            return;
        }

        // One verdict per tab: a second key must not run the terminal-evidence
        // wait twice.
        if (!_interruptProbesInFlight.Add(key.TabKey))
        {
            return;
        }

        // The running task is kept on InterruptProbe and is not awaited here.
        InterruptProbe = ProbeInterruptAsync(probe, key.TabKey, tab, key.AtUtc);
    }

    /// <summary>
    /// Verdicts an interrupt delivery against the tab's transcript and, when it
    /// confirms the turn died, marks the session interrupted in the tracker and
    /// repaints it as a finished turn.
    /// </summary>
    private async Task ProbeInterruptAsync(
        IAgentTranscriptProbe probe,
        string tabKey,
        AgentTabSession tab,
        DateTime keyPressedUtc)
    {
        var confirmed = false;
        try
        {
            // ConfigureAwait(false) lets the wait finish off the UI thread, so all state changes
            // after it are posted back.
            confirmed = await probe.WaitForInterruptAsync(
                tab.AgentKind, tab.TranscriptPath, keyPressedUtc).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A probe that throws counts as unconfirmed; the finally-style post below still frees
            // the tab's slot.
            _logger?.LogDebug(ex, "agent interrupt probe failed for tab {Tab}", tabKey);
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Removed before the verdict check, so a failed or negative probe still lets the next
            // Escape on this tab probe again.
            _interruptProbesInFlight.Remove(tabKey);
            if (!confirmed)
            {
                return;
            }
            try
            {
                // A null result means the tracker no longer knows the session or has nothing to
                // repaint; then nothing is logged or shown.
                if (_agentTracker.MarkInterrupted(tab.SessionKey) is not { } result)
                {
                    return;
                }
                _logger?.LogInformation(
                    "agent interrupt detected agent={AgentKind} session={SessionId} tab={TabId} shows={Shows}",
                    tab.AgentKind,
                    tab.SessionKey,
                    tabKey,
                    result.VisibleKind);
                // Passed as Finished so the Git view refresh is forced and the inbox treats the
                // interrupt as the end of a turn.
                ApplyVisibleAgentStatus(
                    result,
                    AgentEventKind.Idle,
                    tab.AgentKind);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Applying an agent interrupt failed");
            }
        });
    }

    /// <summary>
    /// Resolves the reporting tab's worktree and clears it, so an Interrupted
    /// (or any status) icon isn't left showing after the session has been ended.
    /// </summary>
    private void ClearStaleAgentStatus(string worktreeDirectory)
    {
        var wt = ResolveStatusNodeByPath(worktreeDirectory);
        if (wt is null)
        {
            return;
        }

        // Forget the cwd's tracker sessions first, so a stray later event of
        // the cleared run starts fresh instead of lighting the old status back up.
        ForgetTrackerSessionsOf(wt);
        if (!wt.IsAgentActive)
        {
            // Without this guard an already-clear workspace would still rebuild the rail and
            // notify the dashboard.
            return; // nothing was showing — the clear is a no-op
        }

        wt.ClearAgentStatus();
        Inbox.ClearAgentSessionsForWorktree(wt.Path);
        RebuildRailWorkspaces();
        Dashboard.NotifyAgentStatusChanged();
    }


    /// <summary>
    /// A worktree is leaving the rail (removed in either remove dialog): forget
    /// its inbox cards, and drop its agent slice from the dashboard so a removed
    /// worktree can neither pin the fleet in Working nor age out of Recent.
    /// </summary>
    private void ForgetDeletedWorktreeAgentState(WorktreeNodeViewModel wt)
    {
        // The tracker and the inbox are always cleared, even when no status icon is showing.
        ForgetTrackerSessionsOf(wt);
        Inbox.ClearAgentSessionsForWorktree(wt.Path);
        if (!wt.HasAgentStatus)
        {
            return;
        }

        wt.ClearAgentStatus();
        RebuildRailWorkspaces();
        Dashboard.NotifyAgentStatusChanged();
    }

    // MARK: Worktree-row agent status

    /// <summary>
    /// How urgent an agent status is, as the reported ICON. With several agent sessions
    /// reporting in, several statuses can be live at once, and the worktree shows the
    /// one that needs attention, not the most recent. A failed finish or session end
    /// ranks between a clean finish and a working turn.
    /// </summary>
    private static int AgentStatusRank(AgentEventKind kind, bool failed = false) => kind switch
    {
        AgentEventKind.Waiting => 5,
        AgentEventKind.Working => 4,
        AgentEventKind.Idle or AgentEventKind.Ended when failed => 3,
        AgentEventKind.Idle => 2,
        _ => 0,
    };


    /// <summary>
    /// Refreshes the Git view on screen, at most once per refresh interval (the poll
    /// interval for periodic refreshes) unless <paramref name="force"/> is set.
    /// </summary>
    private void RefreshVisibleGitView(bool force, bool periodic = false)
    {
        if (!IsGitViewOnScreen)
        {
            return;
        }

        var now = GitViewUtcNow();
        // Periodic ticks use the poll interval, while boundary and activation refreshes use the
        // refresh interval; both share one timestamp, so either one delays the other.
        var interval = periodic ? GitViewPollInterval : GitViewRefreshInterval;
        if (!force && now - _gitViewRefreshedAt < interval)
        {
            return;
        }

        // Stamped before the refresh starts, so a slow or failing refresh still counts as one
        // attempt within the interval.
        _gitViewRefreshedAt = now;
        // The folder review wins when both views could be on screen; only one view is refreshed
        // per call.
        if (IsFolderReviewOnScreen)
        {
            _folderReview!.RefreshAsync(periodic);
            return;
        }

        _worktreeDetail?.RefreshWorkingCopyAsync(periodic);
    }


    private void UpdateInboxOnScreen()
    {
        // The inbox counts as on screen only after the startup landing ends, while its tab is
        // selected and the window is active; each of the three setters recomputes it.
        Inbox.IsOnScreen = !_startupLandingPending
            && SelectedActivityTab == ActivityTab.Inbox
            && _windowActive;
    }

    /// <summary>
    /// Advances the type-and-Enter onboarding step; it only counts as visible while
    /// the window is active, no modal or break is up, and the primary terminal tab
    /// of the Workspace tab is the one on screen.
    /// </summary>
    internal Task TickOnboardingAsync(bool windowActive, bool agentInputReady)
    {
        var panel = AiPanel;
        if (!Onboarding.IsTypeAndEnterPending || panel is null)
        {
            return Task.CompletedTask;
        }

        // When there is no primary tab the step is treated as not visible, but the tick still runs
        // so onboarding can react.
        var primary = panel.CurrentTerminalTabs.FirstOrDefault(t => t.IsPrimary);
        var visible = windowActive
            && !(_dialogService?.IsModalOpen ?? false)
            && !Health.IsBreakActive
            && IsWorkspaceTabSelected
            && !panel.IsLaunching
            && panel.IsTerminalHostVisible
            && primary is not null
            && string.Equals(panel.CurrentSessionKey, primary.Key, StringComparison.Ordinal)
            && (Onboarding.TypeAndEnterAsPopover || panel.Properties.ShowPanel);
        // The tick is always forwarded, with visible false when any condition fails.
        return Onboarding.TickTypeAndEnterAsync(visible, panel.CurrentTerminalDirectory, agentInputReady);
    }


    private void OnOnboardingTipsReenabled(object? sender, EventArgs e)
    {
        RefreshStatusOffProbeAsync(AiPanel?.Properties.Node);
    }


    internal void TickAutomationProbe(bool windowActive, DateTime nowUtc)
    {
        if (!windowActive)
        {
            return;
        }
        if (Health.IsBreakActive)
        {
            return;
        }
        if (!IsAutomationOnScreen)
        {
            return;
        }
        // A clock that went backwards probes again rather than waiting it out.
        if (nowUtc >= _automationProbedAt && nowUtc - _automationProbedAt < AutomationProbeInterval)
        {
            return;
        }

        _automationProbedAt = nowUtc;
        Automation.ProbeAsync();
    }

    internal void TickGitViewRefresh(bool windowActive)
    {
        if (!windowActive)
        {
            return;
        }
        if (Health.IsBreakActive)
        {
            return;
        }

        // Only periodic ticks use the longer poll interval; the on-screen check is left to
        // RefreshVisibleGitView.
        RefreshVisibleGitView(force: false, periodic: true);
    }

    /// <summary>
    /// Acknowledges every failed tracker session under a workspace.
    /// </summary>
    private void AcknowledgeAgentStatus(WorkspaceRowViewModel worktree)
    {
        // Only failed snapshots are collected, so acknowledging leaves working or waiting sessions
        // untouched.
        var keys = _agentTracker.Snapshots
            .Where(s => s.Failed && !string.IsNullOrEmpty(s.Cwd)
                && ResolveStatusNode(s.SessionKey, s.Cwd) == worktree)
            .Select(s => s.SessionKey)
            .ToList();
        _agentTracker.AcknowledgeFailures(keys);
    }

    /// <summary>The assistant's own display name, for toasts ("Claude Code is waiting").</summary>
    private static string AgentDisplayName(WorkspaceRowViewModel worktree, string? reportedKind)
    {
        // A blank reported kind falls back to the workspace's harness; a null harness there is
        // shown as Claude Code.
        var kind = string.IsNullOrWhiteSpace(reportedKind) ? worktree.HarnessKind : reportedKind;
        if (kind is null || string.Equals(kind, "claude", StringComparison.Ordinal))
        {
            return "Claude Code";
        }

        if (string.Equals(kind, "codex", StringComparison.Ordinal))
        {
            return "Codex";
        }

        if (string.Equals(kind, "opencode", StringComparison.Ordinal))
        {
            return "OpenCode";
        }

        // Any other kind, such as custom, uses the workspace's own harness display name, not the
        // reported kind.
        return worktree.HarnessDisplayName;
    }
}
