using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;
#pragma warning disable CS0067

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{

    /// <summary>
    /// Forgets a directory's running state once its last terminal tab is gone. Also removes what was
    /// hosting it: the open worktree moves to the Git tab's view when that points at it, otherwise the
    /// workspace is emptied back to the AI tab.
    /// </summary>
    private void HandleLastTabGone(string worktreeDirectory)
    {
        // A still-running speculation is discarded along with its terminal.
        if (_speculationsByPath.Remove(worktreeDirectory, out var abandoned))
        {
            // The record is marked Discarded before its worktree is thrown away, so anyone still
            // holding it sees that it ended.
            abandoned.Status = SpeculationStatus.Discarded;
            // The discard is fire-and-forget: this method is synchronous and never waits on the
            // service.
            if (abandoned.Worktree is { } speculative)
                _ = DiscardSpeculativeViaServiceAsync(speculative);
        }

        // Whether the directory was running decides, further down, whether the exit events are
        // raised. A directory that was not running raises none of them.
        var wasRunning = _running.Remove(worktreeDirectory);
        _startupOverrides.Remove(worktreeDirectory);
        _activeTabKeyByDir.Remove(worktreeDirectory);
        _workspaceTabByDir.Remove(worktreeDirectory);
        // The axis owner is cleared only when it is this directory; another directory's ownership
        // is left alone.
        if (DirEquals(worktreeDirectory, _axisOwnerPath))
            _axisOwnerPath = null;

        // A tab's record must not outlive the tab: the next panel occupying this directory allocates
        // `…#0` again, and an early reader could then attach a stale title to it.
        var keyPrefix = worktreeDirectory + "#";
        // The keys are copied into a list before removal, because a dictionary can't be changed
        // while its keys are being enumerated.
        foreach (var key in _aiTitles.Keys.Where(k => k.StartsWith(keyPrefix, StringComparison.Ordinal)).ToList())
            _aiTitles.Remove(key);
        foreach (var key in _aiTitleReadAt.Keys.Where(k => k.StartsWith(keyPrefix, StringComparison.Ordinal)).ToList())
            _aiTitleReadAt.Remove(key);

        var showedStandaloneEndedCard = false;
        // The workspace view is only torn down when the exited directory is the one on screen.
        // Exits in background directories leave the selection as it is.
        if (string.Equals(SelectedWorkspacePath, worktreeDirectory, StringComparison.Ordinal))
        {
            SelectedWorkspacePath = null;
            // The Git tab survives only when it shows this same worktree. Otherwise every
            // auxiliary tab closes, so nothing is left pointing at a dead directory.
            if (GitTabOpened && GitViewPointsAt(worktreeDirectory))
            {
                SelectedWorkspaceTab = WorkspaceTab.Git;
                RefreshGitTabContent();
                if (GitDetailPointsAt(worktreeDirectory))
                    GitDetail.SwitchToReviewTab();
                else
                    FolderReview?.ShowReviewLanding();
            }
            else
            {
                GitTabOpened = false;
                SkillsTabOpened = false;
                DocumentTabOpened = false;
                SelectedWorkspaceTab = WorkspaceTab.Ai;
                showedStandaloneEndedCard = true;
            }
        }
        // The ended card appears only when the whole workspace was emptied and the directory was
        // the standalone root. With persist false, the card is shown but not stored.
        if (showedStandaloneEndedCard && DirEquals(worktreeDirectory, StandaloneRoot))
            ShowStandaloneEndedCard(folderUnavailable: false);

        // Only raised after the state above is cleared, so a handler that loops back finds nothing left.
        if (wasRunning)
        {
            // The session end is reported before the running-state notifications, so listeners of
            // those already see the agent as ended.
            OnFolderSessionTerminalsExited(worktreeDirectory);
            OnRunningChanged();
            WorkspaceTerminalsExited?.Invoke(this, worktreeDirectory);
        }
        // Raised last and apart from the running events, because emptying can happen without the
        // directory having been running.
        if (showedStandaloneEndedCard)
            WorkspaceContentEmptied?.Invoke(this, EventArgs.Empty);
    }


    private async Task RefreshInstalledAgentsAsync(AgentCliPresence presence)
    {
        try
        {
            // The probe runs on the thread pool. The properties below are set after the await, on
            // the captured context.
            var installed = await Task.Run(presence.Probe);
            // The "missing" flags are set before `_installedAgents` is replaced, and the offers
            // below read the new set.
            IsClaudeTabMissing = installed.IsMissing("claude");
            IsCodexTabMissing = installed.IsMissing("codex");
            IsOpenCodeTabMissing = installed.IsMissing("opencode");
            IsAntigravityTabMissing = installed.IsMissing("antigravity");
            _installedAgents = installed;
            // Offers are reapplied only when some default depends on what is installed: an unset
            // Antigravity choice or a catalog entry.
            if (_antigravityOfferUnset || AiHarness.CatalogOptions.Count > 0)
                ApplyHarnessOffers();
        }
        catch
        {
            // A failed probe leaves the previous state.
        }
    }

    private void ApplyHarnessOffers()
    {
        var offers = _storedHarnessOffers;
        // Nothing is applied until stored offers have loaded at least once.
        if (offers is null)
            return;

        if (_antigravityOfferUnset)
            offers = offers with { Antigravity = HarnessAvailability.AntigravityUnsetDefault(_installedAgents) };
        offers = WithCatalogUnsetDefaults(offers);

        // When every harness is switched off, all of them are offered, so the panel never shows an
        // empty launcher.
        if (!offers.Any)
            offers = EnabledHarnesses.All;

        IsClaudeTabOffered = offers.Claude;
        IsCodexTabOffered = offers.Codex;
        IsOpenCodeTabOffered = offers.OpenCode;
        IsAntigravityTabOffered = offers.Antigravity;
        // The custom tab also needs a non-blank command; an enabled flag alone is not enough.
        IsCustomTabOffered = offers.Custom && !string.IsNullOrWhiteSpace(AgentCommand);
        ApplyCatalogOffers(offers);
        // Catalog offers count too, so a setup with only catalog harnesses still counts as having
        // one enabled.
        HasEnabledHarnesses = IsClaudeTabOffered || IsCodexTabOffered || IsOpenCodeTabOffered || IsAntigravityTabOffered || IsCustomTabOffered || CatalogTabOffers.Count > 0;
    }


    /// <summary>True while the first-launch strip should show for the open directory's primary tab.</summary>
    public bool ShowFirstLaunchStrip
    {
        get
        {
            var strip = FirstLaunchStrip;
            // Checks go from cheapest to costliest. The strip needs an active strip with a
            // directory, a visible host showing that same directory, its primary tab selected, and
            // tips not turned off.
            if (strip is not { IsActive: true } || strip.Directory is not { } directory)
                return false;
            if (!IsTerminalHostVisible
                || !string.Equals(CurrentTerminalDirectory, directory, StringComparison.Ordinal))
                return false;
            // The strip belongs to this directory's primary terminal tab, and only while it is selected.
            if (PrimaryTabKeyFor(directory) is not { } primaryKey || !IsTabSelected(primaryKey))
                return false;
            return !Properties.Onboarding.TipsOff;
        }
    }

    private void OnFirstLaunchStripPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FirstLaunchStripViewModel.IsActive)
            or nameof(FirstLaunchStripViewModel.Directory))
            OnPropertyChanged(nameof(ShowFirstLaunchStrip));
    }

    /// <summary>
    /// Re-evaluates the strip when where the panel is, which tab is shown, or which directory the tab
    /// host presents changes.
    /// </summary>
    private void OnPanelChangedForFirstLaunchStrip(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CurrentSessionKey)
            or nameof(SelectedWorkspaceTab)
            or nameof(SelectedWorkspacePath)
            or nameof(IsTerminalHostVisible)
            or nameof(CurrentTerminalDirectory))
            OnPropertyChanged(nameof(ShowFirstLaunchStrip));
    }

    private void OnPropertiesChangedForFirstLaunchStrip(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replaced Onboarding object matters here. The new object is watched, so its
        // TipsOff changes keep refreshing the strip.
        if (e.PropertyName != nameof(Properties.Onboarding))
            return;
        WatchFirstLaunchStripTips(Properties.Onboarding);
        OnPropertyChanged(nameof(ShowFirstLaunchStrip));
    }

    private void WatchFirstLaunchStripTips(OnboardingViewModel tips)
    {
        // The same object is never subscribed twice, so each TipsOff change raises one
        // notification.
        if (ReferenceEquals(_firstLaunchStripTips, tips))
            return;
        // The old tips object is unsubscribed first, so it stops raising changes for this panel.
        if (_firstLaunchStripTips is not null)
            _firstLaunchStripTips.PropertyChanged -= OnTipsChangedForFirstLaunchStrip;
        _firstLaunchStripTips = tips;
        tips.PropertyChanged += OnTipsChangedForFirstLaunchStrip;
    }

    private void OnTipsChangedForFirstLaunchStrip(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingViewModel.TipsOff))
            OnPropertyChanged(nameof(ShowFirstLaunchStrip));
    }

    internal event Action<string>? PrimaryTabAdded;

    internal string? PrimaryTabKeyFor(string dir) => PrimaryTabFor(dir)?.Key;

    /// <summary>The primary tab key of a folder session's agent, looked up by its root first.</summary>
    internal string? PrimaryTabKeyForFolderSession(Guid sessionId)
    {
        // The panel's own root record wins. The scan over all primary tabs is a fallback for
        // sessions resolved only through the resolver.
        foreach (var (root, id) in _folderSessionByRoot)
        {
            if (id == sessionId && PrimaryTabKeyFor(root) is { } key)
                return key;
        }

        return _tabs.FirstOrDefault(t => t.IsPrimary && FolderSessionIdFor(t.Directory) == sessionId)?.Key;
    }

    internal bool SelectPrimaryTab(string dir)
    {
        var primary = PrimaryTabFor(dir);
        if (primary is null)
            return false;
        SelectTab(primary.Key);
        return true;
    }

    /// <summary>Closes a directory's primary agent terminal, if any, and opens a fresh one.</summary>
    internal async Task<string?> RestartPrimaryTerminalAsync(string dir, Guid? repositoryId)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return null;

        if (PrimaryTabFor(dir) is { } primary)
        {
            // The tab and its title records are removed before TerminalTabExited is raised, so
            // handlers already see the tab gone.
            _tabs.Remove(primary);
            _aiTitles.Remove(primary.Key);
            _aiTitleReadAt.Remove(primary.Key);
            // A startup override is dropped, so the fresh terminal starts with the default
            // startup.
            _startupOverrides.Remove(dir);
            Telemetry?.TabClosed(primary.Key);
            TerminalTabExited?.Invoke(this, new TerminalTabExit(dir, primary.Key, true));
            Serilog.Log.Information("Restarting the agent terminal of a first-launch workspace");
        }

        // The directory is marked as launched this run before the workspace is shown again.
        _launchedThisRun.Add(dir);
        await ShowWorkspaceAsync(dir, repositoryId);
        SelectPrimaryTab(dir);
        OnRunningChanged();
        // Null when showing the workspace created no primary tab.
        return PrimaryTabKeyFor(dir);
    }









    /// <summary>
    /// The folder session whose workspace is rooted at <paramref name="dir"/>: this panel's own record
    /// first, else the resolver.
    /// </summary>
    internal Guid? FolderSessionIdFor(string dir)
    {
        if (!_folderSessionByRoot.TryGetValue(dir, out var sessionId))
            return FolderSessionIdResolver?.Invoke(dir);
        return sessionId;
    }


    /// <summary>
    /// Declares a session's Discard begun, so its terminals exiting meanwhile don't report the agent ended.
    /// </summary>
    internal void BeginFolderSessionDiscard(Guid sessionId) => _folderDiscardsInFlight.Add(sessionId);

    /// <summary>Drops a discard declaration.</summary>
    internal void EndFolderSessionDiscard(Guid sessionId) => _folderDiscardsInFlight.Remove(sessionId);


    /// <summary>Reserves a folder session id up front through the folder-session service.</summary>
    private async Task<Guid> ReserveFolderSessionIdAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().ReserveSessionIdAsync();
    }






    /// <summary>
    /// The agent-start gate: refused where no agent may be hosted; a folder session's workspace also
    /// needs its session's permission to start.
    /// </summary>
    private async Task<bool> MayLaunchAgentAtAsync(string dir)
    {
        if (!MayHostAgentAt(dir))
            return false;

        // A directory that is not a session root needs no session permission.
        if (FolderSessionIdFor(dir) is not { } sessionId)
            return true;

        // A permitted start also marks the session's agent as begun in the service.
        return (await BeginFolderSessionAgentAsync(sessionId, dir)).Started;
    }



    /// <summary>
    /// Whether an agent may run at <paramref name="dir"/>: anywhere outside a folder session's workspace,
    /// and inside one only at its own root of a known session. Refusals are raised with their reason.
    /// </summary>
    private bool MayHostAgentAt(string dir)
    {
        var root = FolderSessionWorkspaceRootOf(dir);
        if (root is null)
            return true;

        var nested = IsBelowFolderSessionRoot(dir);
        var sessionId = FolderSessionIdFor(root);
        // Only the exact root of a known session may host an agent. A nested path, or a root with
        // no known session, is refused.
        if (!nested && sessionId.HasValue)
            return true;

        Serilog.Log.Information("A launch inside a folder session's workspace was refused (nested {Nested}, session known {Known})", nested, sessionId.HasValue);
        FolderSessionLaunchRefused?.Invoke(this, new FolderSessionLaunchRefusal(
            sessionId,
            root,
            nested
                ? "A folder session's agent runs in the session's own folder, never inside one of its repositories. Open the session instead."
                : "Zensavex doesn't know this folder session yet, so it can't start its agent. Open it from the sidebar."));
        return false;
    }





    /// <summary>
    /// Asks the folder-session service whether the session's agent may start, reconciling the session
    /// first. A refusal is raised with its reason.
    /// </summary>
    private async Task<FolderSessionAgentStart> BeginFolderSessionAgentAsync(Guid sessionId, string root)
    {
        FolderSessionAgentStart start;
        try
        {
            using var scope = _scopeFactory?.CreateScope();
            var service = scope?.ServiceProvider.GetService<IFolderSessionService>();
            if (service is not null)
            {
                try
                {
                    // A failed reconcile is logged and the start is still attempted.
                    await service.ReconcileAsync(sessionId);
                }
                catch (Exception e)
                {
                    Serilog.Log.Warning(e, "Reconciling folder session {SessionId} on open failed", sessionId);
                }
                start = await service.TryBeginAgentAsync(sessionId);
            }
            else
            {
                // No service means a refusal with a reason, not an exception.
                start = new FolderSessionAgentStart(false, null, "Folder sessions are unavailable in this build.");
            }
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Asking folder session {SessionId} to start its agent failed", sessionId);
            start = new FolderSessionAgentStart(false, null, "Zensavex couldn't start this session's agent. Try again.");
        }

        // Every refusal is raised here, including service failures, so callers don't raise it
        // again.
        if (!start.Started)
        {
            Serilog.Log.Information("Folder session {SessionId}: its agent may not start ({Refusal})", sessionId, start.Refusal);
            FolderSessionLaunchRefused?.Invoke(this, new FolderSessionLaunchRefusal(
                sessionId,
                root,
                start.Message ?? "This session can't start its agent right now."));
        }
        return start;
    }

    private async Task EndFolderSessionAgentAtAsync(string dir)
    {
        if (FolderSessionIdFor(dir) is { } sessionId)
            await EndFolderSessionAgentAsync(sessionId);
    }

    private async Task EndFolderSessionAgentAsync(Guid sessionId)
    {
        try
        {
            using var scope = _scopeFactory?.CreateScope();
            // Ending is best effort: failures are logged and never thrown.
            if (scope?.ServiceProvider.GetService<IFolderSessionService>() is { } service)
                await service.MarkAgentEndedAsync(sessionId);
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Ending the agent of folder session {SessionId} failed", sessionId);
        }
    }

    /// <summary>Reports a folder session's agent ended once its terminals are gone, unless it is being discarded.</summary>
    private void OnFolderSessionTerminalsExited(string dir)
    {
        // While a session is being discarded, its terminals exiting don't report the agent ended;
        // the discard ends it itself.
        if (FolderSessionIdFor(dir) is not { } sessionId || _folderDiscardsInFlight.Contains(sessionId))
            return;

        // The task is kept, so a discard that starts later can await this end first.
        _folderAgentEndsInFlight[sessionId] = EndFolderSessionAgentAsync(sessionId);
    }

    private TerminalStartup? TakeDeferredFirstLaunch(string dir)
        => _pendingFirstLaunchByDir.Remove(dir, out var startup) ? startup : null;

    private void ReturnDeferredFirstLaunch(string dir, TerminalStartup? deferred)
    {
        if (deferred is { } startup)
            _pendingFirstLaunchByDir.TryAdd(dir, startup);
    }

    /// <summary>Shows a folder session's preparation in place of any open workspace.</summary>
    private void AttachPreparation(FolderSessionPreparationViewModel preparation, string folderRoot)
    {
        // A different preparation is detached first; reattaching the same one keeps it.
        if (!ReferenceEquals(FolderPreparation, preparation))
            DetachFolderPreparation(true);

        // The current workspace tab is captured before the workspace state below is cleared.
        CaptureWorkspaceTab();
        _axisOwnerPath = null;
        _pendingShowPath = null;
        _repositoryId = null;
        _repoPath = folderRoot;
        StandaloneRoot = null;
        StandaloneSessionEnded = false;
        SelectedWorkspacePath = null;
        GitTabOpened = false;
        SkillsTabOpened = false;
        DocumentTabOpened = false;
        SelectedWorkspaceTab = WorkspaceTab.Ai;
        // The properties context is cleared, because no workspace is open while a preparation
        // shows.
        Properties.SetContext(null);
        FolderPreparation = preparation;
        IsLaunching = true;
        OnPropertyChanged(nameof(HasRepository));
        OnPropertyChanged(nameof(HasNoRepository));
        OnPropertyChanged(nameof(ShowSelectRepoEmptyState));
        OnPropertyChanged(nameof(HasNoWorkspaceOpen));
    }
}
