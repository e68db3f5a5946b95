using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Settings pane for the zensavex-status Claude Code plugin: status, install, update,
/// uninstall, statusline setup, and CLI install.
/// </summary>
public partial class ClaudeCodePluginSettingsViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// True while <see cref="SyncSwitches"/> writes the switches, so the change
    /// handlers don't read that as the user flipping them.
    /// </summary>
    private bool _syncingSwitches;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanUninstallPlugin),
        nameof(CanUpdatePlugin), nameof(StatusUpdates), nameof(CanToggleStatusUpdates),
        nameof(StatusUpdatesNote))]
    private bool pluginInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanUpdatePlugin),
        nameof(CanToggleStatusUpdates), nameof(StatusUpdatesNote))]
    private bool claudeCliFound;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private string? installedPluginVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin), nameof(PluginVersionText), nameof(StatusUpdates))]
    private bool pluginUpdateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private string shippedPluginVersion = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PluginVersionText), nameof(CanToggleStatusUpdates),
        nameof(StatusUpdatesNote))]
    private PluginMarketplaceOrigin pluginOrigin = PluginMarketplaceOrigin.Missing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin), nameof(PluginVersionText), nameof(StatusUpdates))]
    private bool profilePluginUpdateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanToggleStatusUpdates),
        nameof(StatusUpdatesNote), nameof(CanToggleUsageInPanel), nameof(UsageInPanelNote))]
    private bool zensavexCliOnPath;

    [ObservableProperty]
    private bool canInstallCli;

    [ObservableProperty]
    private string? pluginStatusMessage;

    [ObservableProperty]
    private string? cliStatusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEnableStatusline), nameof(CanToggleUsageInPanel), nameof(UsageInPanelNote))]
    private StatuslineConfigStatus statuslineStatus = StatuslineConfigStatus.Missing;

    [ObservableProperty]
    private string? statuslineStatusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates), nameof(CanToggleUsageInPanel),
        nameof(StatusUpdatesNote), nameof(UsageInPanelNote))]
    private bool hasStatus;

    [ObservableProperty]
    private bool statusUpdatesOn;

    [ObservableProperty]
    private bool usageInPanelOn;

    /// <summary>
    /// The settings form's commit coordinator, set by the view.
    /// </summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>Bumped at the start and at the end of every settings action.</summary>
    internal int ActionGeneration { get; private set; }

    /// <summary>Shown while a coalesced switch waits out the same change's own run.</summary>
    internal const string AlreadyInstallingMessage = "Zensavex is already installing this plugin…";

    internal const string WaitingForInstallMessage = "Waiting for the install to finish…";

    /// <summary>Save state and errors of the switches, surfaced in one place below them.</summary>
    public SettingsSaveState ActionState { get; } = new();

    public bool CanEnableStatusline => StatuslineStatus == StatuslineConfigStatus.Missing;
    /// <summary>
    /// Installing needs both CLIs, because the plugin calls the zensavex CLI.
    /// </summary>
    public bool CanInstallPlugin => ClaudeCliFound && ZensavexCliOnPath && !PluginInstalled;
    public bool CanUninstallPlugin => PluginInstalled;
    /// <summary>
    /// An outdated copy in another profile allows an update even when the first profile's plugin is
    /// not installed. Both cases still need the claude CLI.
    /// </summary>
    public bool CanUpdatePlugin => ClaudeCliFound &&
        ((PluginInstalled && PluginUpdateAvailable) || ProfilePluginUpdateAvailable);

    /// <summary>
    /// Off when the plugin isn't installed; Outdated when it or a profile's copy
    /// needs an update; otherwise On.
    /// </summary>
    public AgentStatusUpdates StatusUpdates => PluginInstalled
        ? (PluginUpdateAvailable || ProfilePluginUpdateAvailable ? AgentStatusUpdates.Outdated : AgentStatusUpdates.On)
        : AgentStatusUpdates.Off;

    /// <summary>
    /// A plugin that is not installed can be switched on only when it is installable. It also must
    /// not come from another marketplace named 'zensavex', because installing would collide with that
    /// marketplace.
    /// </summary>
    public bool CanToggleStatusUpdates => HasStatus && !ActionState.IsSaving &&
        (PluginInstalled || (CanInstallPlugin && PluginOrigin != PluginMarketplaceOrigin.Unknown));

    public string? StatusUpdatesNote
    {
        get
        {
            if (!HasStatus)
            {
                return null;
            }

            // When another marketplace named 'zensavex' is present, the note shows the removal
            // instruction from PluginStatusMessage, whether or not the plugin is installed.
            if (PluginOrigin == PluginMarketplaceOrigin.Unknown)
            {
                return PluginStatusMessage;
            }

            if (!PluginInstalled)
            {
                if (!ClaudeCliFound)
                {
                    return "Claude Code (the claude CLI) wasn't found.";
                }

                if (!ZensavexCliOnPath)
                {
                    return "Needs the zensavex CLI on your PATH first.";
                }

                return null;
            }

            // The label already shows the status; only the updatable states need a note beneath.
            return PluginOrigin == PluginMarketplaceOrigin.GitHub || CanUpdatePlugin
                ? PluginVersionText
                : null;
        }
    }

    /// <summary>
    /// The switch can be flipped when Zensavex's status line is enabled, or when none is
    /// set and the zensavex CLI is on PATH.
    /// </summary>
    public bool CanToggleUsageInPanel =>
        HasStatus && !ActionState.IsSaving &&
        (StatuslineStatus == StatuslineConfigStatus.Enabled ||
         StatuslineStatus == StatuslineConfigStatus.Missing && ZensavexCliOnPath);

    public string? UsageInPanelNote => !HasStatus ? null
        : StatuslineStatus == StatuslineConfigStatus.OtherAgentOwns
            ? "Claude Code already has its own status line, so Zensavex leaves it alone. To show usage here too, have it send its input to 'zensavex statusline' (e.g. tee >(zensavex statusline >/dev/null))."
        : StatuslineStatus == StatuslineConfigStatus.Missing && !ZensavexCliOnPath
            ? "Needs the zensavex CLI on your PATH first."
        : null;

    /// <summary>Version line shown beside the switch: the installed version and any pending update.</summary>
    public string PluginVersionText
    {
        get
        {
            if (InstalledPluginVersion is null)
            {
                return "";
            }

            if (PluginOrigin == PluginMarketplaceOrigin.GitHub)
            {
                return $"Installed: v{InstalledPluginVersion}, from the old GitHub copy. Update to switch to the copy bundled with Zensavex.";
            }

            if (PluginUpdateAvailable)
            {
                // Update replaces the marketplace copy, the version Claude Code runs.
                return $"Installed: v{InstalledPluginVersion}. Update available: v{ShippedPluginVersion}.";
            }

            // This branch is reached only when the marketplace copy is current, so any pending
            // update applies to another profile's copy.
            return ProfilePluginUpdateAvailable
                ? $"Installed: v{InstalledPluginVersion} (up to date). A Claude profile's copy needs an update."
                : $"Installed: v{InstalledPluginVersion} (up to date).";
        }
    }

    /// <summary>Set by the window host; null when this is the preferences form.</summary>
    public Action? RequestClose { get; set; }

    public ClaudeCodePluginSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // CanToggleStatusUpdates and CanToggleUsageInPanel read ActionState.IsSaving, which is not
        // an observable property of this class. Forwarding that one change keeps both switches
        // disabled while an action runs.
        ActionState.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName != nameof(SettingsSaveState.IsSaving))
            {
                return;
            }

            OnPropertyChanged(nameof(CanToggleStatusUpdates));
            OnPropertyChanged(nameof(CanToggleUsageInPanel));
        };
    }

    [RelayCommand]
    public Task LoadAsync() => LoadCoreAsync(null);

    internal Task LoadWithSharedCliStatusAsync(CliInstallStatus status) => LoadCoreAsync(status);

    private Task LoadCoreAsync(CliInstallStatus? sharedCliStatus) => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        // RefreshProfilesAsync sets ProfilePluginUpdateAvailable before ApplyStatus runs, so
        // StatusUpdates and CanUpdatePlugin see both flags when they are next read.
        var status = await RefreshProfilesAsync(scope.ServiceProvider, plugin);
        ApplyStatus(status);

        // A status passed in by the caller is used as is, so the CLI is not read twice when it was
        // already read elsewhere.
        var cliStatus = sharedCliStatus ?? scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();
        RefreshCliStatus(cliStatus);

        var statuslineStatus = await plugin.GetStatuslineStatusAsync();
        RefreshStatuslineStatus(statuslineStatus);
    });

    internal void ApplyCheckedStatus(Services.ClaudeAgentCheck check)
    {
        // This is set before ApplyStatus, so the Outdated state and the version text are computed
        // with the profile flag already current.
        ProfilePluginUpdateAvailable = check.ProfileCopyOutdated;
        ApplyStatus(check.Plugin);
        RefreshStatuslineStatus(check.Statusline);
    }

    /// <summary>
    /// Turns the status-updates switch on when the plugin isn't installed and can be.
    /// </summary>
    [RelayCommand]
    private void TurnOn()
    {
        // The switch is only ever turned on from here, never off. Setting it runs the same install
        // as a user flip, through OnStatusUpdatesOnChanged.
        if (!PluginInstalled && CanToggleStatusUpdates)
        {
            StatusUpdatesOn = true;
        }
    }

    [RelayCommand]
    public Task EnableStatuslineAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var result = await plugin.EnableStatuslineAsync();
        StatuslineStatusMessage = result.Message;
        if (!result.Success)
        {
            // The thrown exception makes the shared runner report a failure.
            // StatuslineStatusMessage already holds the same text for the pane.
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshStatuslineAsync);

    [RelayCommand]
    public Task DisableStatuslineAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var result = await plugin.DisableStatuslineAsync();
        StatuslineStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshStatuslineAsync);

    [RelayCommand]
    public Task InstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        PluginStatusMessage = "Installing the zensavex-status plugin…";
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<IClaudeCodePluginService>();
        var settings = services.GetService<ISettingsService>();
        // A user command replaces whatever request left behind.
        await AgentStatusOwnership.ClearDeclineAsync(settings, "claude");
        var directories = await AgentStatusTargets.ManagedClaudeConfigDirsAsync(services);
        var results = new List<(string? configDir, ClaudeCodePluginInstallResult result)>();
        foreach (var configDir in directories)
        {
            var result = await AgentStatusOwnership.RunAsync(services, "claude",
                AgentStatusOwnership.ClaudeDirectory(configDir), async waited =>
                {
                    // Two waiters on one marketplace would install twice, and the second
                    // would land in the first's half-finished cache (accepted, but hollow),
                    // so a waiter that finds the marketplace already current is done.
                    if (waited)
                    {
                        var current = await plugin.GetStatusAsync(configDir);
                        // Installed and not behind the shipped version counts as done. The same
                        // message as a normal install is returned, so the batch reads alike.
                        if (current is { PluginInstalled: true, UpdateAvailable: false })
                        {
                            return new ClaudeCodePluginInstallResult(true,
                                "The zensavex-status plugin is installed. It applies to new Claude Code sessions.");
                        }
                    }
                    return await plugin.InstallAsync(configDir);
                }, () => PluginStatusMessage = AlreadyInstallingMessage);
            results.Add((configDir, result));
        }
        PluginStatusMessage = CombinedMessage(results);
        if (results.Any(r => !r.result.Success))
        {
            throw new InvalidOperationException(PluginStatusMessage);
        }

        // Ownership is recorded only once every install has succeeded.
        await AgentStatusOwnership.WriteRecordAsync(settings!, "claude",
            AgentStatusSetupState.Installed, AgentStatusOwnership.ClaudeDirectory(directories[^1]));
    }, RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UpdatePluginAsync() => RunSettingsActionAsync(async () =>
    {
        PluginStatusMessage = "Updating the zensavex-status plugin…";
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var result = await ClaudePluginProfiles.UpdateOutdatedAsync(
            services.GetRequiredService<IClaudeCodePluginService>(),
            services.GetService<IClaudeProfileService>(),
            runFor: (configDir, update) => AgentStatusOwnership.RunAsync(services, "claude",
                AgentStatusOwnership.ClaudeDirectory(configDir),
                _ => update(), () => PluginStatusMessage = WaitingForInstallMessage));
        PluginStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UninstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<IClaudeCodePluginService>();
        var settings = services.GetService<ISettingsService>();
        var directories = await AgentStatusTargets.ManagedClaudeConfigDirsAsync(services);
        var results = new List<(string? configDir, ClaudeCodePluginInstallResult result)>();
        for (var i = 0; i < directories.Count; i++)
        {
            var configDir = directories[i];
            var last = i == directories.Count - 1;
            var result = await AgentStatusOwnership.RunAsync(services, "claude",
                AgentStatusOwnership.ClaudeDirectory(configDir), async _ =>
                {
                    var removed = await plugin.UninstallAsync(configDir);
                    // Clear only when every profile was removed, so one failure leaves
                    // the record for the rest and the still-enabled detection.
                    if (last && removed.Success && results.All(r => r.result.Success))
                    {
                        await AgentStatusOwnership.ClearRecordAsync(settings, "claude");
                    }
                    return removed;
                }, () => PluginStatusMessage = WaitingForInstallMessage);
            results.Add((configDir, result));
        }
        PluginStatusMessage = CombinedMessage(results);
        if (results.Any(r => !r.result.Success))
        {
            throw new InvalidOperationException(PluginStatusMessage);
        }
    }, RefreshPluginFlagsAsync);

    /// <summary>One message for the whole batch: the default profile's line, then each failure.</summary>
    private static string CombinedMessage(
        IReadOnlyList<(string? configDir, ClaudeCodePluginInstallResult result)> results)
    {
        // The default profile is the entry whose configDir is null, and its message leads whether
        // or not it failed. With no such entry the text starts empty.
        var message = results.FirstOrDefault(r => r.configDir is null).result?.Message ?? string.Empty;
        foreach (var (configDir, result) in results)
        {
            // Only failures from the non-default profiles are added, each as "dir: message".
            // Failures are separated by a blank line, and the first one needs no separator when
            // the text is still empty.
            if (configDir is not null && !result.Success)
            {
                var line = $"{configDir}: {result.Message}";
                message = message.Length == 0 ? line : $"{message}\n\n{line}";
            }
        }
        return message;
    }

    [RelayCommand]
    public Task InstallCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        var result = await installer.InstallAsync();
        CliStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshCliFlagsAsync);

    /// <summary>
    /// Runs a settings action through the shared runner, then moves the switches
    /// back to the confirmed status.
    /// </summary>
    private async Task RunSettingsActionAsync(
        Func<Task> action, Func<Task>? refreshView = null)
    {
        // Bumped before the action runs, so anything that captured the old value can tell a
        // settings action has started since.
        ActionGeneration++;
        try
        {
            await SettingsActionRunner.RunAsync(this, Commits, ActionState, action,
                SettingsRefresh.AgentStatus, refreshView);
        }
        finally
        {
            // Bumped again on the way out, so a reader that saw the start-of-action value can tell
            // the action has finished, whether it succeeded or threw.
            ActionGeneration++;
            // After the refresh, which rewrites the status the switches echo back.
            SyncSwitches();
        }
    }

    private async Task RefreshStatuslineAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var statuslineStatus = await plugin.GetStatuslineStatusAsync();
        StatuslineStatus = statuslineStatus;
        SyncSwitches();
    }

    private async Task RefreshPluginFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var status = await RefreshProfilesAsync(scope.ServiceProvider, plugin);
        // Only the flags are refreshed here. PluginStatusMessage keeps the action's combined
        // result instead of being replaced by the generic status text.
        ApplyStatusFlags(status);
    }

    private Task RefreshCliFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var installer = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        ApplyCliFlags(installer.GetStatus());
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Reads the status of every Claude Code profile, flags when any profile besides
    /// the first needs an update, and returns the first profile's status.
    /// </summary>
    private async Task<ClaudeCodePluginStatus> RefreshProfilesAsync(
        IServiceProvider services, IClaudeCodePluginService plugin)
    {
        var targets = await ClaudePluginProfiles.ReadAllAsync(plugin, services.GetService<IClaudeProfileService>());
        // Skip(1) leaves out the first profile, whose own update flag arrives through the returned
        // status. Only the other profiles feed ProfilePluginUpdateAvailable. If two of three
        // profiles are behind, the flag is true. If only the first is behind, the flag is false.
        ProfilePluginUpdateAvailable = targets.Skip(1).Any(s => ClaudePluginProfiles.NeedsUpdate(s.Status));
        // Indexing [0] assumes ReadAllAsync always returns at least one profile.
        return targets[0].Status;
    }

    private void ApplyStatus(ClaudeCodePluginStatus status)
    {
        ApplyStatusFlags(status);
        PluginStatusMessage = status.PluginInstalled
            ? status.Origin switch
            {
                PluginMarketplaceOrigin.GitHub =>
                    "The zensavex-status plugin is installed from the old GitHub copy, which no longer gets updates. Update to switch to the copy bundled with Zensavex.",
                PluginMarketplaceOrigin.Unknown =>
                    "The zensavex-status plugin is installed from a different marketplace named 'zensavex', which Zensavex won't update. Remove it with `claude plugin marketplace remove zensavex`, then install from here.",
                _ => status.UpdateAvailable
                    ? $"The zensavex-status plugin is installed (v{status.InstalledVersion ?? "unknown"}). " +
                      $"Update to v{status.ShippedVersion} for accurate status while subagents are running."
                    : "The zensavex-status plugin is installed. It applies to new Claude Code sessions.",
            }
            : !status.ClaudeCliFound
                ? "Claude Code (the `claude` CLI) wasn't found. Install Claude Code, then install the plugin from here."
                : status.Origin == PluginMarketplaceOrigin.Unknown
                    ? "The zensavex-status plugin is not installed, and Claude Code already has a different marketplace named 'zensavex', which Zensavex won't replace. Remove it with `claude plugin marketplace remove zensavex`, then install from here."
                    : "The zensavex-status plugin is not installed.";
        // StatusUpdatesNote may return PluginStatusMessage, which changed after ApplyStatusFlags
        // raised this notification, so it is raised again.
        OnPropertyChanged(nameof(StatusUpdatesNote));
    }

    private void ApplyStatusFlags(ClaudeCodePluginStatus status)
    {
        PluginInstalled = status.PluginInstalled;
        ClaudeCliFound = status.ClaudeCliFound;
        ZensavexCliOnPath = status.ZensavexCliOnPath;
        InstalledPluginVersion = status.InstalledVersion;
        PluginUpdateAvailable = status.UpdateAvailable;
        ShippedPluginVersion = status.ShippedVersion;
        PluginOrigin = status.Origin;
        // The toggles and notes stay hidden or disabled until a status has been applied at least
        // once.
        HasStatus = true;
        SyncSwitches();
        OnPropertyChanged(nameof(StatusUpdatesNote));
    }

    private void ApplyCliFlags(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        // An install is offered only when the zensavex binary exists but is not on PATH.
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
    }

    private void RefreshCliStatus(CliInstallStatus status)
    {
        ApplyCliFlags(status);
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
    }

    /// <summary>Applies a CLI install status that was already read elsewhere.</summary>
    internal void ApplySharedCliStatus(CliInstallStatus status) => RefreshCliStatus(status);

    private void RefreshStatuslineStatus(StatuslineConfigStatus status)
    {
        StatuslineStatus = status;
        StatuslineStatusMessage = status switch
        {
            StatuslineConfigStatus.Enabled =>
                "Statusline enabled. Live model, context and rate-limit usage appear in "
                + "workspace properties. Refreshes every minute so Zensavex can tell a live "
                + "session from one that has ended.",
            StatuslineConfigStatus.OtherAgentOwns =>
                "Claude Code has a custom statusLine. To show usage in Zensavex, also send its "
                + "stdin to 'zensavex statusline' (e.g. tee >(zensavex statusline >/dev/null)).",
            _ => "Show live model, context and rate-limit usage in workspace properties and Claude Code.",
        };
        SyncSwitches();
    }

    /// <summary>Moves the switches to the confirmed status, guarded so it never re-runs an action.</summary>
    private void SyncSwitches()
    {
        // The flag is cleared in a finally, so an exception from a property-changed handler cannot
        // leave the switches ignoring user input.
        _syncingSwitches = true;
        try
        {
            StatusUpdatesOn = PluginInstalled;
            UsageInPanelOn = StatuslineStatus == StatuslineConfigStatus.Enabled;
        }
        finally
        {
            _syncingSwitches = false;
        }
    }

    /// <summary>
    /// Flipping the switch installs or uninstalls the plugin.
    /// </summary>
    partial void OnStatusUpdatesOnChanged(bool value)
    {
        // Skips writes made by SyncSwitches and any flip that already matches the confirmed state,
        // so a refresh or a repeated set never starts a second install or uninstall.
        if (_syncingSwitches || value == PluginInstalled)
        {
            return;
        }

        if (value)
        {
            _ = InstallPluginAsync();
        }
        else
        {
            _ = UninstallPluginAsync();
        }
    }

    /// <summary>
    /// Any change to the installed flag moves the switch to match it, including changes from
    /// refreshes outside an action.
    /// </summary>
    partial void OnPluginInstalledChanged(bool value) => SyncSwitches();

    partial void OnStatuslineStatusChanged(StatuslineConfigStatus value) => SyncSwitches();

    partial void OnUsageInPanelOnChanged(bool value)
    {
        // Same guard as the status-updates switch: a sync, or a value that already matches whether
        // the status line is Enabled, must not run enable or disable again.
        if (_syncingSwitches || value == (StatuslineStatus == StatuslineConfigStatus.Enabled))
        {
            return;
        }

        if (value)
        {
            _ = EnableStatuslineAsync();
        }
        else
        {
            _ = DisableStatuslineAsync();
        }
    }
}
