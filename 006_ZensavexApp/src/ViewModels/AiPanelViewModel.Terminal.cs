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
        CreateWorkspaceDialogResult? choices, WorkspaceLaunchSpec launch, string? sentCloudDescription = null)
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
    /// Starts a prepared folder session's agent in its workspace root, once. The launch is held instead
    /// when the preparation is no longer the one shown or terminals may not boot yet.
    /// </summary>
    private async Task<FolderAgentLaunchResult> LaunchPreparedFolderSessionAsync(PreparedFolderLaunch prepared)
    {
        var root = prepared.Created.WorkspaceRoot;
        var gate = PrimaryLaunchGateFor(root);
        // A per-root gate serialises launches. Two concurrent launches can't both miss the primary
        // tab and start two agents. The gate is always released in the finally.
        await gate.WaitAsync();
        try
        {
            // Already running: never start a second agent.
            if (HasPrimaryTab(root))
            {
                if (ReferenceEquals(FolderPreparation, prepared.Preparation))
                    DetachFolderPreparation(false);
                return FolderAgentLaunchResult.Launched;
            }

            var start = await BeginFolderSessionAgentAsync(prepared.Created.SessionId, root);
            if (!start.Started)
            {
                if (ReferenceEquals(FolderPreparation, prepared.Preparation))
                    DetachFolderPreparation(false);
                return FolderAgentLaunchResult.Refused(start.Message, start.Refusal);
            }

            // The override must be in place before the tab is added, so that tab starts with the
            // prepared startup.
            _startupOverrides[root] = prepared.Startup;
            await PersistHarnessChoiceAsync(prepared.Choices, prepared.WriteCloudChoice);

            // The shown preparation may have changed, or terminals may have been suppressed,
            // during the awaits above. Then the override is undone and the started agent ended, so
            // the service doesn't count an agent with no terminal. The launch is then kept as
            // held.
            if (!ReferenceEquals(FolderPreparation, prepared.Preparation) || !MayBootFirstLaunch)
            {
                _startupOverrides.Remove(root);
                await EndFolderSessionAgentAsync(prepared.Created.SessionId);
                HoldFirstLaunch(prepared);
                return FolderAgentLaunchResult.Held(HeldLaunchReason);
            }

            DetachFolderPreparation(false);
            AddPrimaryTab(root);
            // The launched root owns the axis and is selected before the running notifications go
            // out.
            _axisOwnerPath = root;
            SelectedWorkspacePath = root;
            OnRunningChanged();
            return FolderAgentLaunchResult.Launched;
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Starting the agent of folder session {SessionId} failed", prepared.Created.SessionId);
            // The preparation is detached only when it is still the one shown; a newer one on
            // screen is left alone.
            if (ReferenceEquals(FolderPreparation, prepared.Preparation))
                DetachFolderPreparation(false);
            return FolderAgentLaunchResult.Failed(e.Message);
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
