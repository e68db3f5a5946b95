using System.Diagnostics.CodeAnalysis;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// Hosts the onboarding steps for one <see cref="OnboardingDialogMode"/>, tracks the current step by
/// name, and turns step results into the dialog's outcome.
/// </summary>
public sealed partial class OnboardingDialogViewModel : ObservableObject
{
    private readonly OnboardingDialogHost? _host;

    private bool _opened;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CurrentScreen),
        nameof(IsAgentsCurrent),
        nameof(IsAgentsDone),
        nameof(IsHostCurrent),
        nameof(IsHostDone),
        nameof(IsAccountCurrent),
        nameof(IsAccountDone),
        nameof(IsProjectCurrent),
        nameof(ShowAgentSummary),
        nameof(ShowHostSummary))]
    [NotifyCanExecuteChangedFor(nameof(ChangeAgentCommand), nameof(ChangeHostCommand))]
    private string step;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStepError))]
    private string? stepError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChosenAgentName), nameof(ShowAgentSummary))]
    private string? chosenAgentKind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChosenHostText))]
    private string? chosenHostSummary;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChangeAgentCommand), nameof(ChangeHostCommand))]
    private bool isMoving;

    /// <summary>
    /// Gets the transition already queued by a step event, if one has been accepted.
    /// </summary>
    internal Task PendingTransition { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Constructs a dialog.
    /// </summary>
    /// <param name="mode">The dialog mode to run.</param>
    /// <param name="step">The first step to show.</param>
    /// <param name="agents">The agent step.</param>
    /// <param name="project">The project step.</param>
    /// <param name="host">The dialog back stack.</param>
    /// <param name="codeHost">The code host step for setup mode.</param>
    /// <param name="account">The Zensavex account step for setup mode.</param>
    public OnboardingDialogViewModel(
        OnboardingDialogMode mode,
        string step,
        OnboardingScreenViewModel agents,
        OnboardingScreenViewModel project,
        OnboardingDialogHost? host,
        OnboardingScreenViewModel? codeHost = null,
        OnboardingScreenViewModel? account = null)
    {
        ArgumentNullException.ThrowIfNull(agents);
        ArgumentNullException.ThrowIfNull(project);
        // Setup needs every step, because its forward moves go through the host step and then the
        // account step.
        if (mode is OnboardingDialogMode.Setup)
        {
            ArgumentNullException.ThrowIfNull(codeHost);
            ArgumentNullException.ThrowIfNull(account);
        }

        Mode = mode;
        Agents = agents;
        // Setup-only steps passed in for another mode are dropped. This means CodeHost and Account
        // being non-null is the same as being in Setup mode.
        CodeHost = mode is OnboardingDialogMode.Setup ? codeHost : null;
        Account = mode is OnboardingDialogMode.Setup ? account : null;
        Project = project;
        // Without a host there are no back commands and no forward moves, so the single-step modes
        // finish directly from a step result.
        _host = mode is OnboardingDialogMode.Setup ? host : null;
        // The mode overrides the requested first step. AgentsStandalone always opens on agents and
        // AddProjects always opens on project. Setup accepts host, account or project, and any
        // other value falls back to agents.
        this.step = mode is OnboardingDialogMode.AgentsStandalone
            ? ScreenAgents
            : mode is OnboardingDialogMode.AddProjects
                ? ScreenProject
                : step is ScreenHost or ScreenAccount or ScreenProject ? step : ScreenAgents;

        // The handlers are attached once, for the life of this view model, and are never removed
        // here.
        agents.Completed += OnAgentsCompleted;
        if (CodeHost is not null)
        {
            CodeHost.Completed += OnCodeHostCompleted;
        }
        if (Account is not null)
        {
            Account.Completed += OnAccountCompleted;
        }

        project.Completed += OnProjectCompleted;
    }

    /// <summary>The agents step identifier.</summary>
    public const string ScreenAgents = "agents";

    /// <summary>The code host step identifier.</summary>
    public const string ScreenHost = "host";

    /// <summary>The account step identifier.</summary>
    public const string ScreenAccount = "account";

    /// <summary>The project step identifier.</summary>
    public const string ScreenProject = "project";

    /// <summary>Gets which user intent this dialog exists for.</summary>
    public OnboardingDialogMode Mode { get; }

    /// <summary>Gets the agent step.</summary>
    public OnboardingScreenViewModel Agents { get; }

    /// <summary>Gets the code host step. Null outside <see cref="OnboardingDialogMode.Setup"/>.</summary>
    public OnboardingScreenViewModel? CodeHost { get; }

    /// <summary>Gets the Zensavex account step. Null outside <see cref="OnboardingDialogMode.Setup"/>.</summary>
    public OnboardingScreenViewModel? Account { get; }

    /// <summary>Gets the project step.</summary>
    public OnboardingScreenViewModel Project { get; }

    /// <summary>
    /// Gets the screen showing. Steps this mode does not have fall back to the agent step.
    /// </summary>
    public OnboardingScreenViewModel CurrentScreen => Step switch
    {
        ScreenProject => Project,
        ScreenAccount when Account is not null => Account,
        ScreenHost when CodeHost is not null => CodeHost,
        _ => Agents,
    };

    /// <summary>
    /// Gets whether the window shows a level indicator at all — only setup has steps;
    /// the single modes show their own eyebrow instead.
    /// </summary>
    public bool ShowStepper => Mode == OnboardingDialogMode.Setup;

    /// <summary>Gets whether the window shows an eyebrow in place of the level indicator.</summary>
    public bool ShowEyebrow => !ShowStepper;

    /// <summary>Gets whether agents are showing.</summary>
    public bool IsAgentsCurrent => CurrentScreen == Agents;

    /// <summary>Gets whether the agents level has been passed.</summary>
    public bool IsAgentsDone => !IsAgentsCurrent;

    /// <summary>Gets whether the code host level is the one showing.</summary>
    public bool IsHostCurrent => CodeHost is not null && CurrentScreen == CodeHost;

    /// <summary>
    /// Gets whether setup has moved past the code host level (account or project).
    /// </summary>
    public bool IsHostDone => IsAccountCurrent || IsProjectCurrent;

    /// <summary>Gets whether the Zensavex account level is the one showing.</summary>
    public bool IsAccountCurrent => Account is not null && CurrentScreen == Account;

    /// <summary>Gets whether the Zensavex account level has been passed.</summary>
    public bool IsAccountDone => Account is not null && IsProjectCurrent;

    /// <summary>Gets whether the projects level is the one showing.</summary>
    public bool IsProjectCurrent => CurrentScreen == Project;

    /// <summary>Gets whether the window has a step-move error to show.</summary>
    public bool HasStepError => !string.IsNullOrEmpty(StepError);

    /// <summary>Gets the product name of the chosen agent, for summarizing the level behind.</summary>
    public string? ChosenAgentName => ChosenAgentKind is null
        ? null
        : AgentInstallHints.ProductNameFor(ChosenAgentKind);

    /// <summary>Gets whether the agents row summarizes a chosen agent. Hidden on the level itself.</summary>
    public bool ShowAgentSummary => ShowStepper && !IsAgentsCurrent && ChosenAgentName is not null;

    /// <summary>Gets whether the code host level is behind setup now.</summary>
    public bool ShowHostSummary => ShowStepper && IsHostDone && CodeHost is not null;

    /// <summary>
    /// Gets the code host summary, or a generic label until one is known.
    /// </summary>
    public string ChosenHostText => ChosenHostSummary ?? "Code host";

    /// <summary>
    /// Gets the window's own title — one wording per mode, so the taskbar and window list agree with the screen.
    /// </summary>
    public string WindowTitle => Mode switch
    {
        OnboardingDialogMode.AgentsStandalone => "Agents",
        OnboardingDialogMode.AddProjects => "Add projects",
        _ => "Set up Zensavex",
    };

    /// <summary>
    /// Gets the accessible name of the close button, saying plainly what closing means in each mode.
    /// </summary>
    public string CloseButtonName => Mode is OnboardingDialogMode.Setup
        ? "Close setup and finish later"
        : "Close and return to Getting started";

    /// <summary>Gets the outcome, once the window has one.</summary>
    public OnboardingDialogResult? Result { get; private set; }

    /// <summary>
    /// Gets or sets the callback that closes the window. The view wires it in code-behind.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Activates the current screen exactly once. Later calls do nothing.
    /// </summary>
    /// <returns>Task.</returns>
    public Task OpenedAsync()
    {
        // The window may report being opened more than once. Activating again would reload the
        // current screen.
        if (_opened)
        {
            return Task.CompletedTask;
        }

        _opened = true;
        return ActivateAsync(CurrentScreen);
    }

    /// <summary>
    /// Runs once when the window goes away however it went, and resolves a close that arrived no
    /// other way into a closed result.
    /// </summary>
    internal void NotifyClosed()
    {
        // An already recorded result is the real one.
        Result ??= new OnboardingDialogResult(OnboardingExit.Closed, null);
        // Result is filled in first, so a window closed by the system still reports Closed even
        // though no command ran.
        CurrentScreen.Deactivate();
    }

    [RelayCommand]
    private void Close() => Finish(new OnboardingDialogResult(OnboardingExit.Closed, null));

    /// <summary>
    /// The back commands are refreshed whenever Step or IsMoving changes, through
    /// NotifyCanExecuteChangedFor on those fields.
    /// </summary>
    private bool CanChangeAgent() => _host is not null && !IsAgentsCurrent && !IsMoving;

    /// <summary>
    /// Goes back to the agents level.
    /// </summary>
    /// <returns>Task.</returns>
    [RelayCommand(CanExecute = nameof(CanChangeAgent))]
    private Task ChangeAgentAsync()
    {
        var host = _host;
        // A close can land between the command's CanExecute check and this call, so Result is
        // checked again here. The move becomes PendingTransition so callers can await the
        // transition that was actually started.
        return host is null || Result is not null ? Task.CompletedTask : PendingTransition = MoveAsync(host.ReturnToAgentsAsync, ScreenAgents, false);
    }

    /// <summary>
    /// IsHostDone is true only on the account or project level, so going back to the host is
    /// possible only from a later step.
    /// </summary>
    private bool CanChangeHost() => _host is not null && CodeHost is not null && IsHostDone && !IsMoving;

    /// <summary>
    /// Goes back to the code host level.
    /// </summary>
    /// <returns>Task.</returns>
    [RelayCommand(CanExecute = nameof(CanChangeHost))]
    private Task ChangeHostAsync()
    {
        var host = _host;
        return host is null || Result is not null ? Task.CompletedTask : PendingTransition = MoveAsync(host.ReturnToHostAsync, ScreenHost, false);
    }

    private void OnAgentsCompleted(OnboardingScreenResult result)
    {
        // Results arriving after the dialog finished, during a move, or from a step no longer showing are ignored.
        if (Result is not null || IsMoving || !IsAgentsCurrent)
        {
            return;
        }

        if (result is OnboardingScreenResult.AgentChosen chosen)
        {
            // The host is kept only in Setup mode, so in AgentsStandalone a chosen agent ends the
            // dialog with Saved instead of moving on.
            if (_host is not { } choiceHost)
            {
                // Without a host there is no next step; the choice itself is the outcome.
                Finish(new OnboardingDialogResult(OnboardingExit.Saved, null));
                return;
            }

            PendingTransition = MoveAsync(
                () => choiceHost.AdvanceToHostAsync(chosen.AgentKind),
                ScreenHost,
                true,
                landed: () => ChosenAgentKind = chosen.AgentKind);
            return;
        }

        FinishWith(result);
    }

    private void OnCodeHostCompleted(OnboardingScreenResult result)
    {
        if (Result is not null || IsMoving || !IsHostCurrent)
        {
            return;
        }

        if (result is OnboardingScreenResult.CodeHostDone codeHost)
        {
            // In practice this branch cannot run: CodeHost is non-null only in Setup mode, and
            // _host is tied to that same mode. It is kept so the handler never dereferences a
            // missing host.
            if (_host is not { } choiceHost)
            {
                FinishWith(result);
                return;
            }

            PendingTransition = MoveAsync(
                () => choiceHost.AdvanceToAccountAsync(codeHost),
                ScreenAccount,
                true,
                landed: () => ChosenHostSummary = codeHost.Summary);
            return;
        }

        FinishWith(result);
    }

    private void OnAccountCompleted(OnboardingScreenResult result)
    {
        if (Result is not null || IsMoving || !IsAccountCurrent)
        {
            return;
        }

        if (result is OnboardingScreenResult.ZensavexAccountStepDone)
        {
            if (_host is not { } choiceHost)
            {
                FinishWith(result);
                return;
            }

            PendingTransition = MoveAsync(
                choiceHost.AdvanceToProjectAsync,
                ScreenProject,
                true);
            return;
        }

        FinishWith(result);
    }

    private void OnProjectCompleted(OnboardingScreenResult result)
    {
        if (Result is not null || IsMoving || !IsProjectCurrent)
        {
            return;
        }

        if (result is OnboardingScreenResult.ProjectChosen chosen)
        {
            // Only Setup hands the chosen target back with Continue. The AddProjects mode ends
            // with Saved and no target.
            Finish(Mode == OnboardingDialogMode.Setup
                ? new OnboardingDialogResult(OnboardingExit.Continue, chosen.Target)
                : new OnboardingDialogResult(OnboardingExit.Saved, null));
            return;
        }

        FinishWith(result);
    }

    private void FinishWith(OnboardingScreenResult result)
    {
        // Any result type not listed here, including a step-specific Done result with no host, is
        // recorded as Closed.
        var exit = result switch
        {
            OnboardingScreenResult.Skipped => OnboardingExit.Skipped,
            OnboardingScreenResult.FinishLater => OnboardingExit.FinishLater,
            OnboardingScreenResult.Saved => OnboardingExit.Saved,
            OnboardingScreenResult.Cancelled => OnboardingExit.Cancelled,
            _ => OnboardingExit.Closed,
        };

        Finish(new OnboardingDialogResult(exit, null));
    }

    private void Finish(OnboardingDialogResult result)
    {
        // Only the first outcome counts. A later close, or a result arriving late, cannot
        // overwrite it, and it cannot deactivate the screen twice.
        if (Result is not null)
        {
            return;
        }

        Result = result;
        // The screen is deactivated before the close callback runs. NotifyClosed deactivates
        // CurrentScreen again when the window goes away.
        CurrentScreen.Deactivate();
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Runs the host write for a step change, then switches to <paramref name="nextStep"/> and activates it.
    /// A failed write leaves the current step in place and shows the error.
    /// </summary>
    private async Task MoveAsync(Func<Task> write, string nextStep, bool forward, Action? landed = null)
    {
        // An error from an earlier move is cleared before the new attempt so it does not outlive
        // the retry.
        StepError = null;
        IsMoving = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes and
            // screen activation below stay on the UI thread.
            await write().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StepError = forward
                ? $"Couldn't save your choice: {ex.Message}"
                : $"Couldn't go back: {ex.Message}";
            return;
        }
        finally
        {
            // Cleared on failure as well as on success. Otherwise the step's completion handlers
            // and both back commands would stay blocked for good after one failed write.
            IsMoving = false;
        }

        // The dialog may have closed while the write was awaited. Switching steps after that would
        // activate a screen in a window that has already recorded its outcome.
        if (Result is not null)
        {
            return;
        }

        // The summary is set only after the write succeeds. A failed save therefore never shows a
        // choice that was not recorded.
        landed?.Invoke();

        var outgoing = CurrentScreen;
        // Step changes only after the host write succeeds, so a failed write leaves the user on
        // the step they were on. The outgoing screen is captured first because CurrentScreen is
        // derived from Step.
        Step = nextStep;
        // A step name this mode lacks maps back to the agents screen, so the target can equal the
        // current screen. Deactivating only when the screen really changed keeps a screen from
        // being deactivated and then reactivated.
        if (outgoing != CurrentScreen)
        {
            outgoing.Deactivate();
        }

        await ActivateAsync(CurrentScreen).ConfigureAwait(true);
    }

    /// <summary>
    /// Activates a screen. A failure is shown as a step error only while that screen is still the
    /// current one and the dialog has no result.
    /// </summary>
    private async Task ActivateAsync(OnboardingScreenViewModel screen)
    {
        try
        {
            await screen.ActivateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failure from a screen the user has already left, or that ends after the dialog
            // finished, would show a misleading error, so it is dropped.
            if (screen == CurrentScreen && Result is null)
            {
                StepError = $"Couldn't load this step: {ex.Message}";
            }
        }
    }
}
