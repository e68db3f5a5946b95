/*
 * Runs the checks made before an agent launches and holds the repository-adding commands.
 * EnsureZensavexCliOnPathAsync inspects the bundled zensavex CLI through ICliInstaller and then
 * warns, offers a repair or auto-installs. The Claude and Codex prepare methods each run their
 * check-and-offer routine once at a time: a concurrent caller awaits the stored in-flight task
 * instead of starting another. They share in-memory "prompt shown" flags with persisted settings
 * keys, so each plugin offer appears at most once per install. AddLocalRepositoryAsync and
 * OpenAddRepositoryAsync hand a chosen folder to AddLocalPathAsync, or clone through IRepoService
 * and then refresh and select the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.Services.Telemetry;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

#pragma warning disable MVVMTK0034

namespace Zensavex.App.ViewModels;

/// <summary>
/// Main window ViewModel
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{


    /// <summary>
    /// Re-computes the Status-off hint for the panel's current node, dropping any
    /// memoised plugin checks first.
    /// </summary>
    private Task RecheckStatusOffHintAsync()
    {
        // A fresh plugin probe beats any memo.
        _statusPluginMissing.Clear();
        // Clearing the memo first makes the refresh probe the plugins again rather than reuse an
        // earlier answer.
        return RefreshStatusOffProbeAsync(AiPanel?.Properties.Node);
    }


    /// <summary>
    /// Installs or repairs the bundled zensavex CLI when it's off PATH. Awaited before the
    /// agent launches; once per window session, and skipped while the status setup is
    /// installing the CLI itself.
    /// </summary>
    internal async Task EnsureZensavexCliOnPathAsync()
    {
        // The flag makes the check run once per window session, and without a scope factory there
        // is nothing to resolve the installer from.
        if (_zensavexCliChecked || _scopeFactory == null) return;
        // The status setup is installing the CLI itself.
        if (_statusSetup is { IsInstallingZensavexCli: true })
            return;

        // The preflight is awaited, so the state checked above may have changed by the time it
        // returns.
        if (!await PreflightAllowsZensavexCliAsync()) return;
        // Repeats the earlier checks because another caller or the status setup may have started
        // during the awaited preflight.
        if (_zensavexCliChecked || _statusSetup?.IsInstallingZensavexCli == true) return;
        // Set before the work starts, so a thrown exception or an early return still counts as the
        // session's one attempt.
        _zensavexCliChecked = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            // A missing installer registration ends the check silently, and the session flag stays
            // set.
            if (installer == null) return;
            var status = installer.GetStatus();
            LogZensavexCliStatus(status);
            // Being on PATH is enough unless another binary takes precedence; either way no
            // install or settings toast follows.
            if (status.OnPath)
            {
                // A different zensavex earlier on PATH shadows our file — agent status would misreport.
                if (status.ShadowedByPath is { } shadow && status.CliBinaryFound)
                {
                    // Only the shadowing path and the bundled path are logged; the toast shows the
                    // shadowing path shortened by AbbreviateHome.
                    _logger?.LogWarning(
                        "zensavex CLI: {Shadow} is first on PATH and is not this app's CLI ({Bundled}); agent status may misreport",
                        shadow, status.CliBinaryPath);
                    Toasts.Show(
                        $"A different zensavex ({AbbreviateHome(shadow)}) is first on your PATH, so agent status may misreport.",
                        "Use this app's CLI",
                        () => RepairShadowingZensavexCliAsync(),
                        TimeSpan.FromSeconds(12));
                }
                return;
            }
            // A stale link left behind by an update: offer a reinstall to repair it.
            if (status.StaleLinkTarget != null && status.CliBinaryFound)
            {
                // A stale link is only repaired when the bundled binary exists, since a reinstall
                // needs it.
                Toasts.Show(
                    "Reinstall the zensavex command to repair /usr/local/bin/zensavex after this update.",
                    "Reinstall", () => ReinstallZensavexCliAsync());
                return;
            }
            // The automatic install runs only when the Windows preflight property is true and the
            // bundled binary was found.
            if (ZensavexCliPreflightOnWindows && status.CliBinaryFound)
            {
                var result = await installer.InstallAsync();
                _logger?.LogInformation("zensavex CLI auto-install: success={Success} {Message}", result.Success, result.Message);
                // A failed install falls through to the generic "Agent status is off" toast below.
                if (result.Success)
                {
                    Toasts.Show("Installed the zensavex CLI so agents can report their status.");
                    return;
                }
            }
            // Reached when the CLI is off PATH and nothing above returned early, for example when
            // the bundled binary is absent.
            Toasts.Show(
                "Agent status is off: the zensavex CLI isn't on your PATH.",
                "Open settings", () => OpenSettingsCommand.ExecuteAsync(null));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "zensavex CLI pre-launch check failed");
        }
    }

    private void LogZensavexCliStatus(CliInstallStatus status)
    {
        // Logs whether a shadowing path exists rather than its value; the path itself is logged by
        // the warning above.
        _logger?.LogInformation(
            "zensavex CLI: onPath={OnPath} resolved={Resolved} bundled={Bundled} shadowed={Shadowed}",
            status.OnPath,
            status.ResolvedPath, status.CliBinaryPath, status.ShadowedByPath != null);
    }


    /// <summary>
    /// The pre-launch check for the Claude Code plugin (parallel to the bundled-CLI
    /// preflight above): once per install, offer its install if it isn't there.
    /// </summary>
    private async Task PrepareClaudePluginBeforeLaunchAsync(string harnessKind, string? claudeConfigDir)
    {
        // The comparison is ordinal and case-sensitive, so only the exact "claude" kind is
        // checked.
        if (!string.Equals(harnessKind, "claude", StringComparison.Ordinal))
            return;

        // A custom Claude config folder gets no plugin offer.
        if (claudeConfigDir is not null)
        {
            return;
        }

        // Join a check already running (e.g. a concurrent launch).
        if (_claudePluginPreflightTask is { } inFlight)
        {
            // The caller waits for the running check to finish and does not start a second one, so
            // a concurrent launch never shows a second prompt.
            await inFlight;
            return;
        }

        // A prompt needs a dialog service with an owner window; without one the check is skipped
        // and nothing is flagged, so a later launch tries again.
        if (_claudeCodePluginPromptShown || _scopeFactory == null || _dialogService?.HasOwner != true)
            return;

        var preflight = CheckAndOfferClaudePluginAsync();
        _claudePluginPreflightTask = preflight;
        try { await preflight; }
        finally
        {
            // Clears the field only if it still holds this run's task, so a newer task stored in
            // the meantime is not dropped.
            if (ReferenceEquals(_claudePluginPreflightTask, preflight))
                _claudePluginPreflightTask = null;
        }
    }

    private async Task CheckAndOfferClaudePluginAsync()
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings == null) return;
            // The persisted key keeps the offer to once per install; the in-memory flag copies it
            // so later launches skip the settings read.
            if (await settings.GetBoolAsync("claudeCode.pluginPromptShown", false))
            {
                _claudeCodePluginPromptShown = true;
                return;
            }

            var pluginService = scope.ServiceProvider.GetService<IClaudeCodePluginService>();
            if (pluginService == null) return;
            var status = await pluginService.GetStatusAsync();
            // Recorded before the early returns, so the probe result is kept even when no prompt
            // follows.
            RememberStatusPlugin("claude", status.ClaudeCliFound, status.PluginInstalled);
            if (!status.ClaudeCliFound) return;
            if (status.PluginInstalled) return;

            // While setup holds the harness, the method returns before any flag is set, so the
            // offer can still appear on a later launch.
            bool holds = IsSetupHandoffActive || (await StatusSetupHoldsAsync("claude"));
            if (holds) return;

            // Both flags are set before the dialog opens, so closing or failing the dialog never
            // brings the offer back.
            _claudeCodePluginPromptShown = true;
            await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
            // If the factory returns null, no dialog is shown but the offer still counts as made.
            if (CreateClaudeCodePluginPromptViewModel() is { } prompt)
                await _dialogService!.ShowDialogAsync(prompt);
            // Refreshes the status-off hint after the dialog, since the user may have installed
            // the plugin from it.
            RecheckStatusOffHintAsync();
        }
        catch (Exception ex)
        {
            // Best-effort: never block a launch on the check itself.
            _logger?.LogDebug(ex, "Claude Code plugin pre-launch check failed");
        }
    }

    /// <summary>
    /// Codex analogue of PrepareClaudePluginBeforeLaunchAsync: once per install, offer
    /// the one-click install. A failed plugin check stays silent and unflagged so a
    /// later launch retries.
    /// </summary>
    private async Task PrepareCodexPluginBeforeLaunchAsync(string harnessKind)
    {
        if (!string.Equals(harnessKind, "codex", StringComparison.Ordinal))
            return;

        // Join a check already running (e.g. a concurrent launch).
        if (_codexPluginPreflightTask is { } inFlight)
        {
            await inFlight;
            return;
        }

        if (_codexPluginPromptShown || _scopeFactory == null || _dialogService?.HasOwner != true)
            return;

        var preflight = CheckAndOfferCodexPluginAsync();
        _codexPluginPreflightTask = preflight;
        try { await preflight; }
        finally
        {
            if (ReferenceEquals(_codexPluginPreflightTask, preflight))
                _codexPluginPreflightTask = null;
        }
    }

    private async Task CheckAndOfferCodexPluginAsync()
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings == null) return;
            // Uses its own settings key, separate from the Claude one, so each harness is offered
            // once independently.
            if (await settings.GetBoolAsync("codex.pluginPromptShown", false))
            {
                _codexPluginPromptShown = true;
                return;
            }

            var pluginService = scope.ServiceProvider.GetService<ICodexPluginService>();
            if (pluginService == null) return;
            var status = await pluginService.GetStatusAsync();
            // A failed probe returns before recording status or setting a flag, so the next launch
            // probes again.
            if (status.PluginCheckFailed) return;
            RememberStatusPlugin("codex", status.CodexCliFound, status.PluginInstalled);
            if (!status.CodexCliFound) return;
            if (status.PluginInstalled) return;

            bool holds = IsSetupHandoffActive || (await StatusSetupHoldsAsync("codex"));
            if (holds) return;

            _codexPluginPromptShown = true;
            await settings.SetBoolAsync("codex.pluginPromptShown", true);
            await _dialogService!.ShowDialogAsync(new CodexPluginPromptViewModel(_scopeFactory!));
            RecheckStatusOffHintAsync();
        }
        catch (Exception ex)
        {
            // Best-effort: never block a launch on the check itself.
            _logger?.LogDebug(ex, "Codex plugin prompt check failed");
        }
    }


    /// <summary>
    /// Command to add local repository
    /// </summary>
    [RelayCommand]
    private async Task AddLocalRepositoryAsync()
    {
        // Without a folder picker or scope factory the command does nothing.
        if (_folderPicker == null || _scopeFactory == null) return;

        string? path;
        try
        {
            path = await _folderPicker.PickFolderAsync("Select a repository or folder");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Folder picker failed");
            await ShowErrorDialogAsync("Couldn't open folder picker", ex.Message);
            return;
        }

        // A cancelled picker yields an empty or null path, and nothing is added.
        if (string.IsNullOrWhiteSpace(path)) return;
        await AddLocalPathAsync(path);
    }

    /// <summary>
    /// Opens the Add Repository dialog (clone or pick a local folder).
    /// </summary>
    [RelayCommand]
    private async Task OpenAddRepositoryAsync()
    {
        if (_scopeFactory == null || _dialogService == null) return;

        // The code host accounts are read before the dialog is built, because the dialog view
        // model takes them in its constructor.
        var vm = new AddRepositoryDialogViewModel(_scopeFactory, await CodeHostAccountsRead.ReadAsync(_scopeFactory));
        var ok = await _dialogService.ShowDialogAsync<bool>(vm);
        // Covers both a dismissed dialog and a confirmed one that produced no result.
        if (!ok || vm.Result == null) return;

        // The result names a repository that is already known, so it is only selected and nothing
        // is cloned.
        if (vm.Result.ExistingRepositoryId is { } existingId)
        {
            SelectRepositoryById(existingId);
            return;
        }

        var cloneRequest = vm.Result.CloneRequest;
        if (cloneRequest != null)
        {
            IsBusy = true;
            // The URL is sanitized before it is shown or logged; the raw URL goes only to the
            // clone request and to CloneFailureText.
            StatusMessage = $"Cloning {GitUrlSecurity.Sanitize(cloneRequest.Url)}...";
            try
            {
                CloneRepositoryResult cloned;
                using (var scope = _scopeFactory.CreateScope())
                {
                    cloned = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                        .CloneRepositoryAsync(cloneRequest);
                }
                // Refreshes first so the cloned repository is in the list when it is selected by
                // id.
                await RefreshAsync();
                SelectRepositoryById(cloned.RepositoryId);
                StatusMessage = $"Cloned {cloneRequest.Name}";
                Toasts.Show($"Repository cloned: {cloneRequest.Name}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Clone failed for {Url}", GitUrlSecurity.Sanitize(cloneRequest.Url));
                var friendly = Zensavex.Application.Services.CodeHosts.CloneFailureText.For(ex, cloneRequest.Url);
                StatusMessage = $"Clone failed: {friendly}";
                // Clears the busy state before the error dialog so the window does not look busy
                // while the dialog is open; the finally block clears it again on every path.
                IsBusy = false;
                await ShowErrorDialogAsync("Clone failed", friendly);
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        // A confirmed result with neither an existing id nor a clone request adds its local path,
        // if one is set.
        if (!string.IsNullOrEmpty(vm.Result.LocalPath))
        {
            await AddLocalPathAsync(vm.Result.LocalPath);
        }
    }

}
