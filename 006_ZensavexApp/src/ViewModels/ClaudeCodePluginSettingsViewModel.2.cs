using System;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Drives the "Claude Code integration" section of the app settings: the
/// status-line opt-in, the <c>zensavex-status</c> plugin's install / update /
/// uninstall actions and the CLI install. Every action is user-initiated, never automatic.
/// </summary>
public partial class ClaudeCodePluginSettingsViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;

    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>
    /// Every action goes through the shared runner, which reports into ActionState and Commits and
    /// then runs the refresh callback given here.
    /// </summary>
    private Task RunSettingsActionAsync(Func<Task> action, Func<Task>? refreshView = null) =>
        SettingsActionRunner.RunAsync(this, Commits, ActionState, action, SettingsRefresh.AgentStatus, refreshView);

    /// <summary>
    /// Only a Disabled status can be enabled; a custom statusLine owned by the user is never
    /// replaced from here.
    /// </summary>
    public bool CanEnableStatusline => StatuslineStatus == StatuslineConfigStatus.Disabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUninstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    private bool pluginInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    private bool claudeCliFound;
    /// <summary>
    /// Install needs both the claude CLI and the zensavex CLI on PATH, and stays off once the default
    /// profile has the plugin; other profiles are brought along by Update, not Install.
    /// </summary>
    public bool CanInstallPlugin => ClaudeCliFound && ZensavexCliOnPath && !PluginInstalled;
    public bool CanUninstallPlugin => PluginInstalled;
    /// <summary>
    /// An update is offered when the default copy lags or when any other profile's copy lags, even
    /// if the default profile has no plugin at all; both cases still need the claude CLI.
    /// </summary>
    public bool CanUpdatePlugin => ClaudeCliFound &&
        (PluginInstalled && PluginUpdateAvailable || ProfilePluginUpdateAvailable);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private string shippedPluginVersion = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private string? installedPluginVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private bool pluginUpdateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private PluginMarketplaceOrigin pluginOrigin;

    /// <summary>"Up to date" shown under the section means the *default* profile's
    /// copy is fine; a Claude profile whose copy lags still needs its own update,
    /// and this is what carries that bit over to <see cref="CanUpdatePlugin"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdatePlugin))]
    [NotifyPropertyChangedFor(nameof(PluginVersionText))]
    private bool profilePluginUpdateAvailable;

    /// <summary>
    /// Empty when nothing is installed in the default profile. The GitHub-copy wording takes
    /// priority over any version comparison, since updating from that copy switches its source
    /// rather than bumping a version.
    /// </summary>
    public string PluginVersionText => InstalledPluginVersion != null
        ? PluginOrigin switch
        {
            PluginMarketplaceOrigin.GitHubFallback =>
                $"Installed: v{InstalledPluginVersion}, from the old GitHub copy. Update to switch to the copy bundled with Zensavex.",
            _ => PluginUpdateAvailable
                ? $"Installed: v{InstalledPluginVersion}. Update available: v{ShippedPluginVersion}."
                : ProfilePluginUpdateAvailable
                    ? $"Installed: v{InstalledPluginVersion} (up to date). A Claude profile's copy needs an update."
                    : $"Installed: v{InstalledPluginVersion} (up to date).",
        }
        : "";

    /// <summary>Whether the <c>zensavex</c> CLI is on PATH; the plugin can only be
    /// installed when it is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallPlugin))]
    private bool zensavexCliOnPath;

    [ObservableProperty] private bool canInstallCli;

    [ObservableProperty] private string? pluginStatusMessage;
    [ObservableProperty] private string? cliStatusMessage;

    /// <summary>Set by the view; invoked by the close command to close this dialog.</summary>
    public Action? RequestClose { get; set; }

    /// <summary>Save state that this dialog's action commands report into.</summary>
    public SettingsSaveState ActionState { get; } = new();

    public ClaudeCodePluginSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task LoadAsync() => LoadCoreAsync(null);

    /// <summary>Entry point for a caller that has already read the CLI status and
    /// hands it here instead of letting this pane read it again.</summary>
    internal Task LoadWithSharedCliStatusAsync(CliInstallStatus status) => LoadCoreAsync(status);

    /// <summary>
    /// Runs through the guard, so a failure in any of the service calls is reported
    /// instead of thrown. <paramref name="sharedCliStatus"/>, when given, is used in
    /// place of reading the CLI status again.
    /// </summary>
    private Task LoadCoreAsync(CliInstallStatus? sharedCliStatus) => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();

        // Profiles are read before the CLI status, so ZensavexCliOnPath is set first from the plugin
        // status and then overwritten by ApplyCliFlags; the CLI installer's view of PATH is the
        // one that stays.
        ApplyStatus(await RefreshProfilesAsync(scope.ServiceProvider, plugin));

        // A status handed in by the caller is used as is, so this pane shows the same CLI state as
        // the caller without a second read.
        RefreshCliStatus(sharedCliStatus ?? scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus());

        var statusline = await plugin.GetStatuslineStatusAsync();
        RefreshStatuslineStatus(statusline);
    });

    [RelayCommand]
    public Task EnableStatuslineAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var result = await plugin.EnableStatuslineAsync();
        StatuslineStatusMessage = result.Message;
        // Throwing after the message is set lets the shared runner record the failure in
        // ActionState while the service's own message stays visible.
        if (!result.Success) throw new InvalidOperationException(result.Message);
    },
    async () =>
    {
        // The statusline refresh sets only the status, not the message, so the result text from
        // EnableStatuslineAsync is kept.
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var status = await plugin.GetStatuslineStatusAsync();
        StatuslineStatus = status;
    });

    [RelayCommand]
    public Task InstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        // This placeholder is shown while the install runs and is replaced by the result message
        // either way.
        PluginStatusMessage = "Installing the zensavex-status plugin…";
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var result = await plugin.InstallAsync();
        PluginStatusMessage = result.Message;
        if (!result.Success) throw new InvalidOperationException(result.Message);
    },
    RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UpdatePluginAsync() => RunSettingsActionAsync(async () =>
    {
        PluginStatusMessage = "Updating the zensavex-status plugin…";
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        // A missing profile service is passed as null (GetService, not GetRequiredService), so the
        // update still runs when no profile service is registered.
        var result = await ClaudePluginProfiles.UpdateOutdatedAsync(
            plugin, scope.ServiceProvider.GetService<IClaudeProfileService>());
        PluginStatusMessage = result.Message;
        if (!result.Success) throw new InvalidOperationException(result.Message);
    },
    RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task UninstallPluginAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        var result = await plugin.UninstallAsync();
        PluginStatusMessage = result.Message;
        if (!result.Success) throw new InvalidOperationException(result.Message);
    },
    RefreshPluginFlagsAsync);

    [RelayCommand]
    public Task InstallCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        var result = await cliInstaller.InstallAsync();
        CliStatusMessage = result.Message;
        if (!result.Success) throw new InvalidOperationException(result.Message);
    },
    RefreshCliFlagsAsync);

    private async Task RefreshPluginFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var plugin = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        // Only the flags are refreshed after an action, not the message, so the result message set
        // by the action stays on screen instead of being replaced by the generic status text.
        ApplyStatusFlags(await RefreshProfilesAsync(scope.ServiceProvider, plugin));
    }

    /// <summary>
    /// Reads every target's status once: flags whether any profile after the first
    /// needs an update and returns the first target's status.
    /// </summary>
    private async Task<ClaudeCodePluginStatus> RefreshProfilesAsync(
        IServiceProvider services, IClaudeCodePluginService plugin)
    {
        var statuses = await ClaudePluginProfiles.ReadAllAsync(
            plugin, services.GetService<IClaudeProfileService>());
        // Only profiles after the first are checked, because the first profile's need for an
        // update is already carried by PluginUpdateAvailable; counting it here too would show "a
        // Claude profile's copy needs an update" for the default copy.
        ProfilePluginUpdateAvailable = statuses.Skip(1).Any(
            s => ClaudePluginProfiles.NeedsUpdate(s.Status));
        // ReadAllAsync's first entry is treated as the default profile; this index assumes the
        // list is never empty, and an empty list would throw here rather than return a status.
        return statuses[0].Status;
    }

    /// <summary>Applies the status flags and sets the plugin status message.</summary>
    private void ApplyStatus(ClaudeCodePluginStatus status)
    {
        ApplyStatusFlags(status);
        // The Unknown origin is checked both when installed and when not, because a foreign
        // marketplace named 'zensavex' blocks Zensavex from installing or updating in either case.
        PluginStatusMessage = status.PluginInstalled
            ? status.Origin switch
            {
                PluginMarketplaceOrigin.GitHubFallback =>
                    "The zensavex-status plugin is installed from the old GitHub copy, which no longer gets updates. " +
                    "Update to switch to the copy bundled with Zensavex.",
                PluginMarketplaceOrigin.Unknown =>
                    "The zensavex-status plugin is installed from a different marketplace named 'zensavex', which Zensavex won't update. " +
                    "Remove it with `claude plugin marketplace remove zensavex`, then install from here.",
                _ => status.UpdateAvailable
                    ? $"The zensavex-status plugin is installed (v{status.InstalledVersion ?? "unknown"}). " +
                        $"Update to v{status.ShippedVersion} for accurate status while subagents are running."
                    : "The zensavex-status plugin is installed. It applies to new Claude Code sessions.",
            }
            : !status.ClaudeCliFound
                ? "Claude Code (the `claude` CLI) wasn't found. Install Claude Code, then install the plugin from here."
                : status.Origin == PluginMarketplaceOrigin.Unknown
                    ? "The zensavex-status plugin is not installed, and Claude Code already has a different marketplace named 'zensavex', which Zensavex won't replace. " +
                      "Remove it with `claude plugin marketplace remove zensavex`, then install from here."
                    : "The zensavex-status plugin is not installed.";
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
    }

    /// <summary>
    /// The CLI status is read synchronously; the Task wrapper only fits the refresh callback shape
    /// the runner expects.
    /// </summary>
    private Task RefreshCliFlagsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        ApplyCliFlags(cliInstaller.GetStatus());
        return Task.CompletedTask;
    }

    private void ApplyCliFlags(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        // The install button is offered only when the binary exists but is not yet on PATH; with
        // no binary there is nothing to install.
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private void RefreshCliStatus(CliInstallStatus status)
    {
        ApplyCliFlags(status);
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
    }

    /// <summary>Applies a CLI status that was read elsewhere.</summary>
    internal void ApplySharedCliStatus(CliInstallStatus status) => RefreshCliStatus(status);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEnableStatusline))]
    private StatuslineConfigStatus statuslineStatus;

    [ObservableProperty]
    private string? statuslineStatusMessage;

    private void RefreshStatuslineStatus(StatuslineConfigStatus status)
    {
        StatuslineStatus = status;
        // Any status other than Enabled or CustomStatuslineOwned falls through to the opt-in
        // prompt.
        StatuslineStatusMessage = status switch
        {
            StatuslineConfigStatus.Enabled =>
                "Statusline enabled. Live model, context and rate-limit usage appear in workspace properties. " +
                "Refreshes every minute so Zensavex can tell a live session from one that has ended.",
            StatuslineConfigStatus.CustomStatuslineOwned =>
                "Claude Code has a custom statusLine. To show usage in Zensavex, also send its stdin to " +
                "'zensavex statusline' (e.g. tee >(zensavex statusline >/dev/null)).",
            _ => "Show live model, context and rate-limit usage in workspace properties and Claude Code.",
        };
    }
}
