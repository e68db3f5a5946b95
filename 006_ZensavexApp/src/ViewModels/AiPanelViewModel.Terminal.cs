using System.Diagnostics;
using System.IO;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel
{
    /// <summary>
    /// Stamps the harness kind onto a worktree whose creation didn't record it, inferred from the command its
    /// terminal starts with.
    /// </summary>
    private async Task BackfillHarnessKindAsync(string worktreePath)
    {
        // Without a scope factory nothing can be stamped, and the terminal starts anyway.
        if (_scopeFactory is null) return;

        try
        {
            // Shell when the command names no agent.
            var command = StartupFor(worktreePath).Command;
            // A command that names no known agent, including an empty one, is recorded as "shell".
            var kind = AiHarness.InferKindFromCommandLine(command) ?? "shell";

            using var scope = _scopeFactory.CreateScope();
            var worktrees = scope.ServiceProvider.GetService<IWorktreeService>();
            // With no worktree service registered, the stamp is skipped silently.
            if (worktrees is null) return;

            await worktrees.BackfillHarnessKindAsync(worktreePath, kind);
        }
        catch
        {
            // Best-effort: the terminal still starts without it.
        }
    }

    /// <summary>
    /// What a launch records: a cloud session records the Claude harness with no command; otherwise the harness is
    /// inferred from the trimmed startup command (or the agent command). The picked Claude profile rides along.
    /// </summary>
    private WorkspaceLaunchSpec RecordedLaunch(CreateWorkspaceDialogResult? choices)
    {
        // A cloud session records no command, so RecordedPrompt falls through to the sent
        // description.
        if (choices?.CloudSession is not null)
            return new WorkspaceLaunchSpec("claude", string.Empty, null, choices.ClaudeProfileId);

        // The dialog's startup command takes precedence over the stored agent command. Null on
        // both sides gives "" and the kind "shell". Example: "  codex " records "codex".
        var command = (choices?.StartupCommand ?? AgentCommand)?.Trim() ?? string.Empty;
        return new WorkspaceLaunchSpec(
            AiHarness.InferKindFromCommandLine(command) ?? "shell",
            command,
            null,
            choices?.ClaudeProfileId);
    }

    private static string? StartupPrompt(CreateWorkspaceDialogResult choices)
        => AiHarness.ComposeStartupPrompt(choices.HarnessKind, choices.Prompt, choices.CodexLaunch);

    /// <summary>
    /// What the recorder documents as the reason for this session: the sent description for a cloud session,
    /// otherwise the prompt. Nothing without choices, for a launch with no command, or for an empty prompt.
    /// </summary>
    internal static string? RecordedPrompt(
        CreateWorkspaceDialogResult? choices, WorkspaceLaunchSpec launch, string? sentCloudDescription)
    {
        if (choices is null)
            return null;

        if (choices.CloudSession is not null)
        {
            // What was sent -- the description. If the send itself failed the session has no brief to record.
            return string.IsNullOrWhiteSpace(sentCloudDescription) ? null : sentCloudDescription;
        }

        // A launch with no command starts a shell, which takes no prompt.
        if (string.IsNullOrWhiteSpace(launch.Command))
            return null;                                                      // the agent is started with no prompt

        return string.IsNullOrWhiteSpace(choices.Prompt) ? null : choices.Prompt;
    }

    private async Task PersistHarnessChoiceAsync(CreateWorkspaceDialogResult choices)
    {
        if (_scopeFactory is null) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;

            await settings.SetAsync("terminal.harnessKind", choices.HarnessKind);
            // Only Custom owns the stored command.
            if (string.Equals(choices.HarnessKind, "custom", StringComparison.Ordinal))
                await settings.SetAsync("terminal.agentCommand", choices.CustomCommand);
            await settings.SetAsync("terminal.model", choices.Model);
            await settings.SetAsync("terminal.effort", choices.Effort);
            await settings.SetBoolAsync("terminal.ultracode", choices.Ultracode);
            await settings.SetAsync("terminal.permissionMode", choices.PermissionMode);
            // With no Codex choices, the stored Codex values are overwritten with the empty option
            // values.
            var codex = choices.CodexLaunch ?? CodexLaunchOptions.None;
            await settings.SetAsync("terminal.codex.model", codex.Model);
            await settings.SetAsync("terminal.codex.effort", codex.Effort);
            await settings.SetAsync("terminal.codex.sandbox", codex.Sandbox);
            await settings.SetAsync("terminal.codex.approval", codex.Approval);
            await settings.SetAsync("terminal.codex.mode", codex.Mode);
            var openCode = choices.OpenCodeLaunch ?? OpenCodeLaunchOptions.None;
            await settings.SetAsync("terminal.opencode.model", openCode.Model);
            await settings.SetAsync("terminal.opencode.agent", openCode.Agent);
            // Run the session in Claude Code on the web -- a per-launch choice, so the next new one opens ticked.
            await settings.SetAsync("terminal.claudeCloud", choices.RunInCloud ? "true" : "false");
            // No profile is stored as an empty string.
            await settings.SetAsync("terminal.claudeProfileId", choices.ClaudeProfileId?.ToString() ?? string.Empty);
        }
        catch
        {
            // Best-effort: the terminal still launches with the chosen values even if persisting them fails.
        }
    }

    /// <summary>
    /// Drops every tab on <paramref name="worktreeDirectory"/> and clears a stale selection, so the first tab added
    /// afterwards decides what the center zone shows. Each dropped tab gets <c>ai_tab_closed</c>, keeping the
    /// started/closed pair balanced.
    /// </summary>
    public void NotifyTerminalExited(string? worktreeDirectory)
    {
        if (string.IsNullOrEmpty(worktreeDirectory)) return;

        // The keys are snapshotted before RemoveAll, so each dropped tab gets exactly one close
        // event, sent before it disappears.
        foreach (var key in _tabs
            .Where(t => DirEquals(t.Directory, worktreeDirectory))
            .Select(t => t.Key)
            .ToList())
        {
            Telemetry?.TabClosed(key);
        }

        _tabs.RemoveAll(t => DirEquals(t.Directory, worktreeDirectory));
        // This runs even when no tab matched. The running set and the per-path state are still
        // pruned for the directory.
        HandleLastTabGone(worktreeDirectory);
    }


    private async Task RefreshAgentCommandAsync(bool throwOnError = false)
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is not null)
            {
                // A missing setting falls back to "claude", so AgentCommand is non-null after a
                // successful read.
                AgentCommand = (await settings.GetAsync("terminal.agentCommand")) ?? "claude";
                WindowsShell = await settings.GetAsync("terminal.defaultShell");
                // The harness selector offers only what is on; Custom additionally needs a
                // command, or its terminal could only ever exit.
                var harnesses = await HarnessAvailability.LoadAsync(settings);
                // This applies when no harness at all is enabled in settings.
                if (!harnesses.Any)
                    harnesses = EnabledHarnesses.All;   // never leave a new terminal nothing to offer

                IsClaudeTabOffered = harnesses.Claude;
                IsCodexTabOffered = harnesses.Codex;
                IsOpenCodeTabOffered = harnesses.OpenCode;
                // Example: Custom enabled with AgentCommand "  " is not offered.
                IsCustomTabOffered = harnesses.Custom && !string.IsNullOrWhiteSpace(AgentCommand);
                HasEnabledHarnesses = IsClaudeTabOffered || IsCodexTabOffered
                    || IsOpenCodeTabOffered || IsCustomTabOffered;
                // Named after the harness the user actually runs.
                var name = await settings.GetAsync("terminal.customHarnessName");
                CustomTabHeader = string.IsNullOrWhiteSpace(name)
                    ? DefaultCustomTabHeader
                    : $"{AiHarness.CustomDisplayName(name)}…";
            }

            // Fired and forgotten: a few process starts, but never before the tabs draw.
            var presence = scope.ServiceProvider.GetService<AgentCliPresence>();
            if (presence is not null)
                _ = RefreshInstalledAgentsAsync(presence);
        }
        catch
        {
            // Only callers that ask for it see the failure. The others keep the previous values.
            if (throwOnError)
                throw;
            // Keep last known value or use default
        }
    }


    /// <summary>
    /// Anything the center zone renders off the running set -- the terminal directory, the tab list and selection,
    /// the visibility and empty-state flags -- is a function of that set. One hook means a command that changes
    /// the set without raising <see cref="RunningTerminalsChanged"/> cannot leave a stale zone behind; a new
    /// such dependent is added here, exactly once.
    /// </summary>
    private void OnRunningChanged()
    {
        OnPropertyChanged(nameof(CurrentTerminalDirectory));
        OnPropertyChanged(nameof(IsTerminalVisible));
        OnPropertyChanged(nameof(HasNoWorkspaceOpen));
        OnPropertyChanged(nameof(CurrentSessionKey));
        OnPropertyChanged(nameof(CurrentWorkspaceTabs));
        OnPropertyChanged(nameof(AiTabHarnessKind));
        OnPropertyChanged(nameof(AiTabBrandIcon));
        OnPropertyChanged(nameof(AiTabGlyph));
        RaiseTabSelectionChanged();
        RunningTerminalsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// May a first launch boot its agent right now? Not while terminals are suppressed, and only while the
    /// workspace screen is shown; otherwise the launch is held until navigation comes back.
    /// </summary>
    private bool MayBootFirstLaunch => !AreTerminalsSuppressed && IsWorkspaceScreenShown;

    /// <summary>
    /// The Git tab, or the folder review tab in its place. Read by the pane and the panel's emptiness alike, so the
    /// two agree on which one is painted.
    /// </summary>
    public bool IsWorktreeGitTabSelected => IsGitTabSelected && FolderReview is null;

    /// <summary>
    /// <see cref="IsWorktreeGitTabSelected"/>'s counterpart: the folder review tab.
    /// </summary>
    public bool IsFolderReviewTabSelected => IsGitTabSelected && FolderReview is not null;

    /// <summary>
    /// The generic "Opening …" card (no folder preparation attached). A preparing folder session shows its own
    /// cancellable status card (<see cref="FolderPreparation"/>), so this card never paints over it.
    /// </summary>
    public bool ShowGenericLaunching => IsLaunching && FolderPreparation is null;


    /// <summary>
    /// The app's folder-session storage roots, or a test's stand-in.
    /// </summary>
    internal IReadOnlyList<string> FolderSessionsRoots
    {
        // Without an override set here, the app's roots apply.
        get => _folderSessionsRoots ?? AppFolderSessionsRoots.Value;
        set => _folderSessionsRoots = value;
    }


    /// <summary>
    /// Resolves a workspace root to its folder-session id -- the fallback for a root not bound this run.
    /// Null off the app or for any other folder.
    /// </summary>
    internal Func<string, Guid?>? FolderSessionIdResolver { get; set; }

    /// <summary>
    /// A launch refused inside a folder session's workspace (see <see cref="MayHostAgentAt"/>).
    /// </summary>
    public event EventHandler<FolderSessionLaunchRefusal>? FolderSessionLaunchRefused;


    /// <summary>
    /// Whether <paramref name="sessionId"/> still has a live preparation in flight.
    /// </summary>
    internal bool HasLivePreparation(Guid sessionId) => _preparations.Any(p => p.Preparation.SessionId == sessionId);


    /// <summary>
    /// Shows an opened folder session's checkout: the folder root itself, bound to <paramref name="sessionId"/>,
    /// so the rest of the centre zone runs unaware.
    /// </summary>
    public Task ShowFolderSessionAsync(Guid sessionId, string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return Task.CompletedTask;

        // The root is bound before showing, so launch checks during the show resolve this session
        // id.
        _folderSessionByRoot[workspaceRoot] = sessionId;
        return ShowWorkspaceAsync(workspaceRoot);
    }

    /// <summary>
    /// Shows <paramref name="sessionId"/>'s cancellable preparation status card in the centre zone, when that
    /// session still has a preparation in flight.
    /// </summary>
    public void ShowFolderPreparation(Guid sessionId)
    {
        var match = _preparations.FirstOrDefault(p => p.Preparation.SessionId == sessionId);
        // With no match the default tuple comes back, whose Preparation is null.
        if (match.Preparation is not null)
            AttachPreparation(match.Preparation, match.SourceRoot);
    }

    /// <summary>
    /// Creates a folder session from the standard composer flow: the dialog is the folder flavour, its progress
    /// drives the preparing card, and the first agent either starts right away or is held until the card is shown.
    /// </summary>
    public async Task<FolderSessionLaunchOutcome?> CreateFolderSessionAsync(
        FolderSessionLaunchTarget target, string? seedPrompt = null, Action<CreateWorkspaceDialogResult>? onConfirmed = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_scopeFactory is null) return null;

        CreateWorkspaceDialogResult? choices;
        using (var scope = _scopeFactory.CreateScope())
        {
            var dialogs = scope.ServiceProvider.GetService<IDialogService>();
            // A dialog needs an owner window, so without one the flow ends before anything is
            // created.
            if (dialogs is null || !dialogs.HasOwner) return null;

            await RefreshAgentCommandAsync();
            var defaults = await WorkspaceDefaultsLoader.LoadForFolderAsync(_scopeFactory);
            var dialogVm = CreateWorkspaceDialogViewModel.ForFolder(_scopeFactory, target);
            if (!string.IsNullOrWhiteSpace(seedPrompt))
                dialogVm.Prompt = seedPrompt;
            dialogVm.ApplyDefaults(defaults);
            dialogVm.StartFolderScan();
            var confirmed = await dialogs.ShowDialogAsync<bool>(dialogVm);
            choices = confirmed ? dialogVm.Result : null;
            // A cancelled dialog, or a result without a folder session, creates nothing.
            // onConfirmed runs only for a real folder confirmation.
            if (choices?.FolderSession is null) return null;
            onConfirmed?.Invoke(choices);
        }

        var clock = Stopwatch.StartNew();
        var cancellation = new CancellationTokenSource();
        var preparation = new FolderSessionPreparationViewModel(target.DisplayName, cancellation);
        // The preparation is registered before attaching, so ShowFolderPreparation can find it
        // again while it runs.
        _preparations.Add((preparation, target.SourceRoot));
        AttachPreparation(preparation, target.SourceRoot);
        WorkspaceLaunchStarted?.Invoke(this, EventArgs.Empty);

        var launch = RecordedLaunch(choices);
        // No cloud description is sent in this flow, so a cloud choice records no prompt.
        var initialPrompt = RecordedPrompt(choices, launch, sentCloudDescription: null);
        var startup = new TerminalStartup(choices.StartupCommand,
            StartupPrompt(choices), choices.ClaudeConfigDir);

        Guid? sessionId = null;
        Exception? failure = null;
        FolderSessionLaunchOutcome outcome;
        try
        {
            await PrepareAgentLaunchAsync(launch.HarnessKind, choices.ClaudeConfigDir);
            // Cancelling while the agent launch is being prepared stops the flow here, before the
            // service call creates anything on disk, so the outcome is Cancelled with no session
            // id.
            cancellation.Token.ThrowIfCancellationRequested();

            // The service reports through the same progress object the card renders; the session identity is taken
            // from it as soon as it arrives, so a cancel or failure knows which clone it concerns.
            IProgress<FolderSessionProgress> forwarding = new CallerContextProgress<FolderSessionProgress>(progress =>
            {
                // Only the first reported id is kept. A cancel or failure that lands before
                // CreateAsync returns can still name the clone it concerns.
                sessionId ??= progress.SessionId;
                preparation.Report(progress);
            });

            FolderSessionCreated created;
            using (var scope = _scopeFactory.CreateScope())
                created = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().CreateAsync(
                    new CreateFolderSessionRequest(target.FolderId, choices.FolderSession!.Scan,
                        FolderSessionNames.Next(target.ExistingSessionNames),
                        choices.FolderSession.ContinueFromCommittedHead,
                        choices.FolderSession.SizeConfirmed,
                        launch.HarnessKind, launch.Command, launch.ClaudeProfileId, initialPrompt),
                    forwarding, cancellation.Token);

            sessionId = created.SessionId;
            preparation.SessionId ??= created.SessionId;
            // The root is bound before any launch, so the launch gate sees this as a known session
            // rather than refusing it.
            _folderSessionByRoot[created.WorkspaceRoot] = created.SessionId;
            var prepared = new PreparedFolderLaunch(preparation, created, choices, startup);

            bool agentLaunched;
            // Booting now needs both conditions: this card is still the attached one, and
            // terminals may start on the workspace screen.
            if (FolderPreparation == preparation && MayBootFirstLaunch)
            {
                agentLaunched = await LaunchPreparedFolderSessionAsync(prepared);
            }
            else
            {
                // The card is not in front, or a first launch may not boot now: remember the choices and hold it.
                await PersistHarnessChoiceAsync(choices);
                // The choices are persisted before holding, so the defaults already match when the
                // held launch later runs.
                HoldFirstLaunch(prepared);
                agentLaunched = false;
            }

            outcome = FolderSessionLaunchOutcome.Created(created.SessionId, created.WorkspaceRoot, agentLaunched);
        }
        catch (OperationCanceledException)
        {
            outcome = FolderSessionLaunchOutcome.Cancelled(sessionId);
        }
        // Carrying the thrower's own sessionId when it has one.
        catch (FolderSessionPreparationException ex)
        {
            failure = ex;
            // The exception's own session id wins over the one taken from progress, and only this
            // exception type can report LeftNeedsRecovery.
            outcome = FolderSessionLaunchOutcome.Failed(ex.SessionId ?? sessionId, ex.Message, ex.LeftNeedsRecovery);
        }
        catch (Exception ex)
        {
            failure = ex;
            outcome = FolderSessionLaunchOutcome.Failed(sessionId, ex.Message, false);
        }
        finally
        {
            // The preparation always leaves the live list, whatever the outcome, so
            // HasLivePreparation turns false even for a held launch.
            _preparations.RemoveAll(p => p.Preparation == preparation);
            if (FolderPreparation == preparation)
            {
                // A held launch keeps its card in front until its launch runs.
                if (_readyFolderLaunch?.Preparation != preparation)
                    DetachFolderPreparation(true);
            }
        }

        Serilog.Log.Write(failure is null ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Warning,
            failure, "Folder session launch: {Outcome} (agent launched {AgentLaunched}) for folder {FolderId}, session {SessionId}; {ElapsedMs} ms",
            outcome.Kind, outcome.AgentLaunched, target.FolderId, outcome.SessionId, clock.ElapsedMilliseconds);
        return outcome;
    }

    /// <summary>
    /// Launches a prepared folder-session clone's first agent in its checkout, under the root's primary launch
    /// gate. When the card was replaced or a first launch may no longer boot, the started agent is ended again
    /// and the launch is held instead.
    /// </summary>
    /// <returns><c>true</c> when the session's primary tab is up (already, or started here) -- false when the agent
    /// could not start, failed, or the launch was held.</returns>
    private async Task<bool> LaunchPreparedFolderSessionAsync(PreparedFolderLaunch prepared)
    {
        var root = prepared.Created.WorkspaceRoot;
        var gate = PrimaryLaunchGateFor(root);
        // The per-root gate serializes every primary launch on this checkout. The HasPrimaryTab
        // check below runs under it, so two paths can't both add a primary tab.
        await gate.WaitAsync();
        try
        {
            // Another path may have opened the primary tab while this one waited on the gate.
            if (HasPrimaryTab(root))
            {
                // Another path already opened the primary tab; nothing to add over it.
                if (FolderPreparation == prepared.Preparation)
                    DetachFolderPreparation(false);
                return true;
            }

            if (!(await BeginFolderSessionAgentAsync(prepared.Created.SessionId, root)).Started)
            {
                if (FolderPreparation == prepared.Preparation)
                    DetachFolderPreparation(false);
                return false;
            }

            // Keyed as the tab's effective startup -- the first tab inherits it (StartupFor).
            _startupOverrides[root] = prepared.Startup;
            await PersistHarnessChoiceAsync(prepared.Choices);

            // Checked again after the awaits above. The card or the suppression state can change
            // while the agent begins and while the choices persist.
            if (FolderPreparation != prepared.Preparation || !MayBootFirstLaunch)
            {
                // The card moved on while the agent was starting: undo the start and hold the launch.
                _startupOverrides.Remove(root);
                await EndFolderSessionAgentAsync(prepared.Created.SessionId);
                HoldFirstLaunch(prepared);
                return false;
            }

            // The card is detached before the tab is added and selected. OnRunningChanged runs
            // last so every dependent reads the finished state.
            DetachFolderPreparation(false);
            AddPrimaryTab(root);
            _axisOwnerPath = root;
            SelectedWorkspacePath = root;
            OnRunningChanged();
            return true;
        }
        catch (Exception ex)
        {
            // A start failure is logged and reported as false, never thrown to the creating flow.
            Serilog.Log.Warning(ex, "Starting the agent of folder session {SessionId} failed", prepared.Created.SessionId);
            if (FolderPreparation == prepared.Preparation)
                DetachFolderPreparation(false);
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Holds a prepared folder session's launch until the user navigates to its card: the card already shows
    /// ready, and its launch runs once it may.
    /// </summary>
    private void HoldFirstLaunch(PreparedFolderLaunch prepared)
    {
        // The ready state is marked with the current suppression, so the card can show why it is
        // waiting.
        if (FolderPreparation == prepared.Preparation)
        {
            // Still the attached card: hold in place, behind it.
            prepared.Preparation.MarkReadyAwaitingBreak(AreTerminalsSuppressed);
            // Only one launch is held at a time. A newer hold replaces the reference, and the
            // older one's card is no longer in front anyway.
            _readyFolderLaunch = prepared;
            return;
        }

        // The card closed or was replaced while work was finishing: never resurrect old UI. Its agent launches
        // when the session is opened.
        _pendingFirstLaunchByDir[prepared.Created.WorkspaceRoot] = prepared.Startup;
        Toasts?.Show($"Folder session {prepared.Created.DisplayName} is ready");
    }

    /// <summary>
    /// Runs the held launch <i>after</i> the caller's own bookkeeping has returned to the dispatcher. One hop
    /// through <c>Task.Yield</c>, then <see cref="TryRunHeldFolderLaunch"/> decides whether the held launch runs.
    /// </summary>
    private async Task RunHeldFolderLaunchAfterNavigationAsync()
    {
        // Yielding lets the navigation that triggered this finish its own state changes before
        // MayBootFirstLaunch and FolderPreparation are read.
        await Task.Yield();
        if (TryRunHeldFolderLaunch())
            await HeldFolderLaunch!;
    }

    /// <summary>
    /// Starts the held folder launch when a first launch may boot and its card is still the one in front.
    /// </summary>
    private bool TryRunHeldFolderLaunch()
    {
        // The check runs before the held launch is touched, so a suppressed or hidden screen
        // leaves it held.
        if (!MayBootFirstLaunch) return false;

        var held = _readyFolderLaunch;
        if (held is null || FolderPreparation != held.Preparation) return false;

        // The held launch is cleared before it starts, so a second call can never run it twice.
        _readyFolderLaunch = null;
        HeldFolderLaunch = LaunchPreparedFolderSessionAsync(held);
        return true;
    }


    /// <summary>
    /// The workspace root of the folder session whose storage tree contains <paramref name="path"/>, or null.
    /// Consults each storage root in turn.
    /// </summary>
    internal string? FolderSessionWorkspaceRootOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        foreach (var root in FolderSessionsRoots)
        {
            var owner = AgentGitEnvironment.FolderSessionWorkspaceRootFor(path, root);
            if (owner is not null) return owner;
        }
        return null;
    }

    /// <summary>
    /// Is <paramref name="dir"/> a launch point *nested* under a folder session's checkout? The checkout itself is
    /// fine; anything below it is refused by <see cref="MayHostAgentAt"/>.
    /// </summary>
    private bool IsBelowFolderSessionRoot(string? dir)
    {
        var owner = FolderSessionWorkspaceRootOf(dir);
        return owner is not null
            && !DirEquals(Path.TrimEndingDirectorySeparator(dir!), owner);
    }


    /// <summary>
    /// The directory of the tab with <paramref name="tabKey"/>, or null when there is no such tab.
    /// </summary>
    internal string? DirectoryOfTab(string tabKey) => FindTab(tabKey)?.Directory;

    /// <summary>
    /// Opens a tab that resumes a specific agent session of a folder session. Binds the folder root to its session
    /// first.
    /// </summary>
    internal Task OpenFolderSessionAsync(Guid sessionId, string workspaceRoot, string agentSessionId)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return Task.CompletedTask;

        // The root is bound first, so the launch gate inside OpenSessionAsync finds the session.
        _folderSessionByRoot[workspaceRoot] = sessionId;
        return OpenSessionAsync(workspaceRoot, null, agentSessionId);
    }

    /// <summary>
    /// Agent-end work still in flight for folder sessions, so a discard can wait for it before ending the agent.
    /// </summary>
    private readonly Dictionary<Guid, Task> _folderAgentEndsInFlight = [];

    /// <summary>
    /// Ends the folder session's agent as part of its discard, after any end of it still in flight.
    /// </summary>
    internal async Task EndFolderSessionAgentForDiscardAsync(Guid sessionId)
    {
        // A prior end may still be running; the discard's end waits for it.
        if (_folderAgentEndsInFlight.Remove(sessionId, out var prior))
            await prior;
        // This runs even when no prior end was in flight.
        await EndFolderSessionAgentAsync(sessionId);
    }

    /// <summary>
    /// Drops every per-folder-session bookkeeping entry for a deleted session: its pending first launch, its root
    /// binding (only while it is still bound to this session), its held launch, and any agent end in flight.
    /// </summary>
    internal void ForgetFolderSession(Guid sessionId, string workspaceRoot)
    {
        // The queued first launch never ran, so nothing holds this checkout.
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            _pendingFirstLaunchByDir.Remove(workspaceRoot);
            // The root is unbound only when it still points at this session. Another session may
            // have rebound the same root since.
            if (_folderSessionByRoot.TryGetValue(workspaceRoot, out var bound) && bound == sessionId)
                _folderSessionByRoot.Remove(workspaceRoot);
        }

        // The deleted session's own held launch. The preparation is detached only when it is still the one in the
        // centre zone, so a different session's card is never ejected.
        var ready = _readyFolderLaunch;
        // Only this session's own held launch is dropped.
        if (ready is not null && ready.Created.SessionId == sessionId)
        {
            if (FolderPreparation == ready.Preparation) DetachFolderPreparation(false);
            _readyFolderLaunch = null;
        }
        // An end still in flight is forgotten, not awaited.
        _folderAgentEndsInFlight.Remove(sessionId);
    }
}
