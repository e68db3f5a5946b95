using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using ZensavexFilesystemOpener = Zensavex.Application.Services.IFilesystemOpener;
using ZensavexTerminalLauncher = Zensavex.Application.Services.ITerminalLauncher;

namespace Zensavex.App.ViewModels.Onboarding;

public sealed partial class OnboardingAgentsViewModel : OnboardingScreenViewModel
{
    private readonly IServiceScopeFactory _scopes;
    private readonly AgentStatusSetupRunner _runner;
    private readonly Func<IServiceScopeFactory, CancellationToken, Task<IReadOnlyList<AgentStatusDetection>>> _detect;
    private readonly Dictionary<string, int> _signInRounds = new(StringComparer.Ordinal);
    private readonly List<OnboardingAgentRowViewModel> _rows = new();
    private readonly Func<AgentCheckResult, CancellationToken, Task<AgentSignInStatus>> _signIn;

    // `RunnerAtActivation` – what `_runner` was reporting per kind the last time this screen was
    // OPEN, so `OnRunnerChanged` can tell an event that arrived while the screen was away (these
    // rows were never its business) from a change that landed while it was open: the
    // detection is fetched live and already reflects it, so painting a synthesised
    // "finished" or a setup error replayed at reopen would echo a change this screen saw happen.
    // `Live` – kinds whose output IS this screen's to show: a line it ticked, or a change that
    // landed while it was open.
    private readonly Dictionary<string, (AgentStatusProgress Progress, bool InFlight)> _runnerAtActivation = new(StringComparer.Ordinal);
    private readonly HashSet<string> _live = new(StringComparer.Ordinal);
    private bool _listening;
    private bool _userPickedDefault;
    private string? _storedKindRaw;
    private bool _customEnabled = true;
    private string? _agentCommandRaw;
    private string? _customName;
    private CliInstallStatus? _cli;
    private CancellationTokenSource? _reads;

    // macOS shows the zensavex repair line with the macOS wording. WINDOWS NEVER: the same
    // /usr/local/bin link in the same state gets the PATH wording there — the macOS one
    // would promise something a Windows install can never deliver. A test constructs the
    // screen with this pinned either way, whatever machine runs it.
    internal bool IsWindows { get; init; } = OperatingSystem.IsWindows();

    // `Func` rather than the live registry, for the same reason `Detect` below is a seam: the
    // real read probes every catalog agent on every machine, and a test must never reach it.
    // See `AgentStatusEligibility`.
    internal Func<string, bool> UsedBefore { get; init; } = AgentStatusEligibility.UsedBefore;

    // The background work behind Continue and Retry, observable so a test can wait on it without
    // sleeping. Completed until something starts it.
    internal Task CheckTask { get; private set; } = Task.CompletedTask;
    internal Task SignInTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(PrimaryText), nameof(ShowFound), nameof(ShowNoAgentHelp), nameof(ShowAgentsPrimary),
        nameof(ShowNoAgentActions), nameof(ShowCheckedNote), nameof(ShowHeaderCheckAgain),
        nameof(ShowStatusLines), nameof(ShowNoAgentStatusNote), nameof(HasContinueSummary))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    // Starts TRUE — a constructed screen is checking already, it has simply not awaited its
    // detection yet. Construction alone (the model is built for both `OnboardingDialogMode`s and a
    // test holds one unactivated) must already read as checking: see `IsChecking`.
    private bool isChecking = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError), nameof(ShowFound), nameof(ShowNoAgentHelp),
        nameof(ShowAgentsPrimary), nameof(ShowNoAgentActions), nameof(ShowStatusLines), nameof(HasContinueSummary))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string? loadError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaveError), nameof(HasContinueSummary))]
    private string? saveError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(DefaultRow), nameof(HasUsableAgent), nameof(IsCustomDefault), nameof(PrimaryText),
        nameof(DefaultCardTitle), nameof(DefaultCardVersion), nameof(DefaultCardText), nameof(DefaultCardKind),
        nameof(DefaultCardBrand), nameof(DefaultCardGlyph), nameof(DefaultCardInstalled), nameof(DefaultCardUnknown),
        nameof(DefaultCardName), nameof(ShowFound), nameof(ShowNoAgentHelp), nameof(ShowAgentsPrimary),
        nameof(ShowNoAgentActions), nameof(ShowHeaderCheckAgain), nameof(ShowStatusLines),
        nameof(ShowNoAgentStatusNote), nameof(ShowCustomNote))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string? defaultKind;

    [ObservableProperty]
    private bool isOtherAgentsExpanded;

    [ObservableProperty]
    private bool isRepairingCli;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCliRepairMessage))]
    private string? cliRepairMessage;

    public IReadOnlyList<OnboardingAgentRowViewModel> OtherRows { get; private set; } = Array.Empty<OnboardingAgentRowViewModel>();

    public IReadOnlyList<OnboardingAgentRowViewModel> StatusLines { get; private set; } = Array.Empty<OnboardingAgentRowViewModel>();

    internal OnboardingAgentsViewModel(
        OnboardingDialogMode mode,
        IServiceScopeFactory scopes,
        AgentStatusSetupRunner runner,
        Func<IServiceScopeFactory, CancellationToken, Task<IReadOnlyList<AgentStatusDetection>>>? detect = null,
        Func<AgentCheckResult, CancellationToken, Task<AgentSignInStatus>>? signIn = null)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentNullException.ThrowIfNull(runner);
        Mode = mode;
        _scopes = scopes;
        _runner = runner;
        _detect = detect ?? ((s, ct) => AgentStatusDetector.DetectAllAsync(s, ct));
        _signIn = signIn ?? ProbeSignInAsync;
    }

    public OnboardingDialogMode Mode { get; }

    public bool IsSetupMode => Mode == OnboardingDialogMode.Setup;

    public bool IsStandalone => !IsSetupMode;

    // The two windows share one screen, so its copy follows the window: a first-run wizard
    // welcomes the person in while Settings › Agents never does.
    public string Title => IsSetupMode ? "Welcome to Zensavex" : "Agents";

    public string Subtitle => IsSetupMode
        ? "Run coding agents side by side, each in its own folder."
        : "Your default agent and live status. Save writes only what you change here.";

    // The screen cannot reach the clipboard itself without knowing which window owns it
    // (`TopLevel.Clipboard` is attached to a control), so the host installs the copy here.
    internal Func<string, Task>? CopyText { get; set; }

    // Read by the screen to seed its own copy of a running or finished setup when it is opened:
    // the runner (one per dialog host) already holds the progress, so a reopened screen must not
    // start from blank and turn a green row back into a spinner.
    internal AgentStatusSetupRunner StatusRunner => _runner;

    public IReadOnlyList<OnboardingAgentRowViewModel> Rows => _rows;

    public OnboardingAgentRowViewModel? DefaultRow => _rows.FirstOrDefault(r => string.Equals(r.Kind, DefaultKind, StringComparison.Ordinal));

    public OnboardingAgentRowViewModel? StoredChoiceRow { get; private set; }

    public bool ShowStoredChoiceRepair => !IsChecking && StoredChoiceRow is not null;

    public bool ShowOtherAgents => !IsChecking && LoadError is null && OtherRows.Count > 0;

    public string OtherAgentsTitle => $"Other agents ({OtherRows.Count})";

    public string OtherAgentsSummary
    {
        get
        {
            if (OtherRows.Count == 0)
            {
                return "";
            }
            // When every other agent is uninstalled, the summary lists the names once with an
            // install hint instead of grouping them. Otherwise the groups appear in the fixed
            // order installed, not confirmed, not installed, each omitted when empty.
            if (OtherRows.All(r => r.IsNotInstalled))
            {
                return string.Join(", ", OtherRows.Select(r => r.DisplayName)) + " · how to install";
            }
            var parts = new List<string>();
            void AddGroup(IEnumerable<OnboardingAgentRowViewModel> rows, string words)
            {
                var names = rows.Select(r => r.DisplayName).ToList();
                if (names.Count > 0)
                {
                    parts.Add(JoinNames(names) + " " + words);
                }
            }

            AddGroup(OtherRows.Where(r => r.IsInstalled), "installed");
            AddGroup(OtherRows.Where(r => r.IsUnknown), "not confirmed");
            AddGroup(OtherRows.Where(r => r.IsNotInstalled), "not installed");
            return string.Join(" · ", parts);
        }
    }

    public bool HasUsableAgent => DefaultKind is not null;

    public bool IsCustomDefault => string.Equals(DefaultKind, "custom", StringComparison.Ordinal);

    public bool HasLoadError => LoadError is not null;

    public bool HasSaveError => SaveError is not null;

    // ONE layout state held EQUAL across every state the panel has: loading, agents found, and
    // none found, in both windows — no state ever jumps to a different panel.
    public bool ShowFound => !IsChecking && LoadError is null && HasUsableAgent;

    public bool ShowNoAgentHelp => !IsChecking && LoadError is null && !HasUsableAgent;

    /// <summary>
    /// The fallback uses the null-forgiving operator and yields null when there are no rows.
    /// `Apply` always adds one row per checker kind, so after a read the list is not empty.
    /// </summary>
    public OnboardingAgentRowViewModel NoAgentHelpRow =>
        _rows.FirstOrDefault(r => r.Kind == "claude")
        ?? _rows.FirstOrDefault()!;

    public bool ShowAgentsPrimary => IsChecking || (LoadError is null && HasUsableAgent);

    public bool ShowNoAgentActions => !IsChecking && (LoadError is not null || !HasUsableAgent);

    // No note while LOADING in either window (a spinner has none); every settled state shows it.
    public bool ShowCheckedNote => !IsChecking;

    public bool ShowHeaderCheckAgain => !IsChecking && (LoadError is not null || HasUsableAgent);

    public string PrimaryText
    {
        get
        {
            if (IsStandalone)
            {
                return "Save";
            }
            if (IsChecking || DefaultKind is null)
            {
                return "Continue";
            }
            if (IsCustomDefault)
            {
                return "Continue with " + CustomCommandName;
            }
            if (DefaultRow is { IsUnknown: true } unknown)
            {
                return "Try " + unknown.DisplayName;
            }
            return "Continue with " + DefaultRow?.DisplayName;
        }
    }

    public string CustomCommandName
    {
        get
        {
            // The first word of the stored command names it. For example, "aider --model x" reads
            // "aider". An empty or blank command falls back to the custom harness name.
            var raw = _agentCommandRaw?.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                return AiHarness.CustomDisplayName(_customName);
            }
            var end = raw.IndexOfAny(new[] { ' ', '\t' });
            return end < 0 ? raw : raw[..end];
        }
    }

    // The chosen agent's card: the same treatment the rows get, so the default lands through
    // the catalog (brand logo when known, icon otherwise). A person's own command keeps
    // the icon — those are custom commands: their launcher glyph, never a logo they didn't pick.
    public string DefaultCardKind => DefaultKind ?? "claude";

    public string DefaultCardTitle => IsCustomDefault ? "Custom: " + CustomCommandName : DefaultRow?.DisplayName ?? "";

    public string? DefaultCardVersion => DefaultRow?.Version;

    public string DefaultCardText => IsCustomDefault
        ? "Kept as you set it · edit it in Settings › Agents"
        : DefaultRow?.DefaultCardText ?? "";

    public Geometry? DefaultCardBrand => IsCustomDefault ? null : HarnessIcons.BrandFor(DefaultCardKind);

    public LucideIconKind DefaultCardGlyph => IsCustomDefault ? LucideIconKind.SquareTerminal : HarnessIcons.GlyphFor(DefaultCardKind);

    public bool DefaultCardInstalled => DefaultRow is { IsInstalled: true };

    public bool DefaultCardUnknown => DefaultRow is { IsUnknown: true };

    public string DefaultCardName =>
        IsChecking ? "Default agent for new workspaces: looking for your agents" :
        !HasUsableAgent ? "No coding agent found" :
        "Default agent for new workspaces: " + DefaultCardTitle + (DefaultCardVersion is null ? "" : " " + DefaultCardVersion);

    public bool ShowCustomNote => !IsChecking && LoadError is null && !IsCustomDefault && HasCustomCommand;

    private bool HasCustomCommand =>
        string.Equals(OnboardingAgentsPlan.RememberedKind(null, _agentCommandRaw), "custom", StringComparison.Ordinal)
        || string.Equals(_storedKindRaw?.Trim(), "custom", StringComparison.Ordinal);

    public string CustomNoteTitle => "Custom: " + CustomCommandName;

    public string CustomNoteText => _customEnabled
        ? "kept as you set it · edit it in Settings › Agents"
        : "turned off in Settings › Agents";

    public bool ShowStatusLines => !IsChecking && LoadError is null && HasUsableAgent;

    public bool ShowNoAgentStatusNote => !IsChecking && LoadError is null && !HasUsableAgent;

    // The under-header master spans every TICKABLE line. Observed states count too, so a settled
    // list with nothing left to turn on is quiet-unchecked rather than quiet-checked.
    public bool? IsStatusMasterChecked
    {
        get
        {
            var ticked = StatusLines.Where(r => r.ShowTick).ToList();
            // Example: with two tickable lines both ticked, the result is true. With none ticked
            // and no Finished, Settings, Failed or Canceled line, it is false. Any mix is null.
            // When there are no tickable lines at all, the count of unticked lines is zero, so the
            // result is true.
            if (ticked.Count(r => !r.IsTicked) == 0)
            {
                return true;
            }
            // Settled lines keep the master out of the plain-unchecked state, so a list in which
            // everything has already run reads as mixed rather than untouched.
            if (ticked.Count(r => r.IsTicked) + StatusLines.Count(r => r.LineKind is OnboardingStatusLineKind.On or OnboardingStatusLineKind.AwaitingTrust
                or OnboardingStatusLineKind.Failed or OnboardingStatusLineKind.NeedsZensavexCli) == 0)
            {
                return false;
            }
            return null;
        }
        set
        {
            // A click on a mixed (null) master ticks everything. Only an explicit false while the
            // master is not mixed unticks.
            var tick = value != false || IsStatusMasterChecked is null;
            foreach (var row in StatusLines.Where(r => r.ShowTick).ToList())
            {
                row.SetTicked(tick);
            }
            OnPropertyChanged(nameof(IsStatusMasterChecked));
        }
    }

    // WINDOWS KEEPS THE LINE too — on Windows the zensavex repair is a PATH change, so a
    // different `zensavex` first on PATH, or one that will not run, is what goes on this line.
    // Only the wording differs: the window cannot link the command on Windows.
    public bool ShowZensavexCliLine => ShowStatusLines && PendingApprovals().Any(r => r.State.StatusDecision?.NeedsZensavexCli ?? false);

    public string ZensavexCliLineText => IsWindows
        ? "Adds Zensavex's command folder to your user PATH, so the Claude Code and Codex plugins can reach Zensavex."
        : "Links zensavex in /usr/local/bin so the Claude Code and Codex plugins can reach Zensavex. macOS may ask for administrator approval.";

    // One repair for all, explained from the install status itself. Visible ONLY
    // while there is something to repair.
    public bool ShowZensavexRepair => ShowStatusLines && _cli is { } c
        && ZensavexCliStep.RepairFor(c) is not ZensavexCliRepair.None;

    public string ZensavexRepairTitle =>
        _cli is { } c && ZensavexCliStep.RepairFor(c) == ZensavexCliRepair.StaleLink
            ? "The zensavex command points at an older copy of Zensavex"
            : "A different zensavex comes first on your PATH";

    public string ZensavexRepairActionText =>
        _cli is { } c && ZensavexCliStep.RepairFor(c) == ZensavexCliRepair.StaleLink
            ? "Reinstall the zensavex command"
            : "Use this app's zensavex command";

    public string ZensavexRepairText
    {
        get
        {
            if (_cli is not { } c)
            {
                return "";
            }
            // The authorisation prompt is a macOS fact; on Windows the repair is a user-PATH
            // edit — no prompt exists to be surprised by.
            var admin = IsWindows ? "" : " macOS may ask for an administrator password.";
            return ZensavexCliStep.RepairFor(c) == ZensavexCliRepair.StaleLink
                ? (c.StaleLinkTarget ?? "/usr/local/bin/zensavex") + " still points at this app's previous location, so status updates can't reach Zensavex until it's relinked." + admin
                : c.ShadowedByPath + " isn't this app's command, so status updates may not reach Zensavex until it's replaced." + admin;
        }
    }

    public bool HasCliRepairMessage => !string.IsNullOrEmpty(CliRepairMessage);

    public bool ShowStatusFootnote => ShowStatusLines && StatusLines.Count > 0;

    public string StatusFootnote => _cli is not { OnPath: true } && !ShowZensavexCliLine
        ? "You can turn status off in Settings › Agents."
        : "You can turn status off in Settings › Agents. The zensavex command stays installed.";

    public string ContinueSummaryNames => JoinNames(PendingApprovals().Select(r => r.DisplayName).ToList());

    public bool HasContinueSummary => !IsChecking && LoadError is null && SaveError is null && PendingApprovals().Any();

    public string? ContinueSummaryCli => !ShowZensavexCliLine
        ? null
        : IsWindows
            ? "Adds Zensavex's command folder to your user PATH."
            : "Links zensavex in /usr/local/bin. macOS may ask for administrator approval.";

    public bool HasContinueSummaryCli => HasContinueSummary && ContinueSummaryCli is not null;

    partial void OnIsCheckingChanged(bool value) => RaiseDerived();

    partial void OnLoadErrorChanged(string? value) => RaiseDerived();

    public override Task ActivateAsync()
    {
        if (!_listening)
        {
            _listening = true;
            _runner.Changed += OnRunnerChanged;
        }
        // What the runner holds NOW is this screen's base: a signal that differs afterwards is
        // one the screen has to show (`OnRunnerChanged`).
        _runnerAtActivation.Clear();
        _live.Clear();
        // The baseline covers only the checker kinds. Runner changes for other kinds never reach
        // `_live`.
        foreach (var kind in AgentCheckRecord.Kinds)
        {
            _runnerAtActivation[kind] = (_runner.ProgressFor(kind), _runner.IsInFlight(kind));
        }
        // Every activation starts a fresh read, because `Deactivate` cancels the previous one.
        return CheckTask = CheckAsync();
    }

    public override void Deactivate()
    {
        // Back to the welcome screen: the read is asked once per entry, so a second visit
        // remeasures instead of trusting an answer that may have gone stale.
        _reads?.Cancel();
        // The runner handler is removed on leave, so runner events while away are never painted.
        // The baseline taken at the next activation absorbs them.
        if (_listening)
        {
            _listening = false;
            _runner.Changed -= OnRunnerChanged;
        }
    }

    [RelayCommand]
    private Task CheckAgainAsync() => CheckTask = CheckAsync();

    // The read is cancellable, and an answer that arrives after a newer read has begun is
    // dropped: a person can never be shown Finding agents again over an older answer, or watch
    // the work restart behind a window that now reads Continue.
    private async Task CheckAsync()
    {
        // Cancelling the previous source is what makes a superseded read's answer drop. The field
        // is swapped before the first await, so every later identity check compares against the
        // newest read.
        _reads?.Cancel();
        var reads = _reads = new CancellationTokenSource();
        IsChecking = true;
        LoadError = null;
        SaveError = null;
        try
        {
            var detections = await _detect(_scopes, reads.Token);
            var stored = await ReadStoredAsync(reads.Token);
            // The SAME install answer the save reads: a MANUAL install is "on your PATH" here
            // too, so the window asks for no link and its done state agrees with what the save did.
            var cli = ReadCliStatus();
            // The cancellation is checked only after all three reads finish. A newer read that
            // began meanwhile owns the screen, so this older answer is dropped rather than applied
            // over it.
            if (reads.IsCancellationRequested)
            {
                return;
            }
            Apply(detections, stored, cli);
            // Sign-in is probed only for installed rows whose kind the probe supports. It shares
            // this read's token, so a newer check or leaving the screen cancels these probes too.
            SignInTask = CheckSignInsAsync(_rows.Where(r => r.IsInstalled && AgentSignInProbe.Supports(r.Kind)).ToList(), reads.Token);
        }
        catch (OperationCanceledException) when (reads.IsCancellationRequested)
        {
            return;
        }
        catch (Exception e)
        {
            // Only the newest read may report its failure. An older read that threw after being
            // superseded stays silent, so it never paints an error over a newer answer.
            if (ReferenceEquals(_reads, reads))
            {
                LoadError = "Couldn't check your agents: " + e.Message;
            }
        }
        finally
        {
            // Only the newest read may clear the spinner. Clearing it here for a superseded read
            // would show a settled screen while the newer read is still running.
            if (ReferenceEquals(_reads, reads))
            {
                IsChecking = false;
            }
        }
    }

    private async Task<IReadOnlyDictionary<string, string?>> ReadStoredAsync(CancellationToken cancellationToken)
    {
        var keys = new List<string>(HarnessAvailability.Keys) { "terminal.customHarnessName" };
        foreach (var kind in AgentCheckRecord.Kinds)
        {
            keys.Add(SettingsKeys.AgentStatusDeclined(kind));
            keys.Add(SettingsKeys.AgentStatusSetup(kind));
        }
        // The settings service is resolved from a scope created for this read alone and disposed
        // once the values are read.
        using var scope = _scopes.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        return await settings.GetManyAsync(keys, cancellationToken);
    }

    private CliInstallStatus? ReadCliStatus()
    {
        try
        {
            using var scope = _scopes.CreateScope();
            // A missing installer or one that throws yields null, so the CLI lines simply stay
            // hidden rather than failing the whole read.
            return scope.ServiceProvider.GetService<ICliInstaller>()?.GetStatus();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Apply(IReadOnlyList<AgentStatusDetection> detections, IReadOnlyDictionary<string, string?> values, CliInstallStatus? cli)
    {
        _storedKindRaw = values.GetValueOrDefault("terminal.harnessKind");
        _agentCommandRaw = values.GetValueOrDefault("terminal.agentCommand");
        _customName = values.GetValueOrDefault("terminal.customHarnessName");
        _cli = cli;

        var byKind = detections.ToDictionary(d => d.Check.Kind, StringComparer.Ordinal);
        // A kind joins the pool only from a real detection row, never a default.
        var visible = AiHarness.CatalogOptions.Select(option => option.Kind)
            .Where(kind => byKind.TryGetValue(kind, out var d) && d.Check.Install == AgentInstallState.Installed)
            .ToList();
        var installedShowing = new InstalledHarnesses(
            Claude: Install("claude"),
            Codex: Install("codex"),
            OpenCode: Install("opencode"),
            Antigravity: Install("antigravity"))
        {
            // Every entry an installed one, so `HarnessAvailability` reads these states and
            // not the legacy flags on the record above.
            Catalog = visible.ToDictionary(kind => kind, _ => AgentInstallState.Installed, StringComparer.Ordinal),
        };
        var enabled = HarnessAvailability.FromValues(values, installedShowing);
        _customEnabled = enabled.Custom;

        // The window's default, snapshot at entry: a pick already made over an earlier read
        // is what the current read must be allowed to collide with.
        var userDefault = DefaultKind;
        var states = new List<AgentRowState>();
        // The checker kinds first, then every other installed catalog entry.
        foreach (var kind in AgentCheckRecord.Kinds.Concat(visible))
        {
            byKind.TryGetValue(kind, out var detection);
            // Absence of a detection row means "not measured", which the state model names
            // Unknown rather than Missing.
            var install = detection?.Check.Install ?? AgentInstallState.Unknown;
            states.Add(new AgentRowState(
                kind,
                NameFor(kind),
                install, detection?.Check.CliVersion,
                Enabled: enabled.IsEnabled(kind),
                UsedBefore: install == AgentInstallState.Missing && UsedBefore(kind),
                Status: AiHarness.Find(kind)?.Status ?? AgentStatusSource.None,
                // Catalog agents settle through their own setup history, never through
                // these legacy decisions.
                StatusDecision: AiHarness.IsCatalogKind(kind) ? null : detection?.Decision,
                StoredSetup: AgentStatusSetupRecord.Parse(values.GetValueOrDefault(SettingsKeys.AgentStatusSetup(kind))),
                Declined: AgentStatusSetupGate.IsTrue(values.GetValueOrDefault(SettingsKeys.AgentStatusDeclined(kind))),
                PluginPresent: detection is not null && PluginPresent(detection)));
        }
        // An agent that left the PATH takes its row with it.
        _rows.RemoveAll(row => !states.Any(state => state.Kind == row.Kind));
        foreach (var state in states)
        {
            var row = _rows.FirstOrDefault(r => r.Kind == state.Kind);
            byKind.TryGetValue(state.Kind, out var detection);
            if (row is null)
            {
                _rows.Add(new OnboardingAgentRowViewModel(state, detection, IsWindows, OnRowChanged));
            }
            else
            {
                row.Update(state, detection);
            }
        }
        var nextDefault = OnboardingAgentsPlan.ChooseDefault(_storedKindRaw, _agentCommandRaw, states, _customEnabled);
        // A pick the person made after this read began is never replaced by the answer it raced:
        // the row they chose, or their own command while Custom is still turned on. A kind whose
        // read came back not-installed cannot hold it — `DefaultKind` must name a row, and the
        // settings diff skips a non-installed kind, so holding one would let Continue claim a
        // default it never writes.
        if (userDefault is not null && _userPickedDefault && (string.Equals(userDefault, "custom", StringComparison.Ordinal)
            ? _customEnabled
            : states.FirstOrDefault(s => s.Kind == userDefault) is { Install: not AgentInstallState.Missing }))
        {
            nextDefault = userDefault;
        }
        SetDefault(nextDefault);
        var repair = OnboardingAgentsPlan.StoredChoiceNeedingRepair(_storedKindRaw, _agentCommandRaw, states, nextDefault);
        // `First` relies on `StoredChoiceNeedingRepair` returning only a kind taken from `states`.
        // After the update loop above, every such kind has a row.
        StoredChoiceRow = repair is not null ? _rows.First(r => r.Kind == repair.Kind) : null;
        RefreshLayout();

        AgentInstallState Install(string kind) => byKind.TryGetValue(kind, out var d) ? d.Check.Install : AgentInstallState.Unknown;
    }

    private void SetDefault(string? kind)
    {
        DefaultKind = kind;
        foreach (var row in _rows)
        {
            row.IsDefault = string.Equals(row.Kind, kind, StringComparison.Ordinal);
        }
    }

    private void RefreshLayout()
    {
        // One card per screen: the no-agent help card keeps the detection row its buttons name,
        // but only while no default exists.
        var inCard = DefaultKind is null ? NoAgentHelpRow : null;
        OtherRows = _rows.Where(r => !r.IsDefault && r != StoredChoiceRow && r != inCard).ToList();
        var manual = ManualLinkCommand();
        foreach (var row in _rows)
        {
            var progress = _runner.ProgressFor(row.Kind);
            var inFlight = _runner.IsInFlight(row.Kind);
            // Finished and Settings are the settled progress states that `ApplyLine` receives as
            // settled. Failed and Canceled are not passed as settled here.
            bool settled = progress is AgentStatusProgress.On or AgentStatusProgress.AwaitingTrust;
            row.ApplyLine(progress, inFlight, _live.Contains(row.Kind), _runner.MessageFor(row.Kind), settled, manual);
        }
        // A line shows for the default row, for an offered row that is installed or unknown, and
        // for the stored choice's row even when it is not installed, so its repair can still be
        // seen. Rows whose line kind is None never show.
        StatusLines = _rows.Where(r => (r.IsDefault || (r.IsOffered && !r.IsNotInstalled)
            || (r.IsNotInstalled && r == StoredChoiceRow)) && r.LineKind != OnboardingStatusLineKind.None).ToList();
        // The last installed agent left on cannot be turned off unless the default is a custom command.
        foreach (var row in _rows)
        {
            // Example: if Claude is the default and Codex is offered, each one can be turned off,
            // because the other remains. If only Claude remains, its toggle locks, unless the
            // default is a custom command.
            row.CanToggleOffer = IsCustomDefault || !row.IsOffered
                || _rows.Any(r => r != row && (r.IsDefault || r.IsOffered) && !r.IsNotInstalled);
        }
        RaiseDerived();
    }

    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(OtherRows));
        OnPropertyChanged(nameof(OtherAgentsTitle));
        OnPropertyChanged(nameof(OtherAgentsSummary));
        OnPropertyChanged(nameof(ShowOtherAgents));
        OnPropertyChanged(nameof(StoredChoiceRow));
        OnPropertyChanged(nameof(ShowStoredChoiceRepair));
        OnPropertyChanged(nameof(NoAgentHelpRow));
        OnPropertyChanged(nameof(ShowCustomNote));
        OnPropertyChanged(nameof(CustomNoteTitle));
        OnPropertyChanged(nameof(CustomNoteText));
        OnPropertyChanged(nameof(StatusLines));
        OnPropertyChanged(nameof(IsStatusMasterChecked));
        OnPropertyChanged(nameof(ShowZensavexCliLine));
        OnPropertyChanged(nameof(ShowZensavexRepair));
        OnPropertyChanged(nameof(ZensavexRepairTitle));
        OnPropertyChanged(nameof(ZensavexRepairActionText));
        OnPropertyChanged(nameof(ZensavexRepairText));
        OnPropertyChanged(nameof(ShowStatusFootnote));
        OnPropertyChanged(nameof(StatusFootnote));
        OnPropertyChanged(nameof(ContinueSummaryNames));
        OnPropertyChanged(nameof(HasContinueSummary));
        OnPropertyChanged(nameof(ContinueSummaryCli));
        OnPropertyChanged(nameof(HasContinueSummaryCli));
        OnPropertyChanged(nameof(PrimaryText));
        OnPropertyChanged(nameof(DefaultCardTitle));
        OnPropertyChanged(nameof(DefaultCardText));
        OnPropertyChanged(nameof(DefaultCardVersion));
        OnPropertyChanged(nameof(DefaultCardInstalled));
        OnPropertyChanged(nameof(DefaultCardUnknown));
        OnPropertyChanged(nameof(DefaultCardName));
    }

    // What the first-run summary and the Continue confirm both read: every ticked line whose
    // decision is installable — other line kinds are states, never approvals.
    private IEnumerable<OnboardingAgentRowViewModel> PendingApprovals() => StatusLines
        .Where(r => r.LineKind == OnboardingStatusLineKind.Tick && r.IsTicked
            && r.State.StatusDecision?.Verdict == StatusInstallability.Installable);

    // The one terminal command a person can run in place of the in-app link: literal, never
    // localised or shortened. Windows relinks in-app and copies nothing.
    private string? ManualLinkCommand()
    {
        if (IsWindows || _cli?.CliBinaryPath is not { Length: > 0 } binary)
        {
            return null;
        }
        return "sudo ln -sf \"" + binary + "\" /usr/local/bin/zensavex";
    }

    private void OnRowChanged(OnboardingAgentRowViewModel row, string property)
    {
        // A toggled or chosen row is the new state: the stale save error from an earlier attempt
        // must not keep the changed screen marked as failed.
        SaveError = null;
        RefreshLayout();
    }

    private void OnRunnerChanged()
    {
        // Only a kind whose progress moved past the activation baseline becomes this screen's
        // line to paint.
        foreach (var kind in AgentCheckRecord.Kinds)
        {
            var now = (_runner.ProgressFor(kind), _runner.IsInFlight(kind));
            // A kind with no baseline entry counts as changed too. Once a kind is added to `_live`
            // it stays there until the next activation clears the set.
            if (!_runnerAtActivation.TryGetValue(kind, out var atActivation) || (atActivation.Progress, atActivation.InFlight) != now)
            {
                _live.Add(kind);
            }
        }
        // While a read is in flight the rows are about to be rebuilt by `Apply`, which ends in
        // `RefreshLayout` and picks up `_live` then. Refreshing here would paint lines over rows
        // from the older read.
        if (!IsChecking)
        {
            RefreshLayout();
        }
    }

    [RelayCommand]
    private void MakeDefault(OnboardingAgentRowViewModel? row)
    {
        // A pick during a read would be undone: `Apply` keeps only picks flagged before it
        // snapshots the default. A not-installed row cannot become the default either.
        if (row is null || row.IsNotInstalled || IsChecking)
        {
            return;
        }
        // This flag is never reset on this screen, so every later read honours the person's most
        // recent pick for as long as that pick stays eligible.
        _userPickedDefault = true;
        SetDefault(row.Kind);
        // Picking a row is picking that agent: the pick and the offer are one choice.
        row.SetOffered(true);
        // Choosing the stored choice's row settles its repair line.
        if (ReferenceEquals(StoredChoiceRow, row))
        {
            StoredChoiceRow = null;
        }
        RefreshLayout();
    }

    private bool CanContinue() => !IsChecking && !IsSaving && LoadError is null && DefaultKind is not null;

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync()
    {
        // This re-checks the default even though `CanContinue` already requires it, because the
        // value is captured here for both the diff and the result.
        if (DefaultKind is not { } chosen)
        {
            return;
        }
        var states = _rows.Select(r => r.State).ToList();
        var edits = _rows.Select(r => r.Edit).ToList();
        // The commit: the settings diff plus one per-kind status decision per monitorable agent,
        // handed to the runner as one request.
        var diff = OnboardingAgentsPlan.SettingsDiff(states, edits, _storedKindRaw, chosen);
        // The diff and the decisions are built from the same rows and edits captured above, so a
        // toggle made during the save cannot split them.
        var decisions = OnboardingAgentsPlan.StatusDecisions(states, edits, chosen);
        var request = new AgentStatusSetupRequest(diff, decisions);
        // Setting `IsSaving` disables Continue through `CanContinue`, which prevents a second
        // start while the first one is awaited.
        IsSaving = true;
        SaveError = null;
        try
        {
            await _runner.StartAsync(request);
        }
        catch (Exception e)
        {
            SaveError = "Couldn't save your choices: " + e.Message;
            // On failure the screen stays open with the error. `Complete` runs only after
            // `StartAsync` returns normally.
            return;
        }
        finally
        {
            IsSaving = false;
        }
        Complete(IsSetupMode
            ? new OnboardingScreenResult.AgentChosen(chosen)
            : new OnboardingScreenResult.Saved());
    }

    [RelayCommand]
    private void SkipSetup()
    {
        if (IsSetupMode)
        {
            Complete(new OnboardingScreenResult.Skipped());
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        if (IsStandalone)
        {
            Complete(new OnboardingScreenResult.Cancelled());
        }
    }

    // Cancel's wizard sibling: in first-run setup a person who steps away finishes later;
    // anywhere else it is a cancel.
    [RelayCommand]
    private void FinishLater()
    {
        Complete(IsSetupMode ? new OnboardingScreenResult.FinishLater() : new OnboardingScreenResult.Cancelled());
    }

    [RelayCommand]
    private async Task RetryStatusAsync(OnboardingAgentRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        // The retry's whole life is this screen's: a settled state of its own either way.
        _live.Add(row.Kind);
        var retry = _runner.RetryAsync(row.Kind);
        // The row turns BACK to working the moment the person asks again, even when the runner
        // is going to settle this instant.
        RefreshLayout();
        try
        {
            await retry;
        }
        catch (Exception)
        {
        }
        // The retry may have repaired the CLI, so the line's own facts are read again.
        _cli = ReadCliStatus() ?? _cli;
        RefreshLayout();
    }

    [RelayCommand]
    private async Task UseThisAppsZensavexAsync()
    {
        // Ignored while a repair is already running (a second click while the authorisation prompt
        // is up) — repairing twice would raise two authorisation prompts.
        if (IsRepairingCli)
        {
            return;
        }
        IsRepairingCli = true;
        CliRepairMessage = null;
        try
        {
            using var scope = _scopes.CreateScope();
            var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
            // The plugins read `zensavex` from the PATH, and a stale copy FIRST on that PATH wins
            // silently — the repair makes the command point here and the status read after it
            // confirms that it worked.
            var (succeeded, error) = await ZensavexCliStep.RepairAsync(installer);
            // The status is re-read even after a failure, so the repair line reflects whatever
            // state the attempt left behind.
            _cli = installer.GetStatus();
            if (!succeeded)
            {
                CliRepairMessage = error ?? "Zensavex couldn't replace the zensavex command.";
            }
        }
        catch (Exception e)
        {
            CliRepairMessage = e.Message;
        }
        finally
        {
            IsRepairingCli = false;
            RefreshLayout();
        }
    }

    [RelayCommand]
    private async Task SignInAsync(OnboardingAgentRowViewModel? row)
    {
        if (row?.SignIn?.SignInCommand is not { } command)
        {
            return;
        }
        row.TerminalError = null;
        if (await RunInTerminalAsync(command))
        {
            // This flag counts as awaiting only once the terminal actually opened.
            // `OnWindowActivatedAsync` reads it to re-check sign-in when the person returns.
            row.AwaitingSignIn = true;
        }
        else
        {
            row.TerminalError = "Zensavex couldn't open the terminal. Run the agent's login command yourself, then check again.";
        }
    }

    [RelayCommand]
    private async Task InstallInTerminalAsync(OnboardingAgentRowViewModel? row)
    {
        if (row?.SelectedInstallOption is not { } option
            || AgentTerminalCommands.Install(row.Kind, option.Label, option.Text, IsWindows) is not { } command)
        {
            return;
        }
        row.TerminalError = null;
        if (await RunInTerminalAsync(command))
        {
            // Awaiting an install makes the next window activation run a full re-check, because a
            // new install can change rows, the default and the plugin state.
            row.AwaitingInstall = true;
        }
        else
        {
            row.TerminalError = "Zensavex couldn't open the terminal. Copy the command and run it yourself, then check again.";
        }
    }

    // A return from the terminal:
    //   1. An awaiting install is answered by a fresh full check.
    //   2. An awaiting sign-in is answered by re-checking only the rows still waiting on it, so the
    //      ordinary visit stays one check per row. A recheck that fails keeps the waiting message,
    //      and the next activation tries again.
    internal Task OnWindowActivatedAsync()
    {
        // A read already running will answer both awaiting installs and awaiting sign-ins, so a
        // second one is not started.
        if (IsChecking)
        {
            return Task.CompletedTask;
        }
        if (_rows.Any(r => r.AwaitingInstall))
        {
            return CheckTask = CheckAsync();
        }
        // Rows whose probe is still running are skipped, so returning to the window repeatedly
        // does not stack checks on the same row.
        var awaiting = _rows.Where(r => r.AwaitingSignIn && r.IsInstalled && !r.IsCheckingSignIn).ToList();
        // Sign-in rechecks reuse the current read's token. If that read was cancelled, for example
        // because the screen was left, nothing is rechecked until the next full read.
        if (awaiting.Count == 0 || _reads is not { IsCancellationRequested: false } reads)
        {
            return Task.CompletedTask;
        }
        return SignInTask = CheckSignInsAsync(awaiting, reads.Token);
    }

    [RelayCommand]
    private async Task CopyInstallCommandAsync(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || CopyText is not { } copy)
        {
            return;
        }
        try
        {
            await copy(text);
        }
        catch (Exception)
        {
            // A clipboard the platform will not service is not a reason to fail the window.
        }
    }

    [RelayCommand]
    private async Task OpenInstallDocsAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        try
        {
            using var scope = _scopes.CreateScope();
            var opener = scope.ServiceProvider.GetService<ZensavexFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenUrlAsync(url, default);
            }
        }
        catch (Exception)
        {
            // A page that will not open is not a reason to fail the window.
        }
    }

    private Task CheckSignInsAsync(IReadOnlyList<OnboardingAgentRowViewModel> rows, CancellationToken cancellationToken)
    {
        if (rows.Count == 0)
        {
            return Task.CompletedTask;
        }
        return Task.WhenAll(rows.Select(row => CheckSignInAsync(row, cancellationToken)));
    }

    // `_signInRounds` counts the checks per row: a result only paints when no newer check of
    // that row began behind it.
    private async Task CheckSignInAsync(OnboardingAgentRowViewModel row, CancellationToken cancellationToken)
    {
        if (row.Detection?.Check is not { } check)
        {
            return;
        }
        int round;
        lock (_signInRounds)
        {
            // The read and the increment sit under one lock with the comparison below, so
            // overlapping checks of the same kind each get a distinct round. The first check of a
            // kind gets round 1.
            round = _signInRounds[row.Kind] = _signInRounds.GetValueOrDefault(row.Kind) + 1;
        }
        row.IsCheckingSignIn = true;
        AgentSignInStatus status;
        try
        {
            status = await _signIn(check, cancellationToken);
        }
        catch (Exception)
        {
            // A failed check still ASKS: an indeterminate read never hides the sign-in offer.
            status = AgentSignInStatus.Unknown;
        }
        lock (_signInRounds)
        {
            // The round is compared before `IsCheckingSignIn` is cleared. A superseded check
            // therefore leaves the spinner to the newer one instead of switching it off early.
            if (_signInRounds.GetValueOrDefault(row.Kind) != round)
            {
                // A newer check of this row began behind this one: its own result paints.
                return;
            }
        }
        row.IsCheckingSignIn = false;
        // Cancellation is checked after the spinner clears, so a cancelled probe still stops
        // spinning but never overwrites `SignIn` with an answer the screen no longer wants.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        row.SignIn = status;
        if (status.IsSignedIn)
        {
            row.AwaitingSignIn = false;
        }
    }

    // The REAL read, run off the UI thread: a sign-in check may shell out or wait on a
    // credential backend. No probe registered is a plain Unknown.
    private async Task<AgentSignInStatus> ProbeSignInAsync(AgentCheckResult check, CancellationToken cancellationToken)
    {
        AgentSignInProbe? probe;
        using (var scope = _scopes.CreateScope())
        {
            probe = scope.ServiceProvider.GetService<AgentSignInProbe>();
        }
        // The scope is disposed before the probe runs, so the probe must not depend on scoped
        // services from it. It receives the scope factory to create its own.
        return probe is null
            ? AgentSignInStatus.Unknown
            : await Task.Run(() => probe.CheckAsync(check, _scopes, cancellationToken), cancellationToken);
    }

    private async Task<bool> RunInTerminalAsync(ExternalTerminalCommand command)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var launcher = scope.ServiceProvider.GetService<ZensavexTerminalLauncher>();
            if (launcher is null)
            {
                return false;
            }
            await launcher.RunAsync(command);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static string NameFor(string kind)
    {
        if (string.Equals(kind, "antigravity", StringComparison.Ordinal))
        {
            return "Antigravity";
        }
        return AgentInstallHints.ProductNameFor(kind);
    }

    /// <summary>
    /// Example: ["A"] gives "A", ["A", "B"] gives "A and B", and ["A", "B", "C"] gives "A, B and
    /// C".
    /// </summary>
    internal static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    // Whether the agent's status plugin is already in place; for Claude, in the target the
    // decision points at, or the default one when it names none.
    private static bool PluginPresent(AgentStatusDetection detection)
    {
        return detection.Check switch
        {
            { Kind: "claude", Claude: { } claude } => claude.Targets.FirstOrDefault(t =>
                    detection.Decision.Target?.ClaudeConfigDir is not { } dir
                        ? string.IsNullOrWhiteSpace(t.ConfigDir)
                        : AgentStatusTargets.SameDirectory(t.ConfigDir, dir))
                ?.Status.PluginInstalled
                ?? (detection.Decision.Target?.ClaudeConfigDir is null && claude.Plugin.PluginInstalled),
            { Kind: "codex", Codex: { } codex } => codex.Plugin.PluginInstalled,
            { Kind: "opencode", OpenCode: { } opencode } => opencode.Plugin.PluginInstalled,
            _ => false,
        };
    }
}
