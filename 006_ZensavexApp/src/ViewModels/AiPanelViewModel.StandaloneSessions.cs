using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.App.Services.AgentConfig;
using Zensavex.Application.Services.StandaloneSessions;
using Zensavex.Application.Dto.StandaloneSessions;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    // Detaches the in-flight folder preparation. When holdFirstLaunch is set, a
    // prepared launch that belongs to it keeps its startup pending for its
    // workspace root so the later spawn can still pick it up.
    private void DetachFolderPreparation(bool holdFirstLaunch = true)
    {
        var preparation = FolderPreparation;
        if (preparation is null)
        {
            return;
        }
        var ready = _readyFolderLaunch;
        // Only the ready launch made by this same preparation is taken over; a ready launch left
        // over from an earlier preparation is not touched.
        if (ready is not null && ReferenceEquals(ready.Preparation, preparation))
        {
            _readyFolderLaunch = null;
            // Only hold the row for the yet-to-be-spawned first launch.
            if (holdFirstLaunch)
            {
                // The first-launch startup is moved here rather than dropped, so a detach between
                // preparation and spawn still launches the agent with its chosen command and
                // prompt.
                _pendingFirstLaunchByDir[ready.Created.WorkspaceRoot] = ready.Startup;
            }
        }
        FolderPreparation = null;
        IsLaunching = false;
    }








    /// The root of the standalone session (no repository) the panel shows, or null.
    public string? StandaloneRoot
    {
        get => _standaloneRoot; private set => SetProperty(ref _standaloneRoot, value);
    }

    /// Whether the standalone session has ended. Clearing it also drops the
    /// missing-folder state of the ended card.
    public bool StandaloneSessionEnded
    {
        get => _standaloneSessionEnded;
        private set
        {
            // The missing-folder state is reset only on a real change from ended to not ended, so
            // a relaunch starts with the plain "exited" wording.
            if (!SetProperty(ref _standaloneSessionEnded, value)) return;
            if (!value && _standaloneFolderUnavailable)
            {
                _standaloneFolderUnavailable = false;
                OnPropertyChanged(nameof(StandaloneEndedTitle));
                OnPropertyChanged(nameof(StandaloneEndedDetail));
            }

            OnPropertyChanged(nameof(HasNoWorkspaceOpen));
            OnPropertyChanged(nameof(ShowStandaloneSessionEndedState));
        }
    }

    /// Whether the ended card owns the slot; it yields to the launching state.
    public bool ShowStandaloneSessionEndedState => StandaloneSessionEnded && !IsLaunching;

    /// Title of the ended card; a missing folder means the agent never started.
    public string StandaloneEndedTitle => _standaloneFolderUnavailable ? "The agent didn't start" : "The agent exited";

    /// Detail line of the ended card.
    public string StandaloneEndedDetail => _standaloneFolderUnavailable
        ? "Zensavex couldn't open the session's folder."
        : "The session's folder and its files are kept.";

    /// Handles Relaunch for a standalone session; when unset, the root is shown directly.
    internal System.Func<string, Task>? StandaloneRelaunchHandler { get; set; }
    internal bool HasPrimaryTerminal(string dir) => HasPrimaryTab(dir);

    internal void ShowStandaloneFolderUnavailable(string root)
    {
        // Ignored unless the panel still shows this standalone root with no workspace selected and
        // nothing launching, so a late report cannot replace a running or newer session with the
        // ended card.
        if (!DirEquals(root, StandaloneRoot) || SelectedWorkspacePath is not null || IsLaunching) return;
        ShowStandaloneEndedCard(true);
    }

    private void ShowStandaloneEndedCard(bool folderUnavailable)
    {
        // Title and detail are raised only when the reason changes; StandaloneSessionEnded raises
        // its own dependents.
        if (_standaloneFolderUnavailable != folderUnavailable)
        {
            _standaloneFolderUnavailable = folderUnavailable;
            OnPropertyChanged(nameof(StandaloneEndedTitle));
            OnPropertyChanged(nameof(StandaloneEndedDetail));
        }
        StandaloneSessionEnded = true;
    }


    [RelayCommand]
    private Task RelaunchStandaloneSessionAsync()
    {
        // While a launch is in progress, Relaunch does nothing, so two sessions are never started
        // at once.
        if (IsLaunching || StandaloneRoot is not { } root) return Task.CompletedTask;
        return StandaloneRelaunchHandler is { } relaunch ? relaunch(root)
            : ShowWorkspaceAsync(root);
    }

    /// Points the panel at a standalone session's root, which is the session itself
    /// (no repository scope).
    public void ShowStandaloneSession(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        ShowRepository(root);
        EnterStandaloneScope(root);
    }

    // Walks the panel into standalone scope for a session rooted at its own folder:
    // every repository fact clears so the tabs, session key and ended card read the
    // standalone shape.
    internal void EnterStandaloneScope(string root)
    {
        // The preparation is detached before the scope changes, so its pending first launch stays
        // keyed to its own workspace root rather than being lost.
        DetachFolderPreparation();
        CaptureWorkspaceTab();
        // Adding the root here is what lets EnsureFolderTrustAsync record trust for it; roots that
        // were never added get no trust entry.
        _standaloneRoots.Add(root);
        _axisOwnerPath = null;
        _pendingShowPath = null;
        _repositoryId = null;
        // The repository path is the session root itself, since a standalone session has no
        // repository scope.
        _repoPath = root;
        StandaloneRoot = root;
        StandaloneSessionEnded = false;
        SelectedWorkspacePath = null;
        GitTabOpened = false;
        SkillsTabOpened = false;
        DocumentTabOpened = false;
        SelectedWorkspaceTab = WorkspaceTab.Ai;
        // Clearing the properties context keeps the previous repository's details from showing in
        // standalone scope.
        Properties.SetContext(null);
        OnPropertyChanged(nameof(HasRepository));
        OnPropertyChanged(nameof(HasNoRepository));
        OnPropertyChanged(nameof(ShowSelectRepoEmptyState));
        OnPropertyChanged(nameof(HasNoWorkspaceOpen));
    }

    /// Shows the create dialog locked to the given folder, then launches a standalone
    /// session in it. Returns the session root, or null when cancelled or on failure.
    /// In onboarding, the attempt is saved before the dialog closes and the session is
    /// created under the id reserved for it.
    public async Task<string?> CreateFolderLinkSessionAsync(FolderSessionLaunchTarget folder,
        string? seedPrompt = null, Action<CreateWorkspaceDialogResult>? onConfirmed = null,
        OnboardingCreateMode? onboarding = null)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // With no scope factory there is no dialog service, so the method returns null the same
        // way a cancel does.
        if (_scopeFactory is null) return null;
        Guid? reservedSessionId = null;
        long defaultsMs;
        CreateWorkspaceDialogResult? choices;
        long dialogMs;
        using (var defaultsScope = _scopeFactory.CreateScope())
        {
            var dialogs = defaultsScope.ServiceProvider.GetService<IDialogService>();
            // A dialog needs an owner window; without one nothing is shown and the result is null.
            if (dialogs is null || !dialogs.HasOwner) return null;
            var defaultsWatch = Stopwatch.StartNew();
            await RefreshAgentCommandAsync();
            var defaults = await WorkspaceDefaultsLoader.LoadWithoutRepositoryAsync(
                _scopeFactory);
            defaultsMs = defaultsWatch.ElapsedMilliseconds;
            var dialogVm = new CreateWorkspaceDialogViewModel(
                ProjectChoice.ForFolder(folder.FolderId, folder.DisplayName, folder.SourceRoot), _scopeFactory)
            {
                RepositoryName = folder.DisplayName,
                IsProjectLocked = true
            };
            if (!string.IsNullOrWhiteSpace(seedPrompt)) dialogVm.Prompt = seedPrompt;
            if (onboarding is not null)
            {
                // Onboarding is entered before the defaults are applied.
                dialogVm.EnterOnboarding(onboarding);
                // The attempt is saved while the dialog is still open, under the
                // session id reserved for it.
                dialogVm.BeforeCloseAsync = async (composed, text) =>
                {
                    var sessionId = onboarding.StandaloneSessionIdToReserve();
                    await onboarding.SaveAttemptAsync(
                        new OnboardingReservation.Standalone(sessionId), composed, text);
                    // The id is set only after the save succeeds, so the session is created under
                    // a reserved id only when the attempt row exists.
                    reservedSessionId = sessionId;
                };
            }
            dialogVm.ApplyDefaults(defaults);
            if (onboarding is not null) dialogVm.ApplyOnboardingRetry();
            var dialogWatch = Stopwatch.StartNew();
            var confirmed = await dialogs.ShowDialogAsync<bool>(dialogVm);
            dialogMs = dialogWatch.ElapsedMilliseconds;
            // On cancel, onboarding keeps the prompt as a draft.
            if (!confirmed || dialogVm.Result?.Project is not { IsFolder: true })
            {
                if (onboarding is not null)
                {
                    await onboarding.SaveDraftAsync(dialogVm.Prompt);
                }
                return null;
            }
            choices = dialogVm.Result;
            onConfirmed?.Invoke(choices);
        }
        return await LaunchStandaloneSessionAsync(choices, speculation: null, defaultsMs, dialogMs, reservedSessionId, onboarding);
    }

    private async Task<string?> LaunchStandaloneSessionAsync(CreateWorkspaceDialogResult choices,
        SpeculationHandle? speculation, long? defaultsMs, long? dialogMs,
        Guid? reservedSessionId = null, OnboardingCreateMode? onboarding = null)
    {
        // Standalone never consumes a repository speculation; it is discarded.
        if (speculation is not null) _ = DiscardSpeculationAsync(speculation);
        var launchWatch = Stopwatch.StartNew();
        BeginLaunchScreen();
        try
        {
            var launch = RecordedLaunch(choices);
            // The prompt is recorded with the session row when it is created.
            var initialPrompt = RecordedPrompt(choices, launch);

            await PrepareAgentLaunchAsync(launch.HarnessKind, choices.ClaudeConfigDir);

            string root;
            using (var scope = _scopeFactory!.CreateScope())
            {
                var svc = scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>();
                var request = new CreateStandaloneSessionRequest(
                    launch.HarnessKind, launch.Command, launch.ClaudeProfileId, initialPrompt, reservedSessionId);
                // With a folder id the session is created in that folder; without one the service
                // picks the location.
                var created = choices.Project?.FolderId is { } folderId
                    ? await svc.CreateInFolderAsync(folderId, request)
                    : await svc.CreateAsync(request);
                root = created.WorkspaceRoot;
            }
            // Scope is entered before trust and startup are recorded because trust only applies to
            // roots in _standaloneRoots.
            EnterStandaloneScope(root);
            // Record folder trust before the agent starts.
            await EnsureFolderTrustBeforeLaunchAsync(root, choices.StartupCommand, choices.ClaudeConfigDir);
            // The First Launch startup, keyed to the standalone root, so the shared
            // spawner applies with the session's own folder as the scope.
            _startupOverrides[root] = new TerminalStartup(choices.StartupCommand,
                StartupPrompt(choices), choices.ClaudeConfigDir);
            // During onboarding the harness choice is kept but the default profile is left
            // unchanged.
            await PersistHarnessChoiceAsync(choices, onboarding is null);
            AddPrimaryTab(root);
            _axisOwnerPath = root;
            SelectedWorkspacePath = root;
            OnRunningChanged();
            WriteLaunchLog(null, "standalone session", LaunchKind(choices), defaultsMs, dialogMs, launchWatch.ElapsedMilliseconds);
            return root;
        }
        catch (Exception ex)
        {
            WriteLaunchLog(ex, "standalone session", LaunchKind(choices), defaultsMs, dialogMs, launchWatch.ElapsedMilliseconds);
            onboarding?.OnCreateFailed?.Invoke(ex);
            // Only a missing folder gets a named message; every other failure shows the generic
            // text and points to the event log.
            Toasts?.Show(ex is StandaloneSessionFolderUnavailableException { FolderMissing: true }
                ? (choices.Project?.Name ?? "The folder") + " is no longer there."
                : "Couldn't start the session. Open the event log for details.");
            return null;
        }
        finally { IsLaunching = false; }
    }

    // Overrides how folder trust is recorded; when unset, the lazily resolved
    // AgentFolderTrust is used.
    internal Func<string, string, string?, Task>? FolderTrustSeeder { get; set; }

    // Resolved at most once, on first use, from a short-lived scope.
    private AgentFolderTrust? FolderTrust
    {
        get
        {
            if (!_folderTrustResolved)
            {
                // The flag is set before resolving, so a failed resolve is not retried; the trust
                // stays null for the life of the view model.
                _folderTrustResolved = true;
                try
                {
                    using var scope = _scopeFactory?.CreateScope();
                    _folderTrust = scope?.ServiceProvider.GetService<AgentFolderTrust>();
                }
                catch
                {
                    _folderTrust = null;
                }
            }
            return _folderTrust;
        }
    }

    // Records trust only for a standalone-session root, and only when the command is
    // recognised as one of the supported agents.
    private Task EnsureFolderTrustAsync(string dir, string? command, string? claudeConfigDir)
    {
        string? kind = null;
        if (!_standaloneRoots.Contains(dir) ||
            (kind = AiHarness.InferKindFromCommandLine(command)) is null ||
            kind is not ("claude" or "codex" or "antigravity"))
        {
            return Task.CompletedTask;
        }
        // A synchronous throw from the seeder is caught here; a fault in the returned task is
        // caught by the caller.
        try { return FolderTrustSeeder is { } seed ? seed(kind, dir, claudeConfigDir) : FolderTrust?.SeedAsync(kind, dir, claudeConfigDir) ?? Task.CompletedTask; }
        catch (Exception ex)
        {
            Log.Warning("Folder trust for {Kind} was not recorded: {Error}",
                kind, ex.GetType().Name);
            return Task.CompletedTask;
        }
    }

    private async Task EnsureFolderTrustBeforeLaunchAsync(string dir, string? command, string? claudeConfigDir)
    {
        try
        {
            // Wait only a bounded time so a slow trust write cannot stall the launch.
            var trust = EnsureFolderTrustAsync(dir, command, claudeConfigDir);
            // A launch never waits longer than FolderTrustWait for trust; if the write is slower
            // it keeps running unobserved while the agent starts, so the agent can start before
            // trust is recorded.
            if (!trust.IsCompleted) await Task.WhenAny(trust, Task.Delay(FolderTrustWait));
        }
        catch (Exception ex)
        {
            // Log the type, never the message.
            Log.Warning("Folder trust was not recorded before the launch: {Error}", ex.GetType().Name);
        }
    }

    // The launch kind written to the launch log.
    private static string LaunchKind(CreateWorkspaceDialogResult choices) =>
        choices.Project?.IsFolder ?? false ? "folder-link" : "no-project";

    // A program status report (osc7501) from a catalog agent's terminal. Once one has
    // arrived, the tab's status follows these reports instead of terminal signals.
    internal void NotifyCatalogProgramStatus(string tabKey, string? directory, string? harnessKind,
        string? app, string state, string? kind, string? messageBase64)
    {
        var status = StatusForCatalogTab(tabKey, directory, harnessKind);
        if (status is null || string.IsNullOrEmpty(state)) return;
        status.SawProgramStatus = true;
        var update = status.Reports.Apply(tabKey, directory, state, kind, messageBase64);
        // A null update means the report changed nothing worth publishing, so nothing is logged or
        // raised.
        if (update is null) return;
        Log.Information(
            "agent-event {Kind} agent={Agent} source=osc7501 app={App} state={State}/{ReportKind} tab={TabId} error={Error} interrupt={Interrupted}",
            update.Kind, harnessKind, app ?? "-", state, kind ?? "-", tabKey, update.Error ?? "-", update.Interrupted == true ? "1" : "-");
        AgentTerminalStatusReported?.Invoke(this, update);
    }

    internal void NotifyTerminalSignal(string tabKey, string? directory, string? harnessKind,
        TerminalSignal signal)
    {
        var status = StatusForCatalogTab(tabKey, directory, harnessKind);
        // Once any osc7501 report has arrived for this tab, terminal signals are ignored, so the
        // two sources never alternate and flip the status back and forth.
        if (status is null || status.SawProgramStatus) return;
        var update = status.Signals.Apply(tabKey, directory, signal);
        if (update is null) return;
        Log.Information(
            "agent-event {Kind} agent={Agent} source=signals signal={Signal} tab={TabId} error={Error}",
            update.Kind, harnessKind, signal.ToString(), tabKey, update.Error ?? "-");
        AgentTerminalStatusReported?.Invoke(this, update);
    }

    /// <summary>
    /// Without this, a closed tab's status, including its program-status flag, would carry over to
    /// a later tab that reuses the key.
    /// </summary>
    internal void ForgetCatalogTerminalStatus(string tabKey) => _catalogStatusByTab.Remove(tabKey);

    private CatalogTerminalStatus? StatusForCatalogTab(string tabKey, string? directory,
        string? harnessKind)
    {
        // Status is tracked only for catalog agents whose tab key and directory are known; all
        // other calls return null and are ignored.
        if (string.IsNullOrEmpty(tabKey) || string.IsNullOrWhiteSpace(directory) ||
            !AiHarness.IsCatalogKind(harnessKind))
        {
            return null;
        }

        if (!_catalogStatusByTab.TryGetValue(tabKey, out var status))
            _catalogStatusByTab[tabKey] = status = new CatalogTerminalStatus(harnessKind!);
        return status;
    }
}
