using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in <see cref="AgentSettingsViewModel.Agents"/>: a known agent —
/// Claude Code or Codex — with its probe state, its inline install affordance,
/// and the switch that offers it in the project “+” picker.
/// </summary>
/// <remarks>
/// <para>
/// The row answers three questions at a glance: offered here? installed? does it
/// have the hooks? Offered is the programmer-intent layer, installed is detected
/// fact, and they are independent — an offered agent that is not installed stays
/// offered and simply cannot be spawned. The “Needs you” badge surfaces only the
/// offered-but-missing and offered-but-out-of-date combinations, because drift on
/// an agent you have hidden is not worth the badge.
/// </para>
/// <para>
/// Every generic fact (icon, product name, vendor, install commands, guide link)
/// comes from data — <see cref="AiHarness"/>, <see cref="HarnessIcons"/>,
/// <see cref="AgentInstallHints"/>, <see cref="AgentCatalog"/> — so nothing here
/// branches on the agent. Every action (retry, turn on, update, sign in, install,
/// offer) is a delegate supplied by the owner, so there is no per-agent action class.
/// </para>
/// </remarks>
public sealed partial class AgentRowViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopes;
    private readonly bool _isWindows;
    private readonly Func<bool> _isOffered;
    private readonly Action<bool> _setOffered;
    private readonly Func<bool> _canToggleOffer;
    private readonly Func<Task> _retry;
    private readonly Func<Task> _turnOn;
    private readonly Func<Task> _update;
    private readonly Func<Task> _signIn;
    private readonly Func<Task> _install;
    private bool _checkedOnce;
    private bool _openedForInstall;

    internal AgentRowViewModel(string kind, IServiceScopeFactory scopes, bool isWindows,
        Func<bool> isOffered, Action<bool> setOffered, Func<bool> canToggleOffer,
        Func<Task> retry, Func<Task> turnOn, Func<Task> update,
        Func<Task>? signIn = null, Func<Task>? install = null)
    {
        Kind = kind;
        _scopes = scopes;
        _isWindows = isWindows;
        _isOffered = isOffered;
        _setOffered = setOffered;
        _canToggleOffer = canToggleOffer;
        _retry = retry;
        _turnOn = turnOn;
        _update = update;
        // Missing actions become no-ops, so the link and the install button can always call them
        // without a null check.
        _signIn = signIn ?? (() => Task.CompletedTask);
        _install = install ?? (() => Task.CompletedTask);

        // One option view model per command for this platform; an empty list leaves
        // HasInstallOptions false, which disables InstallCommand.
        var options = AgentInstallHints.CommandsFor(kind, isWindows)
            .Select(command => new AgentInstallOptionViewModel(command, OnInstallOptionSelected))
            .ToList();
        InstallOptions = new ReadOnlyCollection<AgentInstallOptionViewModel>(options);
        // The first command starts selected, so SelectedInstallOption has a value before the
        // reader picks. SelectedInstallCommand stays null until an actual pick.
        if (options.Count > 0) options[0].IsSelected = true;

        // Each CanExecute reads live state, so it holds only while RefreshCommands runs on every
        // change that feeds it.
        RetryCommand = new AsyncRelayCommand(() => _retry(),
            () => CheckState == AgentCheckState.Failed);
        // Enabled exactly when the link has a label, since RunLinkAsync routes on that same label.
        LinkCommand = new AsyncRelayCommand(RunLinkAsync, () => LinkText is not null);
        OpenInstallGuideCommand = new AsyncRelayCommand(OpenInstallGuideAsync);
        InstallCommand = new AsyncRelayCommand(() => _install(), () => HasInstallOptions);
    }

    /// <summary>The harness identifier this row represents (for example "claude").</summary>
    public string Kind { get; }

    /// <summary>The product name shown in the heading and in every label.</summary>
    public string DisplayName => AgentInstallHints.ProductNameFor(Kind);

    /// <summary>True when the agent is one of the catalog's known kinds.</summary>
    public bool IsCatalog => AiHarness.IsCatalogKind(Kind);

    /// <summary>The name of the vendor behind the link, when the catalog records one.</summary>
    public string? Vendor => AgentCatalog.Find(Kind)?.Vendor;

    /// <summary>True when a vendor is recorded for the footnote and tooltip to name.</summary>
    public bool HasVendor => !string.IsNullOrWhiteSpace(Vendor);

    /// <summary>
    /// The disclosure's note for a harness Zensavex does not manage — it reads the agent's
    /// own terminal status and owns nothing else — so its panel, although all that the
    /// agent has, can never read as though Zensavex keeps it installed.
    /// </summary>
    public string TerminalStatusNote => $"Zensavex reads {DisplayName}'s status from its terminal. Nothing to install.";

    /// <summary>The line icon HarnessIcons assigns to this agent.</summary>
    public Lucide.Avalonia.LucideIconKind FallbackGlyph => HarnessIcons.GlyphFor(Kind);

    public string OfferSwitchName => $"Offer {DisplayName} in new workspaces";

    /// <summary>
    /// Used inside sentences, for example "Not installed on this Mac".
    /// </summary>
    public string ThisMachine => _isWindows ? "this computer" : "this Mac";

    /// <summary>True when the terminal reported an error while the CLI is installed.</summary>
    public bool HasSignInError => !string.IsNullOrEmpty(TerminalError) && !IsMissing;

    /// <summary>True when the terminal reported an error while the CLI is missing.</summary>
    public bool HasInstallError => !string.IsNullOrEmpty(TerminalError) && IsMissing;

    internal bool AwaitingSignIn { get; set; }
    internal bool AwaitingInstall { get; set; }

    /// <summary>The platform-filtered install commands, each with a copy action of its own.</summary>
    public IReadOnlyList<AgentInstallOptionViewModel> InstallOptions { get; }

    /// <summary>False when no command applies to this platform (or this agent), hiding the option list.</summary>
    public bool HasInstallOptions => InstallOptions.Count > 0;

    public IAsyncRelayCommand RetryCommand { get; }
    public IAsyncRelayCommand LinkCommand { get; }
    public IAsyncRelayCommand OpenInstallGuideCommand { get; }
    /// <summary>Runs the install action supplied for this agent.</summary>
    public IAsyncRelayCommand InstallCommand { get; }

    /// <summary>The chosen alternative, or the first one before the reader has picked.</summary>
    internal AgentInstallOptionViewModel? SelectedInstallOption =>
        InstallOptions.FirstOrDefault(o => o.IsSelected);

    /// <summary>The tooltip naming the terminal the install command runs in on this platform.</summary>
    public string InstallButtonTip => _isWindows
        ? "Opens a terminal window and runs the command above"
        : "Opens Terminal and runs the command above";

    /// <summary>The spoken label for the install button.</summary>
    public string InstallButtonName =>
        $"Install {DisplayName}: run the command above in " +
        (_isWindows ? "a terminal window" : "Terminal");

    /// <summary>The switch's state, read from and written to the owner's settings.</summary>
    public bool IsOffered
    {
        get => _isOffered();
        set
        {
            // Writes only on a real change, so binding the same value back does not re-save the
            // owner's settings.
            if (value == _isOffered()) return;
            _setOffered(value);
        }
    }

    /// <summary>False when offering it would break the picker, so the switch is disabled with a reason.</summary>
    public bool CanToggleOffer => _canToggleOffer();

    /// <summary>
    /// An empty version counts as no version, the same as null.
    /// </summary>
    public bool HasVersion => !string.IsNullOrEmpty(Version);

    /// <summary>
    /// True when the CLI was not found — the one state this pane installs.
    /// <c>NotFoundOnPath</c> covers a manual CLI path that doesn't resolve, not only
    /// a harness that was never installed.
    /// </summary>
    public bool IsMissing => Install is AgentInstallState.Missing or AgentInstallState.NotFound;

    /// <summary>
    /// The trigger in the collapsed heading: "Configure" once the CLI is found, "Install" while it is not.
    /// </summary>
    public string PillText => IsMissing ? "Install" : "Configure";

    /// <summary>
    /// False for "Install": the card already exposes a CLI install surface, so the
    /// general pillbox (simple text/URL install) is redundant there. The pillbox here
    /// is the hook/CLI *configuration* trigger — relevant only once the CLI is found.
    /// </summary>
    public bool ShowConfigure => !IsMissing;

    public string PillAccessibleName => $"{PillText} {DisplayName}";

    /// <summary>True once the row has any settled fact, whether from the catalog's last record or a probe.</summary>
    private bool HasKnownState => LastKnown is not null || _checkedOnce;

    /// <summary>
    /// Checking shows only the spinner and Failed only the failure line; in both states ShowDot is
    /// false.
    /// </summary>
    public bool ShowSpinner => CheckState == AgentCheckState.Checking;
    public bool ShowFailed => CheckState == AgentCheckState.Failed;

    /// <summary>True once the row has a settled fact to show; hidden while a probe first checks.</summary>
    public bool ShowDot => CheckState is not (AgentCheckState.Checking or AgentCheckState.Failed)
        && HasKnownState && Install != AgentInstallState.Unknown;

    public bool ShowGreenDot => ShowDot && !IsMissing;
    public bool ShowAmberDot => ShowDot && IsMissing;
    public bool IsWarning => CheckState == AgentCheckState.Failed ||
                             (IsMissing && CheckState != AgentCheckState.Checking);

    /// <summary>
    /// The status line under the heading. Having never been checked and checking now
    /// still say "Checking…", so the first card is not readable as "failed". A failed
    /// reason is shown on its own retryable line rather than replacing this fact.
    /// </summary>
    public string StatusText
    {
        get
        {
            // Failed is tested first, so a failed probe never reads as "Checking…" even on a row
            // that has never settled.
            if (CheckState == AgentCheckState.Failed)
                return "Couldn" + '’' + "t check just now";
            // Known catalog state and an earlier probe both count: returning
            // to Settings must never erase an installed result to "Checking…".
            if (!HasKnownState)
                return "Checking…";

            var settled = SettledText();
            // While a recheck runs, the settled fact stays visible, for example "Installed ·
            // status updates on · checking…".
            return CheckState == AgentCheckState.Checking
                ? settled + " · checking…"
                : settled;
        }
    }

    private string SettledText()
    {
        // IsMissing is tested before Unknown, so both missing states read as "Not installed" and
        // only an Unknown state reads as "Not found on PATH".
        if (IsMissing)
            return "Not installed on " + ThisMachine;
        if (Install == AgentInstallState.Unknown)
            return "Not found on PATH";

        var parts = new List<string> { "Installed" };
        if (SignIn?.Part is { } part) parts.Add(part);
        string? update = StatusUpdates switch
        {
            AgentStatusUpdates.On => "status updates on",
            AgentStatusUpdates.Off => "status updates off",
            AgentStatusUpdates.Unconfirmed => "status updates unconfirmed",
            AgentStatusUpdates.Outdated => "status updates out of date",
            AgentStatusUpdates.Unsupported => "status updates need a newer Codex",
            AgentStatusUpdates.Terminal => "status from the terminal",
            _ => null,
        };
        if (update is not null) parts.Add(update);
        // A single account adds nothing; two or more add, for example, "2 Claude accounts".
        if (AccountCount > 1) parts.Add($"{AccountCount} Claude accounts");
        return string.Join(" · ", parts);
    }

    public string? LinkText
    {
        get
        {
            switch (CheckState)
            {
                case AgentCheckState.Failed:
                    return "Retry";
                case AgentCheckState.NeverChecked:
                case AgentCheckState.Checked:
                    // Actions are offered only on a settled, installed CLI; a Checking row never
                    // shows a link, so a click cannot start an action mid-probe.
                    if (HasKnownState && !IsMissing && Install == AgentInstallState.Installed)
                        return SignIn is { IsSignedOut: true, IsOptional: false, SignInCommand: not null } ? "Sign in"
                            : StatusUpdates switch
                            {
                                AgentStatusUpdates.Off when CanTurnOn => "Turn on",
                                AgentStatusUpdates.Outdated => "Update",
                                _ => SignIn is { IsSignedOut: true, SignInCommand: not null } ? "Sign in" : null,
                            };
                    break;
            }
            return null;
        }
    }

    public bool ShowLink => LinkText is not null;
    public string LinkSeparator => ShowLink ? " · " : string.Empty;
    public bool ShowLastKnownLine => ShowFailed && LastKnown is not null;

    /// <summary>
    /// The date uses the invariant culture and the local day, for example "Last known, Mar 4:
    /// installed, status updates on".
    /// </summary>
    public string? LastKnownText => LastKnown is { } known
        ? "Last known, " + known.CheckedAtUtc.ToLocalTime().ToString("MMM d",
              System.Globalization.CultureInfo.InvariantCulture) + ": " + DescribeKnown(known)
        : null;

    private string DescribeKnown(AgentCheckRecord known)
    {
        // A record with no CLI says only "not installed", whatever it holds about the plugin.
        if (!known.CliInstalled) return "not installed";
        var plugin = known.PluginInstalled switch
        {
            true when known.PluginOutdated => "status updates out of date",
            true when StatusUpdates == AgentStatusUpdates.Unconfirmed => "status updates unconfirmed",
            true => "status updates on",
            false => "status updates off",
            null => (string?)null,
        };
        return plugin is null ? "installed" : "installed, " + plugin;
    }

    /// <summary>True only for offered-but-missing or offered-but-out-of-date.</summary>
    public bool NeedsAttention => IsOffered && CheckState != AgentCheckState.Failed
        && (IsMissing || StatusUpdates == AgentStatusUpdates.Outdated);

    public string? AttentionReason => NeedsAttention
        ? IsMissing
            ? $"{DisplayName} is offered but not installed"
            : $"{DisplayName}'s status plugin is out of date"
        : null;

    public string InstallTitle => $"Install {DisplayName}, then check again";
    public string InstallHelp => $"Run one of these in any terminal on {ThisMachine}.";

    public string InstallFootnote => IsOffered
        ? $"{DisplayName} stays offered in new workspaces, marked Not installed. Turn its switch off to hide it."
        : $"{DisplayName} isn't offered in new workspaces. Turn its switch on to offer it.";

    public string? InstallGuideUrl => AgentInstallHints.DocsUrlFor(Kind);

    /// <summary>
    /// Marks the choice and nothing else. Copying belongs to the button beside the
    /// choice it triggers, so picking a command does not silently replace whatever
    /// is already on the clipboard.
    /// </summary>
    private void OnInstallOptionSelected(AgentInstallOptionViewModel option)
    {
        // Keeps at most one option selected; the chosen option marks its own flag before it calls
        // back here.
        foreach (var other in InstallOptions)
            if (!ReferenceEquals(other, option))
                other.IsSelected = false;

        SelectedInstallCommand = option.Text;
    }

    private async Task OpenInstallGuideAsync()
    {
        // Agents without a guide URL do nothing.
        if (InstallGuideUrl is not { } url) return;
        try
        {
            // The scope is disposed once the URL has been handed over, so no scoped service
            // outlives the call.
            using var scope = _scopes.CreateScope();
            // GetService rather than GetRequiredService, so a container with no opener registered
            // turns the guide link into a no-op instead of throwing.
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null) await opener.OpenUrlAsync(url);
        }
        catch (Exception) { /* no browser or broken page: falling silent is right */ }
    }

    /// <summary>
    /// Shows what the catalog last recorded before the first probe reports, together
    /// with the given status-update state. A null record leaves the designed default
    /// in place, so a fresh install still reads as a check to come.
    /// </summary>
    internal void ShowLastKnown(AgentCheckRecord? record, AgentStatusUpdates updates)
    {
        LastKnown = record;
        if (record is null) return;
        // A record holds only a yes or no for the CLI, so a missing CLI maps to the platform's
        // missing state: NotInstalled on Windows, NotFoundOnPath elsewhere.
        Install = record.CliInstalled ? AgentInstallState.Installed
            : _isWindows ? AgentInstallState.Missing : AgentInstallState.NotFound;
        Version = record.CliVersion;
        // Status updates are set only together with a record; with a null record the caller's
        // value is not applied.
        StatusUpdates = updates;
    }

    internal void BeginCheck() => CheckState = AgentCheckState.Checking;
    /// <summary>
    /// A cancelled check goes back to Checked or NeverChecked according to whether any probe has
    /// succeeded, never to Failed.
    /// </summary>
    internal void CancelCheck() => CheckState = _checkedOnce ? AgentCheckState.Checked : AgentCheckState.NeverChecked;

    /// <summary>
    /// Settles the card from the probe result. <paramref name="updates"/> of null
    /// keeps whatever the card already showed; a non-null value is the probe's own
    /// answer and replaces it. An unknown <see cref="AgentCheckResult.Install"/> and a
    /// null version from a failed probe keep whatever the card already showed, so a
    /// transient probe error on a working install neither downgrades it to "not
    /// installed" (a false amber dot) nor drops a known version.
    /// <paramref name="expandWhenMissing"/> is set only from the user-invoked recheck,
    /// so a background check on a machine that does not have the harness can never
    /// auto-reveal it.
    /// </summary>
    internal void ApplyResult(AgentCheckResult result, AgentStatusUpdates? updates, bool expandWhenMissing)
    {
        // An Unknown install state from a failed probe is ignored, so a passing glitch on a
        // working install never turns the dot amber; a successful probe always wins, even when it
        // says Unknown.
        if (result.Install is not AgentInstallState.Unknown || result.Succeeded)
            Install = result.Install;
        // Sign-in state only means something for an installed CLI, so any other state clears it;
        // reaching Installed also ends a pending install wait.
        if (Install != AgentInstallState.Installed)
            SignIn = null;
        else
            AwaitingInstall = false;
        // As with Install, a null version replaces the shown one only when the probe succeeded, so
        // a failed probe keeps the known version.
        if (result.CliVersion is not null || result.Succeeded)
            Version = result.CliVersion;

        // On failure the row keeps its install state, version, status updates and last known
        // record, and _checkedOnce stays as it was, so a card that was never settled still reads
        // as never checked.
        if (!result.Succeeded)
        {
            // Status updates keep what the card last knew, so "update available"
            // can outlive a failed check.
            FailureReason = result.Failure;
            CheckState = AgentCheckState.Failed;
            RefreshCommands();
            return;
        }

        FailureReason = null;
        // Set before CheckState changes, so the notifications raised by that change already see
        // HasKnownState as true.
        _checkedOnce = true;
        if (updates is { } resolved) StatusUpdates = resolved;
        // A fresh record replaces the last known one only when it should.
        if (result.Record is { } fresh && fresh.ShouldReplace(LastKnown))
            LastKnown = fresh;
        CheckState = AgentCheckState.Checked;
        // ShowDot and its two colours depend on _checkedOnce, which is a plain field and raises
        // nothing itself, so they are raised here by hand.
        OnPropertyChanged(nameof(ShowDot));
        OnPropertyChanged(nameof(ShowGreenDot));
        OnPropertyChanged(nameof(ShowAmberDot));
        // The panel opens for install at most once per row, so later rechecks never reopen a panel
        // the reader has closed.
        if (expandWhenMissing && IsMissing && IsOffered && !_openedForInstall)
        {
            _openedForInstall = true;
            IsExpanded = true;
        }
        RefreshCommands();
    }

    /// <summary>
    /// Raises change notifications for everything that depends on the offer switch.
    /// </summary>
    internal void NotifyOfferChanged()
    {
        OnPropertyChanged(nameof(IsOffered));
        OnPropertyChanged(nameof(CanToggleOffer));
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(AttentionReason));
        OnPropertyChanged(nameof(InstallFootnote));
    }

    /// <summary>
    /// The status link routes on its label, so each label runs its own action.
    /// </summary>
    private Task RunLinkAsync() => LinkText switch
    {
        "Retry" => _retry(),
        "Turn on" => _turnOn(),
        "Update" => _update(),
        "Sign in" => _signIn(),
        _ => Task.CompletedTask,
    };

    private void RefreshCommands()
    {
        RetryCommand.NotifyCanExecuteChanged();
        LinkCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// CanExecute on Retry and the link depends on these four values, so each change re-evaluates
    /// both commands.
    /// </summary>
    partial void OnCheckStateChanged(AgentCheckState value) => RefreshCommands();

    partial void OnStatusUpdatesChanged(AgentStatusUpdates value) => RefreshCommands();

    partial void OnCanTurnOnChanged(bool value) => RefreshCommands();

    partial void OnSignInChanged(AgentSignInStatus? value) => RefreshCommands();


    /// <summary>
    /// Every property derived from check state must appear here, or the view keeps a stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(ShowSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowDot))]
    [NotifyPropertyChangedFor(nameof(ShowGreenDot))]
    [NotifyPropertyChangedFor(nameof(ShowAmberDot))]
    [NotifyPropertyChangedFor(nameof(ShowFailed))]
    [NotifyPropertyChangedFor(nameof(ShowLastKnownLine))]
    [NotifyPropertyChangedFor(nameof(IsWarning))]
    [NotifyPropertyChangedFor(nameof(LinkText))]
    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [NotifyPropertyChangedFor(nameof(LinkSeparator))]
    [NotifyPropertyChangedFor(nameof(NeedsAttention))]
    [NotifyPropertyChangedFor(nameof(AttentionReason))]
    private AgentCheckState checkState;

    /// <summary>
    /// Any new property derived from Install or IsMissing must be listed here as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMissing))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(ShowDot))]
    [NotifyPropertyChangedFor(nameof(ShowGreenDot))]
    [NotifyPropertyChangedFor(nameof(ShowAmberDot))]
    [NotifyPropertyChangedFor(nameof(IsWarning))]
    [NotifyPropertyChangedFor(nameof(LinkText))]
    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [NotifyPropertyChangedFor(nameof(LinkSeparator))]
    [NotifyPropertyChangedFor(nameof(NeedsAttention))]
    [NotifyPropertyChangedFor(nameof(AttentionReason))]
    [NotifyPropertyChangedFor(nameof(PillText))]
    [NotifyPropertyChangedFor(nameof(PillAccessibleName))]
    [NotifyPropertyChangedFor(nameof(ShowConfigure))]
    [NotifyPropertyChangedFor(nameof(HasSignInError))]
    [NotifyPropertyChangedFor(nameof(HasInstallError))]
    private AgentInstallState install;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVersion))]
    private string? version;

    /// <summary>
    /// LastKnownText is listed because DescribeKnown reads the live status-update state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(LinkText))]
    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [NotifyPropertyChangedFor(nameof(LinkSeparator))]
    [NotifyPropertyChangedFor(nameof(NeedsAttention))]
    [NotifyPropertyChangedFor(nameof(AttentionReason))]
    [NotifyPropertyChangedFor(nameof(LastKnownText))]
    private AgentStatusUpdates statusUpdates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(ShowSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowDot))]
    [NotifyPropertyChangedFor(nameof(ShowGreenDot))]
    [NotifyPropertyChangedFor(nameof(ShowAmberDot))]
    [NotifyPropertyChangedFor(nameof(LastKnownText))]
    [NotifyPropertyChangedFor(nameof(ShowLastKnownLine))]
    [NotifyPropertyChangedFor(nameof(LinkText))]
    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [NotifyPropertyChangedFor(nameof(LinkSeparator))]
    private AgentCheckRecord? lastKnown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private int accountCount;

    [ObservableProperty]
    private string? failureReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LinkText))]
    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [NotifyPropertyChangedFor(nameof(LinkSeparator))]
    private bool canTurnOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(LinkText))]
    [NotifyPropertyChangedFor(nameof(ShowLink))]
    [NotifyPropertyChangedFor(nameof(LinkSeparator))]
    private AgentSignInStatus? signIn;

    /// <summary>
    /// Error text alone does not choose between sign-in and install; IsMissing does, so both flags
    /// are also raised from Install.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignInError))]
    [NotifyPropertyChangedFor(nameof(HasInstallError))]
    private string? terminalError;

    // -- expansion (install affordance) -------------------------------------

    /// <summary>Whether the row's panel is open.</summary>
    [ObservableProperty]
    private bool isExpanded;

    /// <summary>The text of the install command the reader last picked.</summary>
    [ObservableProperty]
    private string? selectedInstallCommand;
}
