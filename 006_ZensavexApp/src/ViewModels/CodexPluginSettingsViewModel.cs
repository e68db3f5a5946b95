using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Codex pane of Settings: the zensavex-status plugin that sends Codex
/// status updates, and whether the `zensavex` command itself is reachable
/// from a normal shell.
/// </summary>
///
/// <remarks>
/// The plugin needs both Codex and the `zensavex` CLI on PATH before it can be
/// installed. The `zensavex` shim keeps its standalone install button because a
/// shell can reach `zensavex` without going through Codex at all.
/// </remarks>
public partial class CodexPluginSettingsViewModel
    : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _syncingSwitch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUninstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    [NotifyPropertyChangedFor(nameof(IsStatusUnconfirmed))]
    [NotifyPropertyChangedFor(nameof(StatusUpdates))]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates))]
    [NotifyPropertyChangedFor(nameof(StatusUpdatesNote))]
    private bool pluginInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates))]
    [NotifyPropertyChangedFor(nameof(StatusUpdatesNote))]
    private bool codexCliFound;

    [ObservableProperty]
    private string? installedVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    [NotifyPropertyChangedFor(nameof(StatusUpdates))]
    private bool updateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates))]
    [NotifyPropertyChangedFor(nameof(StatusUpdatesNote))]
    private bool zensavexCliOnPath;

    [ObservableProperty]
    private bool canInstallCli;

    [ObservableProperty]
    private string? pluginStatusMessage;

    [ObservableProperty]
    private string? cliStatusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatusUnconfirmed))]
    [NotifyPropertyChangedFor(nameof(StatusUpdates))]
    private bool isStatusConfirmed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(StatusUpdates))]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates))]
    [NotifyPropertyChangedFor(nameof(StatusUpdatesNote))]
    private bool pluginsUnsupported;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggleStatusUpdates))]
    private bool hasStatus;

    [ObservableProperty]
    private bool statusUpdatesOn;

    /// <summary>
    /// The surface's one save channel. Every card action in this pane goes
    /// through this coordinator.
    /// </summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>
    /// Bumps at the start and end of every action run, cleanup included.
    /// </summary>
    internal int ActionGeneration { get; private set; }

    /// <summary>The plugin can be installed only with both prerequisites met.</summary>
    public bool CanInstallPlugin => CodexCliFound && ZensavexCliOnPath && !PluginInstalled && !PluginsUnsupported;

    /// <summary>Removal does not need Codex present, only that the plugin is there.</summary>
    public bool CanUninstallPlugin => PluginInstalled;

    /// <summary>An update needs Codex present and an actual update to apply.</summary>
    public bool CanUpdatePlugin => CodexCliFound && PluginInstalled && UpdateAvailable;

    /// <summary>
    /// Installed but not yet observed earning its keep.
    /// </summary>
    public bool IsStatusUnconfirmed => PluginInstalled && !IsStatusConfirmed;

    /// <summary>Whether the zensavex in this install builds its own Codex status updates.</summary>
    public AgentStatusUpdates StatusUpdates => PluginsUnsupported ? AgentStatusUpdates.Unsupported
        : !PluginInstalled ? AgentStatusUpdates.Off
        : UpdateAvailable ? AgentStatusUpdates.Outdated
        : !IsStatusConfirmed ? AgentStatusUpdates.Unconfirmed
        : AgentStatusUpdates.On;

    /// <summary>
    /// Whether the main button can do its job now.
    /// </summary>
    public bool CanToggleStatusUpdates =>
        HasStatus && !ActionState.IsSaving && (PluginInstalled || CanInstallPlugin);

    /// <summary>What the switch needs before it can do anything, or null when it can.</summary>
    public string? StatusUpdatesNote
    {
        get
        {
            // No note once installed, since the switch can always act on removal, or before the
            // first status, when nothing is known to report.
            if (PluginInstalled || !HasStatus)
            {
                return null;
            }
            if (PluginsUnsupported)
            {
                return "This Codex can't take plugins yet. Update Codex, then check again.";
            }
            if (!CodexCliFound)
            {
                return "Codex (the codex CLI) wasn't found.";
            }
            // Checks run in the same order as the plugin message: unsupported, then Codex missing,
            // then the zensavex CLI.
            return ZensavexCliOnPath ? null : "Needs the zensavex CLI on your PATH first.";
        }
    }

    /// <summary>
    /// Saving and the last action's outcome, kept apart from the install facts.
    /// </summary>
    public SettingsSaveState ActionState { get; } = new();

    /// <summary>Closes this pane's Settings dialog, when hosted in one.</summary>
    public Action? RequestClose { get; set; }

    public CodexPluginSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // CanToggleStatusUpdates reads ActionState.IsSaving, which is not an observable property
        // here, so its changes are forwarded by hand.
        ActionState.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(SettingsSaveState.IsSaving))
            {
                OnPropertyChanged(nameof(CanToggleStatusUpdates));
            }
        };
    }

    /// <summary>Reload the status from the system without changing anything.</summary>
    [RelayCommand]
    public Task LoadAsync()
        => LoadCoreAsync(null);

    /// <summary>
    /// Loads with a CLI status already read, so the detection is computed
    /// once per surface and shared rather than repeated per section. Plugin
    /// state is still read here.
    /// </summary>
    internal Task LoadWithSharedCliStatusAsync(CliInstallStatus status)
        => LoadCoreAsync(status);

    private Task LoadCoreAsync(CliInstallStatus? sharedCliStatus) => RunGuardedAsync(async () =>
    {
        using var hostScope = _scopeFactory.CreateScope();
        var plugin = hostScope.ServiceProvider.GetRequiredService<ICodexPluginService>();
        // A shared CLI status skips the installer here, so the sections on one surface show the
        // same CLI detection.
        var cli = sharedCliStatus
            ?? hostScope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();

        var status = await plugin.GetStatusAsync(cli);
        ApplyStatus(status);
        RefreshCliStatus(cli);
    });

    /// <summary>
    /// Applies a fresh plugin status and marks whether it was observed. A
    /// failed check is ignored: its flags would unconfirm a proven switch
    /// and claim the plugin absent.
    /// </summary>
    internal void ApplyCheckedStatus(CodexPluginStatus status, bool statusConfirmed)
    {
        // A failed check reports the plugin absent and unconfirmed; applying it would turn the
        // switch off and prompt an uninstall through the change handler.
        if (status.PluginCheckFailed)
        {
            return;
        }

        // Set before ApplyStatus so the derived StatusUpdates and IsStatusUnconfirmed see the new
        // confirmation together with the new flags.
        IsStatusConfirmed = statusConfirmed;
        ApplyStatus(status);
    }

    /// <summary>Turns status updates on through the switch, when it can act.</summary>
    [RelayCommand]
    private void TurnOn()
    {
        if (PluginInstalled || !CanToggleStatusUpdates)
        {
            return;
        }
        // InstallPluginAsync reverts the control itself when it cannot run.
        StatusUpdatesOn = true;
    }

    /// <summary>
    /// Installs, or updates when one is present.
    /// </summary>
    [RelayCommand]
    public Task InstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        PluginStatusMessage = PluginInstalled
            ? "Updating the zensavex-status plugin…"
            : "Installing the zensavex-status plugin…";

        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<ICodexPluginService>();
        var settings = services.GetService<ISettingsService>();

        // Clear any standing decline before the install runs.
        await AgentStatusOwnership.ClearDeclineAsync(settings, "codex");

        var directory = AgentStatusOwnership.CodexDirectory;
        // When this had to wait for another install, re-read the status
        // instead of installing over a result that is already current.
        var result = await AgentStatusOwnership.RunAsync(
            services, "codex", directory,
            async waited =>
            {
                // Another install finished while this one waited; if it left the plugin current,
                // report success without reinstalling. A failed or outdated read falls through to
                // a real install.
                if (waited)
                {
                    var current = await plugin.GetStatusAsync();
                    if (current is { PluginCheckFailed: false, PluginInstalled: true, UpdateAvailable: false })
                    {
                        return new CodexPluginInstallResult(true,
                            "The zensavex-status plugin is installed. It applies to new Codex sessions.");
                    }
                }
                var installed = await plugin.InstallAsync();
                if (installed.Success)
                {
                    // A fresh install has not yet been seen working, so it starts unconfirmed and
                    // the stored confirmation is reset with it.
                    await ForgetConfirmationAsync(services);
                    await AgentStatusOwnership.WriteRecordAsync(
                        settings, "codex",
                        AgentStatusSetupState.Installed,
                        directory);
                }
                return installed;
            },
            () =>
            {
                // Shown only while this call waits behind another install for the same directory.
                PluginStatusMessage = "Zensavex is already installing this plugin…";
            });
        PluginStatusMessage = result.Message;
        // Throwing hands the failure to SettingsActionRunner, which records it in ActionState; the
        // message is already on screen.
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }, RefreshPluginFlagsAsync);

    /// <summary>Removes the plugin. Leaves the CLI shim alone.</summary>
    [RelayCommand]
    public Task UninstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<ICodexPluginService>();
        var settings = services.GetService<ISettingsService>();

        var result = await AgentStatusOwnership.RunAsync(
            services, "codex",
            AgentStatusOwnership.CodexDirectory,
            async _ =>
            {
                var removed = await plugin.UninstallAsync();
                if (removed.Success)
                {
                    // Uninstalling unwires the plugin, so clear both the
                    // observed bit and the record.
                    await ForgetConfirmationAsync(services);
                    await AgentStatusOwnership.ClearRecordAsync(settings, "codex");
                }
                return removed;
            },
            () =>
            {
                PluginStatusMessage = "Waiting for the install to finish…";
            });
        PluginStatusMessage = result.Message;
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }, RefreshPluginFlagsAsync);

    /// <summary>Installs the CLI shim through the same action path as the plugin actions.</summary>
    [RelayCommand]
    public Task InstallCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var hostScope = _scopeFactory.CreateScope();
        var result = await hostScope.ServiceProvider.GetRequiredService<ICliInstaller>().InstallAsync();
        CliStatusMessage = result.Message;
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }, RefreshCliFlagsAsync);

    private Task ForgetConfirmationAsync(IServiceProvider services)
    {
        // Unconfirmed until the store observes the next Codex turn.
        IsStatusConfirmed = false;
        return CodexStatusConfirmation.ResetStoredAsync(services);
    }

    /// <summary>
    /// Every card action runs through the shared action path.
    /// </summary>
    private async Task RunSettingsActionAsync(Func<Task> action, Func<Task>? refreshView = null)
    {
        // Incremented before and after the run, so a value read mid-action differs from both the
        // value before and the value after. Two quick actions give 0→1, then 2 when the first
        // ends.
        ActionGeneration++;
        try
        {
            await SettingsActionRunner.RunAsync(this, Commits, ActionState, action,
                SettingsRefresh.AgentStatus, refreshView);
        }
        finally
        {
            // Runs even when the action throws, so an action that failed, or never ran because
            // another was saving, still ends with the switch matching the plugin.
            ActionGeneration++;
            // Rebinds the switch to the plugin state, whatever the action did.
            SyncSwitch();
        }
    }

    private async Task RefreshPluginFlagsAsync()
    {
        using var hostScope = _scopeFactory.CreateScope();
        var plugin = hostScope.ServiceProvider.GetRequiredService<ICodexPluginService>();
        var status = await plugin.GetStatusAsync();
        // After an action, a failed re-read keeps the current flags instead of overwriting them
        // with a bad read.
        if (!status.PluginCheckFailed)
        {
            ApplyStatusFlags(status);
        }
    }

    private Task RefreshCliFlagsAsync()
    {
        using var hostScope = _scopeFactory.CreateScope();
        ApplyCliFlags(hostScope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus());
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private void ApplyStatus(CodexPluginStatus status)
    {
        ApplyStatusFlags(status);
        PluginStatusMessage = status.PluginCheckFailed
            ? "Couldn't check the zensavex-status plugin just now."
            : !status.PluginInstalled
                ? status.PluginsUnsupported ? "This Codex can't take plugins yet. Update Codex, then check again."
                    : status.CodexCliFound
                        ? status.ZensavexCliOnPath
                            ? "The zensavex-status plugin is not installed."
                            : "Install the zensavex CLI to PATH first, then install the plugin."
                        : "Codex (the `codex` CLI) wasn't found. Install Codex, then install the plugin from here."
                : status.Origin == PluginMarketplaceOrigin.GitHub
                    ? "The zensavex-status plugin is installed from the old GitHub copy, which no longer gets updates. Update to switch to the copy bundled with Zensavex."
                : status.UpdateAvailable
                    ? $"The zensavex-status plugin is installed (v{status.InstalledVersion ?? "unknown"}). " + $"Update to v{status.ShippedVersion}."
                    : "The zensavex-status plugin is installed. It applies to new Codex sessions.";
    }

    private void ApplyStatusFlags(CodexPluginStatus status)
    {
        // Returning before any assignment keeps the last good flags and leaves HasStatus as it
        // was, so the first load failing keeps the switch disabled.
        if (status.PluginCheckFailed)
        {
            return; // Keep whatever was last shown; never unconfirm on a hiccup.
        }
        PluginInstalled = status.PluginInstalled;
        CodexCliFound = status.CodexCliFound;
        ZensavexCliOnPath = status.ZensavexCliOnPath;
        InstalledVersion = status.InstalledVersion;
        UpdateAvailable = status.UpdateAvailable;
        PluginsUnsupported = status.PluginsUnsupported;
        // HasStatus turns true only after a successful check, which is what enables the switch and
        // its note.
        HasStatus = true;
        SyncSwitch();
    }

    private void ApplyCliFlags(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        // The install button appears only when the binary exists to link and is not yet reachable.
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
    }

    private void RefreshCliStatus(CliInstallStatus status)
    {
        ApplyCliFlags(status);
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
    }

    /// <summary>
    /// Applies a CLI status read elsewhere, so panes sharing the detection
    /// never read it twice and never show different values.
    /// </summary>
    internal void ApplySharedCliStatus(CliInstallStatus status) => RefreshCliStatus(status);

    /// <summary>
    /// Binds the switch to whether the plugin is installed without acting on
    /// the change, so it never keeps a value the plugin state no longer has.
    /// </summary>
    private void SyncSwitch()
    {
        // The flag stays set only while the switch is written, so OnStatusUpdatesOnChanged can
        // tell a rebind from a user flip; the finally clears it even if a handler throws.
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

    /// <summary>
    /// Every change to the installed flag, from any source, rebinds the switch, so the switch never
    /// shows a state the plugin does not have.
    /// </summary>
    partial void OnPluginInstalledChanged(bool value) => SyncSwitch();

    /// <summary>
    /// The switch is two-way bound, so a user flip lands here and becomes an install or uninstall.
    /// Changes made by SyncSwitch, and ones that already match the plugin state, are ignored so a
    /// status refresh never starts an action.
    /// </summary>
    partial void OnStatusUpdatesOnChanged(bool value)
    {
        if (_syncingSwitch || value == PluginInstalled)
        {
            return;
        }
        if (!value)
        {
            // Fire-and-forget: the action reports through ActionState and the messages, and its
            // finally rebinds the switch if it fails or cannot run.
            _ = UninstallPluginAsync();
        }
        else
        {
            _ = InstallPluginAsync();
        }
    }
}
