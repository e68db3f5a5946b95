using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels;
using System;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// OpenCode's "custom extras" panel: the zensavex-status plugin and the zensavex CLI.
/// One switch tells whether OpenCode sessions show Waiting / Done; both pieces
/// ride along in whatever installs the switch toggles.
/// </summary>
public partial class OpenCodePluginSettingsViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _syncingSwitch;

    /// <summary>
    /// The parent's back-gated commit coordinator, injected by the host.
    /// </summary>
    public SettingsCommitCoordinator Commits { get; set; }

    /// <summary>
    /// Bumped when each plugin/CLI action starts and again when it settles.
    /// </summary>
    internal int ActionGeneration { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanUninstallPlugin), nameof(CanUpdatePlugin), nameof(StatusUpdates), nameof(CanToggleStatusUpdates), nameof(StatusUpdatesNote))]
    private bool pluginInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin), nameof(StatusUpdates), nameof(StatusUpdatesNote))]
    private bool pluginUpdateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanUpdatePlugin), nameof(CanToggleStatusUpdates), nameof(StatusUpdatesNote))]
    private bool openCodeCliFound;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanToggleStatusUpdates), nameof(StatusUpdatesNote))]
    private bool zensavexCliOnPath;

    /// <summary>
    /// Set once a plugin status has been applied; until then the switch
    /// stays disabled and shows no note.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates), nameof(StatusUpdatesNote))]
    private bool hasStatus;

    /// <summary>
    /// What OpenCode sessions show: on means the plugin is installed. The switch
    /// is the single switch that drives both install and uninstall.
    /// </summary>
    [ObservableProperty]
    private bool statusUpdatesOn;

    /// <summary>
    /// Off when the plugin isn't installed; Outdated when an older one is.
    /// </summary>
    public AgentStatusUpdates StatusUpdates => PluginInstalled
        ? PluginUpdateAvailable ? AgentStatusUpdates.Outdated : AgentStatusUpdates.On
        : AgentStatusUpdates.Off;

    /// <summary>Whether the switch can be flipped right now.</summary>
    public bool CanToggleStatusUpdates => HasStatus && !ActionState.IsSaving && (PluginInstalled || CanInstallPlugin);

    /// <summary>The short note beneath the switch when it can't be flipped.</summary>
    public string? StatusUpdatesNote
    {
        get
        {
            // There is no note before the first status arrives. This stops a "not found" message
            // from flashing while loading.
            if (!HasStatus)
            {
                return null;
            }

            if (!PluginInstalled)
            {
                if (!OpenCodeCliFound)
                {
                    return "OpenCode (the opencode CLI) wasn't found.";
                }

                // Without the zensavex CLI on PATH, the plugin can't be installed, because it runs
                // zensavex as a child process.
                return ZensavexCliOnPath ? null : "Needs the zensavex CLI on your PATH first.";
            }

            return PluginUpdateAvailable
                ? "An older zensavex-status plugin is installed. Update it to the version this Zensavex ships."
                : null;
        }
    }

    [ObservableProperty]
    private bool canInstallCli;

    [ObservableProperty]
    private string? pluginStatusMessage;

    [ObservableProperty]
    private string? cliStatusMessage;

    /// <summary>
    /// Can install the plugin? Only when OpenCode is on this machine and the
    /// `zensavex` CLI is already on PATH - the plugin runs `zensavex` as a child
    /// process, so it's useless without it.
    /// </summary>
    public bool CanInstallPlugin => OpenCodeCliFound && ZensavexCliOnPath && !PluginInstalled;

    public bool CanUpdatePlugin => OpenCodeCliFound && PluginInstalled && PluginUpdateAvailable;

    public bool CanUninstallPlugin => PluginInstalled;

    /// <summary>Raised by the panel directly (no relay command back).</summary>
    public Action? RequestClose { get; set; }

    /// <summary>The panel's own action state (plugin and CLI install buttons).</summary>
    public SettingsSaveState ActionState { get; } = new();

    public OpenCodePluginSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        ActionState.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(SettingsSaveState.IsSaving))
            {
                // The switch must grey out while any action is running. IsSaving lives on
                // ActionState, so the change is forwarded here by hand.
                OnPropertyChanged(nameof(CanToggleStatusUpdates));
            }
        };
    }

    [RelayCommand]
    public Task LoadAsync() => LoadCoreAsync(sharedCliStatus: null);

    /// <summary>
    /// Loads with the parent's already-fetched CLI status, so one selection
    /// change fetches it once for both panels instead of twice.
    /// </summary>
    internal Task LoadWithSharedCliStatusAsync(CliInstallStatus? status) => LoadCoreAsync(status);

    private Task LoadCoreAsync(CliInstallStatus? sharedCliStatus) => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>();
        // A shared status from the parent skips the installer lookup. The same snapshot is passed
        // to the plugin check and the CLI flags, so both agree.
        var cli = sharedCliStatus ?? scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();
        var status = await plugin.GetStatusAsync(cli);
        ApplyStatus(status);

        // CLI status rides along: the panel ships both pieces.
        RefreshCliStatus(cli);
    });

    /// <summary>
    /// Adopts a plugin status the caller already fetched, skipping the scope
    /// and the fetch.
    /// </summary>
    internal void ApplyCheckedStatus(OpenCodePluginStatus status) => ApplyStatus(status);

    /// <summary>Turns status updates on, the same as flipping the switch.</summary>
    [RelayCommand]
    private void TurnOn()
    {
        // A switch that is already installed or locked is left alone. Otherwise, setting
        // StatusUpdatesOn starts the install through OnStatusUpdatesOnChanged.
        if (PluginInstalled || !CanToggleStatusUpdates)
        {
            return;
        }

        StatusUpdatesOn = true;
    }

    /// <summary>
    /// Runs a plugin/CLI action through the shared runner, bumping the action
    /// generation before it starts and again once it settles.
    /// </summary>
    private async Task RunSettingsActionAsync(Func<Task> action, Func<Task>? refreshView = null)
    {
        // ActionGeneration moves twice per action: once before it starts and once after it
        // settles. If an action starts at 4, it reads 5 while running and 6 once done.
        var generation = ActionGeneration;
        ActionGeneration = generation + 1;

        try
        {
            await SettingsActionRunner.RunAsync(this, Commits, ActionState, action, SettingsRefresh.AgentStatus, refreshView);
        }
        finally
        {
            // Bump again once the action and its refresh have settled.
            generation = ActionGeneration;
            ActionGeneration = generation + 1;
            // Snaps the switch back to the real installed state once the action settles. After a
            // failed install, PluginInstalled stays false, so the switch returns to off.
            SyncSwitch();
        }
    }

    [RelayCommand]
    public Task InstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        PluginStatusMessage = "Installing the zensavex-status plugin…";
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<IOpenCodePluginService>();
        var settings = services.GetService<ISettingsService>();

        // This install is now Zensavex's own: drop any decline record, whoever wrote it.
        await AgentStatusOwnership.ClearDeclineAsync(settings, "opencode");

        var directory = AgentStatusOwnership.OpenCodeDirectory;
        var result = await AgentStatusOwnership.RunAsync(services, "opencode", directory,
            // After waiting out another install, re-check first: if that one
            // already left the plugin current, adopt it instead of installing again.
            async waited =>
            {
                // Only re-check when another install was waited out. In the usual case this skips
                // a status fetch, and a current plugin left by the other install is adopted as it
                // is.
                if (waited)
                {
                    var after = await plugin.GetStatusAsync();
                    // An older plugin left by the other install does not count. It falls through
                    // and is installed again.
                    if (after is { PluginInstalled: true, PluginIsCurrent: true })
                    {
                        return new OpenCodePluginInstallResult(true, "The zensavex-status plugin is installed. It applies to new OpenCode sessions.");
                    }
                }

                var installed = await plugin.InstallAsync();
                if (installed.Success)
                {
                    // The install is Zensavex's now: record it, so the next visit knows the file as Zensavex's own.
                    await AgentStatusOwnership.WriteRecordAsync(settings, "opencode", AgentStatusSetupState.Installed, directory);
                }

                return installed;
            },
            () => PluginStatusMessage = "Zensavex is already installing this plugin…");
        PluginStatusMessage = result.Message;
        if (!result.Success)
        {
            // Throwing is how the runner learns the action failed. The message is already shown,
            // so it survives whatever the runner does with the exception.
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UpdatePluginAsync() => RunSettingsActionAsync(async () =>
    {
        PluginStatusMessage = "Updating the zensavex-status plugin…";
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<IOpenCodePluginService>();

        var result = await AgentStatusOwnership.RunAsync(services, "opencode", AgentStatusOwnership.OpenCodeDirectory,
            _ => plugin.InstallAsync(),
            () => PluginStatusMessage = "Waiting for the install to finish…");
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
        var plugin = services.GetRequiredService<IOpenCodePluginService>();
        var settings = services.GetService<ISettingsService>();

        var result = await AgentStatusOwnership.RunAsync(services, "opencode", AgentStatusOwnership.OpenCodeDirectory,
            async _ =>
            {
                var removed = await plugin.UninstallAsync();
                if (removed.Success)
                {
                    // Zensavex removed it: clear the record so the next visit doesn't call it theirs.
                    await AgentStatusOwnership.ClearRecordAsync(settings, "opencode");
                }

                return removed;
            },
            () => PluginStatusMessage = "Waiting for the install to finish…");
        PluginStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshPluginFlagsAsync);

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

    private async Task RefreshPluginFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>();
        var status = await plugin.GetStatusAsync();
        ApplyStatusFlags(status);
    }

    private Task RefreshCliFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        // GetStatus is synchronous, so this refresh finishes before it returns a completed task.
        ApplyCliFlags(cliInstaller.GetStatus());
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private void ApplyStatus(OpenCodePluginStatus status)
    {
        ApplyStatusFlags(status);
        // Messages take priority in this order: installed, then whether OpenCode is found, then
        // whether the CLI is on PATH. This matches the order in StatusUpdatesNote.
        PluginStatusMessage = status.PluginInstalled
            ? status.PluginIsCurrent
                ? "The zensavex-status plugin is installed. It applies to new OpenCode sessions."
                : "An older zensavex-status plugin is installed. Update it to the version this Zensavex ships."
            : status.IsInstalled
                ? status.ZensavexCliOnPath
                    ? "The zensavex-status plugin is not installed."
                    : "Install the zensavex CLI to PATH first, then install the plugin."
                : "OpenCode (the `opencode` CLI) wasn't found. Install OpenCode, then install the plugin from here.";
    }

    private void ApplyStatusFlags(OpenCodePluginStatus status)
    {
        PluginInstalled = status.PluginInstalled;
        // An update is only offered for an installed plugin. A plugin that is not installed is
        // never reported as outdated.
        PluginUpdateAvailable = status.PluginInstalled && !status.PluginIsCurrent;
        OpenCodeCliFound = status.IsInstalled;
        ZensavexCliOnPath = status.ZensavexCliOnPath;
        // Set after the flags, so the switch and its note become live only once real values are in
        // place.
        HasStatus = true;
        SyncSwitch();
    }

    private void SyncSwitch()
    {
        // The flag has to be set before assigning StatusUpdatesOn. The change callback runs
        // synchronously inside the setter and reads it there. The finally clears the flag even if
        // a handler throws.
        _syncingSwitch = true;
        try
        {
            StatusUpdatesOn = PluginInstalled;
        }
        finally
        {
            _syncingSwitch = false;
        }
    }

    /// <summary>Keeps the switch in step with the plugin's installed state.</summary>
    partial void OnPluginInstalledChanged(bool value) => SyncSwitch();

    /// <summary>Turning the switch on installs the plugin, off uninstalls it.</summary>
    partial void OnStatusUpdatesOnChanged(bool value)
    {
        // Flips made by SyncSwitch set _syncingSwitch, so they never start an install or
        // uninstall. A flip that already matches PluginInstalled is also a no-op. Without both
        // checks, applying a fetched status would kick off the action it just reported.
        if (_syncingSwitch || value == PluginInstalled)
        {
            return;
        }

        if (value)
        {
            // Fire-and-forget. The command's own runner handles failure through ActionState, and
            // SyncSwitch in its finally puts the switch back when the install fails.
            _ = InstallPluginAsync();
        }
        else
        {
            _ = UninstallPluginAsync();
        }
    }

    private void ApplyCliFlags(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        // Installing the CLI is offered only when the binary exists but is not yet on PATH.
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
    }

    private void RefreshCliStatus(CliInstallStatus status)
    {
        ApplyCliFlags(status);
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
    }

    /// <summary>
    /// Adopts the parent's shared CLI status, fetched once per selection
    /// change so both panels read the same snapshot of it.
    /// </summary>
    internal void ApplySharedCliStatus(CliInstallStatus status) => RefreshCliStatus(status);
}
