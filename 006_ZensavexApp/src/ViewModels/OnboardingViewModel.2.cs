using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class OnboardingViewModel : ObservableObject
{
    /// <summary>Auto-dismiss delay for the "tips turned off" notice.</summary>
    internal static readonly TimeSpan NoticeDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Idle gap after the agent's first real output before the type-and-enter
    /// tip may appear — long enough for the session to reach a waiting-for-input
    /// ready state, short enough that the prompt is still empty.
    /// </summary>
    internal static readonly TimeSpan TypeAndEnterRevealDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Fallback once the observed readiness signal has not arrived within that
    /// quiet gap: the agent may still be starting, so wait a little longer
    /// before showing the tip anyway.
    /// </summary>
    internal static readonly TimeSpan TypeAndEnterUnreadyRevealDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Longest the once-per-install seen marker is allowed to stay unwritten
    /// because the agent starts late; past it the intro is treated as seen so
    /// it can never re-arm on later launches.
    /// </summary>
    internal static readonly TimeSpan TypeAndEnterArmWindow = TimeSpan.FromSeconds(60);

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

    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private bool _tipsOff;

    [ObservableProperty]
    private bool _repositoryStateKnown;

    [ObservableProperty]
    private bool _hasRepositories;

    [ObservableProperty]
    private bool _hasEverHadAgentWorkspace;

    [ObservableProperty]
    private bool _accountStateKnown;

    [ObservableProperty]
    private bool _hasAccounts;

    [ObservableProperty]
    private string? _statusOffHarnessKind;

    [ObservableProperty]
    private bool _isTipsOffNoticeVisible;

    [ObservableProperty]
    private bool _isTypeAndEnterOpen;

    /// <summary>Parameterless constructor for design-time and unit use with no persistence.</summary>
    public OnboardingViewModel() : this(null) { }

    public OnboardingViewModel(IServiceScopeFactory? scopeFactory, ILogger? logger = null)
        : this(scopeFactory, logger, ToastHostViewModel.ScheduleOnDispatcher)
    {
    }

    /// <summary>
    /// Clock for the journey's timed decisions; a settable seam so tests drive
    /// the arm-window and reveal-delay paths deterministically instead of
    /// sleeping in real time.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Which host carries the type-and-enter tip. The unit seam mirrors
    /// <see cref="HintBanner"/>: without it a headless run on the Linux
    /// harness stays at the inline properties card while a macOS run takes
    /// the popover branch, so the journey assertions would be
    /// host-OS-dependent. The binding gate keeps using
    /// <c>ThemeManager.IsMacOS</c> directly.
    /// </summary>
    internal bool TypeAndEnterAsPopover { get; set; } = OperatingSystem.IsMacOS();

    internal OnboardingViewModel(
        IServiceScopeFactory? scopeFactory,
        ILogger? logger,
        Func<TimeSpan, Action, IDisposable> schedule)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _schedule = schedule;
    }

    /// <summary>True when backed by a scope factory (production); false on the design/unit ctor.</summary>
    public bool IsLive => _scopeFactory is not null;

    public bool HasKnownNoRepositories => RepositoryStateKnown && !HasRepositories;

    /// <summary>
    /// First-launch card: no repository registered yet, so nudge the user to
    /// create one up front (real repositories outrank the settings walkthrough).
    /// </summary>
    public bool ShowStartWithRepo => IsLoaded && !TipsOff && HasKnownNoRepositories;

    /// <summary>
    /// The plain no-repositories state shows only when the start card is suppressed, because tips
    /// are off or the state is not loaded yet.
    /// </summary>
    public bool ShowNoRepositories => HasKnownNoRepositories && !ShowStartWithRepo;

    public bool ShowFirstWorkspace => IsLoaded && !TipsOff && RepositoryStateKnown && HasRepositories && !HasEverHadAgentWorkspace;

    public bool HasKnownNoAccounts => AccountStateKnown && !HasAccounts;

    /// <summary>
    /// Nudge to connect an account — only once at least one repository exists.
    /// Sequencing the repository outranks the account nudge: a first workspace
    /// needs a repository before an account earns its call to action.
    /// </summary>
    public bool ShowConnectAccounts => IsLoaded && !TipsOff && RepositoryStateKnown && HasRepositories && HasKnownNoAccounts;

    /// <summary>
    /// Same pairing as ShowNoRepositories: the plain state replaces the connect nudge whenever that
    /// nudge is hidden.
    /// </summary>
    public bool ShowNoAccounts => RepositoryStateKnown && HasRepositories && HasKnownNoAccounts && !ShowConnectAccounts;

    /// <summary>True once every state is known for real — the explicit all-clear card (non-live keeps its original behavior).</summary>
    public bool ShowAllClear => !IsLive
        || (RepositoryStateKnown && !HasKnownNoRepositories && AccountStateKnown && !HasKnownNoAccounts);

    /// <summary>True when the current workspace's agent is running unattended and it has not been dismissed.</summary>
    public bool ShowStatusOff => IsLoaded && !TipsOff && !_statusOffDone && StatusOffHarnessKind is not null && !IsTypeAndEnterOpen;

    /// <summary>
    /// The "tips turned off" notice on the inline hosts (the empty-state
    /// instructions and the properties panel). When the turn-off came from the
    /// type-and-enter popover, the notice renders INSIDE that popover instead
    /// so its 5-second panel lifetime carries the acknowledgment.
    /// </summary>
    public bool ShowInlineTipsOffNotice => IsTipsOffNoticeVisible && !_noticeInPopover;

    /// <summary>The type-and-enter tip's indented-callout popover host (macOS reading order).</summary>
    public bool ShowTypeAndEnterPopover => IsTypeAndEnterOpen && TypeAndEnterAsPopover;

    /// <summary>The type-and-enter tip's inline properties-card host (every other platform).</summary>
    public bool ShowTypeAndEnterInline => IsTypeAndEnterOpen && !TypeAndEnterAsPopover;

    /// <summary>True while the status-off probe should run (operational, not dismissed).</summary>
    internal bool WantsStatusOffProbe => IsLoaded && !TipsOff && !_statusOffDone;

    /// <summary>True while the intro is armed or showing — gates the select-time quiet-gap reset.</summary>
    internal bool IsTypeAndEnterPending => _phase != TypeAndEnterPhase.Idle;

    internal event EventHandler? TipsReenabled;

    partial void OnIsLoadedChanged(bool value) => RaiseDerived();

    partial void OnTipsOffChanged(bool value) => RaiseDerived();

    partial void OnRepositoryStateKnownChanged(bool value) => RaiseDerived();

    partial void OnHasRepositoriesChanged(bool value) => RaiseDerived();

    partial void OnHasEverHadAgentWorkspaceChanged(bool value) => RaiseDerived();

    partial void OnAccountStateKnownChanged(bool value) => RaiseDerived();

    partial void OnHasAccountsChanged(bool value) => RaiseDerived();

    partial void OnStatusOffHarnessKindChanged(string? value) => RaiseDerived();

    partial void OnIsTipsOffNoticeVisibleChanged(bool value) => RaiseDerived();

    partial void OnIsTypeAndEnterOpenChanged(bool value) => RaiseDerived();

    /// <summary>
    /// The Show properties are computed, so each backing-property change must raise all of them; a
    /// new derived property must be added here.
    /// </summary>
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
    }

    public async Task LoadAsync(bool throwOnError = false)
    {
        if (_scopeFactory is null) return;
        try
        {
            bool tipsOff;
            bool typeAndEnterDone;
            bool statusOffDone;
            using (var scope = _scopeFactory.CreateScope())
            {
                var settings = scope.ServiceProvider.GetService<ISettingsService>();
                // With no settings service the view model stays unloaded, and every tip that needs
                // IsLoaded stays hidden.
                if (settings is null) return;
                tipsOff = await settings.GetBoolAsync("onboarding.tipsOff");
                typeAndEnterDone = await settings.GetBoolAsync("onboarding.hint.typeAndEnter");
                statusOffDone = await settings.GetBoolAsync("onboarding.hint.statusOff");
            }

            _typeAndEnterDone = typeAndEnterDone;
            _statusOffDone = statusOffDone;
            // An Armed phase with _seenPersisted already true here means the stored marker reads
            // false after a write reported success, so the armed session restarts its clock rather
            // than revealing on that marker.
            if (!typeAndEnterDone && _phase == TypeAndEnterPhase.Armed && _seenPersisted)
            {
                // A persist that landed off-thread after the arm window
                // disarmed (see TickTypeAndEnterAsync): the write is durable,
                // so start the detection session over clean.
                _seenPersisted = false;
                _armedAtUtc = UtcNow();
            }
            if (tipsOff)
            {
                // Turned off from a second install: a showing intro retires,
                // an armed one disarms (the spec allows either); never re-show.
                if (_phase == TypeAndEnterPhase.Showing && !_noticeInPopover)
                    Retire();
                else if (_phase == TypeAndEnterPhase.Armed)
                    Disarm();
            }
            else if (IsTipsOffNoticeVisible)
            {
                // Turned back on from another install while this window still
                // sits inside its 5-second ack window: don't let the stale
                // "off" notice linger into the restored hints.
                HideNotice();
            }

            // Set after the phase changes so the derived Show properties are raised once with the
            // final state.
            TipsOff = tipsOff;
            IsLoaded = true;
            // Raised again explicitly because TipsOff and IsLoaded only raise on an actual change,
            // and the private done flags above never raise.
            RaiseDerived();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Loading the getting-started tips state failed");
            // By default a failed load is only logged and IsLoaded stays false.
            if (throwOnError) throw;
        }
    }

    internal void ApplyRepositoryState(bool hasRepositories, bool hasEverHadAgentWorkspace)
    {
        HasRepositories = hasRepositories;
        HasEverHadAgentWorkspace = hasEverHadAgentWorkspace;
        RepositoryStateKnown = true;
    }

    internal void ApplyAccountState(bool hasAccounts)
    {
        HasAccounts = hasAccounts;
        AccountStateKnown = true;
    }

    /// <summary>
    /// A plain (non-cloud) New Workspace launch of an agent harness with no
    /// opening prompt: empty agent history and, unconstrained by the skip
    /// gate, the new-workspace-only tip variant. Specific by design — the
    /// harness filter (per-turn-runner participants that launch before the
    /// prompt gate and would exit as the session's first turn) and the
    /// plain-session filter together keep the intro off launches where the
    /// empty prompt means "typed later", so a first arm only ever stands
    /// where a first same-Terminal select means the same thing. A deferred
    /// cloud prompt also arrives empty, but that arm would be torn down by
    /// a same-Terminal same-run fan-out select before its shell is live —
    /// reasons the cloud/non-cloud split lives here, not in the host policy,
    /// which needs both variants (telemetry segregation) and the opener's
    /// valid-panel precondition. Promptless non-cloud launches outside the
    /// Terminal's own New Workspace sheet arm too; each such open is the
    /// user's first touch of their shared terminal, and a misread reveal
    /// downgrades to the modest first-touch card rather than vanishing.
    /// </summary>
    internal static bool IsPromptlessAgentLaunch(CreateWorkspaceDialogResult? choices)
        => choices is not null
           && choices.CloudSession is null
           && choices.Prompt is null
           && choices.HarnessKind is "claude" or "codex" or "opencode";

    /// <summary>
    /// Arms the deferred first-look intro for a fresh agent workspace.
    /// Overrides a stale arming from an abandoned earlier launch (one the user
    /// navigated away from before seeing the intro) but never a showing one.
    /// </summary>
    internal void ArmTypeAndEnter(string workspacePath)
    {
        // A showing intro is never replaced; an armed one from an abandoned launch is overwritten
        // along with its clock and seen flag.
        if (!IsLoaded || TipsOff || _typeAndEnterDone || _phase == TypeAndEnterPhase.Showing)
            return;
        _phase = TypeAndEnterPhase.Armed;
        _typeAndEnterPath = workspacePath;
        _armedAtUtc = UtcNow();
        _seenPersisted = false;
    }

    internal async Task TickTypeAndEnterAsync(
        bool canShow, string? shownPath, bool agentInputReady = true)
    {
        // Idle means nothing is armed or showing; ticks cost nothing until ArmTypeAndEnter runs.
        if (_phase == TypeAndEnterPhase.Idle) return;

        // Paths compare ordinally, so a path that differs only in case counts as another
        // workspace.
        bool viewingFresh = canShow && string.Equals(shownPath, _typeAndEnterPath, StringComparison.Ordinal);
        if (_phase == TypeAndEnterPhase.Showing)
        {
            // Kept once shown — but retires if a different workspace is
            // selected, so it never resurfaces on another agent bar.
            if (!viewingFresh) Retire();
            return;
        }

        if (TipsOff)
        {
            // Turned off from a second install while this window sat armed.
            Disarm();
            return;
        }

        // Example: armed at 10:00:00, a tick at 10:00:02 waits (under 3 s), 10:00:04 may reveal if
        // the agent is ready, otherwise not before 10:00:10; past 10:01:00 with nothing persisted
        // the intro disarms.
        var elapsed = UtcNow() - _armedAtUtc;
        // Once the marker is persisted the arm window no longer applies, so a late reveal can
        // still happen for a session whose seen flag is already durable.
        if (!_seenPersisted && elapsed > TypeAndEnterArmWindow)
        {
            // The once-per-install marker never recorded (a persist that kept
            // failing, or an agent that never produced output): retire the
            // intro for the install instead of leaving it armed across
            // launches — it shows once, and only once.
            Disarm();
            return;
        }

        // The delay gates run only after the arm-window check, so a workspace that is never viewed
        // still disarms once the window passes.
        if (_persistInFlight || !viewingFresh || elapsed < TypeAndEnterRevealDelay)
            return;
        // The reveal is deferred until the agent's readiness signal is
        // OBSERVED, with a longer fallback for an agent that never emits one
        // in the window — never stored per harness.
        if (!agentInputReady && elapsed < TypeAndEnterUnreadyRevealDelay)
            return;

        if (!_seenPersisted)
        {
            // The intro's once-per-install retirement is recorded when it is
            // really SEEN, never at Arm: a persist failure would otherwise
            // leave nothing retired while the re-armed intro had already
            // retired its first-look tip (first launch) — the empty-state
            // tips the boot-time seen-exemption keeps keyed off the same
            // flag would stay gone forever. Record it before revealing: past
            // the arm window the marker may no longer be written, and the
            // install then keeps the first-look tip rather than seeing the
            // intro twice. A failed write retires rather than retrying.
            _persistInFlight = true;
            // The write is awaited before the reveal, so a tick that arrives meanwhile returns
            // early on _persistInFlight; the done flag is set even when the write fails, so this
            // session never arms again.
            var saved = await PersistAsync("onboarding.hint.typeAndEnter", true);
            _persistInFlight = false;
            _typeAndEnterDone = true;
            if (!saved) { Disarm(); return; }
            // Only marks seen if still armed: a Disarm or Retire during the await leaves the phase
            // Idle, and this must not revive it. An Armed phase with _seenPersisted true but a
            // re-armed session is reset by LoadAsync.
            if (_phase == TypeAndEnterPhase.Armed) _seenPersisted = true;
            // The reveal happens on the next tick once the marker is durable.
            return;
        }

        _phase = TypeAndEnterPhase.Showing;
        IsTypeAndEnterOpen = true;
        _logger?.LogInformation(
            "Getting-started tip shown: type the task ({Variant})",
            TypeAndEnterAsPopover ? "popover" : "properties card");
    }

    public void CloseTypeAndEnter()
    {
        if (_phase == TypeAndEnterPhase.Showing) Retire();
    }

    /// <summary>A different workspace was selected; a showing intro belongs to the old one.</summary>
    internal void NotifyWorkspaceShown(string? path)
    {
        if (_phase == TypeAndEnterPhase.Showing && !string.Equals(path, _typeAndEnterPath, StringComparison.Ordinal))
            Retire();
    }

    /// <summary>
    /// The latched workspace's agent is driving (prompt sent or permission
    /// prompt detected) without the intro having shown: a user who acted
    /// before the reveal found the product on their own, so the tip counts
    /// as seen and leaves the path — never armed late on a busy agent.
    /// </summary>
    internal void NotifyAgentWorking(string path)
    {
        if (_phase == TypeAndEnterPhase.Idle
            || !string.Equals(path, _typeAndEnterPath, StringComparison.Ordinal))
            return;
        if (_phase == TypeAndEnterPhase.Showing)
        {
            Retire();
            return;
        }
        // Read before Disarm, which clears _seenPersisted.
        var persisted = _seenPersisted;
        Disarm();
        if (!persisted && !_typeAndEnterDone)
        {
            // The once-per-install marker is not recorded yet — the user
            // drove the agent, so the intro may not replay on a later
            // launch, and nothing should block the empty-state tips.
            _typeAndEnterDone = true;
            // Fire-and-forget: a failed write is only logged, and the in-memory done flag still
            // blocks re-arming for this run.
            _ = PersistAsync("onboarding.hint.typeAndEnter", true);
        }
    }

    /// <summary>Cancels any pending notice hide on teardown and retires or disarms the intro.</summary>
    internal void Stop()
    {
        // Cancels the hide timer so it cannot fire after teardown.
        _pendingNoticeHide?.Dispose();
        _pendingNoticeHide = null;
        if (_phase == TypeAndEnterPhase.Showing) Retire();
        else Disarm();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task TurnOffTipsAsync()
    {
        // The persist result is ignored; the UI turns tips off even if the write failed.
        await PersistAsync("onboarding.tipsOff", true);
        // Captured before Retire or Disarm, since retiring clears IsTypeAndEnterOpen and would
        // make the popover check false.
        _noticeInPopover = ShowTypeAndEnterPopover;
        // With the notice inside the popover, the intro stays showing so the popover can carry the
        // notice; HideNotice retires it when the ack window ends.
        if (!_noticeInPopover)
        {
            if (_phase == TypeAndEnterPhase.Showing) Retire();
            else Disarm();
        }
        TipsOff = true;
        ShowNotice();
        _logger?.LogInformation("Getting-started tips turned off");
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task UndoTipsOffAsync()
    {
        // Cancel any pending notice hide first so a second turn-off starts a fresh ack window.
        _pendingNoticeHide?.Dispose();
        _pendingNoticeHide = null;
        // The pending hide is cancelled before this await so a timer firing during the write
        // cannot hide the popover notice and retire the intro mid-undo.
        await PersistAsync("onboarding.tipsOff", false);
        TipsOff = false;
        HideNotice();
        _logger?.LogInformation("Getting-started tips turned back on (undo)");
        TipsReenabled?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissTypeAndEnter() => Retire();

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DismissStatusOffAsync()
    {
        // _statusOffDone is set even if the write fails, so the notice hides for this run but may
        // return on the next load.
        await PersistAsync("onboarding.hint.statusOff", true);
        _statusOffDone = true;
        RaiseDerived();
    }

    private void ShowNotice()
    {
        // Replaces any earlier timer so repeated turn-offs each get a full NoticeDuration of 5
        // seconds.
        _pendingNoticeHide?.Dispose();
        IsTipsOffNoticeVisible = true;
        _pendingNoticeHide = _schedule(NoticeDuration, HideNotice);
    }

    private void HideNotice()
    {
        _pendingNoticeHide?.Dispose();
        _pendingNoticeHide = null;
        // A popover-hosted notice carries its own Undo, so the popover retires
        // with it instead of lingering un-retired with its buttons gone.
        var wasPopover = _noticeInPopover;
        _noticeInPopover = false;
        IsTipsOffNoticeVisible = false;
        // Read and cleared before retiring, because Retire calls back into HideNotice while
        // _noticeInPopover is set; clearing first stops that recursion.
        if (wasPopover && _phase == TypeAndEnterPhase.Showing) Retire();
    }

    private void Retire()
    {
        _phase = TypeAndEnterPhase.Idle;
        _typeAndEnterPath = null;
        IsTypeAndEnterOpen = false;
        // The popover host no longer carries the tips-off notice once the
        // intro is retired; close it too so its ack window cannot linger into
        // a later popover run.
        if (_noticeInPopover) HideNotice();
    }

    private void Disarm()
    {
        // A showing intro is left alone; only Retire closes it, so callers that may face either
        // phase check the phase first.
        if (_phase == TypeAndEnterPhase.Showing) return;
        _phase = TypeAndEnterPhase.Idle;
        _typeAndEnterPath = null;
        _seenPersisted = false;
    }

    private async Task<bool> PersistAsync(string key, bool value)
    {
        // Without a scope factory there is nothing to store, so writes report success and the
        // timed journey still runs.
        if (_scopeFactory is null) return true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            // A missing settings service counts as a failed write, which makes
            // TickTypeAndEnterAsync disarm.
            if (settings is null) return false;
            await settings.SetBoolAsync(key, value);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Saving getting-started tip setting {Key} failed", key);
            return false;
        }
    }

    private enum TypeAndEnterPhase
    {
        Idle,
        Armed,
        Showing,
    }
}
