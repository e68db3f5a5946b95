/*
 * Installs the zensavex CLI first when it is not on the PATH, then the Codex plugin, reporting
 * each step through StatusMessage. One service scope serves both installs during a run. Once the
 * plugin install reports success, CanInstall turns false.
 */
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Offers to install the bundled `zensavex-status` Codex plugin, installing the zensavex CLI first
/// when it is not on the PATH.
/// </summary>
public partial class CodexPluginPromptViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;

    public CodexPluginPromptViewModel(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInstall))]
    private bool installSucceeded;

    public bool CanInstall => !InstallSucceeded;

    /// <summary>Host callback that closes the dialog.</summary>
    public Action? RequestClose { get; set; }

    [RelayCommand]
    public Task InstallAsync() => RunGuardedAsync(() => InstallCoreAsync());

    private async Task InstallCoreAsync()
    {
        // The scope lives until the method returns, so both installers are resolved from it and
        // disposed together.
        using var scope = _scopeFactory.CreateScope();
        var cli = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        string? cliInstallMessage = null;
        if (!cli.GetStatus().OnPath)
        {
            StatusMessage = "Installing the zensavex CLI…";
            var cliResult = await cli.InstallAsync();
            // A failed CLI install stops the run before the plugin step and leaves
            // InstallSucceeded unchanged.
            if (!cliResult.Success)
            {
                StatusMessage = cliResult.Message;
                return;
            }

            cliInstallMessage = cliResult.Message;
        }

        StatusMessage = "Installing the zensavex-status plugin…";
        var result = await scope.ServiceProvider.GetRequiredService<ICodexPluginService>().InstallAsync();
        // The plugin's message comes first, with the CLI's message appended only when the CLI was
        // installed in this run.
        StatusMessage = cliInstallMessage is null ? result.Message : result.Message + " " + cliInstallMessage;
        // A failed plugin install sets this to false, which keeps Install available for another
        // try.
        InstallSucceeded = result.Success;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
