using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// One assistant row on the Agents step and in Settings › Agents: the install
/// state, the Make default / Offer here choices, the sign-in line, the status
/// tick with its live status line, and the disclosures (paste-a-command install
/// options, the repair offer on a default that stopped resolving, the manual
/// command).
///
/// <para>Two controls, two jobs. <see cref="IsDefault"/> (the radio) is which
/// harness brand-new workspaces start with. <see cref="IsOffered"/> (the switch)
/// is whether this harness is offered in new workspaces; a default is offered by
/// definition.</para>
///
/// <para>Edits publish through the change callback. State that lands from
/// outside while the reader is editing lands without clobbering that edit: the
/// switch and the tick keep the reader's value once they have changed it.</para>
///
/// <para>A failure the environment cannot report shows here, as the one-line
/// <see cref="TerminalError"/>.</para>
/// </summary>
public sealed partial class OnboardingAgentRowViewModel : ObservableObject
{
    private readonly bool _isWindows;
    private readonly System.Action<OnboardingAgentRowViewModel, string> _changed;
    private bool _applying;
    private bool _offerEdited;
    private bool _tickEdited;

    internal OnboardingAgentRowViewModel(
        AgentRowState state,
        AgentStatusDetection? detection,
        bool isWindows,
        System.Action<OnboardingAgentRowViewModel, string> changed)
    {
        State = state;
        Detection = detection;
        _isWindows = isWindows;
        _changed = changed;

        var options = AgentInstallHints
            .CommandsFor(state.Kind, isWindows)
            .Select<AgentInstallCommand, AgentInstallOptionViewModel>(command => new AgentInstallOptionViewModel(command, OnInstallOptionSelected))
            .ToList();
        InstallOptions = new ReadOnlyCollection<AgentInstallOptionViewModel>(options);
        if (options.Count > 0)
        {
            // The first command starts selected, so SelectedInstallOption is non-null whenever any
            // options exist.
            options[0].IsSelected = true;
        }

        // Setting _applying first stops these initial values from marking the controls edited or
        // publishing through the change callback.
        _applying = true;
        IsOffered = state.Enabled;
        IsTicked = !state.Declined;
        _applying = false;
    }

    internal AgentRowState State { get; private set; }

    internal AgentStatusDetection? Detection { get; private set; }

    public string Kind => State.Kind;

    public string DisplayName => State.DisplayName;

    public string? Version => State.Version;

    public bool HasVersion => !string.IsNullOrWhiteSpace(Version);

    public AgentInstallState Install => State.Install;

    public bool IsInstalled => Install == AgentInstallState.Installed;

    /// <summary>
    /// Unknown and NotFound both mean no verdict could be given. They differ from Missing, which is
    /// a confirmed absence.
    /// </summary>
    public bool IsUnknown => Install is AgentInstallState.Unknown or AgentInstallState.NotFound;

    public bool IsNotInstalled => Install == AgentInstallState.Missing;

    public bool IsUsedBeforeMissing => IsNotInstalled && State.UsedBefore;

    public Geometry? Brand => HarnessIcons.BrandFor(Kind);

    public LucideIconKind Glyph => HarnessIcons.GlyphFor(Kind);

    /// <summary>
    /// The line under the name: what the probe found, or why no verdict can be
    /// given.
    /// </summary>
    public string StateText
    {
        get
        {
            if (IsInstalled) return "Installed";
            if (IsUsedBeforeMissing) return $"Used before · its command isn't on your PATH";
            if (IsNotInstalled) return "Not installed";
            return $"Couldn't confirm {DisplayName} from here";
        }
    }

    /// <summary>What this means for a new workspace, under each state's control.</summary>
    public string DefaultCardText => IsInstalled
        ? $"Installed · new workspaces start with it; you can switch each time"
        : $"Couldn't confirm {DisplayName} from here — you can still try it in your terminal.";

    // ── Two controls: the default radio, and the offered switch ──

    public bool ShowOfferSwitch => !IsDefault && !IsNotInstalled;

    /// <summary>On a non-default the control is the radio; the default is the switch on its right.</summary>
    public bool ShowMakeDefault => !IsDefault && !IsNotInstalled;

    public string MakeDefaultText => IsUnknown ? "Try it" : "Make default";

    public string MakeDefaultName => IsUnknown ? $"Try {DisplayName}: make it the default and try it in your terminal" : $"Make {DisplayName} the default agent";

    public string OfferSwitchName => $"Offer {DisplayName} in new workspaces";

    // ── Install help ──

    public string InstallHelpName => $"How to install {DisplayName}";

    public IReadOnlyList<AgentInstallOptionViewModel> InstallOptions { get; }

    public bool HasInstallOptions => InstallOptions.Count > 0;

    public string InstallDocsUrl => AgentInstallHints.DocsUrlFor(Kind);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOfferSwitch), nameof(ShowMakeDefault))]
    private bool isDefault;

    [ObservableProperty]
    private bool isOffered;

    [ObservableProperty]
    private bool canToggleOffer = true;

    /// <summary>The repair offer: this assistant was the default but doesn't resolve any more.</summary>
    public string RepairTitle
    {
        get
        {
            // Any state other than Missing means the assistant still resolves, so a lapsed default
            // here was only switched off.
            if (!IsNotInstalled) return $"{DisplayName} was your default · it's turned off in Settings › Agents";
            if (IsUsedBeforeMissing) return $"{DisplayName} was your default · its command isn't on your PATH";
            return $"{DisplayName} was your default · it isn't installed any more";
        }
    }

    public string RepairText
    {
        get
        {
            // Any state other than Missing means the assistant still resolves, so making it the
            // default again is enough and no install is asked for.
            if (!IsNotInstalled) return "Make it the default again to offer it in new workspaces.";
            if (IsUsedBeforeMissing) return $"You've used {DisplayName} before, but the {CommandName} command isn't on your PATH; the desktop app and IDE extensions don't add it. Install it, then check again.";
            return $"Install {DisplayName}, then check again.";
        }
    }

    public bool RepairNeedsInstall => IsNotInstalled;

    public string CommandName => AiHarness.Find(Kind)?.BaseCommand ?? Kind;

    [ObservableProperty]
    private bool isInstallHelpExpanded;

    [ObservableProperty]
    private string? selectedInstallCommand;

    internal AgentInstallOptionViewModel? SelectedInstallOption =>
        InstallOptions.FirstOrDefault(o => o.IsSelected);

    // ── Status tick and live line ──

    public string InstallInTerminalName => $"Install {DisplayName}: run the command above in {TerminalAppName}";

    public string InstallInTerminalTip => $"Opens {TerminalAppName} and runs the command above";

    private string TerminalAppName => _isWindows ? "a terminal window" : "Terminal";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTerminalError), nameof(HasSignInError), nameof(HasInstallError))]
    private string? terminalError;

    public bool HasTerminalError => !string.IsNullOrEmpty(TerminalError);

    /// <summary>
    /// One error string is split by install state, so it reads as a sign-in error on an installed
    /// row and an install error otherwise.
    /// </summary>
    public bool HasSignInError => HasTerminalError && IsInstalled;

    public bool HasInstallError => HasTerminalError && !IsInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInLine), nameof(SignInText), nameof(SignInPart), nameof(IsSignedIn), nameof(SignInAttention), nameof(ShowSignInButton))]
    private AgentSignInStatus? signIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInLine), nameof(SignInText), nameof(SignInPart), nameof(IsSignedIn), nameof(SignInAttention), nameof(ShowSignInButton))]
    private bool isCheckingSignIn;

    /// <summary>
    /// The line shows only for an installed binary, and only while checking or once a check gave a
    /// definite state.
    /// </summary>
    public bool ShowSignInLine => IsInstalled && (IsCheckingSignIn || SignIn is { State: not AgentSignInState.Unknown });

    // Whether the sign-in line has been shown since the binary last resolved; the row
    // keeps holding room for it until the binary stops resolving.
    private bool _signInLineShown;

    /// <summary>
    /// This reserves room for the sign-in line between checks, as long as the binary still
    /// resolves.
    /// </summary>
    public bool HoldsSignInLine => ShowSignInLine || (IsInstalled && _signInLineShown);

    /// <summary>
    /// The flag latches on when the line first shows and clears only once the binary stops
    /// resolving. That way the row doesn't shrink while a sign-in check restarts.
    /// </summary>
    private void NoteSignInLine()
    {
        if (ShowSignInLine)
        {
            _signInLineShown = true;
        }
        else if (!IsInstalled)
        {
            _signInLineShown = false;
        }

        OnPropertyChanged(nameof(HoldsSignInLine));
    }

    public string? SignInText => IsCheckingSignIn ? "Checking sign-in…" : SignIn?.Text;

    public string? SignInPart => IsCheckingSignIn ? "checking sign-in…" : SignIn?.Part;

    public bool IsSignedIn => !IsCheckingSignIn && SignIn?.IsSignedIn == true;

    /// <summary>
    /// An optional sign-in that is signed out shows no attention mark.
    /// </summary>
    public bool SignInAttention => !IsCheckingSignIn && SignIn is { IsSignedOut: true } status && !status.IsOptional;

    /// <summary>
    /// The button needs a command to run and an installed binary to run it against.
    /// </summary>
    public bool ShowSignInButton => !IsCheckingSignIn && IsInstalled && SignIn is { IsSignedOut: true, SignInCommand: not null };

    public string? SignInName => $"Sign in to {DisplayName} in {TerminalAppName}";

    /// <summary>The envelope's <c>signInKind</c>, held until its sign-in fact lands.</summary>
    internal bool AwaitingSignIn { get; set; }

    /// <summary>The shell's <c>installAgentCli</c>, held until this row's binary resolves.</summary>
    internal bool AwaitingInstall { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTick), nameof(ShowMark), nameof(IsSpinning), nameof(MarkGlyph), nameof(ShowRetry), nameof(RetryText), nameof(RetryName), nameof(ShowDoItYourself), nameof(HasLineActions), nameof(ShowInlineLine), nameof(ShowLabelRow), nameof(ShowPlainText))]
    private OnboardingStatusLineKind lineKind;

    [ObservableProperty]
    private bool isTicked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusLabel), nameof(ShowInlineLine), nameof(ShowLabelRow), nameof(ShowPlainText))]
    private string? statusLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInlineLine), nameof(ShowPlainText), nameof(InlineSeparator))]
    private string? statusText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusNote))]
    private string? statusNote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsToneGood), nameof(IsToneAttention), nameof(IsToneBad))]
    private OnboardingStatusTone statusTone;

    /// <summary>
    /// A Check again offer on an unavailable status line whose cause may clear
    /// on a second look.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLineActions), nameof(ShowInlineLine), nameof(ShowLabelRow), nameof(ShowPlainText))]
    private bool showLineCheckAgain;

    public bool IsToneGood => StatusTone == OnboardingStatusTone.Good;

    public bool IsToneAttention => StatusTone == OnboardingStatusTone.Attention;

    public bool IsToneBad => StatusTone == OnboardingStatusTone.Bad;

    public bool StatusUntickedByUser { get; private set; }

    public bool HasStatusLabel => !string.IsNullOrEmpty(StatusLabel);

    public bool HasStatusNote => !string.IsNullOrEmpty(StatusNote);

    /// <summary>
    /// The line's actions: Retry on a failure, Check again where the cause may
    /// clear, Do it yourself on a manual install the line can offer. Empty on a
    /// plain explanation, which flows as text instead of holding a row of its own.
    /// </summary>
    public bool HasLineActions => ShowRetry || ShowLineCheckAgain || ShowDoItYourself;

    public bool ShowInlineLine => HasStatusLabel && !HasLineActions;

    public bool ShowLabelRow => HasStatusLabel && HasLineActions;

    /// <summary>
    /// Text that already flows inline after the label is not shown a second time as its own
    /// paragraph.
    /// </summary>
    public bool ShowPlainText => !string.IsNullOrEmpty(StatusText) && !ShowInlineLine;

    /// <summary>
    /// The separator appears only when text follows the label.
    /// </summary>
    public string InlineSeparator => string.IsNullOrEmpty(StatusText) ? "" : " · ";

    public bool ShowTick => LineKind == OnboardingStatusLineKind.Tick;

    public bool ShowMark => LineKind is not OnboardingStatusLineKind.None and not OnboardingStatusLineKind.Tick;

    public bool IsSpinning => LineKind == OnboardingStatusLineKind.InFlight;

    public LucideIconKind MarkGlyph => LineKind switch
    {
        OnboardingStatusLineKind.On or OnboardingStatusLineKind.BuiltIn => LucideIconKind.CircleCheckBig,
        OnboardingStatusLineKind.AwaitingTrust => LucideIconKind.ClockAlert,
        OnboardingStatusLineKind.InFlight => LucideIconKind.LoaderCircle,
        OnboardingStatusLineKind.Failed => LucideIconKind.TriangleAlert,
        _ => LucideIconKind.CircleAlert,
    };

    /// <summary>
    /// Retry appears for a failure and for the missing zensavex command. For the missing command, it
    /// is labelled "Try again".
    /// </summary>
    public bool ShowRetry => LineKind is OnboardingStatusLineKind.Failed or OnboardingStatusLineKind.NeedsZensavexCli;

    public string RetryText => LineKind == OnboardingStatusLineKind.NeedsZensavexCli ? "Try again" : "Retry";

    public string RetryName => $"{RetryText}: set up {DisplayName} status";

    /// <summary>
    /// Do it yourself appears only when a manual command is known to be right.
    /// </summary>
    public bool ShowDoItYourself => LineKind == OnboardingStatusLineKind.NeedsZensavexCli && ManualCommand is not null;

    /// <summary>The exact line to paste, or absent when Zensavex can't say it is right.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDoItYourself), nameof(HasLineActions), nameof(ShowInlineLine), nameof(ShowLabelRow), nameof(ShowPlainText))]
    private string? manualCommand;

    [ObservableProperty]
    private bool isDoItYourselfExpanded;

    public string TickName => $"Set up live status for {DisplayName}";

    // ── Edits publish, and the room applies them to the committed state ──

    internal AgentRowEdit Edit => new(
        Kind: Kind,
        Offered: IsDefault || IsOffered,
        StatusTicked: LineKind == OnboardingStatusLineKind.Tick && IsTicked,
        StatusUntickedByUser: LineKind == OnboardingStatusLineKind.Tick && StatusUntickedByUser);

    /// <summary>
    /// A backend refresh lands without clobbering the reader's own edit: the
    /// switch and the tick keep their choice once they have changed it.
    /// Everything else tracks the latest state.
    /// </summary>
    internal void Update(AgentRowState state, AgentStatusDetection? detection)
    {
        State = state;
        Detection = detection;

        _applying = true;
        // An edited switch or tick is never overwritten by a refresh. These flags are set only,
        // and nothing here clears them.
        if (!_offerEdited) IsOffered = state.Enabled;
        if (!_tickEdited) IsTicked = !state.Declined;
        _applying = false;

        // A sign-in fact belongs to the binary it was checked against: one that no longer resolves
        // is a line with a button that cannot run.
        if (!IsInstalled) { SignIn = null; _signInLineShown = false; }
        else AwaitingInstall = false;

        // An empty name raises change for every property. Nearly all of the computed ones read
        // State, so each needs re-reading after a refresh.
        OnPropertyChanged(string.Empty);
    }

    internal void SetOffered(bool offered)
    {
        _offerEdited = true;
        IsOffered = offered;
    }

    internal void SetTicked(bool ticked)
    {
        // The tick only takes effect while the line offers it. Edit likewise reports StatusOn and
        // StatusUntickedByUser only for a Tick line.
        if (LineKind != OnboardingStatusLineKind.Tick)
        {
            return;
        }

        IsTicked = ticked;
    }

    partial void OnIsOfferedChanged(bool value)
    {
        if (_applying)
        {
            return;
        }

        // Marked before the room reads Edit: a refresh that lands while the
        // reader edits keeps the switch they just chose.
        _offerEdited = true;
        _changed(this, nameof(IsOffered));
    }

    partial void OnSignInChanged(AgentSignInStatus? value) => NoteSignInLine();

    partial void OnIsCheckingSignInChanged(bool value) => NoteSignInLine();

    partial void OnIsTickedChanged(bool value)
    {
        if (_applying)
        {
            return;
        }

        _tickEdited = true;
        // This records an untick by the reader, as opposed to a decline that came in with the
        // state. Ticking again clears it.
        StatusUntickedByUser = !value;
        _changed(this, nameof(IsTicked));
    }

    /// <summary>The status line for this row's status path, and the ways out.</summary>
    internal void ApplyLine(
        AgentStatusProgress progress,
        bool inFlight,
        bool live,
        string? runnerMessage,
        bool installedThisRun,
        string? manualCliCommand)
    {
        var decision = State.StatusDecision;
        var target = decision?.Target;
        var name = DisplayName;
        // Reset before any early return below, so nothing lingers from a previous call.
        ManualCommand = manualCliCommand;
        ShowLineCheckAgain = false;
        StatusNote = null;

        // A terminal-reported status needs no plugin, so it is settled before any decision is
        // looked at.
        if (State.Status == AgentStatusSource.Terminal)
        {
            Line(OnboardingStatusLineKind.BuiltIn, "Built in — no install needed", $"Zensavex reads {CommandName}'s own status reports.", OnboardingStatusTone.Good);
            return;
        }

        // Any path other than the plugin path, or a plugin path without a decision, shows no
        // status line.
        if (State.Status != AgentStatusSource.Plugin || decision is null)
        {
            Line(OnboardingStatusLineKind.None, null, null, OnboardingStatusTone.Neutral);
            return;
        }

        // Work in progress outranks both the live result and the stored verdict, so a spinner is
        // never replaced by an earlier outcome.
        if (progress is AgentStatusProgress.InstallingCli or AgentStatusProgress.InstallingPlugin or AgentStatusProgress.Waiting)
        {
            var label = progress switch
            {
                AgentStatusProgress.InstallingCli => "Linking the zensavex command…",
                AgentStatusProgress.InstallingPlugin => "Setting up status…",
                _ => "Waiting to set up status…",
            };
            Line(OnboardingStatusLineKind.InFlight, label, TargetSentence(target), OnboardingStatusTone.Neutral);
            return;
        }

        // A result from this run overrides the stored verdict. Progress values not handled here
        // fall through to the verdict below.
        if (live)
        {
            switch (progress)
            {
                case AgentStatusProgress.On:
                    On(target);
                    StatusNote = "Live status starts with your next session.";
                    return;
                case AgentStatusProgress.AwaitingTrust:
                    AwaitingTrust();
                    return;
                case AgentStatusProgress.NeedsZensavexCli:
                    NeedsZensavexCli(runnerMessage);
                    return;
                case AgentStatusProgress.Failed:
                    Line(OnboardingStatusLineKind.Failed, "Status install failed", runnerMessage ?? $"Zensavex couldn't set up {name} status.", OnboardingStatusTone.Bad);
                    return;
                case AgentStatusProgress.Ineligible:
                    Line(OnboardingStatusLineKind.Unavailable, "Can't set up status here", runnerMessage ?? $"Zensavex can't set up {name} status on this computer.", OnboardingStatusTone.Attention);
                    return;
            }
        }

        switch (decision.Verdict)
        {
            case StatusInstallability.AlreadyOn:
                On(target);

                if (installedThisRun)
                {
                    StatusNote = "Live status starts with your next session.";
                }

                return;
            case StatusInstallability.AwaitingTrust:
                AwaitingTrust();
                return;
            default:
                // A prior attempt either failed or was cut short. A setup still waiting its turn while
                // work is in flight is not a failure yet, so it falls through to the verdict.
                if (OnboardingAgentsPlan.IsFailedOrInterrupted(State) && !(inFlight && State.StoredSetup?.State == AgentStatusSetupState.Approved))
                {
                    // A refusal for the missing zensavex command reads as that line rather than a generic failure.
                    var stored = State.StoredSetup;
                    // The reason is compared ordinally against this exact text. NeedsZensavexCli
                    // drops the same text from its detail, so it is not shown twice.
                    if (stored.State == AgentStatusSetupState.Failed && string.Equals(stored.Reason, "needs the zensavex command", StringComparison.Ordinal))
                    {
                        NeedsZensavexCli(null);
                    }
                    else
                    {
                        Line(
                            OnboardingStatusLineKind.Failed,
                            "Status install failed",
                            stored.State == AgentStatusSetupState.Failed ? stored.Reason ?? $"Zensavex couldn't set up {name} status." : $"The last install for {name} didn't finish.",
                            OnboardingStatusTone.Bad);
                    }

                    return;
                }

                if (decision.Verdict == StatusInstallability.Installable)
                {
                    // "You turned this off" shows only while the stored decline still matches an
                    // unticked box. Once the reader ticks it again, the next call shows the plain
                    // tick sentence.
                    var declined = State.Declined && !IsTicked;
                    Line(OnboardingStatusLineKind.Tick, declined ? "You turned this off" : null, declined ? DeclinedSentence(target) : TickSentence(target), OnboardingStatusTone.Neutral);
                    return;
                }

                // Only CheckFailed and TargetUnknown are marked retryable, because their cause may
                // clear on a second look. Every other verdict stays without Check again.
                var (status, retryable) = decision.Verdict switch
                {
                    StatusInstallability.CheckFailed => ("Couldn't check", true),
                    StatusInstallability.CliNotFound => ($"Needs the {CommandName} command first", false),
                    StatusInstallability.ShellOnlyCli => ("Can't set up status from here", false),
                    StatusInstallability.NeedsRestart => ("Restart Zensavex to set up status", false),
                    StatusInstallability.PluginsUnsupported => ("Needs a newer Codex", false),
                    StatusInstallability.ForeignMarketplace => ("Can't set up status yet", false),
                    StatusInstallability.ShellTargetDiffers => ("Can't set up status yet", false),
                    StatusInstallability.TargetUnknown => ("Couldn't read your shell's settings", true),
                    StatusInstallability.ZensavexCliUnavailable => ("No zensavex command in this build", false),
                    _ => ("Can't set up status here", false),
                };
                // CliNotFound carries no sentence because its label already names the command.
                // Verdicts without their own sentence show the decision's own reason.
                var line = decision.Verdict switch
                {
                    StatusInstallability.CliNotFound => null,
                    StatusInstallability.NeedsRestart => $"{name} was installed after Zensavex started, so Zensavex can't run it yet.",
                    StatusInstallability.PluginsUnsupported => "This version of Codex can't install plugins. Update it, then check again.",
                    StatusInstallability.ZensavexCliUnavailable => $"{name}'s status plugin reports through it, so status stays off.",
                    StatusInstallability.TargetUnknown => "Restart Zensavex after changing your shell settings.",
                    _ => decision.Reason,
                };
                Line(OnboardingStatusLineKind.Unavailable, status, line, OnboardingStatusTone.Attention);
                ShowLineCheckAgain = retryable;
                // This runs after the line is set, so its note is not wiped. The note was reset to
                // null at the top of this call.
                DefaultProfileNote();
                return;
        }
    }

    private void On(EffectiveStatusTarget? target)
    {
        Line(OnboardingStatusLineKind.On, "Status is on", target is null ? null : $"In {PluginFolderLabel(target)}.", OnboardingStatusTone.Good);
    }

    private void AwaitingTrust() => Line(
        OnboardingStatusLineKind.AwaitingTrust,
        "Installed · waiting for hook trust",
        "Codex asks you to trust Zensavex's hooks next time you start it.",
        OnboardingStatusTone.Attention);

    private void NeedsZensavexCli(string? message)
    {
        var how = _isWindows
            ? "Try again adds Zensavex's command folder to your user PATH."
            : "Try again asks for approval once more.";
        // The bare refusal reason says nothing the line doesn't already say, so only other runner
        // messages are shown, trimmed and in parentheses.
        var detail = string.IsNullOrWhiteSpace(message) || message == "needs the zensavex command"
            ? ""
            : $" ({message.Trim()})";

        Line(
            OnboardingStatusLineKind.NeedsZensavexCli,
            "Status off: needs the zensavex command",
            $"The zensavex command isn't on your PATH, so Zensavex skipped {DisplayName}'s plugin. {how}{detail}",
            OnboardingStatusTone.Attention);
    }

    /// <summary>
    /// When Claude Code's status targets a config folder of its own, notes that
    /// the default profile already has an up-to-date status plugin.
    /// </summary>
    private void DefaultProfileNote()
    {
        if (Kind != "claude"
            || State.StatusDecision?.Target?.ClaudeConfigDir is null
            || Detection?.Check.Claude is not { } claude)
        {
            return;
        }

        // The default profile is the detected target with no config folder of its own. The note
        // appears only when its plugin is installed and needs no update.
        if (claude.Targets.FirstOrDefault(t => t.ConfigDir is null) is { Status: { PluginInstalled: true, UpdateAvailable: false } })
        {
            StatusNote = "Default · status on · In ~/.claude.";
        }
    }

    private void Line(OnboardingStatusLineKind kind, string? label, string? text, OnboardingStatusTone tone)
    {
        LineKind = kind;
        StatusLabel = label;
        StatusText = text;
        StatusTone = tone;
    }

    // ── Sentences ──

    private string? TargetSentence(EffectiveStatusTarget? target) =>
        target is null ? null : $"Into {PluginFolderLabel(target)}.";

    private string? TickSentence(EffectiveStatusTarget? target)
    {
        return Kind switch
        {
            "claude" => $"Adds Zensavex's status plugin to Claude Code in {target?.Label ?? "~/.claude"}, for all its sessions. It only talks to Zensavex on this computer.",
            "codex" => "Adds Zensavex's plugin to Codex. Codex then asks you to trust its hooks; trusting lets them report status to Zensavex.",
            "opencode" => $"Copies zensavex-status.js into {(target is null ? "OpenCode's plugin folder" : PluginFolderLabel(target))}.",
            _ => $"Adds Zensavex's status plugin to {DisplayName}.",
        };
    }

    private string? DeclinedSentence(EffectiveStatusTarget? target)
    {
        return Kind switch
        {
            "claude" => $"Tick it to add Zensavex's status plugin to Claude Code in {target?.Label ?? "~/.claude"}.",
            "codex" => "Tick it to add Zensavex's plugin to Codex; Codex then asks you to trust its hooks.",
            "opencode" => $"Tick it to copy zensavex-status.js into {(target is null ? "OpenCode's plugin folder" : PluginFolderLabel(target))}.",
            _ => $"Tick it to add Zensavex's status plugin to {DisplayName}.",
        };
    }

    /// <summary>
    /// The place the plugin lives, named from its actual path: for OpenCode, the
    /// detected plugin folder below the target's directory is appended to the
    /// target's label. A path not contained in that directory falls back to the
    /// label.
    /// </summary>
    private string PluginFolderLabel(EffectiveStatusTarget target)
    {
        if (Kind != "opencode" || Detection?.Check.OpenCode?.Plugin.PluginPath is not { Length: > 0 } pluginPath)
        {
            return target.Label;
        }

        var folder = Path.GetDirectoryName(pluginPath);
        if (string.IsNullOrEmpty(folder))
        {
            return target.Label;
        }

        // Trimmed so that a target directory given with or without a trailing separator compares
        // the same. For example, with directory "/home/u/.config/opencode/" and plugin path
        // "/home/u/.config/opencode/plugin/zensavex-status.js", the folder is
        // "/home/u/.config/opencode/plugin" and the label gains "/plugin".
        var directory = Path.TrimEndingDirectorySeparator(target.Directory);
        // Requiring a separator right after the prefix keeps a sibling such as
        // "/home/u/.config/opencode2" from counting as contained. Requiring a longer folder keeps
        // the directory itself from matching, so it adds no suffix.
        var contained = folder.StartsWith(directory, StringComparison.Ordinal)
            && folder.Length > directory.Length
            && folder[directory.Length] is '/' or '\\';

        return contained ? target.Label + folder[directory.Length..] : target.Label;
    }

    private void OnInstallOptionSelected(AgentInstallOptionViewModel option)
    {
        foreach (var candidate in InstallOptions)
        {
            // The options act as a radio group, so every option but the chosen one is cleared.
            if (!ReferenceEquals(candidate, option))
            {
                candidate.IsSelected = false;
            }
        }

        // The chosen option's text is kept as the command to show or run.
        SelectedInstallCommand = option.Text;
    }
}
