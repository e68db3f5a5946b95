using Zensavex.App.Services;
using Zensavex.Application.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Backs the Agent-integrations window's Codex CLI tab — the window-owned mirror of the settings editor's
/// Codex plugin section (Install / Update / Uninstall the zensavex-status plugin). Shows the Codex CLI and Zensavex CLI
/// install status, with the same preconditions the editor enforces (Codex found, <c>zensavex</c> on PATH).
/// </summary>
public partial class CodexPluginSettingsViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>The window-level commit coordinator; runs the shared plugin action under <see cref="SettingsRefresh.AgentStatus"/>.</summary>
    public SettingsCommitCoordinator Commits { get; set; } = null!;

    // Owns the Idle/Running state for the plugin and CLI actions.
    public SettingsSaveState ActionState { get; } = new();

    /// <summary>
    /// Every plugin and CLI action goes through the shared runner, so they share one Idle/Running
    /// state and the agent-status refresh, and the refresh callback runs after the action.
    /// </summary>
    private Task RunSettingsActionAsync(Func<Task> action, Func<Task>? refreshView = null)
        => SettingsActionRunner.RunAsync(this, Commits, ActionState, action, SettingsRefresh.AgentStatus, refreshView);

    /// <summary>
    /// Each flag raises change notifications for the Can* properties built from it, so the buttons
    /// re-evaluate whenever a status read changes it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUninstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    private bool pluginInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    private bool codexCliFound;

    [ObservableProperty]
    private string? installedVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    private bool updateAvailable;

    /// <summary>
    /// Both the plugin status and the CLI status write this flag, so the last read wins; a CLI
    /// install can enable plugin install without a new plugin status read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    private bool zensavexCliOnPath;

    /// <summary>
    /// True only when the binary exists but is not yet on PATH; once on PATH there is nothing to
    /// install.
    /// </summary>
    [ObservableProperty]
    private bool canInstallCli;

    [ObservableProperty]
    private string pluginStatusMessage = "Checking plugin status…";

    [ObservableProperty]
    private string cliStatusMessage = "Checking CLI status…";

    /// <summary>Install is offered when Codex is present, the plugin is absent, and <c>zensavex</c> is resolvable on PATH.</summary>
    public bool CanInstallPlugin => CodexCliFound && ZensavexCliOnPath && !PluginInstalled;

    /// <summary>Uninstall is offered whenever the plugin is installed.</summary>
    public bool CanUninstallPlugin => PluginInstalled;

    /// <summary>An update exists only for a present plugin, when Codex can run it, and the shipped copy is newer.</summary>
    public bool CanUpdatePlugin => CodexCliFound && PluginInstalled && UpdateAvailable;

    /// <summary>How the owning window closes itself (assigned by the dialog service). Null when not hosted there.</summary>
    public Action? RequestClose { get; set; }

    public CodexPluginSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task LoadAsync() => LoadCoreAsync(null);

    // Coordinator overload: the Agent-integrations window gathers the shared CLI status once and hands it to both tabs,
    // instead of each tab reading the same machine state independently.
    internal Task LoadWithSharedCliStatusAsync(CliInstallStatus status) => LoadCoreAsync(status);

    /// <summary>
    /// The plugin status is applied before the CLI status, so ZensavexCliOnPath ends up holding the
    /// CLI installer's answer rather than the plugin service's.
    /// </summary>
    private Task LoadCoreAsync(CliInstallStatus? sharedCliStatus) => RunGuardedAsync(async () =>
    {
        // Each call makes its own DI scope, so scoped services are disposed when the call ends.
        using var scope = _scopeFactory.CreateScope();
        var codexPluginService = scope.ServiceProvider.GetRequiredService<ICodexPluginService>();
        var status = await codexPluginService.GetStatusAsync();
        ApplyStatus(status);
        // Without a shared status, read the CLI status here.
        RefreshCliStatus(sharedCliStatus ?? scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus());
    });
    [RelayCommand]
    public Task InstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        // The same command serves both install and update; PluginInstalled picks which progress
        // text appears while it runs.
        PluginStatusMessage = PluginInstalled ? "Updating the zensavex-status plugin…" : "Installing the zensavex-status plugin…";

        using var scope = _scopeFactory.CreateScope();
        var codexPluginService = scope.ServiceProvider.GetRequiredService<ICodexPluginService>();
        var installResult = await codexPluginService.InstallAsync();
        // The result message is shown before the throw, so a failure still leaves its text on
        // screen.
        PluginStatusMessage = installResult.Message;
        if (!installResult.Success)
        {
            // A failed result is turned into an exception so the shared runner treats it as a
            // failed action.
            throw new InvalidOperationException(installResult.Message);
        }
    }, RefreshPluginFlagsAsync);
    [RelayCommand]
    public Task UninstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var codexPluginService = scope.ServiceProvider.GetRequiredService<ICodexPluginService>();
        var uninstallResult = await codexPluginService.UninstallAsync();
        PluginStatusMessage = uninstallResult.Message;
        if (!uninstallResult.Success)
        {
            throw new InvalidOperationException(uninstallResult.Message);
        }
    }, RefreshPluginFlagsAsync);
    [RelayCommand]
    public Task InstallCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        var installResult = await cliInstaller.InstallAsync();
        CliStatusMessage = installResult.Message;
        if (!installResult.Success)
        {
            throw new InvalidOperationException(installResult.Message);
        }
    }, RefreshCliFlagsAsync);
    // After a plugin action, re-read the status but apply only the flags, so the action's result message stays shown.
    private async Task RefreshPluginFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        // This applies ApplyStatusFlags rather than ApplyStatus, because ApplyStatus would
        // overwrite the message set by the action.
        ApplyStatusFlags(await scope.ServiceProvider.GetRequiredService<ICodexPluginService>().GetStatusAsync());
    }

    // Same shape as RefreshCliStatus, minus the status message — the completion result's message wins.
    private Task RefreshCliFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        ApplyCliFlags(cliInstaller.GetStatus());
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke();
    }

    /// <summary>
    /// The message depends on the order of checks: missing Codex first, then a missing zensavex on
    /// PATH, then the origin, then whether an update exists.
    /// </summary>
    private void ApplyStatus(CodexPluginStatus status)
    {
        ApplyStatusFlags(status);

        PluginStatusMessage = !status.PluginInstalled
            ? (status.CodexCliFound
                ? (status.ZensavexCliOnPath
                    ? "The zensavex-status plugin is not installed."
                    : "Install the zensavex CLI to PATH first, then install the plugin.")
                : "Codex (the `codex` CLI) wasn't found. Install Codex, then install the plugin from here.")
            // A GitHub-origin plugin gets its own message before the update checks below.
            : status.Origin == PluginMarketplaceOrigin.GitHub
                ? "The zensavex-status plugin is installed from the old GitHub copy, which no longer gets updates. "
                    + "Update to switch to the copy bundled with Zensavex."
            : !status.UpdateAvailable
                ? "The zensavex-status plugin is installed. It applies to new Codex sessions."
                : $"The zensavex-status plugin is installed (v{status.InstalledVersion ?? "unknown"}). "
                    + $"Update to v{status.ShippedVersion}.";
    }

    private void ApplyStatusFlags(CodexPluginStatus status)
    {
        PluginInstalled = status.PluginInstalled;
        CodexCliFound = status.CodexCliFound;
        ZensavexCliOnPath = status.ZensavexCliOnPath;
        InstalledVersion = status.InstalledVersion;
        UpdateAvailable = status.UpdateAvailable;
    }

    private void ApplyCliFlags(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
    }

    private void RefreshCliStatus(CliInstallStatus status)
    {
        ApplyCliFlags(status);
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
    }

    /// <summary>
    /// This lets the window push a freshly gathered CLI status into this tab without reloading the
    /// plugin status.
    /// </summary>
    internal void ApplySharedCliStatus(CliInstallStatus status) => RefreshCliStatus(status);
}
