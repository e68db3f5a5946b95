using Zensavex.Application.Services;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>The Agents page: where one agent's harness, status line, sign-in, and
/// repair live together. It owns no state of its own: it reads and writes the other
/// pages' view models, so the Claude Code page stays the whole Claude harness and
/// Status-Line integrations stays the whole status line.</summary>
public sealed partial class AgentsSettingsViewModel : ViewModelBase
{
    /// <summary>Shortest gap between two activation check rounds.</summary>
    internal static readonly TimeSpan ActivationThrottle = TimeSpan.FromSeconds(30);

    // Stands in for the CLI basis when its own read fails.
    static readonly CliInstallStatus UnknownCli = new(false, null, false, null, null, null);

    readonly IServiceScopeFactory _scopes;
    readonly bool _isWindows;
    readonly List<Task> _running = [];
    readonly Dictionary<string, AgentCheckResult> _lastResults = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _signInRounds = new(StringComparer.Ordinal);
    readonly object _applyGate = new();
    readonly List<AgentRowViewModel> _catalogRows;
    DateTime? _lastRoundUtc;
    bool _started;
    CancellationTokenSource _checks = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHeaderCheckAgain))]
    public partial bool IsHeaderChecking { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<AgentRowViewModel> MoreAgentRows { get; set; } = [];

    [ObservableProperty]
    public partial string HeaderText { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NavAccessibleName))]
    public partial bool NeedsAttention { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NavAccessibleName))]
    public partial string? AttentionReason { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> AttentionReasons { get; set; } = [];

    /// <summary>Clock used for the activation throttle. Overridable for tests.</summary>
    internal Func<DateTime> UtcNow { get; set; } = static () => DateTime.UtcNow;

    /// <summary>Locates a CLI on the caller's Agent path. Overridable for tests.</summary>
    internal Func<string, string?> LocateCli { get; set; } = AgentChecks.LocateOnAgentPath;

    public AgentsSettingsViewModel(WorkspacesSettingsViewModel workspaces, StatusIntegrationsSettingsViewModel status)
        : this(workspaces, status, OperatingSystem.IsWindows()) { }

    /// <summary>A test seam forces the Windows terminal-command form on any host.</summary>
    internal AgentsSettingsViewModel(WorkspacesSettingsViewModel workspaces, StatusIntegrationsSettingsViewModel status, bool isWindows)
    {
        Workspaces = workspaces;
        Status = status;
        _isWindows = isWindows;
        _scopes = status.ScopeFactory;
        // The status view model reports back to this page.
        status.Page = this;

        ClaudeRow = new AgentRowViewModel("claude", _scopes, isWindows,
            () => Workspaces.ClaudeHarnessEnabled, value => Workspaces.ClaudeHarnessEnabled = value,
            () => Workspaces.CanToggleClaude,
            () => RetryAsync("claude"),
            () => Run(Status.ClaudeCode.TurnOnCommand),
            () => Status.ClaudeCode.UpdatePluginCommand.ExecuteAsync(null),
            () => SignInAsync("claude"),
            () => InstallAsync("claude"));
        CodexRow = new AgentRowViewModel("codex", _scopes, isWindows,
            () => Workspaces.CodexHarnessEnabled, value => Workspaces.CodexHarnessEnabled = value,
            () => Workspaces.CanToggleCodex,
            () => RetryAsync("codex"),
            () => Run(Status.Codex.TurnOnCommand),
            () => Status.Codex.InstallPluginCommand.ExecuteAsync(null),
            () => SignInAsync("codex"),
            () => InstallAsync("codex"));
        OpenCodeRow = new AgentRowViewModel("opencode", _scopes, isWindows,
            () => Workspaces.OpenCodeHarnessEnabled, value => Workspaces.OpenCodeHarnessEnabled = value,
            () => Workspaces.CanToggleOpenCode,
            () => RetryAsync("opencode"),
            () => Run(Status.OpenCode.TurnOnCommand),
            () => Status.OpenCode.UpdatePluginCommand.ExecuteAsync(null),
            () => SignInAsync("opencode"),
            () => InstallAsync("opencode"));
        AntigravityRow = new AgentRowViewModel("antigravity", _scopes, isWindows,
            () => Workspaces.AntigravityHarnessEnabled, value => Workspaces.AntigravityHarnessEnabled = value,
            () => Workspaces.CanToggleAntigravity,
            () => RetryAsync("antigravity"),
            turnOn: () => Task.CompletedTask,
            update: () => Task.CompletedTask,
            signIn: null,
            install: () => InstallAsync("antigravity"));
        Rows = [ClaudeRow, CodexRow, OpenCodeRow, AntigravityRow];

        _catalogRows = [.. AiHarness.CatalogOptions.Select(option => NewCatalogRow(option.Kind, isWindows))];
        // Until Start runs, the catalog rows keep their catalog order.
        MoreAgentRows = _catalogRows;
        AllRows = [.. Rows, .. _catalogRows];

        // Can-execute reads _started and IsHeaderChecking, and UpdateHeader re-notifies it after
        // every change.
        CheckAgainCommand = new AsyncRelayCommand(CheckAgainAsync, () => _started && !IsHeaderChecking);

        // The count behind the accounts note tracks the profiles list; with no
        // custom profile the note is not the page's (the row's own description holds).
        Workspaces.PropertyChanged += OnWorkspacesChanged;
        Workspaces.ClaudeProfiles.CollectionChanged += (_, _) => UpdateAccountCount();

        // Status updates live in the status view model, so re-reading them when a
        // check or an apply changes its answer keeps each row's line current.
        Follow(Status.ClaudeCode, ClaudeRow,
            () => Status.ClaudeCode.HasStatus,
            () => Status.ClaudeCode.StatusUpdates,
            () => !Status.ClaudeCode.PluginInstalled && Status.ClaudeCode.CanToggleStatusUpdates);
        Follow(Status.Codex, CodexRow,
            () => Status.Codex.HasStatus,
            () => Status.Codex.StatusUpdates,
            () => !Status.Codex.PluginInstalled && Status.Codex.CanToggleStatusUpdates);
        Follow(Status.OpenCode, OpenCodeRow,
            () => Status.OpenCode.HasStatus,
            () => Status.OpenCode.StatusUpdates,
            () => !Status.OpenCode.PluginInstalled && Status.OpenCode.CanToggleStatusUpdates);

        // One CLI for every agent, so its repair belongs to the page rather than
        // any one harness's status view model.
        Status.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(StatusIntegrationsSettingsViewModel.ShowCliRepair))
            {
                UpdateAttention();
            }
        };
        foreach (var row in AllRows)
        {
            row.PropertyChanged += OnRowChanged;
        }
    }

    AgentRowViewModel NewCatalogRow(string kind, bool isWindows)
    {
        return new AgentRowViewModel(kind, _scopes, isWindows,
            () => Workspaces.IsCatalogHarnessEnabled(kind),
            value => Workspaces.SetCatalogHarnessEnabled(kind, value),
            () => Workspaces.CanToggleCatalogHarness(kind),
            () => RetryAsync(kind),
            turnOn: () => Task.CompletedTask,
            update: () => Task.CompletedTask,
            signIn: () => SignInAsync(kind),
            install: () => InstallAsync(kind))
        {
            StatusUpdates = AgentStatusUpdates.Terminal,
        };
    }

    public WorkspacesSettingsViewModel Workspaces { get; }
    public StatusIntegrationsSettingsViewModel Status { get; }

    public AgentRowViewModel ClaudeRow { get; }
    public AgentRowViewModel CodexRow { get; }
    public AgentRowViewModel OpenCodeRow { get; }
    public AgentRowViewModel AntigravityRow { get; }

    /// <summary>The four rows always in the page.</summary>
    public IReadOnlyList<AgentRowViewModel> Rows { get; }

    /// <summary>Whether the "More agents" section has anything to show.</summary>
    public bool HasMoreAgents => _catalogRows.Count > 0;

    /// <summary>Every row, for the nav item's Needs-you state.</summary>
    internal IReadOnlyList<AgentRowViewModel> AllRows { get; }

    /// <summary>Shows the header Check again once the page has started and while no
    /// check is running.</summary>
    public bool ShowHeaderCheckAgain => _started && !IsHeaderChecking;

    public string? NavAccessibleName => NeedsAttention && AttentionReason is { } reason ? $"Agents. Needs you: {reason}" : "Agents";

    /// <summary>Re-checks the CLI and every agent. Disabled until the page has started
    /// and while a check runs.</summary>
    public IAsyncRelayCommand CheckAgainCommand { get; }

    /// <summary>Completes once every round started so far has finished applying.</summary>
    public Task Checks
    {
        get
        {
            // The list is copied under the lock because rounds can be added while a caller is
            // waiting on Checks.
            lock (_running)
            {
                return Task.WhenAll(_running.ToArray());
            }
        }
    }

    /// <summary>Loads the workspaces settings this page reads and writes, then starts
    /// the rounds.</summary>
    public async Task LoadAsync()
    {
        await Workspaces.LoadAsync();
        ErrorMessage = Workspaces.ErrorMessage;
        // Start runs even when loading reported an error, so the rows still get their checks.
        Start();
    }

    /// <summary>Starts the round that shows the stored records and runs the live checks,
    /// once.</summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }
        _started = true;
        foreach (var row in Rows)
        {
            // Stored records are shown before the live round starts, so the page is not blank
            // while it runs.
            row.ShowLastKnown(Workspaces.LastChecks.GetValueOrDefault(row.Kind), LastKnownUpdates(row.Kind));
        }
        // More agents lists installed harnesses before available ones.
        var installed = Workspaces.Installed;
        // OrderBy is stable, so the catalog order is kept within the installed group and within
        // the available group.
        MoreAgentRows = [.. _catalogRows.OrderBy(row => installed.StateOf(row.Kind) == AgentInstallState.Installed ? 0 : 1)];
        UpdateAccountCount();
        // The first round reuses the startup PATH probe rather than re-walking the shell.
        _ = StartRound(recheckShell: false, AllRows);
    }

    /// <summary>Re-checks on window activation: any row waiting on an external action
    /// at once; otherwise the whole page once per throttle window.</summary>
    public Task RecheckOnActivatedAsync()
    {
        if (_started)
        {
            // Started before the early returns so the chrome refreshes on every activation,
            // throttled or not.
            Workspaces.RefreshChromeAsync();
        }
        if (!_started)
        {
            return Task.CompletedTask;
        }

        // Rows waiting on an install get a full round; rows waiting on a sign-in
        // re-run only their sign-in check.
        List<AgentRowViewModel> installing = [.. AllRows.Where(row => row.AwaitingInstall && row.CheckState != AgentCheckState.Checking)];
        // A row awaiting both an install and a sign-in goes only to the full round, which runs its
        // sign-in check anyway. Rows already checking are skipped because their running round
        // covers them.
        List<AgentRowViewModel> signingIn = [.. AllRows.Where(row => row.AwaitingSignIn && !installing.Contains(row) && row.CheckState != AgentCheckState.Checking)];
        if (installing.Count > 0 || signingIn.Count > 0)
        {
            var awaits = signingIn.Select(RecheckSignInAsync).ToList();
            if (installing.Count > 0)
            {
                awaits.Add(StartRound(recheckShell: true, installing));
            }
            return Task.WhenAll(awaits);
        }

        // Any round, including a single-row retry, resets the throttle clock. For example, with a
        // round at 10:00:00, an activation at 10:00:20 does nothing and one at 10:00:31 re-checks
        // every row.
        if (IsHeaderChecking || _lastRoundUtc is { } last && UtcNow() - last < ActivationThrottle)
        {
            return Task.CompletedTask;
        }
        return StartRound(recheckShell: true, AllRows);
    }

    /// <summary>Stops applying: pending results are dropped and every row stays Not
    /// checked, matching the abandoned-check contract. Called when the
    /// drawer closes.</summary>
    public void Dismiss() => _checks.Cancel();

    Task CheckAgainAsync() => StartRound(recheckShell: true, AllRows);

    Task RetryAsync(string kind) => StartRound(recheckShell: true, [Row(kind)]);

    /// <summary>
    /// First throws when no row has this kind.
    /// </summary>
    AgentRowViewModel Row(string kind) => AllRows.First(row => row.Kind == kind);

    Task StartRound(bool recheckShell, IReadOnlyList<AgentRowViewModel> candidates)
    {
        // Nothing here replaces the token source, so once Dismiss has run, every later round
        // returns at once without touching any row.
        if (_checks.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        List<AgentRowViewModel> rows;
        lock (_applyGate)
        {
            // Rows are picked and marked Checking under the gate, so two overlapping rounds can
            // never both begin the same row.
            rows = [.. candidates.Where(row => row.CheckState != AgentCheckState.Checking)];
            if (rows.Count == 0)
            {
                return Task.CompletedTask;
            }
            foreach (var row in rows)
            {
                row.BeginCheck();
            }
            _lastRoundUtc = UtcNow();
            UpdateHeader();
        }
        // The round runs outside the gate because it awaits. Its own applies take the gate again
        // one row at a time.
        var round = RunRoundAsync(rows, recheckShell, _checks.Token);
        // Prune finished rounds under the lock, so the list stops growing between
        // Settings visits.
        lock (_running)
        {
            // Only finished rounds are pruned, so Checks still covers every round in flight.
            _running.RemoveAll(task => task.IsCompleted);
            _running.Add(round);
        }
        return round;
    }

    async Task RunRoundAsync(List<AgentRowViewModel> rows, bool recheckShell, CancellationToken cancellationToken)
    {
        // Each row's action generation and stored record are captured at the round's
        // start, so an action that finished in between fails the apply and its fresh
        // record survives.
        var started = rows.ToDictionary(
            row => row.Kind,
            row => (generation: GenerationOf(row.Kind), record: row.LastKnown));

        (CliInstallStatus? cli, InstalledHarnesses presence) basis;
        try
        {
            // The CLI and PATH reads run off the calling thread. A cancellation here puts every
            // row in the round back through CancelCheck and recomputes the header, so no row is
            // left showing Checking.
            basis = await Task.Run(() => ReadBasisAsync(recheckShell), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rows in a cancelled round go back to their prior state rather than staying Checking.
            lock (_applyGate)
            {
                foreach (var row in rows)
                {
                    row.CancelCheck();
                }
                UpdateHeader();
            }
            return;
        }

        // The shared CLI status is applied only when it was read. A failed read leaves the
        // previous CLI state in place.
        if (basis.cli is { } cli)
        {
            lock (_applyGate)
            {
                Status.ApplyCliStatus(cli);
            }
        }

        // A failed CLI read still lets every row check, against a basis that reports nothing
        // installed or known.
        await Task.WhenAll(rows.Select(row =>
            CheckRowAsync(row, basis.cli ?? UnknownCli, basis.presence,
                started[row.Kind].record, started[row.Kind].generation, cancellationToken)));
    }

    // The CLI status and the harness presence, read once before the row checks.
    async Task<(CliInstallStatus? cli, InstalledHarnesses presence)> ReadBasisAsync(bool recheckShell)
    {
        using var scope = _scopes.CreateScope();
        CliInstallStatus? cli;
        try
        {
            // Any failure from the installer becomes null, so one bad CLI read cannot abort the
            // whole round.
            cli = scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();
        }
        catch (Exception)
        {
            cli = null;
        }
        // A recheck re-walks the shell's PATH, so a CLI installed since the app
        // launched is detected without a restart.
        var presence = scope.ServiceProvider.GetService<AgentCliPresence>() is { } probe
            ? recheckShell ? await probe.RecheckAsync() : probe.Probe()
            : InstalledHarnesses.Unknown;
        return (cli, presence);
    }

    async Task CheckRowAsync(AgentRowViewModel row, CliInstallStatus cli, InstalledHarnesses presence,
        AgentCheckRecord? stored, int generation, CancellationToken cancellationToken)
    {
        AgentCheckResult result;
        try
        {
            result = await Task.Run(() => AgentChecks.RunAsync(row.Kind, _scopes, cli, presence, stored, UtcNow, LocateCli, cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            lock (_applyGate)
            {
                row.CancelCheck();
                UpdateHeader();
            }
            return;
        }

        lock (_applyGate)
        {
            // The latest result is kept per kind so an activation can re-run just the sign-in
            // check without a full round.
            _lastResults[row.Kind] = result;
            Apply(row, result, generation);
            UpdateHeader();
        }
        await CheckSignInAsync(row, result, cancellationToken);
    }

    // Agents with not-signed-in copy have one only when this CLI can tell.
    // A result applies only while the round that asked it is the row's
    // latest, so a slow sign-in check cannot stamp a verdict onto a row the next
    // round already settled.
    async Task CheckSignInAsync(AgentRowViewModel row, AgentCheckResult result, CancellationToken cancellationToken)
    {
        // A sign-in is only asked of installed agents. For other agents the row's current sign-in
        // value is left as it was.
        if (result.Install != AgentInstallState.Installed)
        {
            return;
        }
        AgentSignInProbe? probe;
        using (var scope = _scopes.CreateScope())
        {
            // The scope ends right after resolving. Only the probe instance is used afterwards.
            probe = scope.ServiceProvider.GetService<AgentSignInProbe>();
        }
        if (probe is null || !probe.Reads(row.Kind))
        {
            return;
        }
        int round;
        lock (_applyGate)
        {
            // Each sign-in check takes the next number for its kind. For example, if a check
            // numbered 3 is still running when check 4 starts, check 3's answer fails the test
            // below and is dropped.
            round = _signInRounds[row.Kind] = _signInRounds.GetValueOrDefault(row.Kind) + 1;
        }
        AgentSignInStatus status;
        try
        {
            status = await Task.Run(() => probe.CheckAsync(result, _scopes, cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check leaves the row's previous sign-in answer untouched.
            return;
        }
        lock (_applyGate)
        {
            // The answer is also dropped if the row stopped being Installed while the probe ran,
            // so no sign-in verdict shows on a missing agent.
            if (_signInRounds.GetValueOrDefault(row.Kind) != round || row.Install != AgentInstallState.Installed)
            {
                return;
            }
            row.SignIn = status;
            if (status.IsSignedIn)
            {
                // AwaitingSignIn is cleared only by a signed-in answer. A not-signed-in answer
                // keeps the row waiting, so the next activation checks it again.
                row.AwaitingSignIn = false;
            }
        }
    }

    // Re-runs only the sign-in check, against the row's last check result.
    Task RecheckSignInAsync(AgentRowViewModel row)
    {
        AgentCheckResult? result;
        lock (_applyGate)
        {
            result = _lastResults.GetValueOrDefault(row.Kind);
        }
        // Before a row's first result there is nothing to check against, and after Dismiss nothing
        // is started.
        return result is not null && !_checks.IsCancellationRequested ? CheckSignInAsync(row, result, _checks.Token) : Task.CompletedTask;
    }

    async Task SignInAsync(string kind)
    {
        var row = Row(kind);
        // There is no command until a sign-in check has produced one, so the button does nothing
        // before that.
        if (row.SignIn?.SignInCommand is not { } command)
        {
            return;
        }
        row.TerminalError = null;
        // The row is marked as waiting only when the terminal actually opened. Activation then
        // re-checks it without waiting for the throttle.
        if (await RunInTerminalAsync(command))
        {
            row.AwaitingSignIn = true;
        }
        else
        {
            row.TerminalError = "Zensavex couldn't open the terminal. Run the agent's login command yourself, then check again.";
        }
    }

    async Task InstallAsync(string kind)
    {
        var row = Row(kind);
        if (row.SelectedInstallOption is not { } option
            || AgentTerminalCommands.Install(kind, option.Label, option.Text, _isWindows) is not { } command)
        {
            return;
        }
        row.TerminalError = null;
        if (await RunInTerminalAsync(command))
        {
            row.AwaitingInstall = true;
        }
        else
        {
            row.TerminalError = "Zensavex couldn't open the terminal. Copy the command and run it yourself, then check again.";
        }
    }

    /// <summary>Returns true when Zensavex opened the terminal.</summary>
    async Task<bool> RunInTerminalAsync(ExternalTerminalCommand command)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var launcher = scope.ServiceProvider.GetService<ITerminalLauncher>();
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

    void Apply(AgentRowViewModel row, AgentCheckResult result, int generation)
    {
        AgentStatusUpdates? status = null;
        // A result reaches the status view model only if no status action ran since the round
        // began (the generation is unchanged) and none is saving now. Otherwise the action's
        // fresher answer stands. The row still takes the result at the end either way.
        var current = GenerationOf(row.Kind) == generation && !IsActing(row.Kind);
        if (result.Succeeded)
        {
            switch (row.Kind)
            {
                case "claude" when result.Claude is { } claude:
                    if (current)
                    {
                        Status.ClaudeCode.ApplyCheckedStatus(claude);
                    }
                    status = Status.ClaudeCode.HasStatus ? Status.ClaudeCode.StatusUpdates : null;
                    break;
                case "codex" when result.Codex is { } codex:
                    if (current)
                    {
                        Status.Codex.ApplyCheckedStatus(codex.Plugin, codex.StatusConfirmed);
                    }
                    status = Status.Codex.HasStatus ? Status.Codex.StatusUpdates : null;
                    break;
                case "opencode" when result.OpenCode is { } openCode:
                    if (current)
                    {
                        Status.OpenCode.ApplyCheckedStatus(openCode.Plugin);
                    }
                    status = Status.OpenCode.HasStatus ? Status.OpenCode.StatusUpdates : null;
                    break;
                // Antigravity and catalog rows never touch a status view model. Their status stays
                // null, or Terminal for catalog rows.
                case "antigravity" when result.Antigravity is not null:
                    Workspaces.FollowAntigravityInstall(result.Install);
                    break;
                default:
                    // A catalog row follows its install state like antigravity's; its
                    // status is "Terminal" regardless.
                    if (AiHarness.IsCatalogKind(row.Kind))
                    {
                        Workspaces.FollowCatalogInstall(row.Kind, result.Install);
                        status = AgentStatusUpdates.Terminal;
                    }
                    break;
            }
        }

        // The row always takes the result, even when the status view model was not updated.
        row.ApplyResult(result, status, true);
    }

    /// <summary>
    /// An unknown kind throws here, and Row throws on a kind absent from AllRows, so each kind must
    /// appear in both.
    /// </summary>
    int GenerationOf(string kind) => kind switch
    {
        "claude" => Status.ClaudeCode.ActionGeneration,
        "codex" => Status.Codex.ActionGeneration,
        "opencode" => Status.OpenCode.ActionGeneration,
        "antigravity" => 0,
        // Catalog rows have no status-setup actions to race.
        _ when AiHarness.IsCatalogKind(kind) => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an agent Settings checks."),
    };

    bool IsActing(string kind) => kind switch
    {
        "claude" => Status.ClaudeCode.ActionState.IsSaving,
        "codex" => Status.Codex.ActionState.IsSaving,
        "opencode" => Status.OpenCode.ActionState.IsSaving,
        "antigravity" => false, // it draws no status line
        _ when AiHarness.IsCatalogKind(kind) => false,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an agent Settings checks."),
    };

    // Unknown while there is no stored record for the kind or it does not say
    // whether the plugin is installed, and Unconfirmed while Codex could not
    // confirm a status-capable build.
    AgentStatusUpdates LastKnownUpdates(string kind)
    {
        if (Workspaces.LastChecks.GetValueOrDefault(kind) is { PluginInstalled: { } installed } record)
        {
            /// <summary>
            /// The arms are tried in order, so an outdated plugin shows Outdated even for Codex
            /// when its build is unconfirmed.
            /// </summary>
            return installed switch
            {
                false => AgentStatusUpdates.Off,
                true when record.PluginOutdated => AgentStatusUpdates.Outdated,
                _ when kind == "codex" && !Workspaces.CodexStatusConfirmed => AgentStatusUpdates.Unconfirmed,
                _ => AgentStatusUpdates.On,
            };
        }
        return AgentStatusUpdates.Unknown;
    }

    void Follow(
        System.ComponentModel.INotifyPropertyChanged plugin,
        AgentRowViewModel row,
        Func<bool> hasStatus,
        Func<AgentStatusUpdates> updates,
        Func<bool> canTurnOn)
    {
        plugin.PropertyChanged += (_, _) =>
        {
            // CanTurnOn is re-read on every change. StatusUpdates is kept as it was until the
            // plugin reports a status.
            row.CanTurnOn = canTurnOn();
            if (hasStatus())
            {
                row.StatusUpdates = updates();
            }
        };
    }

    void OnWorkspacesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        switch (change.PropertyName)
        {
            // Each of these may change which rows are offered. Which ones that is
            // is AgentRowViewModel.IsOffered's definition, so every row re-reads it.
            case nameof(WorkspacesSettingsViewModel.ClaudeHarnessEnabled):
            case nameof(WorkspacesSettingsViewModel.CustomHarnessEnabled):
            case nameof(WorkspacesSettingsViewModel.CodexHarnessEnabled):
            case nameof(WorkspacesSettingsViewModel.OpenCodeHarnessEnabled):
            case nameof(WorkspacesSettingsViewModel.AntigravityHarnessEnabled):
            case nameof(WorkspacesSettingsViewModel.CatalogHarnessEnabled):
                foreach (var row in AllRows)
                {
                    row.NotifyOfferChanged();
                }
                // Attention counts only offered rows, so it follows the offer.
                UpdateAttention();
                break;
            case nameof(WorkspacesSettingsViewModel.HasCreatedProfiles):
                UpdateAccountCount();
                break;
        }
    }

    void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        if (change.PropertyName is nameof(AgentRowViewModel.NeedsAttention) or nameof(AgentRowViewModel.StatusUpdates))
        {
            UpdateAttention();
        }
    }

    void UpdateAccountCount()
    {
        // The count stays 0 until custom profiles exist, which leaves the row's own description in
        // place.
        ClaudeRow.AccountCount = Workspaces.HasCreatedProfiles ? Workspaces.ClaudeProfiles.Count : 0;
    }

    void UpdateHeader()
    {
        var checking = Rows.Where(row => row.CheckState == AgentCheckState.Checking).ToList();
        var failed = Rows.Where(row => row.CheckState == AgentCheckState.Failed).ToList();
        // Only the four fixed rows feed the header. For example, on a first start with no stored
        // records and all four checking, it reads "Checking 4 agents…". If a stored record exists
        // or only some rows are checking, the names are listed instead.
        HeaderText = checking.Count switch
        {
            > 0 when checking.Count != Rows.Count || Rows.Any(row => row.LastKnown is not null)
                => $"Checking {JoinNames(checking)}…",
            > 0 => $"Checking {Rows.Count} agents…",
            _ when failed.Count > 0 => $"{JoinNames(failed)} not checked",
            _ when Rows.Any(row => row.CheckState == AgentCheckState.Checked) => "Checked just now",
            _ => string.Empty,
        };
        // Setting this also refreshes ShowHeaderCheckAgain. The command's can-execute reads the
        // same flag, so it is re-queried on the next line.
        IsHeaderChecking = checking.Count > 0;
        CheckAgainCommand.NotifyCanExecuteChanged();
    }

    void UpdateAttention()
    {
        // Missing agents and other agents needing attention are reported separately. The CLI
        // repair reason counts only if some offered row's status line is Outdated, Unconfirmed or
        // Unknown.
        IReadOnlyList<string> reasons = SettingsNavAttention.AgentReasons(
            AllRows.Where(row => row.NeedsAttention && row.IsMissing).Select(row => row.DisplayName).ToList(),
            AllRows.Where(row => row.NeedsAttention && !row.IsMissing).Select(row => row.DisplayName).ToList(),
            Status.ShowCliRepair && AllRows.Any(row => row.IsOffered && row.StatusUpdates is
                AgentStatusUpdates.Outdated or AgentStatusUpdates.Unconfirmed or AgentStatusUpdates.Unknown));
        AttentionReasons = reasons;
        AttentionReason = reasons.Count > 0 ? string.Join("; ", reasons) : null;
        NeedsAttention = reasons.Count > 0;
    }

    /// <summary>
    /// With three rows named A, B and C, this gives "A, B and C". With two rows it gives "A and B".
    /// </summary>
    static string JoinNames(IReadOnlyList<AgentRowViewModel> rows) => rows.Count switch
    {
        0 => string.Empty,
        1 => rows[0].DisplayName,
        _ => $"{string.Join(", ", rows.Take(rows.Count - 1).Select(row => row.DisplayName))} and {rows[^1].DisplayName}",
    };

    /// <summary>
    /// The command is fired without waiting, so the returned task completes immediately.
    /// </summary>
    static Task Run(IRelayCommand command)
    {
        command.Execute(null);
        return Task.CompletedTask;
    }
}
