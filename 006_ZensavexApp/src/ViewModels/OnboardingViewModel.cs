using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

/// <summary>
/// First-run onboarding state and one-off task hints. Settings are the source of truth;
/// presentation-only display states are suppressed while tips are off.
/// </summary>
public partial class OnboardingViewModel : ObservableObject
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly ILogger? _logger;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;

    private bool _typeAndEnterDone;
    private bool _statusOffDone;
    private TypeAndEnterPhase _phase = TypeAndEnterPhase.Idle;
    private string? _typeAndEnterPath;
    private DateTime _armedAtUtc;
    private bool _seenPersisted;
    private bool _persistInFlight;
    private bool _noticeInPopover;
    private IDisposable? _pendingNoticeHide;

    /// <summary>The clock, in UTC. Settable by tests.</summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    [ObservableProperty] private bool isLoaded;
    [ObservableProperty] private bool tipsOff;
    [ObservableProperty] private bool repositoryStateKnown;
    [ObservableProperty] private bool hasRepositories;
    [ObservableProperty] private bool hasGitRepositories;
    [ObservableProperty] private bool hasEverHadAgentWorkspace;
    [ObservableProperty] private bool accountStateKnown;
    [ObservableProperty] private bool hasAccounts;
    [ObservableProperty] private string? statusOffHarnessKind;
    [ObservableProperty] private bool isTipsOffNoticeVisible;
    [ObservableProperty] private bool isTypeAndEnterOpen;

    // First-run setup journey state. Observable so the shell can react to changes.
    [ObservableProperty] private bool setupEligible;
    [ObservableProperty] private string setupState = "";
    [ObservableProperty] private string setupStep = "";
    [ObservableProperty] private string? setupAgentKind;
    [ObservableProperty] private string? setupTargetKind;
    [ObservableProperty] private Guid? setupTargetId;
    [ObservableProperty] private bool hasSetupAttempt;
    [ObservableProperty] private bool isFirstLaunchConfirmed;

    /// <summary>
    /// The user dismissed the checklist row (the card only). The checklist itself is unchanged and
    /// stays reachable from Help; the dismissal is local and forgiving.
    /// </summary>
    [ObservableProperty] private bool checklistDismissed;

    /// <summary>Whether the getting-started checklist popover is open (Help has its own toggle).</summary>
    [ObservableProperty] private bool isChecklistOpen;

    /// <summary>
    /// The agent kinds the user declined, treated as not-wanted for the session.
    /// </summary>
    [ObservableProperty] private IReadOnlySet<string> statusDeclinedKinds =
        new HashSet<string>(StringComparer.Ordinal); // never null

    /// <summary>Display name of the setup target, when known.</summary>
    [ObservableProperty] private string? setupTargetName;
    private bool _attemptNothingRan;
    private string? _cardAgentKind;
    private bool _hasKeptTask;

    // Verbs in priority order. ContinueSetup is the in-progress resume; StartSetup is the default.
    private enum SetupCardVerb { StartSetup, ContinueSetup, StartAgent, OpenAgent }
    private enum TypeAndEnterPhase { Idle, Armed, Showing }

    internal static readonly TimeSpan NoticeDuration = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan TypeAndEnterRevealDelay = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan TypeAndEnterUnreadyRevealDelay = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan TypeAndEnterArmWindow = TimeSpan.FromSeconds(60);

    /// <summary>Task checklist state for the setup surface.</summary>
    public GettingStartedChecklistViewModel Checklist { get; } = new();

    /// <summary>
    /// The hint shows as a popover on macOS and as an inline strip elsewhere; tests may flip it.
    /// </summary>
    internal bool TypeAndEnterAsPopover { get; set; } = OperatingSystem.IsMacOS();

    /// <summary>Fired only when the inline undo reverses Turn off tips.</summary>
    internal event EventHandler? TipsReenabled;

    public OnboardingViewModel() : this(null)
    {
    }

    public OnboardingViewModel(IServiceScopeFactory? scopeFactory, ILogger? logger = null)
        : this(scopeFactory, logger, ToastHostViewModel.ScheduleOnDispatcher)
    {
    }

    /// <summary>Schedules are injectable so tests run without hosts or real timers.</summary>
    internal OnboardingViewModel(IServiceScopeFactory? scopeFactory, ILogger? logger,
        Func<TimeSpan, Action, IDisposable> schedule)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _schedule = schedule;
    }
    /// <summary>
    /// A parameterless instance is not live, so it loads and saves nothing, and ShowAllClear is
    /// true.
    /// </summary>
    public bool IsLive => _scopeFactory != null;

    /// <summary>There are known to be no repositories (never the unconfirmed null case).</summary>
    public bool HasKnownNoRepositories => RepositoryStateKnown && !HasRepositories;

    /// <summary>The canonical startup repository source prompt.</summary>
    public bool ShowStartWithRepo => IsLoaded && !TipsOff && HasKnownNoRepositories;

    /// <summary>
    /// The no-repositories fallback when the startup prompt is not shown.
    /// </summary>
    public bool ShowNoRepositories => HasKnownNoRepositories && !ShowStartWithRepo;

    /// <summary>The first prompt is actionable now; local selection remains editable later.</summary>
    public bool ShowFirstWorkspace => IsLoaded && !TipsOff && RepositoryStateKnown
        && HasRepositories && !HasEverHadAgentWorkspace;

    /// <summary>There are known to be no signed-in accounts (never the unconfirmed null case).</summary>
    public bool HasKnownNoAccounts => AccountStateKnown && !HasAccounts;

    /// <summary>
    /// The secondary sign-in row appears after project choice, while the setup card is not shown.
    /// </summary>
    public bool ShowConnectAccounts => IsLoaded && !TipsOff && RepositoryStateKnown
        && HasRepositories && HasKnownNoAccounts && !ShowSetupCard;

    /// <summary>
    /// No signed-in account for the hosted-review questions (never the unconfirmed
    /// null case, and only once there is a repository for it to matter against).
    /// </summary>
    public bool ShowNoAccounts => RepositoryStateKnown && HasRepositories
        && HasKnownNoAccounts && !ShowConnectAccounts && !ShowSetupCard;

    // Everything known is healthy; always true when not live.
    public bool ShowAllClear => !IsLive
        || (RepositoryStateKnown && !HasKnownNoRepositories
            && AccountStateKnown && !HasKnownNoAccounts
            && !ShowSetupCard);

    /// <summary>
    /// Hidden while the Type and Enter hint is open, so the two tips never show together.
    /// </summary>
    public bool ShowStatusOff => IsLoaded && !TipsOff
        && !_statusOffDone && StatusOffHarnessKind != null && !IsTypeAndEnterOpen;

    /// <summary>The undo notice when no popover hosts it.</summary>
    public bool ShowInlineTipsOffNotice => IsTipsOffNoticeVisible && !_noticeInPopover;

    /// <summary>The Type and Enter hint as a popover.</summary>
    public bool ShowTypeAndEnterPopover => IsTypeAndEnterOpen && TypeAndEnterAsPopover;

    /// <summary>The Type and Enter hint strip.</summary>
    public bool ShowTypeAndEnterInline => IsTypeAndEnterOpen && !TypeAndEnterAsPopover;

    /// <summary>Shown until setup is complete or tips are off.</summary>
    public bool ShowSetupCard => IsLoaded && !TipsOff && RepositoryStateKnown && !HasGitRepositories
        && SetupState != "completed";

    public string SetupCardButtonText => CardVerb switch
    {
        SetupCardVerb.OpenAgent => "Open your agent",
        SetupCardVerb.StartAgent => "Start the agent",
        SetupCardVerb.ContinueSetup => "Continue setup",
        _ => "Start setup",
    };

    public string SetupCardBodyText
    {
        get
        {
            var agent = FirstLaunchLine.AgentNameFor(_cardAgentKind);
            var directory = string.IsNullOrWhiteSpace(SetupTargetName)
                ? null : SetupTargetName.Trim();
            switch (CardVerb)
            {
                case SetupCardVerb.OpenAgent:
                    return directory == null
                        ? $"{FirstLaunchLine.Capitalized(agent)} is starting. Finish starting it in its terminal."
                        : $"{FirstLaunchLine.Capitalized(agent)} is starting in {directory}. Finish starting it in its terminal.";
                case SetupCardVerb.StartAgent:
                    return (directory == null
                               ? $"Next: start {agent}."
                               : $"Next: start {agent} in {directory}.")
                           + (_hasKeptTask
                               ? " Nothing has run yet, and your task is saved."
                               : " Nothing has run yet.");
                case SetupCardVerb.ContinueSetup:
                    if (SetupStep == "host")
                        return "Next: connect GitHub, GitLab or Azure DevOps, or keep to local projects. Your agent choice is saved.";
                    if (SetupStep == "account")
                        return "Next: sign in to Zensavex if you like, then choose a project. Your agent choice is saved.";
                    if (SetupStep == "project")
                        return "Next: pick a project to work in. Your agent choice is saved.";
                    // Other steps fall through to the default text, the same one used for
                    // StartSetup.
                    break;
            }
            return "Pick your agent, connect your code host and choose a project, then start your first agent on a task.";
        }
    }

    private SetupCardVerb CardVerb
    {
        get
        {
            // A recorded attempt takes precedence over the setup state; the attempt flag picks
            // between restarting and opening the agent.
            if (HasSetupAttempt)
                return _attemptNothingRan
                    ? SetupCardVerb.StartAgent
                    : SetupCardVerb.OpenAgent;
            if (SetupState == "inProgress")
                return SetupStep == "create" && SetupTargetId != null
                    ? SetupCardVerb.StartAgent
                    : SetupCardVerb.ContinueSetup;
            return SetupCardVerb.StartSetup;
        }
    }

    /// <summary>The fallback card offered before workspace setup was available.</summary>
    public bool ShowLegacyStartCard => ShowStartWithRepo
        && SetupState == "completed";

    /// <summary>At most one getting-started prompt is visible at a time.</summary>
    public bool ShowStartCard => ShowSetupCard || ShowLegacyStartCard;

    /// <summary>
    /// The row that opens the checklist: shown while tips are on, the row has not been dismissed
    /// locally, and setup is eligible or has begun; it stays while the popover is open.
    /// </summary>
    public bool ShowChecklistRow => IsLoaded
        && ((!TipsOff && !ChecklistDismissed
            && (SetupEligible || SetupState != "")) || IsChecklistOpen);

    /// <summary>
    /// True while the status-off probe still has something to decide (tips on, unshown).
    /// </summary>
    internal bool WantsStatusOffProbe => IsLoaded && !TipsOff && !_statusOffDone;

    /// <summary>
    /// True while Type and Enter is unresolved - still a question whether the hint will show.
    /// </summary>
    internal bool IsTypeAndEnterPending => _phase != TypeAndEnterPhase.Idle;

    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(HasKnownNoRepositories));
        OnPropertyChanged(nameof(ShowStartWithRepo));
        OnPropertyChanged(nameof(ShowNoRepositories));
        OnPropertyChanged(nameof(ShowFirstWorkspace));
        OnPropertyChanged(nameof(HasKnownNoAccounts));
        OnPropertyChanged(nameof(ShowConnectAccounts));
        OnPropertyChanged(nameof(ShowNoAccounts));
        OnPropertyChanged(nameof(ShowAllClear));
        OnPropertyChanged(nameof(ShowStatusOff));
        OnPropertyChanged(nameof(ShowInlineTipsOffNotice));
        OnPropertyChanged(nameof(ShowTypeAndEnterPopover));
        OnPropertyChanged(nameof(ShowTypeAndEnterInline));
        OnPropertyChanged(nameof(ShowSetupCard));
        OnPropertyChanged(nameof(SetupCardButtonText));
        OnPropertyChanged(nameof(SetupCardBodyText));
        OnPropertyChanged(nameof(ShowLegacyStartCard));
        OnPropertyChanged(nameof(ShowStartCard));
        OnPropertyChanged(nameof(ShowChecklistRow));
    }

    partial void OnIsLoadedChanged(bool value) => RaiseDerived();
    partial void OnTipsOffChanged(bool value) => RaiseDerived();
    partial void OnRepositoryStateKnownChanged(bool value) => RaiseDerived();
    partial void OnHasRepositoriesChanged(bool value) => RaiseDerived();
    partial void OnHasGitRepositoriesChanged(bool value) => RaiseDerived();
    partial void OnHasEverHadAgentWorkspaceChanged(bool value) => RaiseDerived();
    partial void OnAccountStateKnownChanged(bool value) => RaiseDerived();
    partial void OnHasAccountsChanged(bool value) => RaiseDerived();
    partial void OnStatusOffHarnessKindChanged(string? value) => RaiseDerived();
    partial void OnIsTipsOffNoticeVisibleChanged(bool value) => RaiseDerived();
    partial void OnIsTypeAndEnterOpenChanged(bool value) => RaiseDerived();
    partial void OnIsChecklistOpenChanged(bool value) => RaiseDerived();
    partial void OnSetupTargetNameChanged(string? value) => RaiseDerived();

    /// <summary>True when <paramref name="repositoryOrFolderId"/> is the current setup target.</summary>
    public bool IsSetupTarget(Guid repositoryOrFolderId) =>
        SetupTargetId is Guid id && id != Guid.Empty && id == repositoryOrFolderId
        && !OnboardingTargetKinds.IsNone(SetupTargetKind);

    [RelayCommand]
    private void ToggleChecklist() => IsChecklistOpen = !IsChecklistOpen;

    /// <summary>Closes the checklist popover; no-op when it is already closed.</summary>
    internal void CloseChecklist() => IsChecklistOpen = false;

    /// <summary>
    /// Loads the tips settings; a failed read never leaves a loaded header
    /// without a loaded tips state. <paramref name="throwOnError"/> is for the advanced
    /// "reset only this" path, which must not report success after a read error.
    /// </summary>
    public async Task LoadAsync(bool throwOnError = false)
    {
        // Not live: IsLoaded stays false and all tip gates stay closed.
        if (_scopeFactory == null) return;
        try
        {
            bool tipsOff, typeAndEnterDone, statusDone;
            using (var scope = _scopeFactory.CreateScope())
            {
                var settings = scope.ServiceProvider.GetService<ISettingsService>();
                // With no settings service, IsLoaded stays false, so every tip gate that needs it
                // stays closed.
                if (settings == null) return;
                tipsOff = await settings.GetBoolAsync("onboarding.tipsOff", false);
                typeAndEnterDone = await settings.GetBoolAsync("onboarding.hint.typeAndEnter", false);
                statusDone = await settings.GetBoolAsync("onboarding.hint.statusOff", false);
            }
            _typeAndEnterDone = typeAndEnterDone;
            _statusOffDone = statusDone;
            // Settings reloaded with the seen mark cleared while armed: the arm restarts so the
            // 60s window counts from now rather than from the old arm time.
            if (!typeAndEnterDone && _phase == TypeAndEnterPhase.Armed && _seenPersisted)
            {
                // The seen mark was reset; the display is still due, so the arm window restarts.
                _seenPersisted = false;
                _armedAtUtc = UtcNow();
            }
            if (tipsOff)
            {
                // A hint showing in the popover is kept, because the undo notice lives in it;
                // HideNotice retires it later.
                if (_phase == TypeAndEnterPhase.Showing && !_noticeInPopover) Retire();
                else if (_phase == TypeAndEnterPhase.Armed) Disarm();
            }
            else if (IsTipsOffNoticeVisible)
            {
                // Tips are on again; the undo notice goes.
                HideNotice();
            }
            TipsOff = tipsOff;
            IsLoaded = true;
            RaiseDerived();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Loading the getting-started tips state failed");
            // The advanced reset path needs the error; other callers keep the previous state, and
            // IsLoaded stays as it was.
            if (throwOnError) throw;
            // Default callers keep the existing state.
        }
    }

    /// <summary>Posted by the repository refresh.</summary>
    internal void ApplyRepositoryState(
        bool hasRepositories,
        bool hasEverHadAgentWorkspace,
        bool? hasGitRepositories = null)
    {
        HasRepositories = hasRepositories;
        // When the caller omits the Git count, all repositories are counted as Git ones.
        HasGitRepositories = hasGitRepositories ?? hasRepositories;
        HasEverHadAgentWorkspace = hasEverHadAgentWorkspace;
        // Set last so that by the time the known flag turns true, the derived flags already see
        // the new counts.
        RepositoryStateKnown = true;
    }

    /// <summary>Posted by the Accounts screen's provider load; a failed load never posts.</summary>
    internal void ApplyAccountState(bool hasAccounts)
    {
        HasAccounts = hasAccounts;
        AccountStateKnown = true;
    }

    /// <summary>A preset-harness launch with no prompt and no cloud session: the one shape Type and Enter may foretell.</summary>
    internal static bool IsPromptlessAgentLaunch(CreateWorkspaceDialogResult choices) =>
        choices is not null && choices.CloudSession is null && choices.Prompt is null
            && AgentCardFacts.IsPresetHarness(choices.HarnessKind);

    /// <summary>
    /// Arms Type and Enter for a fresh agent workspace. Failing a gate withholds the tip
    /// and changes nothing else.
    /// </summary>
    internal void ArmTypeAndEnter(string workspacePath)
    {
        // Showing is excluded so a second arm cannot reset the path or timer of a visible hint.
        // Armed is not excluded, so a later workspace takes over the arm.
        if (!IsLoaded || TipsOff || _typeAndEnterDone || _phase == TypeAndEnterPhase.Showing) return;
        _phase = TypeAndEnterPhase.Armed;
        _typeAndEnterPath = workspacePath;
        _armedAtUtc = UtcNow();
        _seenPersisted = false;
    }

    /// <summary>
    /// Advances Type and Enter: retires a shown hint when its path is no longer shown, drops a
    /// stale arm, persists the seen mark once the reveal delay has passed, then shows the hint.
    /// </summary>
    internal async Task TickTypeAndEnterAsync(bool canShow, string? shownPath, bool agentInputReady = true)
    {
        if (_phase == TypeAndEnterPhase.Idle) return;
        var atShownPath = canShow
            && string.Equals(shownPath, _typeAndEnterPath, StringComparison.Ordinal);
        if (_phase == TypeAndEnterPhase.Showing)
        {
            // A shown hint ends for good when its path is not shown; it never goes back to armed.
            if (!atShownPath) Retire();
            return;
        }
        // Covers tips turned off between ticks while the hint is still only armed.
        if (TipsOff) { Disarm(); return; }
        var elapsed = UtcNow() - _armedAtUtc;
        // The arm window applies only before the seen mark lands. Once saved, a hint waiting for
        // its path to be shown is not dropped at 60s.
        if (!_seenPersisted && elapsed > TypeAndEnterArmWindow) { Disarm(); return; }
        // _persistInFlight stops a second tick from starting another write while the first is
        // awaited. Example: a tick at 3.2s awaits the save, and a tick at 3.4s returns here.
        if (_persistInFlight || !atShownPath || elapsed < TypeAndEnterRevealDelay) return;
        // Without agent input readiness, wait for the longer delay.
        if (!agentInputReady && elapsed < TypeAndEnterUnreadyRevealDelay) return;
        if (!_seenPersisted)
        {
            // A "seen" is persisted before it appears; on failure the display is skipped.
            _persistInFlight = true;
            // The seen mark is written before the hint appears, so a crash or restart never shows
            // it twice. The next tick reveals it; a failed write disarms, and the tip is still
            // treated as done for this session.
            var saved = await PersistAsync("onboarding.hint.typeAndEnter", true);
            _persistInFlight = false;
            // Set even when the write failed, so a later ArmTypeAndEnter in this session returns
            // early instead of retrying the persist.
            _typeAndEnterDone = true;
            if (!saved)
            {
                Disarm();
            }
            else if (_phase == TypeAndEnterPhase.Armed)
            {
                _seenPersisted = true;
            }
            return;
        }
        _phase = TypeAndEnterPhase.Showing;
        IsTypeAndEnterOpen = true;
        _logger?.LogInformation("Getting-started tip shown: type the task ({Variant})",
            TypeAndEnterAsPopover ? "popover" : "properties card");
    }

    /// <summary>Close control on the tip; retires it once, never resurfacing.</summary>
    public void CloseTypeAndEnter()
    {
        if (_phase == TypeAndEnterPhase.Showing) Retire();
    }

    /// <summary>
    /// A different path shown while the tip is up retires it.
    /// </summary>
    internal void NotifyWorkspaceShown(string? path)
    {
        if (_phase == TypeAndEnterPhase.Showing
            && !string.Equals(path, _typeAndEnterPath, StringComparison.Ordinal))
        {
            Retire();
        }
    }

    /// <summary>
    /// The path's agent is working: while the tip is up it retires; while armed-but-unshown it
    /// is dropped without revealing, and done is persisted if the seen mark had not landed yet.
    /// </summary>
    internal void NotifyAgentWorking(string path)
    {
        if (_phase == TypeAndEnterPhase.Idle
            || !string.Equals(path, _typeAndEnterPath, StringComparison.Ordinal))
            return;
        if (_phase == TypeAndEnterPhase.Showing) { Retire(); return; }
        // Captured before Disarm clears it; done is written only if no earlier seen mark was
        // saved.
        var seen = _seenPersisted;
        Disarm();
        if (!seen && !_typeAndEnterDone)
        {
            _typeAndEnterDone = true;
            // Fire-and-forget; PersistAsync never throws, and _typeAndEnterDone already blocks
            // re-arming.
            _ = PersistAsync("onboarding.hint.typeAndEnter", true);
        }
    }

    /// <summary>App shutdown: cancel timers; persist nothing.</summary>
    internal void Stop()
    {
        _pendingNoticeHide?.Dispose();
        _pendingNoticeHide = null;
        if (_phase == TypeAndEnterPhase.Showing)
            Retire();
        else
            Disarm();
    }

    /// <summary>
    /// Turns tips off and shows the undo notice; a failed write still shows it.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task TurnOffTipsAsync()
    {
        // One persist only; the notice stays in the popover when the hint is showing there.
        await PersistAsync("onboarding.tipsOff", true);
        // Read before TipsOff is set; ShowTypeAndEnterPopover depends only on the open hint and
        // the variant, and this choice decides where the undo notice is hosted.
        _noticeInPopover = ShowTypeAndEnterPopover;
        if (!_noticeInPopover)
        {
            // If the notice is in the popover, the showing hint is left up to host it until the
            // notice hides.
            if (_phase == TypeAndEnterPhase.Showing) Retire();
            else Disarm();
        }
        // Set after the persist, so the UI changes even when the write fails; the notice still
        // offers undo.
        TipsOff = true;
        ShowNotice();
        _logger?.LogInformation("Getting-started tips turned off");
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task UndoTipsOffAsync()
    {
        // Cancelled first so the scheduled hide cannot fire during the awaited persist.
        _pendingNoticeHide?.Dispose();
        _pendingNoticeHide = null;
        await PersistAsync("onboarding.tipsOff", false);
        TipsOff = false;
        HideNotice();
        _logger?.LogInformation("Getting-started tips turned back on (undo)");
        // Raised only here and not on a settings reload that turns tips back on.
        TipsReenabled?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissTypeAndEnter() => Retire();

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DismissStatusOffAsync()
    {
        await PersistAsync("onboarding.hint.statusOff", true);
        // Set even if the write failed, so the status-off hint stays hidden for this session.
        _statusOffDone = true;
        RaiseDerived();
    }

    private void ShowNotice()
    {
        // A repeated show restarts the 5s timer instead of stacking two hides.
        _pendingNoticeHide?.Dispose();
        IsTipsOffNoticeVisible = true;
        _pendingNoticeHide = _schedule(NoticeDuration, HideNotice);
    }

    private void HideNotice()
    {
        _pendingNoticeHide?.Dispose();
        _pendingNoticeHide = null;
        var wasInPopover = _noticeInPopover;
        _noticeInPopover = false;
        IsTipsOffNoticeVisible = false;
        // The popover hosting the notice closes with it.
        if (wasInPopover && _phase == TypeAndEnterPhase.Showing) Retire();
    }

    /// <summary>Permanent end for this session; never resurfaces.</summary>
    private void Retire()
    {
        _phase = TypeAndEnterPhase.Idle;
        _typeAndEnterPath = null;
        IsTypeAndEnterOpen = false;
        // A notice hosted in the popover cannot outlive the popover.
        if (_noticeInPopover) HideNotice();
    }

    /// <summary>Drops an unshown arm; no-op while the tip is showing.</summary>
    private void Disarm()
    {
        // Lets callers disarm without first checking whether a shown hint must stay.
        if (_phase == TypeAndEnterPhase.Showing) return;
        _phase = TypeAndEnterPhase.Idle;
        _typeAndEnterPath = null;
        _seenPersisted = false;
    }

    /// <summary>True on a successful write; false on failure/unsaved (never throws).</summary>
    private async Task<bool> PersistAsync(string key, bool value)
    {
        // Not live means there is nothing to save; this counts as success so the tips still
        // advance.
        if (_scopeFactory == null) return true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            // A missing service reports failure, which makes the Type and Enter hint skip its
            // display.
            if (settings == null) return false;
            await settings.SetBoolAsync(key, value);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Saving getting-started tip setting {Key} failed", key);
            return false;
        }
    }
}
