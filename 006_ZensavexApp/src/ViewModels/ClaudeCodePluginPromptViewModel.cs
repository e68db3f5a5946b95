using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>One row of the update dialog's results list: a profile, what to show for it, and how to style it.</summary>
/// <param name="ProfileName">Label of the profile the plugin was updated for.</param>
/// <param name="Success">Whether the plugin is now installed and enabled for this profile.</param>
/// <param name="Version">Version now installed, when known.</param>
/// <param name="ErrorMessage">What went wrong, when <paramref name="Success"/> is false.</param>
public sealed record ClaudePluginProfileResult(string ProfileName, bool Success, string? Version, string? ErrorMessage)
{
    /// <summary>Short status text for the row chip, for example "Updated" or "Update failed".</summary>
    public string StatusText => Success
        ? (string.IsNullOrWhiteSpace(Version) ? "Updated" : $"Updated to v{Version}")
        : "Update failed";

    /// <summary>Semantic tone the results list uses to colour the row.</summary>
    public NavTone Tone => Success ? NavTone.Green : NavTone.Red;

    /// <summary>Icon drawn before the profile name.</summary>
    public LucideIconKind Icon => Success ? LucideIconKind.CircleCheck : LucideIconKind.CircleX;
}

/// <summary>
/// Drives the confirmation dialog that offers to install or update the Zensavex Claude Code plugin.
/// Installing runs <see cref="IClaudeCodePluginService.InstallAsync"/>; updating walks the Claude profiles.
/// </summary>
public partial class ClaudeCodePluginPromptViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// A fresh scope is created for each attempt, so scoped services are never shared between
    /// retries.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly string _offerText;

    /// <summary>
    /// The last cross-profile update pass, kept so <c>RetryFailedAsync</c> re-runs only the
    /// failed profiles instead of re-walking the ones that already succeeded.
    /// </summary>
    private ClaudePluginUpdateResult? _updateResult;

    public string TitleText
    {
        get
        {
            if (InstallSucceeded)
                return IsUpdate ? "Claude Code plugin updated" : "Claude Code plugin installed";

            if (!HasResult)
                return IsUpdate ? "Update the Claude Code plugin?" : "Install the Claude Code plugin?";

            // A result is on screen: say whether the whole operation failed or only some profiles.
            if (!IsUpdate) return "Couldn't install the Claude Code plugin";
            // Partial success gets its own title. This relies on ProfileResults holding the rows
            // from the latest pass.
            return ProfileResults.Any(p => p.Success)
                ? "Some profiles couldn't be updated"
                : "Couldn't update the Claude Code plugin";
        }
    }

    /// <summary>
    /// Once a result is shown, the primary button turns into a retry of the same operation.
    /// </summary>
    public string ActionLabel => HasResult
        ? (IsUpdate ? "Retry update" : "Retry install")
        : (IsUpdate ? "Update" : "Install");

    public string CloseLabel => HasResult ? "Close" : "Not now";

    public string BodyText
    {
        get
        {
            if (InstallSucceeded)
                return "Start a new Claude Code session to use the plugin. "
                    + "Existing sessions keep their current version.";

            if (!HasResult)
                return _offerText;

            // Per-profile rows carry the detail when there are any; otherwise show the single-install message.
            return HasProfileResults
                ? "Review the results below, then retry the failed profiles. Updates apply to new Claude Code sessions."
                : "Review the error below, then try again.";
        }
    }

    /// <summary>Set by the host (<see cref="Zensavex.App.Views.ClaudeCodePluginPromptDialog"/>) so closing closes the Window.</summary>
    public Action? RequestClose { get; set; }

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstall), nameof(TitleText), nameof(BodyText))]
    private bool installSucceeded;

    /// <summary>
    /// True once <see cref="InstallAsync"/> has produced a result — drives the title/body/button labels
    /// so a failure is shown as a failure and offers a retry rather than the original offer. Cleared at
    /// the start of each attempt so the retry flips the prompt back.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TitleText), nameof(BodyText), nameof(ActionLabel), nameof(CloseLabel))]
    private bool hasResult;

    /// <summary>
    /// Per-profile results shown in an update dialog's list. Empty for a single install and before
    /// any attempt: the list only renders once there is something to report.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProfileResults), nameof(TitleText), nameof(BodyText))]
    private IReadOnlyList<ClaudePluginProfileResult> profileResults = Array.Empty<ClaudePluginProfileResult>();

    /// <summary>True once there is at least one per-profile result to show.</summary>
    public bool HasProfileResults => ProfileResults.Count > 0;

    /// <summary>True until the install succeeds — there's nothing to install once the plugin is in.</summary>
    public bool CanInstall => !InstallSucceeded;

    /// <summary>
    /// When true the prompt is in update mode: it shows update wording and accepting updates the
    /// plugin across the Claude profiles. Fixed at construction — the dialog is built fresh for each occurrence.
    /// </summary>
    public bool IsUpdate { get; }

    /// <summary>
    /// The three optional arguments only shape the offer text and mode. They are read once, and
    /// IsUpdate never changes afterwards.
    /// </summary>
    public ClaudeCodePluginPromptViewModel(
        IServiceScopeFactory scopeFactory,
        bool isUpdate = false,
        string? installedVersion = null,
        string? shippedVersion = null)
    {
        _scopeFactory = scopeFactory;
        IsUpdate = isUpdate;
        // A missing installed version is shown as an unknown version. When the installed version already
        // matches the shipped one, the update switches to the copy bundled with Zensavex.
        _offerText = isUpdate && (installedVersion is null || installedVersion != shippedVersion)
            ? $"Update zensavex-status from {installedVersion ?? "an unknown version"} to {shippedVersion}. "
                + "The update applies to new Claude Code sessions. Manage it in Settings > Agents."
            : isUpdate
                ? $"Zensavex now ships the zensavex-status plugin itself. Update to switch from the old "
                    + "GitHub copy to the one bundled with Zensavex, which stays in step with the app. "
                    + "The update applies to new Claude Code sessions. Manage it in Settings > Agents."
                : "Show Claude Code's status in Zensavex and get notified when it needs your input. "
                    + "The plugin applies to new Claude Code sessions. Manage it in Settings > Agents.";
    }

    /// <summary>
    /// Installs the zensavex CLI first when it isn't already on PATH — the plugin's bare
    /// <c>zensavex</c> hook calls would fail otherwise — then installs or updates the plugin.
    /// </summary>
    /// <remarks>
    /// Updating covers every Claude profile; installing registers the plugin once.
    /// </remarks>
    [RelayCommand]
    public Task InstallAsync() => RunGuardedAsync(async () =>
    {
        // Clears the previous attempt first so the title, body and list flip back to progress
        // while the retry runs.
        HasResult = false;
        ProfileResults = Array.Empty<ClaudePluginProfileResult>();
        StatusMessage = null;
        using var scope = _scopeFactory.CreateScope();
        var cliInstaller = scope.ServiceProvider.GetRequiredService<ICliInstaller>();
        string? cliInstallMessage = null;
        // The CLI is checked and installed before the plugin, because the plugin's hooks call
        // zensavex by bare name.
        if (!cliInstaller.GetStatus().OnPath)
        {
            StatusMessage = "Installing the zensavex CLI…";
            var cliResult = await cliInstaller.InstallAsync();
            if (!cliResult.Success)
            {
                // A CLI failure ends the attempt before the plugin is touched. The CLI's message
                // becomes the error shown, and InstallSucceeded keeps its earlier value.
                StatusMessage = cliResult.Message;
                HasResult = true;
                return;
            }
            // Kept so a successful CLI install is still reported after the plugin's own message.
            cliInstallMessage = cliResult.Message;
        }

        StatusMessage = IsUpdate ? "Updating the zensavex-status plugin…" : "Installing the zensavex-status plugin…";
        var pluginService = scope.ServiceProvider.GetRequiredService<IClaudeCodePluginService>();
        if (IsUpdate)
        {
            // After a failed pass, re-run only the failed profiles; otherwise walk every profile.
            var previous = _updateResult;
            // Only a previous pass that failed triggers a retry of its failed profiles. No
            // previous pass, or a successful one, walks every profile. The profile service is
            // optional here: GetService may return null.
            var result = previous is not { Success: false }
                ? await ClaudePluginProfiles.UpdateOutdatedAsync(
                    pluginService,
                    scope.ServiceProvider.GetService<IClaudeProfileService>())
                : await ClaudePluginProfiles.RetryFailedAsync(pluginService, previous);
            // Stored so the next InstallAsync call can retry only what failed in this pass.
            _updateResult = result;
            // The shipped version is shown for each row, whatever the outcome. An error message is
            // kept only for failed rows.
            ProfileResults = result.Profiles
                .Select(p => new ClaudePluginProfileResult(
                    p.Target.Label,
                    p.Result.Success,
                    p.ShippedVersion,
                    p.Result.Success ? null : p.Result.Message))
                .ToList();
            // In update mode the per-profile rows carry the detail, so the status line is cleared.
            StatusMessage = null;
            InstallSucceeded = result.Success;
        }
        else
        {
            var result = await pluginService.InstallAsync();
            // When the CLI was installed as well, its message follows the plugin's message after a
            // blank line.
            StatusMessage = cliInstallMessage is null ? result.Message : $"{result.Message}\n\n{cliInstallMessage}";
            InstallSucceeded = result.Success;
        }
        // Set last so the title and labels switch to result wording only after InstallSucceeded
        // and the rows are final.
        HasResult = true;
    });

    /// <summary>Closes the dialog.</summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
