using System.Security;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Application.Services.StandaloneSessions;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.App;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AvaloniaColor = Avalonia.Media.Color;
using Vm = Zensavex.App.ViewModels;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private async Task AddInsideRepositoryAsync(FolderRootClassification verdict)
    {
        if (_scopeFactory is null) return;
        var repositoryPath = verdict.RepositoryPath;
        // A verdict inside a repository must name the repository path; an empty one is reported as
        // missing filesystem facts.
        if (repositoryPath is not { Length: > 0 })
        {
            await ShowErrorDialogAsync(
                "Couldn't add the folder",
                FolderRejectedException.MessageFor(FolderRejection.MissingFilesystemFacts));
            return;
        }

        InsideRepositoryChoice? choice;
        using (var scope = _scopeFactory.CreateScope())
        {
            var ask = scope.ServiceProvider.GetService<IConfirmDialogService>();
            // Without a confirm service the request ends silently rather than adding unasked.
            if (ask is null) return;
            choice = await ask.ConfirmAddInsideRepositoryAsync(verdict.CanonicalPath, repositoryPath);
        }

        // Null means the dialog was cancelled.
        if (choice is null) return; // Cancel — nothing is created, nothing stuck.
        if (choice.UseAsFolder)
        {
            // Allowed through, once — like the folder-confirm dialog, a
            // decision about this request, not a remembered setting.
            await AddFolderAsync(verdict.CanonicalPath, allowInsideRepository: true);
        }
        else
        {
            await AddLocalRepositoryByPathAsync(repositoryPath);
        }
    }


    private OnboardingScreenViewModel CreateOnboardingAgentsScreen(OnboardingDialogMode mode)
        => new OnboardingAgentsViewModel(
            mode,
            _scopeFactory ?? throw new InvalidOperationException("The setup window needs the app's services."),
            StatusSetup);

    internal Task<OnboardingDialogResult?> ShowAgentsScreenAsync()
        => ShowOnboardingDialogAsync(OnboardingDialogMode.AgentsStandalone, step: "agents");

    private OnboardingScreenViewModel CreateOnboardingProjectScreen(OnboardingDialogMode mode)
    {
        var scopeFactory = _scopeFactory ?? throw new InvalidOperationException("The project screen needs the app's services.");
        var dialogs = _dialogService ?? throw new InvalidOperationException("The project screen needs the dialog service.");
        IFolderPicker picker;
        IFilesystemOpener opener;
        using (var scope = scopeFactory.CreateScope())
        {
            // An injected picker or opener wins; the scope is disposed after resolving, so the
            // resolved services outlive it.
            picker = _folderPicker ?? scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            opener = _filesystemOpener ?? scope.ServiceProvider.GetRequiredService<IFilesystemOpener>();
        }

        return new OnboardingProjectViewModel(
            mode,
            scopeFactory,
            picker,
            dialogs,
            opener,
            () => RefreshAsync(),
            // No folder, no repository, and yet a session could start: the
            // standalone project.
            CanStartWithoutProject,
            // In setup, the code host the user just connected, if any.
            mode == OnboardingDialogMode.Setup ? () => _setupCodeHostChoice : null);
    }

    internal Task<OnboardingDialogResult?> ShowAddMoreProjectsAsync()
        => ShowOnboardingDialogAsync(OnboardingDialogMode.AddProjects, step: "project");

    // --- Setup: resumable state and the one handoff -------------

    // The setup store, created on first use rather than at construction.
    internal OnboardingSetupStore SetupStore
        => _setupStore ??= CreateSetupStore();

    // True from the moment setup chains into a flow until everything the
    // handoff owns has ended.
    internal bool IsSetupHandoffActive => _setupHandoffActive;

    // True when the standalone session service is resolvable. Setup reads
    // this to decide whether its project screen's skip has anything true to say.
    internal bool CanStartWithoutProject
    {
        get
        {
            // Without services no standalone session can start, so setup's skip has nothing to
            // offer.
            if (_scopeFactory is null) return false;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                return scope.ServiceProvider.GetService<IStandaloneSessionService>() is not null;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Checking whether a session can start without a project failed");
                return false;
            }
        }
    }

    // Test seams: let a test shape what setup shows without building the real
    // screens. Null in production.
    internal Func<OnboardingDialogMode, OnboardingScreenViewModel>? AgentsScreenOverride { get; set; }
    internal Func<OnboardingDialogMode, OnboardingScreenViewModel>? ProjectScreenOverride { get; set; }
    internal Func<OnboardingDialogMode, OnboardingScreenViewModel>? HostScreenOverride { get; set; }
    internal Func<OnboardingDialogMode, OnboardingScreenViewModel>? AccountScreenOverride { get; set; }

    // The host setup just connected — null if none.
    internal CodeHostChoice? SetupCodeHostChoice => _setupCodeHostChoice;

    private OnboardingSetupStore CreateSetupStore()
    {
        var store = new OnboardingSetupStore(_scopeFactory);
        // A change made elsewhere reaches the view it would paint on — never
        // a write back to the store.
        store.Changed += snapshot => Onboarding.ApplySetupState(snapshot);
        return store;
    }

    // "Getting started…" — setup in any state, on demand.
    [RelayCommand]
    private Task OpenGettingStartedAsync()
        => RunGettingStartedAsync();

    // The story: read setup's stored state, then resume.
    private async Task RunGettingStartedAsync(string? shownByAbout = null)
    {
        if (_setupHandoffActive)
        {
            // A second request while a handoff runs only records its about-window version, and
            // only if none is held yet; the running handoff replays it when it ends.
            _deferredUpdateFindShownByAbout ??= shownByAbout;
            return;
        }
        // The gate closes before any await, so a second call arriving during the reload below
        // already sees it closed.
        _setupHandoffActive = true;
        // Set together with the gate so the version belongs to this handoff; EndSetupHandoffAsync
        // reads and clears it.
        _deferredUpdateFindShownByAbout = shownByAbout;
        try
        {
            // Pick up decisions made while setup sat skipped — elsewhere in
            // this process or in another one storing the same keys.
            await ReloadSetupStoreQuietlyAsync();
            var stored = SetupStore.Current;
            // Re-opened on purpose: clear a live checklist dismissal.
            if (stored.ChecklistDismissed)
                try
                {
                    await SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["onboarding.checklist.dismissed"] = "false",
                    });
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Restoring the getting-started checklist failed");
                }
            // Checked after the dismissal reset, so reopening a completed setup both clears the
            // dismissal and opens the checklist.
            if (stored.State == "completed")
            {
                // A completed setup opens the checklist. A dismissed one
                // ("Skip") did not claim it done — "Getting started…" still
                // resumes at the stored step.
                Onboarding.IsChecklistOpen = true;
                return;
            }
            string step;
            if (stored.Attempt is not null)
            {
                // A stored attempt resumes the first agent run; only when its target was cleared
                // does setup fall back to picking a project, and any other result ends here.
                if (await OpenFirstAgentAsync() != FirstLaunchRunResult.TargetCleared) return;
                step = "project";
            }
            else
            {
                // The stored step, or the first step when nothing is in
                // progress or the stored point was taken away.
                step = stored.Step is "host" or "account" or "project" or "create"
                    ? stored.Step
                    : "agents";
                // `create` without a stored target restarts at the pick.
                if (step == "create" && stored.TargetId is null) step = "project";
            }
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["onboarding.setup.state"] = "inProgress",
            };
            // The step is written only when it changed, so an unchanged step costs no extra key in
            // the write.
            if (!string.Equals(stored.Step, step, StringComparison.Ordinal))
                values["onboarding.setup.step"] = step;
            Exception? writeFailure = null;
            try
            {
                await SetupStore.WriteAsync(values);
            }
            catch (Exception ex)
            {
                writeFailure = ex;
            }
            // The failure is handled outside the catch so the error dialog is awaited with the
            // exception already caught and logged.
            if (writeFailure is { } failure)
            {
                _logger?.LogWarning(failure, "Starting setup failed: its state could not be saved");
                await ShowErrorDialogAsync("Couldn't open setup", failure.Message);
                return;
            }
            await RunSetupHandoffAsync(step);
        }
        finally
        {
            // Every exit, including the early returns for a completed setup or a failed write,
            // reopens the gate and replays any deferred update find.
            await EndSetupHandoffAsync();
        }
    }

    // The startup offer: opens setup at agents, and stands down when the
    // window is not free to take over.
    private async Task RunStartupSetupAsync()
    {
        // Let the first window come up before taking it over.
        await Task.Yield();
        // Any of these means another surface owns the window; setup stands down and still releases
        // the gate so deferred update finds are replayed.
        if (_dialogService is not { HasOwner: true } || _dialogService.IsModalOpen
                                                     || Health.IsBreakActive || Onboarding.IsTypeAndEnterOpen)
        {
            // The gate is released on every early return, since the caller may have set it before
            // this offer ran.
            await EndSetupHandoffAsync();
            return;
        }
        try
        {
            await SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["onboarding.setup.state"] = "inProgress",
                ["onboarding.setup.step"] = "agents",
            });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Opening setup at startup failed: its state could not be saved");
            await EndSetupHandoffAsync();
            return;
        }
        _logger?.LogInformation("Setup opened at startup");
        try
        {
            await RunSetupHandoffAsync("agents");
        }
        finally
        {
            await EndSetupHandoffAsync();
        }
    }

    // One pass over the setup screens, resuming at `startStep`. Skip
    // dismisses setup; closing leaves the stored step as it is.
    private async Task RunSetupHandoffAsync(string startStep)
    {
        var step = startStep;
        var reopened = false;
        // Loops at most twice: the first cleared target sets `reopened`, and a second cleared
        // target ends the pass.
        while (true)
        {
            // A `create` step without a stored target goes back to the
            // project screen.
            SetupTarget? target = step == "create" ? StoredSetupTarget() : null;
            if (target is null && step == "create") step = "project";
            if (target is null)
            {
                var result = await ShowOnboardingDialogAsync(OnboardingDialogMode.Setup, step);
                switch (result?.Exit)
                {
                    case OnboardingExit.Skipped:
                        await WriteSetupQuietlyAsync("Skipping setup", new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["onboarding.setup.state"] = "dismissed",
                        });
                        _logger?.LogInformation("Setup skipped");
                        return;
                    case OnboardingExit.Continue when result.Target is { } newTarget:
                        // The user chose where sessions go: the choice is
                        // stored, step `create`, before it takes effect.
                        target = newTarget;
                        // Stored before the create run, so a crash or close during creation
                        // resumes at `create` with this target rather than at the pick.
                        await WriteSetupQuietlyAsync("Saving setup's project", new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["onboarding.setup.step"] = "create",
                            ["onboarding.setup.target"]
                                = OnboardingSetupSettings.FormatTarget(newTarget.Kind, newTarget.Id),
                        });
                        break;
                    default:
                        // Closed: stop the pass and keep the stored step.
                        return;
                }
            }
            // "claude" is the agent used when the agents screen stored no pick.
            if (await RunOnboardingCreateAsync(target, SetupStore.Current.AgentKind ?? "claude") == FirstLaunchRunResult.TargetCleared
                && !reopened)
            {
                // The cleared target is offered back once as a fresh project pick, which writes a
                // new target before creating again.
                reopened = true;
                step = "project";
                target = null;
                continue;
            }
            return;
        }
    }

    // Ends the handoff: any update find deferred while it ran goes to the
    // main window's own subscriber, once.
    private async Task EndSetupHandoffAsync()
    {
        // Cleared first so a replayed update dialog, or anything it triggers, can start setup
        // again without being deferred.
        _setupHandoffActive = false;
        var shownByAbout = _deferredUpdateFindShownByAbout;
        _deferredUpdateFindShownByAbout = null;
        if (_openSettings is not null)
        {
            // Settings is open: a find the about window already showed is
            // marked as shown rather than replayed.
            var deferred = _deferredUpdateFind;
            // Only a find the about window already showed for the same version is marked shown;
            // any other deferred find stays for the settings flow.
            if (deferred is not null && !_updateDialogShown
                && string.Equals(shownByAbout, deferred.AvailableVersion, StringComparison.Ordinal))
            {
                _deferredUpdateFind = null;
                _updateDialogShown = true;
            }
            return;
        }
        // With settings closed the deferred find goes to the main window's subscriber; the about
        // version lets it skip one already shown.
        await ReplayDeferredUpdateFindAsync(shownByAbout);
    }

    // The startup offer runs under the handoff's ownership, so the gate
    // closes when the whole chain — offer, handoff, anything it chained —
    // has ended; a failure never strands the gate closed.
    private async Task EndHandoffAfterAsync(Task startupOffer)
    {
        try
        {
            await startupOffer;
        }
        catch (Exception ex)
        {
            // Logged at debug and swallowed so the gate below is always released.
            _logger?.LogDebug(ex, "The startup offer ended with an error");
        }
        await EndSetupHandoffAsync();
    }

    // The setup page in any of its modes; Setup adds the host and account
    // screens and wires the step writes. `step` is where the page opens.
    private async Task<OnboardingDialogResult?> ShowOnboardingDialogAsync(OnboardingDialogMode mode,
        string step)
    {
        // Without services or an owner window there is nothing to show; callers treat null like a
        // close.
        if (_scopeFactory is null || _dialogService is not { HasOwner: true }) return null;
        var agents = (AgentsScreenOverride ?? CreateOnboardingAgentsScreen)(mode);
        var host = mode == OnboardingDialogMode.Setup ? (HostScreenOverride ?? CreateOnboardingCodeHostScreen)(mode) : null;
        var account = mode == OnboardingDialogMode.Setup ? (AccountScreenOverride ?? CreateOnboardingAccountScreen)(mode) : null;
        var project = (ProjectScreenOverride ?? CreateOnboardingProjectScreen)(mode);
        // Only Setup gets step-writing callbacks; the other modes change no stored setup state.
        var host2 = mode == OnboardingDialogMode.Setup
            ? new OnboardingDialogHost(
                AdvanceSetupToHostAsync,
                AdvanceSetupToAccountAsync,
                AdvanceSetupToProjectAsync,
                ReturnSetupToAgentsAsync,
                ReturnSetupToHostAsync)
            : null;
        var dialog = new OnboardingDialogViewModel(mode, step, agents, project, host2, host, account)
        {
            // The agents screen's saved pick, so a resumed pass shows what
            // the user committed to.
            ChosenAgentKind = SetupStore.Current.AgentKind,
            // The host screen's summary, so a resumed pass shows what the
            // user committed to.
            ChosenHostSummary = _setupCodeHostSummary,
        };
        await _dialogService.ShowDialogAsync(dialog);
        // A dialog closed without a result reads as Closed, so callers keep the stored step.
        return dialog.Result ?? new OnboardingDialogResult(OnboardingExit.Closed);
    }

    // Setup's code-host screen.
    private OnboardingScreenViewModel CreateOnboardingCodeHostScreen(OnboardingDialogMode mode)
    {
        return new OnboardingCodeHostViewModel(
            _scopeFactory ?? throw new InvalidOperationException("The setup window needs the app's services."),
            // A confirmed sign-in's fresh state paints the inbox and accounts.
            () => ApplyCommittedSettingsAsync(SettingsRefresh.Inbox | SettingsRefresh.Accounts),
            // The host choice setup already holds.
            () => _setupCodeHostChoice);
    }

    // The account sign-in screen.
    private OnboardingScreenViewModel CreateOnboardingAccountScreen(OnboardingDialogMode mode)
    {
        var scopeFactory = _scopeFactory
            ?? throw new InvalidOperationException("The setup window needs the app's services.");
        // Refreshes requested by the screen run on the UI thread.
        Action<Func<Task>> refreshAppState = refresh => Dispatcher.UIThread.Post(async () =>
        {
            await refresh();
        });
        return new OnboardingZensavexAccountViewModel(scopeFactory, refreshAppState);
    }

    private Task AdvanceSetupToHostAsync(string agentKind) => SetupStore.WriteAsync(
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.agent"] = agentKind,
            ["onboarding.setup.step"] = "host",
        });

    /// <summary>
    /// Written before the choice is held, so a failed write leaves the host choice and summary from
    /// before.
    /// </summary>
    private async Task AdvanceSetupToAccountAsync(OnboardingScreenResult.CodeHostDone done)
    {
        // The step is persisted before the next screen opens.
        await SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.step"] = "account",
        });
        _setupCodeHostChoice = done.Choice;
        _setupCodeHostSummary = done.Summary;
    }

    private Task AdvanceSetupToProjectAsync()
        => SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.step"] = "project",
        });

    private Task ReturnSetupToAgentsAsync()
        => SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.step"] = "agents",
        });

    private Task ReturnSetupToHostAsync()
        => SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.step"] = "host",
        });

    private SetupTarget? StoredSetupTarget()
    {
        var store = SetupStore.Current;
        // Both kind and id must be stored; either missing means the create step restarts at the
        // project pick.
        if (store.TargetKind is not { } kind || store.TargetId is not { } id) return null;
        if (OnboardingTargetKinds.IsNone(kind)) return SetupTarget.NoProject;
        var displayName = string.Equals(kind, "folder", StringComparison.Ordinal)
            ? AllFolders.FirstOrDefault(f => f.Id == id)?.DisplayName
            : AllRepositories.FirstOrDefault(r => r.Id == id)?.DisplayName;
        // A target whose folder or repository is no longer listed still resolves, with an empty
        // display name.
        return new SetupTarget(kind, id, displayName ?? "");
    }

    // Writes whose failure must not block the move they announce: a failed
    // write is logged and the move goes on.
    private async Task WriteSetupQuietlyAsync(string what, IReadOnlyDictionary<string, string> values)
    {
        try
        {
            await SetupStore.WriteAsync(values);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "{What} failed", what);
        }
    }

    private async Task ReloadSetupStoreQuietlyAsync()
    {
        try
        {
            await SetupStore.ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Reading the setup state failed");
        }
    }

    public string StandaloneSessionsToggleLabel
        => HasHiddenStandaloneSessions
            ? SidebarCopy.ShowMoreSessions(
                ProjectlessStandaloneSessions.Count() - StandaloneSessions.Count)
            : "Show fewer";

    public bool ShowStandaloneSessionsToggle
        => HasHiddenStandaloneSessions
           || (ShowAllStandaloneSessions && ProjectlessStandaloneSessions.Count() > 8);

    // The standalone sessions the sidebar shows without a project.
    private IEnumerable<StandaloneSessionNodeViewModel> ProjectlessStandaloneSessions
        => AllStandaloneSessions.Where(IsProjectlessRow);

    [RelayCommand] private void ToggleStandaloneSessionsExpanded() => ShowAllStandaloneSessions = !ShowAllStandaloneSessions;

    private async Task ReconcileStandaloneSessionNodesAsync(IServiceScope scope)
    {
        var service = scope.ServiceProvider.GetService<IStandaloneSessionService>();
        if (service is null) return;
        IReadOnlyList<StandaloneSessionItem> listed;
        try
        {
            listed = await service.ListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Listing the standalone sessions failed; the sidebar keeps the ones it shows");
            // A failed listing leaves the sidebar unchanged rather than clearing rows the service
            // may still hold.
            return;
        }

        ReconcileStandaloneSessionNodes(listed);
    }

    // Reconciles the sidebar's standalone session nodes with a listing.
    private void ReconcileStandaloneSessionNodes(IReadOnlyList<StandaloneSessionItem> listed)
    {
        // Ids absent from this set are treated as deleted by the service.
        var listedIds = listed.Select(s => s.Id).ToHashSet();

        // What isn't listed is gone from the service: its agent state is
        // forgotten.
        foreach (var node in AllStandaloneSessions.Where(s => !listedIds.Contains(s.Id)).ToList())
            ForgetDeletedStandaloneSessionAgentState(node);

        // Listed nodes keep their instance and take the fresh snapshot; new
        // ones are created. Order is the listing's.
        var existing = AllStandaloneSessions.ToDictionary(s => s.Id);
        var listedNodes = new List<StandaloneSessionNodeViewModel>(listed.Count);
        foreach (var dto in listed)
        {
            if (existing.TryGetValue(dto.Id, out var node)) node.Apply(dto);
            else node = new StandaloneSessionNodeViewModel(dto);
            listedNodes.Add(node);
        }

        // The merge follows the listing's order; the folder links and rows are synced afterwards
        // because they derive from this collection.
        NodeReconciler.ReconcileById(AllStandaloneSessions, listedNodes, s => s.Id);
        SyncFolderLinkSessions();
        // The sidebar rows follow the merge.
        SyncStandaloneSessionRows();
    }
}
