using System.Text.Json;
using Avalonia.Threading;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zensavex.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Wake-listen agent approvals can register far from the wake strip. Move
    /// to that automation page only when the user presses Review.
    /// </summary>
    private void OnInboxRunOpenRequested(object? sender, string runId)
    {
        ShowAutomationScreen();
        this.Automation.OpenRunAsync(runId);
    }

    /// <summary>
    /// Continue an agent's interrupted step in a terminal on the machine that
    /// owns it: switch to the repository that owns the recorded worktree and
    /// open the harness in it as an ordinary terminal session, bound to the
    /// original conversation. Returns null when the terminal is open, else a
    /// message for the caller to show.
    /// </summary>
    internal async Task<string?> ContinueAgentInTerminalAsync(WorkflowRunAgentRef agent)
    {
        ArgumentNullException.ThrowIfNull(agent);

        var worktreePath = agent.WorktreePath;
        if (string.IsNullOrEmpty(worktreePath))
        {
            return "Zensavex does not know this agent's worktree, so it cannot open a terminal there.";
        }

        if (AiPanel == null)
        {
            return "Zensavex could not open the terminal for this session.";
        }

        try
        {
            // During a break, open the session once the break ends.
            if (Health.IsBreakActive)
            {
                // Only the latest deferred navigation is kept; a later one set during the same
                // break replaces this.
                _deferredNavigation = () =>
                {
                    // The deferred call runs after the break and goes through the same checks
                    // again; its returned message is not shown to anyone.
                    _ = ContinueAgentInTerminalAsync(agent);
                };

                return null;
            }

            // Continuing the step in a terminal needs the step's worktree on
            // screen: a wake notification or the Inbox opener can reach this
            // while another window or monitor holds Zensavex. Go to that checkout
            // first, the way agent monitoring or the tray opens a checkout.
            ActivateMainWindow();

            var repository = FindRepositoryByPath(worktreePath);
            // The repository is switched only when a known one owns the path; an unknown path
            // still opens the terminal with no repository id.
            if (repository != null && CurrentRepository != repository)
            {
                CurrentRepository = repository;
            }

            ShowWorkspaceScreen();
            return await AiPanel.OpenAgentSessionAsync(
                worktreePath,
                repository?.Id,
                agent.HarnessKind,
                agent.SessionId,
                agent.Profile);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Continuing a run's agent step in a terminal failed");
            return "Zensavex could not open the terminal for this session.";
        }
    }

    /// <summary>
    /// What the running app knows about the getting-started checklist's steps:
    /// the setup record, the first launch's status, the setup target, the
    /// agents' status rows and the selected project. Null until the first sync.
    /// </summary>
    internal GettingStartedChecklistFacts? ChecklistFacts { get; private set; }

    /// <summary>
    /// Wires the checklist's commands and the events that keep it current,
    /// once per window.
    /// </summary>
    private void WireGettingStartedChecklist()
    {
        // Wiring twice would add every event handler a second time and sync the checklist twice
        // per change.
        if (_checklistWired)
        {
            return;
        }

        _checklistWired = true;
        var checklist = this.Onboarding.Checklist;

        checklist.Actions = new GettingStartedChecklistActions(
            ContinueSetupFromChecklistAsync,
            OpenStandaloneAgentsAsync,
            OpenFirstAgentFromChecklistAsync,
            () => ConfirmFirstLaunchAsync(),
            FirstLaunchDidNotStartFromChecklistAsync,
            RefreshFirstLaunchAsync,
            StartOverFromChecklistAsync,
            OpenFirstLaunchProjectFromChecklistAsync,
            RunFirstLaunchLineActionAsync,
            RetryStatusFromChecklistAsync,
            SetUpWorkflowAsync,
            ReviewFirstAgentChangesAsync,
            ConnectAccountsFromChecklistAsync,
            AddMoreProjectsAsync,
            DismissChecklistAsync,
            this.Onboarding.CloseChecklist);

        // The rail form is set once here and then followed through OnHostChangedForChecklist.
        checklist.IsRail = !IsSidebarExpanded;

        // The setup record can arrive some time before the running app reads it,
        // so a change — the first one included — also asks the status decisions
        // how their run ended.
        this.SetupStore.Changed +=
            _ => OnSetupStoreChangedForChecklist();

        FirstLaunchStatusChanged += SyncGettingStartedChecklist;
        this.StatusSetup.Changed += OnChecklistStatusSetupChanged;

        this.Onboarding.PropertyChanged += OnOnboardingChangedForChecklist;

        // The checklist follows the sidebar between its card and its rail form.
        PropertyChanged += OnHostChangedForChecklist;
    }

    private void OnHostChangedForChecklist(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsSidebarExpanded))
        {
            this.Onboarding.Checklist.IsRail = !IsSidebarExpanded;
        }
    }

    private void OnOnboardingChangedForChecklist(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(OnboardingViewModel.IsChecklistOpen) when this.Onboarding.IsChecklistOpen:
            // Every opening looks at the running app again, so the checklist says
            // the machine's state rather than the last refresh's.
            ChecklistRefreshTask = RefreshGettingStartedChecklistAsync();
                break;

            case nameof(OnboardingViewModel.HasRepositories)
            or nameof(OnboardingViewModel.HasGitRepositories)
            or nameof(OnboardingViewModel.RepositoryStateKnown):
                SyncGettingStartedChecklist();
                break;
        }
    }

    private void OnSetupStoreChangedForChecklist()
    {
        SyncGettingStartedChecklist();

        // The status decisions can be written outside this window, so the first
        // change reads them once.
        if (_checklistStatusRecordsRequested)
        {
            return;
        }

        _checklistStatusRecordsRequested = true;
        ChecklistStartupReadTask = ReadChecklistStatusRecordsThenSyncAsync();
    }

    private void OnChecklistStatusSetupChanged()
    {
        SyncGettingStartedChecklist();
        // Status setup progress is shown at once, then the written decisions are read and the card
        // synced again.
        _ = ReadChecklistStatusRecordsThenSyncAsync();
    }

    private async Task ReadChecklistStatusRecordsThenSyncAsync()
    {
        await ReadChecklistStatusRecordsAsync();
        SyncGettingStartedChecklist();
    }

    /// <summary>
    /// Asks the running app again before an opened checklist speaks: the first
    /// launch's routing and recovery records plus the decisions the status setup
    /// wrote, so an external `zensavex status install-plugin` done seconds before
    /// the popover opened is already what the card shows.
    /// </summary>
    private async Task RefreshGettingStartedChecklistAsync()
    {
        // Syncs first so the opened card shows something right away, then again once the fresh
        // records arrive.
        SyncGettingStartedChecklist();

        try
        {
            // A failed first launch refresh still lets the status records be read below.
            await RefreshFirstLaunchAsync();
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, "Refreshing the first launch for the checklist failed");
        }

        await ReadChecklistStatusRecordsAsync();
        SyncGettingStartedChecklist();
    }

    private async Task ReadChecklistStatusRecordsAsync()
    {
        // Without a scope factory or settings service the remembered records stay as they were.
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            // The ticket is taken before the read; a later call bumps it, so an older read that
            // finishes after a newer one returns without overwriting the records.
            var ticket = ++_checklistStatusReadTicket;
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null)
            {
                return;
            }

            // One batched read covers every built-in kind's status setup key plus the Codex
            // confirmation, so all rows come from the same moment.
            var keys = AgentCheckRecord.Kinds
                .Select(SettingsKeys.AgentStatusSetup)
                .Append("codex.statusConfirmedAt")
                .ToList();
            var values = await settings.GetManyAsync(keys, CancellationToken.None);
            // A newer read started while this one awaited, so its values are the current ones and
            // these are dropped.
            if (ticket != _checklistStatusReadTicket)
            {
                return;
            }

            foreach (var kind in AgentCheckRecord.Kinds)
            {
                // Every kind is assigned, even when its key is absent, so a decision removed
                // elsewhere clears the remembered record rather than lingering.
                _checklistStatusRecords[kind] = AgentStatusSetupRecord.Parse(
                    values.GetValueOrDefault(SettingsKeys.AgentStatusSetup(kind)));
            }

            // Left null when the value does not parse as a confirmation, which keeps the Codex row
            // on whatever its own progress or record says.
            _checklistCodexConfirmed = AgentChecks.IsConfirmed(
                values.GetValueOrDefault("codex.statusConfirmedAt"));
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, "Reading the agents' status decisions for the checklist failed");
        }
    }

    /// <summary>
    /// Re-reads the checklist's running-app facts: the first launch's live
    /// routing state, the setup target, the agents' recorded status decisions
    /// and the selected project, so the card shows what is true rather than
    /// what was remembered.
    /// </summary>
    internal void SyncGettingStartedChecklist()
    {
        FollowFirstLaunchStrip();

        var setup = SetupStore.Current;
        var status = FirstLaunchStatus;
        var target = setup.Attempt is { } attempt
            ? FindTarget(attempt)
            : StoredSetupTarget();
        // A no-project target or one with an empty name gives no setup target name.
        var setupTargetName = target is { IsNoProject: false, DisplayName: { Length: > 0 } name } ? name : null;
        this.Onboarding.SetupTargetName = setupTargetName;

        // The first launch's status for this attempt, and whether the running
        // app reports a failed run for it.
        var current = setup.Attempt is not { } a
            || FirstLaunchStatus.AttemptId != a.Id
            ? null
            : status;
        // Recovery is needed when the status says Failed, or when the strip is asking its recovery
        // question for this same attempt.
        var needsRecovery = current is not null
            && (current.State == FirstLaunchState.Failed
                || (_firstLaunchStrip is { ShowChoices: true }
                    && setup.Attempt is { } recorded
                    && _firstLaunchStripAttemptId == recorded.Id));

        // The live result is a pair of attempt id and outcome; its refusal is used only when the
        // id matches the current attempt.
        var refusal = setup.Attempt is { } live
            && _firstLaunchLiveResult is { } result
            && result.Item1 == live.Id
                ? result.Item2.Refusal
                : null;
        var session = setup.Attempt?.FolderSessionId is { } id
            ? FindFolderSessionById(id)
            : null;
        var facts = new GettingStartedChecklistFacts(
            setup,
            status,
            TargetName: setupTargetName,
            DidNotStart: needsRecovery,
            Refusal: refusal,
            AgentStatuses: ChecklistAgentStatuses(setup),
            SessionName: session?.DisplayName);

        ChecklistFacts = facts;
        this.Onboarding.Checklist.Apply(facts);
        SyncFirstLaunchLine(setup, current, refusal, session);
    }

    /// <summary>
    /// Keeps the checklist subscribed to the current first-launch strip,
    /// moving the subscription when the strip is replaced.
    /// </summary>
    private void FollowFirstLaunchStrip()
    {
        // The strip can be replaced; comparing references avoids subscribing twice to the same
        // strip.
        if (ReferenceEquals(_checklistStrip, _firstLaunchStrip))
        {
            return;
        }

        if (_checklistStrip is not null)
        {
            // Unsubscribing from the old strip stops its later ShowChoices changes from syncing
            // this checklist.
            _checklistStrip.PropertyChanged -= OnChecklistStripChanged;
        }

        _checklistStrip = _firstLaunchStrip;

        if (_checklistStrip is not null)
        {
            _checklistStrip.PropertyChanged += OnChecklistStripChanged;
        }
    }

    private void OnChecklistStripChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The strip raising its own recovery question is the running app seeing a
        // failure: the checklist names it instead of keeping "routing" on screen.
        if (e.PropertyName == nameof(FirstLaunchStripViewModel.ShowChoices))
        {
            SyncGettingStartedChecklist();
        }
    }

    /// <summary>
    /// One built-in agent's place on the checklist: the progress of this run's
    /// status setup when there is one, else the recorded decision, with the
    /// recorded Codex confirmation deciding between on and awaiting trust.
    /// </summary>
    private List<ChecklistAgentStatus> ChecklistAgentStatuses(OnboardingSetupSnapshot setup)
    {
        var statuses = new List<ChecklistAgentStatus>();
        var runner = StatusSetup;
        foreach (var kind in AgentCheckRecord.Kinds)
        {
            // Progress this run reports wins over the recorded decision.
            var message = runner.MessageFor(kind);
            ChecklistAgentStatus row;
            switch (runner.ProgressFor(kind))
            {
                case AgentStatusProgress.Waiting:
                case AgentStatusProgress.InstallingCli:
                case AgentStatusProgress.InstallingPlugin:
                    row = new ChecklistAgentStatus(kind, ChecklistStatusOutcome.InFlight);
                    break;
                case AgentStatusProgress.On:
                    row = new ChecklistAgentStatus(kind, ChecklistStatusOutcome.On, null, InstalledThisRun: true);
                    break;
                case AgentStatusProgress.AwaitingTrust:
                    row = new ChecklistAgentStatus(kind, ChecklistStatusOutcome.AwaitingTrust);
                    break;
                case AgentStatusProgress.NeedsZensavexCli:
                    row = new ChecklistAgentStatus(kind, ChecklistStatusOutcome.NeedsZensavexCli, message);
                    break;
                case AgentStatusProgress.Failed:
                    row = new ChecklistAgentStatus(kind, ChecklistStatusOutcome.Failed, message);
                    break;
                case AgentStatusProgress.Ineligible:
                    row = new ChecklistAgentStatus(kind, ChecklistStatusOutcome.Unavailable, message);
                    break;
                default:
                    // With no progress reported this run, the recorded decision decides, along
                    // with whether setup declined this kind.
                    row = AgentStatusSetupRecord.ChecklistStatus(
                        kind,
                        _checklistStatusRecords.GetValueOrDefault(kind),
                        runner.IsInFlight(kind),
                        setup.StatusDeclinedKinds.Contains(kind));
                    break;
            }

            // The recorded confirmation says whether the hooks still trust
            // this device.
            if (kind == "codex"
                && _checklistCodexConfirmed is { } confirmed
                && row.Outcome is ChecklistStatusOutcome.On or ChecklistStatusOutcome.AwaitingTrust)
            {
                // An unconfirmed Codex row also drops InstalledThisRun, so the card does not
                // celebrate an install the hooks do not yet trust.
                row = confirmed
                    ? row with { Outcome = ChecklistStatusOutcome.On }
                    : row with { Outcome = ChecklistStatusOutcome.AwaitingTrust, InstalledThisRun = false };
            }

            statuses.Add(row);
        }

        return statuses;
    }

    /// <summary>
    /// Puts the first launch's line on the folder session it runs in, and
    /// clears it from every other session.
    /// </summary>
    private void SyncFirstLaunchLine(
        OnboardingSetupSnapshot setup,
        FirstLaunchStatus? current,
        FolderSessionRefusal? refusal,
        FolderSessionNodeViewModel? session)
    {
        FirstLaunchLine? line = null;
        // A confirmed attempt has finished its first launch, so no line is shown anywhere.
        if (session is not null
            && current is not null
            && setup.Attempt is { } attempt
            && !attempt.ConfirmedAtUtc.HasValue)
        {
            // Name the harness the attempt's command runs, falling back to the
            // recorded agent kind.
            var agent = FirstLaunchLine.AgentNameFor(
                AiHarness.InferKindFromCommandLine(attempt.HarnessCommand) ?? attempt.AgentKind);
            // NeedsRecovery shows no line on the session; the checklist names that state instead.
            line = current.State == FirstLaunchState.NeedsRecovery
                ? null
                : FirstLaunchLine.For(
                    current.State,
                    current.Reason,
                    refusal,
                    agent,
                    session.DisplayName,
                    attempt.Task);
        }

        foreach (var node in AllFolderSessions)
        {
            // Only the attempt's own session keeps the line; every other node is cleared, and the
            // setter runs only on a real change.
            var nodeLine = ReferenceEquals(node, session) ? line : null;
            if (!Equals(node.FirstLaunchLine, nodeLine))
            {
                node.FirstLaunchLine = nodeLine;
            }
        }
    }

    private async Task ContinueSetupFromChecklistAsync()
    {
        this.Onboarding.CloseChecklist();
        await RunGettingStartedAsync();
    }

    /// <summary>
    /// Opens the No project agents screen from the checklist, then opens the
    /// checklist again.
    /// </summary>
    internal async Task OpenStandaloneAgentsAsync()
    {
        this.Onboarding.CloseChecklist();
        await ShowAgentsScreenAsync();
        // Reopens the checklist after the screen change, so the user returns to the card.
        this.Onboarding.IsChecklistOpen = true;
    }

    /// <summary>
    /// Opens the Add another project page from the checklist, running here from
    /// the popover like <see cref="OpenStandaloneAgentsAsync"/>.
    /// </summary>
    internal async Task AddMoreProjectsAsync()
    {
        this.Onboarding.CloseChecklist();
        await ShowAddMoreProjectsAsync();
        this.Onboarding.IsChecklistOpen = true;
    }

    /// <summary>
    /// The checklist card's Start button. While setup is not complete it runs
    /// the getting-started frame; once it is, the hand-off starts the agent itself.
    /// </summary>
    private async Task OpenFirstAgentFromChecklistAsync()
    {
        this.Onboarding.CloseChecklist();
        // Any setup state other than "completed" goes back through the getting-started frame.
        if (SetupStore.Current.State != "completed")
        {
            await RunGettingStartedAsync();
            return;
        }

        await RunInSetupHandoffAsync(() => OpenFirstAgentAsync());
    }

    /// <summary>
    /// The checklist's "Did not start": starts the first agent again, then asks
    /// the active strip the same question when it is not already asking it.
    /// </summary>
    private async Task FirstLaunchDidNotStartFromChecklistAsync()
    {
        this.Onboarding.CloseChecklist();

        await RunInSetupHandoffAsync(() => OpenFirstAgentAsync());

        // Only an active strip not already asking is told; otherwise the question would be raised
        // twice.
        if (_firstLaunchStrip is { IsActive: true, ShowChoices: false } strip)
        {
            strip.DidNotStartCommand.Execute(null);
        }
    }

    private Task StartOverFromChecklistAsync()
    {
        this.Onboarding.CloseChecklist();

        return
            StartOverFromStripAsync();
    }

    private Task OpenFirstLaunchProjectFromChecklistAsync()
    {
        this.Onboarding.CloseChecklist();
        if (SetupStore.Current.Attempt is { } attempt)
        {
            OpenFirstLaunchProject(attempt);
        }

        return Task.CompletedTask;
    }

    private Task ConnectAccountsFromChecklistAsync()
    {
        this.Onboarding.CloseChecklist();

        return
            OpenIntegrationsAsync();
    }

    /// <summary>
    /// Retries one agent's remembered status setup from the checklist, then
    /// rereads how its run ended.
    /// </summary>
    private async Task RetryStatusFromChecklistAsync(string kind)
    {
        try
        {
            await StatusSetup.RetryAsync(kind);
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "Retrying the status setup of {Kind} failed", kind);
        }

        await ReadChecklistStatusRecordsThenSyncAsync();
    }

    private async Task DismissChecklistAsync()
    {
        try
        {
            // If the write fails the checklist still closes, but the dismissal is not recorded.
            await this.SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["onboarding.checklist.dismissed"] = "true",
            });
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "Dismissing the getting-started checklist failed");
        }

        this.Onboarding.CloseChecklist();
    }

    /// <summary>
    /// Puts the automation page on its first-use setup and closes the checklist.
    /// </summary>
    internal Task SetUpWorkflowAsync()
    {
        this.Onboarding.CloseChecklist();
        ShowAutomationScreen();
        this.Automation.OpenSetupStartCommand.Execute(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Routes the card's review step into the surface it names: a Git
    /// checkout's changes land in the workspace Git panel; a folder session's
    /// in the folder review panel, with no fake checkout materialized for it.
    /// </summary>
    internal async Task ReviewFirstAgentChangesAsync()
    {
        this.Onboarding.CloseChecklist();
        if (AiPanel == null)
        {
            return;
        }

        await LoadSetupForFirstLaunchAsync(false);
        var attempt = SetupStore.Current.Attempt;
        if (attempt is null || HasStandaloneSession(attempt))
        {
            return;
        }

        // The card's gate already guarantees a workspace when this is callable,
        // so this reconcile is one poll, not a wait.
        var status = FirstLaunchStatus.AttemptId == attempt.Id
            ? FirstLaunchStatus
            : await ReconcileForRoutingAsync();

        if (IsFolderAttempt(attempt))
        {
            // The status's folder session wins; the attempt's recorded one is the fallback.
            var sessionId = status.FolderSessionId ?? attempt.FolderSessionId;
            var session = FindFolderSessionById(sessionId);
            // A session not found yet may be new since the last load, so the tree is refreshed
            // once before giving up.
            if (session is null)
            {
                await RefreshAsync();
                session = FindFolderSessionById(sessionId);
            }

            if (session is not null)
            {
                ReviewFolderSessionChanges(session);
            }

            return;
        }

        // The workspace path comes from the status, else from the first launch binding's path.
        var workspacePath = status.WorkspacePath ?? _firstLaunchBinding?.Item2;
        if (workspacePath is null)
        {
            return;
        }

        var worktree = FindReservedWorktreeNode(workspacePath);
        // The reserved worktree may be missing from the tree until a refresh; one refresh is
        // tried.
        if (worktree is null)
        {
            await RefreshAsync();
            worktree = FindReservedWorktreeNode(workspacePath);
        }

        if (worktree is not null)
        {
            OpenWorkspaceGit(worktree);
        }
    }

    /// <summary>
    /// Runs the first launch line's own action on this window: "Start" starts
    /// the agent, "Retry" selects the session, and "Open" opens the folder page
    /// to recover.
    /// </summary>
    [RelayCommand]
    private async Task RunFirstLaunchLineActionAsync()
    {
        this.Onboarding.CloseChecklist();
        var attempt = SetupStore.Current.Attempt;
        if (attempt is null || attempt.ConfirmedAtUtc != null)
        {
            return;
        }

        var session = FindFolderSessionById(attempt.FolderSessionId);
        // The session's own line decides the action; the checklist's line is used when the session
        // has none or is not loaded.
        switch (session?.FirstLaunchLine?.Action ?? this.Onboarding.Checklist.LaunchLine?.Action)
        {
            case FirstLaunchLineAction.StartAgent:
                await RunInSetupHandoffAsync(() => OpenFirstAgentAsync());
                break;

            // Retry needs a loaded session to select; without one nothing happens.
            case FirstLaunchLineAction.Retry when session is not null:
                SelectFolderSessionCore(session);
                break;

            case FirstLaunchLineAction.OpenToRecover:
                ShowFirstLaunchFolderPage(attempt, attempt.FolderSessionId);
                break;
        }
    }

    private async Task RunInSetupHandoffAsync(Func<Task<FirstLaunchRunResult>> run)
    {
        // A handoff already running makes this call do nothing, so a double press does not launch
        // twice.
        if (_setupHandoffActive)
        {
            return;
        }

        _setupHandoffActive = true;
        try
        {
            await run();
        }
        finally
        {
            // The handoff always ends, even when the run throws.
            await EndSetupHandoffAsync();
        }
    }

    private async Task RunSetupCreateFromCardAsync(RepositoryNodeViewModel repo, StarterTask starter)
    {
        if (_setupHandoffActive)
        {
            return;
        }

        _setupHandoffActive = true;
        try
        {
            await ReloadSetupStoreQuietlyAsync();

            // Keep the card's written draft when one exists: it is what the user
            // reviewed, and the create seeds the worktree from its attempt.
            if (string.IsNullOrWhiteSpace(SetupStore.Current.Task))
            {
                try
                {
                    await this.SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["onboarding.setup.task"] = starter.Prompt,
                    });
                }
                catch (Exception e)
                {
                    _logger?.LogWarning(e, "Keeping the starter's task failed");
                }
            }

            var target = new SetupTarget("repository", repo.Id, repo.DisplayName);
            // Falls back to the "claude" agent kind when setup records none.
            await RunOnboardingCreateAsync(target, SetupStore.Current.AgentKind ?? "claude");
        }
        finally
        {
            await EndSetupHandoffAsync();
        }
    }

    /// <summary>The activity feed: a unified list of watched event
    /// subscriptions (feeds) and recent wake notifications.</summary>
    public EventCenterViewModel EventCenter { get; }
    /// <summary>
    /// Casts the stored index straight to the enum, so the index must match the enum's values.
    /// </summary>
    public BranchPickerTab BranchPickerTab => (BranchPickerTab)BranchPickerTabIndex;

    public bool IsBranchesTabSelected => BranchPickerTab == BranchPickerTab.Branches;

    public bool IsPrsTabSelected => BranchPickerTab == BranchPickerTab.PullRequests;


    public bool IsInboxTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Inbox;
        set
        {
            if (value)
            {
                SelectedActivityTab = ActivityTab.Inbox;
            }
        }
    }

    // Selectable only while the repositories dashboard is shown.
    public bool IsRepositoriesTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Repositories;
        set
        {
            // Setting true is ignored unless the dashboard shows; setting false never changes the
            // selected tab.
            if (value && ShowRepositoriesDashboard)
            {
                SelectedActivityTab = ActivityTab.Repositories;
            }
        }
    }

    public bool IsRepositoryPageSelected
    {
        get => SelectedActivityTab == ActivityTab.RepositoryPage;
        set
        {
            if (value)
            {
                SelectedActivityTab = ActivityTab.RepositoryPage;
            }
        }
    }

    public bool IsWorkspaceTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Workspace;
        set
        {
            if (value)
            {
                SelectedActivityTab = ActivityTab.Workspace;
            }
        }
    }

    public bool IsReviewsTabSelected
    {
        get => SelectedActivityTab == ActivityTab.Reviews;
        set
        {
            if (value)
            {
                SelectedActivityTab = ActivityTab.Reviews;
            }
        }
    }

    private async Task<bool> PreflightAllowsZensavexCliAsync()
    {
        if (_scopeFactory is null)
        {
            // Every failure to read, including a missing service or an exception, allows the Zensavex
            // CLI.
            return true;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null)
            {
                return true;
            }

            return await AgentStatusSetupGate.PreflightAllowsZensavexCliAsync(settings);
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, "Reading the status declines failed");
            return true;
        }
    }
}
