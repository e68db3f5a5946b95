/*
 * Shows the CLI install status and fans it out to the ClaudeCode, Codex and OpenCode plugin view
 * models, and offers commands to install the CLI or repair its PATH shadowing. LoadAsync reads the
 * status once from ICliInstaller in a fresh DI scope. It hands that same status object to each
 * plugin in turn, applies it locally, then shows the first plugin error. Install and repair go
 * through SettingsActionRunner with ActionState and Commits, with RefreshCliStatusAsync passed as
 * the refresh callback. Every service call opens and disposes its own scope.
 */
using Zensavex.Application.Services;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class StatusIntegrationsSettingsViewModel(IServiceScopeFactory scopeFactory) : ViewModelBase
{
    public SettingsCommitCoordinator? Commits { get; set; }
    /// <summary>
    /// Routes each CLI action through one runner together with the commit coordinator (which may be
    /// null), the shared ActionState and the AgentStatus refresh kind.
    /// </summary>
    private Task RunSettingsActionAsync(Func<Task> action) => SettingsActionRunner.RunAsync(this, Commits, ActionState, action, SettingsRefresh.AgentStatus, RefreshCliStatusAsync);
    public ClaudeCodePluginSettingsViewModel ClaudeCode { get; } = new(scopeFactory);
    public CodexPluginSettingsViewModel Codex { get; } = new(scopeFactory);
    public OpenCodePluginSettingsViewModel OpenCode { get; } = new(scopeFactory);
    public SettingsSaveState ActionState { get; } = new();
    [ObservableProperty]
    private bool zensavexCliOnPath;
    [ObservableProperty]
    private bool canInstallCli;
    [ObservableProperty]
    private bool canRepairCli;
    [ObservableProperty]
    private string? cliStatusMessage;

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using var scope = scopeFactory.CreateScope();
            var cliStatus = scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();
            // The plugins get one shared status instance, so GetStatus runs once; they load one
            // after another, not concurrently.
            await ClaudeCode.LoadWithSharedCliStatusAsync(cliStatus);
            await Codex.LoadWithSharedCliStatusAsync(cliStatus);
            await OpenCode.LoadWithSharedCliStatusAsync(cliStatus);
            ApplyCliStatus(cliStatus);
            // The first non-null error wins, checked in ClaudeCode, Codex, OpenCode order, so an
            // earlier plugin's error hides any later ones.
            ErrorMessage = ClaudeCode.ErrorMessage ?? Codex.ErrorMessage ?? OpenCode.ErrorMessage;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task InstallCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ICliInstaller>().InstallAsync();
        CliStatusMessage = result.Message;
        if (!result.Success)
        {
            // Throwing lets the runner treat the result as a failure; the installer's message has
            // already been assigned for display.
            throw new InvalidOperationException(result.Message);
        }
    });
    [RelayCommand]
    private Task RepairCliAsync() => RunSettingsActionAsync(async () =>
    {
        using var scope = scopeFactory.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ICliInstaller>().RepairShadowingAsync();
        CliStatusMessage = result.Message;
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    });

    private Task RefreshCliStatusAsync()
    {
        using var scope = scopeFactory.CreateScope();
        // ApplyCliStatus overwrites CliStatusMessage with a generic description, so the message
        // from the last install or repair is saved here and restored after the flags update.
        var message = CliStatusMessage;
        ApplyCliStatus(scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus());
        CliStatusMessage = message;
        return Task.CompletedTask;
    }

    private void ApplyCliStatus(CliInstallStatus status)
    {
        ZensavexCliOnPath = status.OnPath;
        // Install is offered only when the binary exists but is not on PATH. Repair needs all
        // three conditions. For example, OnPath true, CliBinaryFound true and ShadowedByPath null
        // leaves both flags false.
        CanInstallCli = !status.OnPath && status.CliBinaryFound;
        CanRepairCli = status.OnPath && status.CliBinaryFound && status.ShadowedByPath is not null;
        CliStatusMessage = CliInstaller.DescribeCliStatus(status);
        ClaudeCode.ApplySharedCliStatus(status);
        Codex.ApplySharedCliStatus(status);
        OpenCode.ApplySharedCliStatus(status);
    }
}
