using System.Diagnostics;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Avalonia.Media;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Opens a URL in the system browser.
    /// </summary>
    public async Task OpenUrlAsync(string url)
    {
        // A missing scope factory or a blank URL makes this a no-op.
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenUrlAsync(url);
        }
        catch
        {
            // Same local-only attitude as the rest of the terminal edges.
        }
    }

    /// <summary>
    /// Opens/focuses the nested Repository tab and refreshes its Git content.
    /// </summary>
    public void ShowGit()
    {
        GitTabOpened = true;
        SelectedWorkspaceTab = WorkspaceTab.Git;
        RefreshGitTabContent();
    }

    /// <summary>
    /// Opens the Repository tab and decides whether its branch switcher is shown.
    /// </summary>
    public void ShowRepositoryGit(bool canSwitchBranch)
    {
        ShowGit();
        ShowBranchSwitcher = canSwitchBranch;
    }

    /// <summary>
    /// Marks the Git tab as opened without selecting it.
    /// </summary>
    public void RevealGitTab()
    {
        GitTabOpened = true;
    }

    /// <summary>
    /// Selects the workspace's AI terminal surface.
    /// </summary>
    public void ShowAiTerminal()
    {
        SelectedWorkspaceTab = WorkspaceTab.Ai;
    }

    // Workspace-selected `.claude/` / `.codex/` explorer: show the workspace's
    // skills, agents, commands, and settings.
    public void ShowRepoSkills()
    {
        SkillsTabOpened = true;
        SelectedWorkspaceTab = WorkspaceTab.Skills;
        WorkspaceSkills.ActivateAsync();
    }

    /// <summary>
    /// Closes the bottom-edge Skills tab. When the Skills tab is selected, the
    /// selection falls through to AI when the terminal is visible or no Git tab
    /// is open, and to Git otherwise. When no workspace is open,
    /// <c>WorkspaceContentEmptied</c> fires.
    /// </summary>
    public void CloseRepoSkillsTab()
    {
        if (!SkillsTabOpened)
        {
            return;
        }

        if (IsSkillsTabSelected)
        {
            // The fallback goes to AI unless the terminal is hidden and a Git tab is still open.
            SelectedWorkspaceTab = IsTerminalVisible || !GitTabOpened
                ? WorkspaceTab.Ai
                : WorkspaceTab.Git;
        }

        SkillsTabOpened = false;
        // The event fires only after the flag is cleared, so handlers see the Skills tab closed.
        if (HasNoWorkspaceOpen)
        {
            WorkspaceContentEmptied?.Invoke(this, EventArgs.Empty);
        }
    }

    // Refreshes the Git snapshot and the folder review shown in the Git tab.
    private void RefreshGitTabContent()
    {
        GitDetail?.RequestGitTabReload();
        FolderReview?.RequestReload();
    }

    /// <summary>
    /// Opens the create-workspace dialog (when a dialog owner exists), pre-warms a
    /// speculative branch worktree while it is visible, then either adopts that
    /// worktree or creates a fresh workspace and launches the agent.
    /// </summary>
    public async Task<string?> CreateWorkspaceAsync(Guid? repositoryId, string? seedPrompt = null, SourceIssueRef? sourceIssue = null, PrCheckoutIntent? prCheckout = null, string? repositoryName = null, Action<CreateWorkspaceDialogResult>? onConfirmed = null, bool lockProject = false, OnboardingCreateMode? onboarding = null)
    {
        if (_scopeFactory is null)
        {
            return null;
        }
        // Task/PR launches need a repository; without one nothing is started.
        if (repositoryId is null && (sourceIssue is not null || prCheckout is not null))
        {
            Log.Warning("A workspace launch for an Inbox task or pull request named no repository; nothing was started");
            return null;
        }
        // Pass the in-app picker's project name so the section shows it immediately
        // while the dialog loads.
        var initialProject = repositoryId is { } lockedRepository
            ? ProjectChoice.ForRepository(lockedRepository, repositoryName)
            : ProjectChoice.NoProject;
        // Task, PR and onboarding launches always lock the project, even when lockProject is
        // false.
        var projectLocked = lockProject || sourceIssue is not null || prCheckout is not null || onboarding is not null;
        CreateWorkspaceDialogResult? choices = null;
        SpeculationHandle? speculation = null;
        // The Claude cloud session description actually sent at launch, when one
        // was sent.
        string? sentCloudDescription = null;
        long? defaultsMs = null;
        long? dialogMs = null;
        ReservedTerminalSlot? reservedSlot = null;
        Guid? reservedStandaloneId = null;
        string? onboardingTask = null;
        using (var scope = _scopeFactory.CreateScope())
        {
            var dialogs = scope.ServiceProvider.GetService<IDialogService>();
            // Onboarding has no prompt fallback: a headless/absent dialog owner
            // leaves the app untouched instead of starting a session.
            if (onboarding is not null && (dialogs is null || !dialogs.HasOwner))
            {
                return null;
            }
            if (dialogs is not null && dialogs.HasOwner)
            {
                var clock = Stopwatch.StartNew();
                // Refresh the cached launch command first so the new dialog's defaults
                // see the just-saved selection.
                await RefreshAgentCommandAsync();
                WorkspaceDefaults defaults;
                if (repositoryId is { } loadedRepository)
                {
                    defaults = await WorkspaceDefaultsLoader.LoadAsync(
                        loadedRepository,
                        _scopeFactory);
                }
                else
                {
                    defaults = await WorkspaceDefaultsLoader.LoadWithoutRepositoryAsync(
                        _scopeFactory);
                }
                // The defaults timing also includes the agent command refresh above.
                defaultsMs = clock.ElapsedMilliseconds;
                // Pre-warm needs a repository and a resolved default branch, and is skipped for
                // pull-request checkouts and onboarding. A branch chosen later in the dialog can
                // therefore only adopt when it equals this default.
                if (repositoryId is { } speculativeRepository && prCheckout is null && defaults.SelectedBranch is not null && onboarding is null)
                {
                    // A pull-request checkout and onboarding are never pre-warmed.
                    speculation = StartSpeculation(speculativeRepository, defaults);
                }
                // A locked project never needs the project list, so the load is skipped.
                var projects = projectLocked
                    ? []
                    : await WorkspaceDefaultsLoader.LoadProjectsAsync(_scopeFactory);
                var dialogVm = new CreateWorkspaceDialogViewModel(initialProject, _scopeFactory)
                {
                    RepositoryName = repositoryId is null
                        ? null
                        : repositoryName ?? (string.IsNullOrEmpty(_repoPath) ? null : System.IO.Path.GetFileName(_repoPath)),
                    PrBranchLabel = prCheckout is null
                        ? null
                        : $"PR #{prCheckout.ExternalId} → {prCheckout.PreferredBranch ?? "PR head"}",
                    IsProjectLocked = projectLocked,
                };
                dialogVm.CloudSessionFactory = async (description, claudeConfigDir, cancellationToken) =>
                {
                    var cloudSession = await CreateCloudSessionAsync(dialogVm.SelectedRepositoryId.GetValueOrDefault(), description, claudeConfigDir, cancellationToken);
                    // Recorded only after the cloud session was actually created, so a failed or
                    // cancelled attempt leaves no description to record as the prompt.
                    sentCloudDescription = description;
                    return cloudSession;
                };
                if (!string.IsNullOrWhiteSpace(seedPrompt))
                {
                    dialogVm.Prompt = seedPrompt;
                }
                if (onboarding is not null)
                {
                    dialogVm.EnterOnboarding(onboarding);
                    dialogVm.BeforeCloseAsync = (_, text) => { onboardingTask = text; return CloseSpeculationBeforeOnboardingCloseAsync(speculation!); };
                }
                dialogVm.ApplyDefaults(defaults);   // progressive: fields appear, then become interactive
                if (onboarding is not null)
                {
                    dialogVm.ApplyOnboardingRetry();
                }
                if (!projectLocked)
                {
                    dialogVm.SetProjects(projects);
                }
                clock.Restart();
                var confirmed = await dialogs.ShowDialogAsync<bool>(dialogVm);
                dialogMs = clock.ElapsedMilliseconds;
                if (!confirmed || dialogVm.Result is null)
                {
                    if (speculation is not null)
                    {
                        // Discarded without awaiting, so closing the dialog does not wait for
                        // worktree cleanup.
                        _ = DiscardSpeculationAsync(speculation);
                    }
                    if (onboarding is not null)
                    {
                        await onboarding.SaveDraftAsync(dialogVm.Prompt);
                    }
                    return null;
                }
                choices = dialogVm.Result;
                onConfirmed?.Invoke(choices);
            }
        }
        // Without a dialog there are no choices, so a repository is the only thing a launch could
        // be built from.
        if (choices is null && repositoryId is null)
        {
            return null;
        }
        // A project that names no repository launches a standalone session instead of a worktree.
        if ((choices?.Project ?? initialProject).RepositoryId is not { } effectiveRepositoryId)
        {
            return await LaunchStandaloneSessionAsync(choices, speculation, defaultsMs, dialogMs, reservedStandaloneId, onboarding);
        }
        var launchClock = Stopwatch.StartNew();
        BeginLaunchScreen();
        SpeculativeTerminalWorktree? doomedSpeculation = null;
        // This is the telemetry reason unless a speculation comparison below replaces it.
        var freshReason = FreshLaunchReason(choices, prCheckout);
        try
        {
            // Adoption is exact-match only; any mismatch (or a cloud destination)
            // falls through to the fresh path. Repo identity must match too.
            if (speculation is not null && choices is not null && prCheckout is null)
            {
                freshReason = SpeculationMismatchReason(speculation.BaseBranch, choices, speculation.ClaudeProfileId, speculation.Status, speculation.RepositoryId);
                if (freshReason is null)
                {
                    var adopted = await FinishSpeculativeLaunchAsync(speculation, choices, sourceIssue, effectiveRepositoryId);
                    if (adopted is not null)
                    {
                        // Reached only on success, so it is called with no exception. The failure
                        // path below passes the exception instead.
                        return adopted;
                    }
                    // Adoption can fail after the first check passed, for example when the status
                    // changed while awaiting. The reason is recomputed so telemetry names the new
                    // mismatch, and "failed" is used when the choices still match.
                    freshReason = SpeculationMismatchReason(speculation.BaseBranch, choices, speculation.ClaudeProfileId, speculation.Status, speculation.RepositoryId) ?? "failed";
                }
            }
            if (speculation is not null)
            {
                // The speculation is torn down before the fresh worktree is created, so its tab
                // and per-path state are gone first. The returned worktree is discarded only in
                // the finally block, after the fresh launch has settled.
                doomedSpeculation = await TeardownSpeculationAsync(speculation);
            }
            if (choices is null)
            {
                // Without a dialog the cached command was never refreshed, and RecordedLaunch
                // falls back to AgentCommand.
                await RefreshAgentCommandAsync();
            }
            var launch = RecordedLaunch(choices);
            // The prompt recorded for this launch: the dialog's Prompt for a local
            // launch, or the description actually sent for a cloud launch.
            var initialPrompt = RecordedPrompt(choices, launch, sentCloudDescription);
            // A cloud launch passes no harness kind, since no local agent is started.
            await PrepareAgentLaunchAsync(choices?.CloudSession is null ? launch.HarnessKind : null, choices?.ClaudeConfigDir);
            string worktreePath;
            using (var scope = _scopeFactory.CreateScope())
            {
                var terminalWorktrees = scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>();
                if (prCheckout is null)
                {
                    worktreePath = await terminalWorktrees.CreateTerminalWorktreeAsync(
                        effectiveRepositoryId,
                        choices?.BaseBranch,
                        sourceIssue,
                        launch.HarnessKind,
                        launch.Command,
                        choices?.CloudSession,
                        launch.ClaudeProfileId,
                        initialPrompt);
                }
                else
                {
                    worktreePath = await terminalWorktrees.CreateTerminalWorktreeForPrAsync(
                        effectiveRepositoryId,
                        prCheckout,
                        sourceIssue,
                        launch.HarnessKind,
                        launch.Command,
                        launch.ClaudeProfileId,
                        initialPrompt);
                }
            }
            if (onboarding is not null && choices is not null)
            {
                // No service reserves a slot ahead of the create, so the first launch's attempt is
                // saved against the workspace just made, before its primary tab opens.
                reservedSlot = new ReservedTerminalSlot(effectiveRepositoryId, Guid.NewGuid().ToString("N"), worktreePath, choices.BaseBranch);
                await onboarding.SaveAttemptAsync(new OnboardingReservation.Worktree(reservedSlot), choices, onboardingTask ?? choices.Prompt);
            }
            _repositoryId = effectiveRepositoryId;
            // The opened workspace is now the window's context.
            StandaloneRoot = null;
            if (choices is not null)
            {
                // A cloud workspace starts with neither a startup command nor a prompt, because
                // the agent runs remotely. Only the Claude config directory carries over.
                _startupOverrides[worktreePath] = choices.CloudSession is null
                    ? new TerminalStartup(choices.StartupCommand, StartupPrompt(choices), ClaudeConfigDir: choices.ClaudeConfigDir)
                    : new TerminalStartup(null, null, ClaudeConfigDir: choices.ClaudeConfigDir);
                // Onboarding does not overwrite the saved Cloud flag.
                await PersistHarnessChoiceAsync(choices, writeCloudChoice: onboarding is null);
            }
            AddPrimaryTab(worktreePath);
            // The owner path is set before selection, because BeginLaunchScreen cleared it for the
            // duration of the launch.
            _axisOwnerPath = worktreePath;
            SelectedWorkspacePath = worktreePath;
            OnRunningChanged();
            TerminalWorktreeCreated?.Invoke(this, EventArgs.Empty);
            if (choices?.CloudSession is { } cloudSession)
            {
                OpenUrlAsync(cloudSession.Url);
            }
            return worktreePath;
        }
        catch (Exception failed)
        {
            onboarding?.OnCreateFailed?.Invoke(failed);
            Toasts?.Show("Couldn't create the workspace. Open the event log for details.");
            if (choices?.CloudSession is { } cloudSession)
            {
                OpenUrlAsync(cloudSession.Url);
            }
            return null;
        }
        finally
        {
            IsLaunching = false;
            if (doomedSpeculation is not null)
            {
                _ = DiscardSpeculativeViaServiceAsync(doomedSpeculation);
            }
            else if (speculation is not null && speculation.Status is not (SpeculationStatus.TornDown or SpeculationStatus.Discarded or SpeculationStatus.Adopted))
            {
                _ = DiscardSpeculationAsync(speculation);
            }
        }
    }

    private void BeginLaunchScreen()
    {
        // Runs before IsLaunching and the launch event, then resets every secondary tab so the new
        // workspace opens on the AI surface.
        DetachFolderPreparation();
        IsLaunching = true;
        WorkspaceLaunchStarted?.Invoke(this, EventArgs.Empty);
        CaptureWorkspaceTab();
        _axisOwnerPath = null;
        GitTabOpened = false;
        SkillsTabOpened = false;
        DocumentTabOpened = false;
        SelectedWorkspaceTab = WorkspaceTab.Ai;
    }

    /// <summary>
    /// Telemetry reason for a fresh launch when no speculation comparison applies.
    /// </summary>
    internal static string FreshLaunchReason(CreateWorkspaceDialogResult? choices, PrCheckoutIntent? prCheckout)
    {
        if (prCheckout is not null)
        {
            return "pr-checkout";
        }
        // The reasons are "pr-checkout", "no-dialog" when Create ran without a dialog, and
        // "no-prewarm" otherwise.
        return choices is null ? "no-dialog" : "no-prewarm";
    }

    /// <summary>
    /// Serilog-only once-per-Create timings line: defaults, dialog, Create→reveal,
    /// and the speculation outcome reason. Failures log at Warning; success at
    /// Information.
    /// </summary>
    private static void WriteLaunchLog(Exception? failure, string mode, string reason,
        long? defaultsMs, long? dialogMs, long revealMs)
    {
        // On failure the mode is logged as "failed", whatever mode was passed in.
        Log.Write(failure is null ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Warning, failure,
            "Workspace launch: {Mode} ({Reason}); defaults {DefaultsMs} ms, dialog {DialogMs} ms, Create→reveal {RevealMs} ms", failure is null ? mode : "failed", reason, defaultsMs, dialogMs, revealMs);
    }

    // Cloud launch: resolve the repository through IGitContextResolver and create
    // the cloud session with the dialog's claude-config dir.
    private async Task<CloudSessionRef> CreateCloudSessionAsync(Guid repositoryId, string description, string? claudeConfigDir, CancellationToken cancellationToken)
    {
        if (_scopeFactory is null)
        {
            throw new InvalidOperationException("Cloud launch is unavailable. Create a local workspace instead.");
        }

        using var scope = _scopeFactory.CreateScope();
        var resolver = scope.ServiceProvider.GetService<IGitContextResolver>()
            ?? throw new InvalidOperationException("Cloud launch is unavailable in this build. Create a local workspace instead.");
        var launcher = scope.ServiceProvider.GetService<IClaudeCloudSessionLauncher>()
            ?? throw new InvalidOperationException("Cloud launch is unavailable in this build. Create a local workspace instead.");
        var repo = await resolver.ResolveRepoAsync(repositoryId, cancellationToken);
        return await launcher.CreateAsync(repo.CanonicalPath, description, claudeConfigDir, cancellationToken);
    }

    // ---- Speculative branch-worktree pre-warm ----
    // A plain resolved branch is checked out while the dialog is visible.

    private SpeculationHandle StartSpeculation(Guid repositoryId, WorkspaceDefaults defaults)
    {
        var handle = new SpeculationHandle
        {
            RepositoryId = repositoryId,
            BaseBranch = defaults.SelectedBranch!,
            ClaudeProfileId = defaults.ClaudeProfileId,
            ClaudeConfigDir = defaults.ClaudeProfiles?.FirstOrDefault(p => p.Id == defaults.ClaudeProfileId)?.ConfigDirectory,
        };
        // Creation must be assigned before registration starts, because
        // RegisterSpeculationWhenReadyAsync awaits handle.Creation.
        handle.Creation = CreateSpeculativeWorktreeSafeAsync(repositoryId, defaults.SelectedBranch!);
        _ = RegisterSpeculationWhenReadyAsync(handle);
        return handle;
    }

    private async Task<SpeculativeTerminalWorktree?> CreateSpeculativeWorktreeSafeAsync(Guid repositoryId, string baseBranch)
    {
        if (_scopeFactory is null)
        {
            return null;
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>()
                .CreateSpeculativeTerminalWorktreeAsync(repositoryId, baseBranch);
        }
        catch (Exception ex)
        {
            // A pre-warm failure is absorbed, and Create then falls back to a fresh workspace.
            Log.Warning(ex, "Workspace pre-warm failed for base branch {BaseBranch}; Create will make a fresh workspace", baseBranch);
            return null;
        }
    }

    /// <summary>
    /// Once the speculative worktree exists, it becomes a real (unfocused) tab
    /// and the speculation goes live.
    /// </summary>
    private async Task RegisterSpeculationWhenReadyAsync(SpeculationHandle handle)
    {
        var spec = await handle.Creation;
        if (spec is null)
        {
            // Failed is set only while still Starting, so a teardown that already marked the
            // handle Discarded is not overwritten.
            if (handle.Status == SpeculationStatus.Pending)
            {
                handle.Status = SpeculationStatus.Failed;
            }
            return;
        }
        // Any status other than Starting means teardown already claimed this handle. Registering
        // here would recreate a tab and state for a worktree that is about to be discarded.
        if (handle.Status != SpeculationStatus.Pending)
        {
            // Closed (or otherwise ended) before creation finished.
            return;
        }
        handle.Worktree = spec;
        // The speculative worktree is registered as a real primary tab but not selected. Its
        // startup carries no command or prompt, only the profile's config directory.
        _speculationsByPath[spec.Path] = handle;
        _startupOverrides[spec.Path] = new TerminalStartup(null, null, ClaudeConfigDir: handle.ClaudeConfigDir);
        AddPrimaryTab(spec.Path);
        handle.Status = SpeculationStatus.Live;
        OnRunningChanged();
    }

    /// <summary>
    /// Adoption predicate: true when the speculative worktree matches the
    /// dialog's confirmed choices.
    /// </summary>
    internal static bool SpeculationMatches(string speculativeBaseBranch, CreateWorkspaceDialogResult choices, Guid? speculativeClaudeProfileId = null, Guid? speculativeRepositoryId = null)
    {
        return SpeculationMismatchReason(speculativeBaseBranch, choices, speculativeClaudeProfileId, SpeculationStatus.Live, speculativeRepositoryId) is null;
    }

    /// <summary>
    /// The check order fixes which reason is reported. A cloud destination wins over everything
    /// else, then repository identity, then speculation status, branch, profile and the pull flag.
    /// A null Project skips the repository check entirely.
    /// </summary>
    internal static string? SpeculationMismatchReason(string speculativeBaseBranch, CreateWorkspaceDialogResult choices, Guid? speculativeClaudeProfileId = null, SpeculationStatus status = SpeculationStatus.Live, Guid? speculativeRepositoryId = null)
    {
        // A Cloud destination manufactures a remote session and never adopts
        // a local worktree.
        if (choices.CloudSession is not null)
        {
            return "cloud";
        }
        // The project is part of the adoption identity.
        if (choices.Project is { } project && project.RepositoryId != speculativeRepositoryId)
        {
            return "repository";
        }
        if (status == SpeculationStatus.Failed)
        {
            return "failed";
        }
        if (status is SpeculationStatus.TornDown or SpeculationStatus.Discarded)
        {
            return "not-ready";
        }
        // Ordinal comparison, so branches that differ only in case never adopt.
        if (!string.Equals(speculativeBaseBranch, choices.BaseBranch, StringComparison.Ordinal))
        {
            return "branch";
        }
        if (speculativeClaudeProfileId != choices.ClaudeProfileId)
        {
            return "profile";
        }

        // An explicit pull of the base branch always launches fresh.
        if (choices.BaseBranchUpdated)
        {
            return "pulled";
        }
        return null;
    }

    /// <summary>
    /// Ends a speculation: removes its tab and per-path state and returns the
    /// speculative worktree for discarding, or <c>null</c> when there is nothing left to discard.
    /// </summary>
    private async Task<SpeculativeTerminalWorktree?> TeardownSpeculationAsync(SpeculationHandle handle)
    {
        // Teardown runs at most once per handle. A second call, for example from the finally block
        // after a dismissal or mismatch, returns null and leaves the worktree to whichever call
        // already claimed it.
        if (handle.Status is SpeculationStatus.TornDown or SpeculationStatus.Discarded)
        {
            return null;
        }
        // The status is set before awaiting Creation, so a registration that finishes later sees a
        // non-Starting status and skips adding the tab. Only then is it correct to remove the
        // per-path state below.
        handle.Status = SpeculationStatus.Discarded;
        var spec = await handle.Creation;
        if (spec is null)
        {
            return null;
        }
        _speculationsByPath.Remove(spec.Path);
        _startupOverrides.Remove(spec.Path);
        // Tabs are matched with DirEquals, while the dictionaries below are keyed by the exact
        // path string.
        _tabs.RemoveAll(t => DirEquals(t.Directory, spec.Path));
        _activeTabKeyByDir.Remove(spec.Path);
        _workspaceTabByDir.Remove(spec.Path);
        // A change notification is raised only when the path was actually running.
        if (_running.Remove(spec.Path))
        {
            OnRunningChanged();
        }
        return spec;
    }

    private async Task DiscardSpeculationAsync(SpeculationHandle handle)
    {
        var doomed = await TeardownSpeculationAsync(handle);
        if (doomed is not null)
        {
            await DiscardSpeculativeViaServiceAsync(doomed);
        }
    }

    private async Task DiscardSpeculativeViaServiceAsync(SpeculativeTerminalWorktree spec)
    {
        if (_scopeFactory is null)
        {
            return;
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktrees = scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>();
            await worktrees.DiscardSpeculativeTerminalWorktreeAsync(spec);
        }
        catch (Exception)
        {
            // Discarding a speculative workspace is best-effort.
        }
    }





    // Persist the Agent chosen for this workspace as the new default, and
    // optionally the dialog's Cloud flag. Best-effort — never blocks the workspace opening.
    private async Task PersistHarnessChoiceAsync(CreateWorkspaceDialogResult choices, bool writeCloudChoice = true)
    {
        if (_scopeFactory is null)
        {
            return;
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null)
            {
                return;
            }
            await settings.SetAsync("terminal.harnessKind", choices.HarnessKind);
            // The custom command is saved only for the custom harness, so the last custom command
            // survives switching to another harness.
            if (string.Equals(choices.HarnessKind, "custom", StringComparison.Ordinal))
            {
                await settings.SetAsync("terminal.agentCommand", choices.CustomCommand);
            }
            await settings.SetAsync("terminal.model", choices.Model);
            await settings.SetAsync("terminal.effort", choices.Effort);
            await settings.SetBoolAsync("terminal.ultracode", choices.Ultracode);
            await settings.SetAsync("terminal.permissionMode", choices.PermissionMode);
            // Missing per-harness options are saved as the None defaults, which overwrites earlier
            // saved values for those keys.
            var codex = choices.CodexLaunch ?? CodexLaunchOptions.None;
            await settings.SetAsync("terminal.codex.model", codex.Model);
            await settings.SetAsync("terminal.codex.effort", codex.Effort);
            await settings.SetAsync("terminal.codex.sandbox", codex.Sandbox);
            await settings.SetAsync("terminal.codex.approval", codex.Approval);
            await settings.SetAsync("terminal.codex.mode", codex.Mode);
            var openCode = choices.OpenCodeLaunch ?? OpenCodeLaunchOptions.None;
            await settings.SetAsync("terminal.opencode.model", openCode.Model);
            await settings.SetAsync("terminal.opencode.agent", openCode.Agent);
            var antigravity = choices.AntigravityLaunch ?? AntigravityLaunchOptions.None;
            await settings.SetAsync("terminal.antigravity.model", antigravity.Model);
            await settings.SetAsync("terminal.antigravity.effort", antigravity.Effort);
            await settings.SetAsync("terminal.antigravity.mode", antigravity.Mode);
            if (writeCloudChoice)
            {
                await settings.SetAsync("terminal.claudeCloud", choices.RunInCloud ? "true" : "false");
            }
            // No profile is saved as the empty string.
            await settings.SetAsync("terminal.claudeProfileId", choices.ClaudeProfileId?.ToString() ?? string.Empty);
        }
        catch
        {
            // Settings persistence is best-effort; the workspace continues with this launch's choice.
        }
    }

}
