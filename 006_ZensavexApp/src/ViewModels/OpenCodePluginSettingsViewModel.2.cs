using System;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Settings control for the zensavex-status OpenCode plugin: installation status,
/// Install/Update/Uninstall. OpenCode auto-loads the plugin file, so nothing is wired
/// into opencode.json. Everything shells out or touches the filesystem through
/// IOpenCodePluginService, unit-tested directly. Embedded by AgentsSettingsViewModel
/// alongside the Claude Code control (see ClaudeCodeStatusSettingsViewModel) and also
/// loaded standalone by the OpenCode prompt.
/// </summary>
public partial class OpenCodePluginSettingsViewModel(IServiceScopeFactory scopeFactory) : ViewModelBase, IClosableViewModel
{
    // The injected factory mints both the load scope (plugin + CLI-installer services)
    // and each action's own scope — the plugin service shells out to the OpenCode CLI,
    // independent of the status socket. Each panel owns its commit slot so a background
    // plugin refresh cannot silently drop an unrelated open panel's Save & restart state.

    public SettingsCommitCoordinator? Commits { get; set; }

    // Nullable because the standalone OpenCode prompt path can hand this VM to
    // its coalescing wrapper directly; AgentsSettingsViewModel's Attach path
    // always replaces it with the shared Commits instance.
    private Task RunSettingsActionAsync(Func<Task> action, Func<Task>? refreshView = null)
        => SettingsActionRunner.RunAsync(
            this,
            Commits,
            ActionState,
            action,
            SettingsRefresh.AgentStatus,
            refreshView);

    /// <summary>
    /// True when OpenCode and the zensavex CLI are installed and the plugin is not (the
    /// Install button).
    /// </summary>
    public bool CanInstallPlugin =>
        OpenCodeCliFound && ZensavexCliOnPath && !PluginInstalled;

    /// <summary>
    /// True when OpenCode is installed and an older plugin version is present (the
    /// Update button).
    /// </summary>
    public bool CanUpdatePlugin =>
        OpenCodeCliFound && PluginInstalled && PluginUpdateAvailable;

    /// <summary>
    /// True when the plugin is currently installed (the Uninstall button). Enabled
    /// even when OpenCode itself is missing, so stale state can always be cleaned up.
    /// </summary>
    public bool CanUninstallPlugin => PluginInstalled;

    /// <summary>
    /// Changes here must re-notify every derived Can* flag, or the buttons bound to them keep stale
    /// enabled states.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanUninstallPlugin), nameof(CanUpdatePlugin))]
    public partial bool PluginInstalled { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    public partial bool PluginUpdateAvailable { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin), nameof(CanUpdatePlugin))]
    public partial bool OpenCodeCliFound { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    public partial bool ZensavexCliOnPath { get; set; }

    /// <summary>
    /// Not derived from the plugin status; only ApplyCliFlags sets it.
    /// </summary>
    [ObservableProperty]
    public partial bool CanInstallCli { get; set; }

    [ObservableProperty]
    public partial string? PluginStatusMessage { get; set; }

    [ObservableProperty]
    public partial string? CliStatusMessage { get; set; }

    public Action? RequestClose { get; set; }

    /// <summary>
    /// Both status actions can install the CLI through ICliInstaller. The overlay
    /// host shows this state while they await, blocks outside clicks, and revokes the
    /// install callback on close.
    /// </summary>
    public SettingsSaveState ActionState { get; } = new();

    [RelayCommand]
    public Task LoadAsync() => LoadCoreAsync(null);

    /// <summary>
    /// Lets a host that already queried the CLI installer pass its status along instead of querying
    /// again.
    /// </summary>
    internal Task LoadWithSharedCliStatusAsync(CliInstallStatus status) => LoadCoreAsync(status);

    /// <summary>
    /// Plugin status is applied before the CLI status, so a shared CLI status replaces the
    /// ZensavexCliOnPath value the plugin status reported.
    /// </summary>
    private Task LoadCoreAsync(CliInstallStatus? sharedCliStatus) => RunGuardedAsync(async () =>
    {
        using var scope = scopeFactory.CreateScope();
        var status = await scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>()
            .GetStatusAsync();
        ApplyStatus(status);
        // The scope is still open here, so the fallback CLI installer is resolved from the same
        // load scope.
        RefreshCliStatus(sharedCliStatus
            ?? scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus());
    });

    [RelayCommand]
    public Task InstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        // Set before the scope opens so the progress text shows at once; the result message
        // replaces it.
        PluginStatusMessage = "Installing the zensavex-status plugin…";
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>()
            .InstallAsync();
        PluginStatusMessage = result.Message;
        // Throwing hands the failure to SettingsActionRunner while the result message stays shown.
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UpdatePluginAsync() => RunSettingsActionAsync(async () =>
    {
        // Update uses the same InstallAsync as install; only the progress text differs.
        PluginStatusMessage = "Updating the zensavex-status plugin…";
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>()
            .InstallAsync();
        PluginStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UninstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        // No progress text is set, so the earlier status message stays until the result arrives.
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>()
            .UninstallAsync();
        PluginStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task InstallCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ICliInstaller>()
            .InstallAsync();
        CliStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }, RefreshCliFlagsAsync);

    /// <summary>
    /// Only the flags are refreshed; the action's result message is left in place instead of being
    /// replaced by the generic status text from ApplyStatus.
    /// </summary>
    private async Task RefreshPluginFlagsAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var status = await scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>()
            .GetStatusAsync();

        ApplyStatusFlags(status);
    }

    /// <summary>
    /// Synchronous, because GetStatus is not awaited; it returns a completed task to fit the
    /// refresh delegate.
    /// </summary>
    private Task RefreshCliFlagsAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        ApplyCliFlags(cliInstaller.GetStatus());
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private void ApplyStatus(OpenCodePluginStatus status)
    {
        ApplyStatusFlags(status);

        // The order of checks decides which message wins: an installed plugin is reported even
        // when OpenCode is missing, and a missing OpenCode is reported before a missing CLI.
        PluginStatusMessage = status.PluginInstalled
            ? status.PluginCurrent
                ? "The zensavex-status plugin is installed. It applies to new OpenCode sessions."
                : "An older zensavex-status plugin is installed. Update it to the version this Zensavex ships."
            : !status.OpenCodeCliFound
                ? "OpenCode (the `opencode` CLI) wasn't found. Install OpenCode, then install the plugin from here."
                : status.ZensavexCliOnPath
                    ? "The zensavex-status plugin is not installed."
                    : "Install the zensavex CLI to PATH first, then install the plugin.";
    }

    private void ApplyStatusFlags(OpenCodePluginStatus status)
    {
        PluginInstalled = status.PluginInstalled;
        // Only an installed plugin can be out of date, so a missing plugin never enables Update.
        PluginUpdateAvailable = status.PluginInstalled && !status.PluginCurrent;
        OpenCodeCliFound = status.OpenCodeCliFound;
        ZensavexCliOnPath = status.ZensavexCliOnPath;
    }

    private void ApplyCliFlags(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        // Install CLI is offered only when the binary exists but is not on PATH.
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
    }

    private void RefreshCliStatus(CliInstallStatus status)
    {
        ApplyCliFlags(status);
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
    }

    /// <summary>
    /// Also updates CliStatusMessage, unlike ApplyCliFlags, so a status shared from elsewhere also
    /// replaces the shown CLI text.
    /// </summary>
    internal void ApplySharedCliStatus(CliInstallStatus status)
    {
        RefreshCliStatus(status);
    }
}
