using System.Diagnostics.CodeAnalysis;

using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>Drives the on-demand onboarding card that installs the optional <c>zensavex-status</c> plugin.</summary>
public partial class CodexPluginPromptViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstall))]
    private bool installSucceeded;

    /// <summary>True while the install action is still available (it is hidden once the install succeeds).</summary>
    public bool CanInstall => !InstallSucceeded;

    /// <summary>Set by the dialog host; invoked to dismiss the card.</summary>
    [SuppressMessage("Design", "CA1044:Properties should not be write only")]
    public Action? RequestClose { get; set; }

    public CodexPluginPromptViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task InstallAsync() => RunGuardedAsync(async () =>
    {
        // One scope serves both installers and is disposed when this lambda finishes.
        using var scope = _scopeFactory.CreateScope();

        // The plugin loader needs the `zensavex` CLI; install the companion first so both come up together.
        var (cliInstalled, cliInstallMessage) = await ZensavexCliStep.EnsureAsync(
            scope.ServiceProvider.GetRequiredService<ICliInstaller>(),
            onInstalling: () => StatusMessage = "Installing the zensavex CLI…");
        // The plugin step is skipped when the CLI is unavailable. InstallSucceeded stays false, so
        // the install action remains available to retry.
        if (!cliInstalled)
        {
            StatusMessage = cliInstallMessage;
            return;
        }

        StatusMessage = "Installing the zensavex-status plugin…";
        var result = await scope.ServiceProvider.GetRequiredService<ICodexPluginService>().InstallAsync();
        // When the CLI step returned a message, it is appended after the plugin's message so both
        // outcomes are shown.
        StatusMessage = cliInstallMessage is null ? result.Message : $"{result.Message} {cliInstallMessage}";
        // A success hides the install action through CanInstall, and a failure leaves it
        // available.
        InstallSucceeded = result.Success;
    });

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
