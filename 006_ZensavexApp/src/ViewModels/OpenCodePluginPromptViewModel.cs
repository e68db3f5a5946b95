using System;
using System.Threading.Tasks;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Onboarding prompt that offers to install the zensavex-status OpenCode plugin — and the
/// zensavex CLI first, when OpenCode is present but <c>zensavex</c> is not on PATH — once the
/// user already has OpenCode installed. Both steps live in services usable without
/// Avalonia (the plugin service shells out to the OpenCode CLI, which also installs the
/// SDK the plugin imports), so the UI stays a thin consent-and-feedback layer. Exposed
/// as the <c>detail</c> of an <see cref="AppPromptCoordinator"/> presentation:
/// <see cref="CloseCommand"/> backs <c>Not now</c>, <see cref="RequestClose"/> is wired by
/// that coordinator, and the coordinator consumes <see cref="InstallSucceeded"/> in its
/// <c>onClose</c> callback — raising the what's-new presentation after a successful
/// install, which gives <c>&lt;ZensavexHintTarget /&gt;</c> hosts time to re-evaluate.
/// </summary>
public partial class OpenCodePluginPromptViewModel(IServiceScopeFactory scopeFactory, bool updateMode = false, string? shippedVersion = null) : ViewModelBase, IClosableViewModel
{
    // The injected factory mints the install's scopes (CLI installer + plugin service).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstall), nameof(InstallOnEnter))]
    private bool _installSucceeded;

    /// <summary>
    /// Stays true after a failed or CLI-only attempt, so the user can retry; only a successful
    /// plugin install turns it off.
    /// </summary>
    public bool CanInstall => !InstallSucceeded;

    // Update flow installs are deliberate; Enter there would silently become
    // "install the whole status-plugin pipeline" when the user meant to dismiss.
    // Dispatcher's primary-on-Enter reads this binding — one gate, no duplicate
    // key handling on the dialog itself.
    public bool InstallOnEnter => CanInstall && !IsUpdate;

    /// <summary>
    /// Fixed at construction; the title, action label, body and Enter behavior never switch
    /// mid-prompt.
    /// </summary>
    public bool IsUpdate { get; } = updateMode;
    public string TitleText => IsUpdate
        ? "Update the OpenCode plugin?"
        : "Enable OpenCode workspace status?";
    public string ActionLabel => IsUpdate ? "Update" : "Install";

    /// <summary>
    /// A null version falls back to the word "newer", giving "...differs from the newer copy this
    /// Zensavex ships...".
    /// </summary>
    public string BodyText { get; } = updateMode
        ? "The zensavex-status plugin in ~/.config/opencode/plugin differs from the "
          + (shippedVersion ?? "newer") + " copy this Zensavex ships, which reports a turn "
          + "that ended with an error. The update applies to new OpenCode sessions. "
          + "Manage it later in Settings > Agents."
        : "The zensavex-status plugin reports OpenCode working, waiting and done states to "
          + "Zensavex. It is one file in ~/.config/opencode/plugin and loads automatically in "
          + "new OpenCode sessions. Manage it later in Settings > Agents.";

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    public Action? RequestClose { get; set; }

    [RelayCommand]
    public Task InstallAsync() => RunGuardedAsync(async () =>
    {
        // One scope covers the CLI installer and the plugin service, and is disposed only after
        // both awaits finish.
        using var scope = scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        string? cliInstallMessage = null;
        // The CLI step runs only when zensavex is off PATH; if it fails, the plugin install is never
        // tried and the failure text stays shown.
        if (!cliInstaller.GetStatus().OnPath)
        {
            StatusMessage = "Installing the zensavex CLI…";
            var cliIntent = await cliInstaller.InstallAsync();
            if (!cliIntent.Success)
            {
                StatusMessage = cliIntent.Message;
                return;
            }

            // Kept so the CLI outcome is still visible after the plugin result overwrites the
            // status line.
            cliInstallMessage = cliIntent.Message;
        }

        StatusMessage = IsUpdate
            ? "Updating the zensavex-status plugin…"
            : "Installing the zensavex-status plugin…";
        var result = await scope.ServiceProvider.GetRequiredService<IOpenCodePluginService>()
            .InstallAsync();
        // For example, plugin "Installed." and CLI "Added to PATH." show as "Installed. Added to
        // PATH."; with no CLI step, only the plugin message is shown.
        StatusMessage = cliInstallMessage is null
            ? result.Message
            : $"{result.Message} {cliInstallMessage}";
        // Set last, so the close callback reads it only once the final message is in place.
        InstallSucceeded = result.Success;
    });

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
