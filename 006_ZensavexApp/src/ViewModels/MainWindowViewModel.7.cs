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
    /// Whether the kind's CLI is found but its plugin isn't installed.
    /// NULL: the check failed or couldn't tell (e.g. Codex's failed plugin check).
    /// An unsettled result drops the kind's pending memo so a later check re-evaluates.
    /// </summary>
    private async Task<bool?> ProbeStatusPluginMissingAsync(string kind)
    {
        bool? missing = null;
        try
        {
            if (_scopeFactory != null)
            {
                using var scope = _scopeFactory.CreateScope();
                var sp = scope.ServiceProvider;
                if (kind == "claude" && sp.GetService<IClaudeCodePluginService>() is { } claudePlugins)
                {
                    var status = await claudePlugins.GetStatusAsync();
                    missing = status.ClaudeCliFound && !status.PluginInstalled;
                }
                else if (kind == "codex" && sp.GetService<ICodexPluginService>() is { } codexPlugins)
                {
                    var status = await codexPlugins.GetStatusAsync();
                    // A failed Codex check yields null rather than false, so callers cannot read
                    // it as "plugin present" and stop asking.
                    missing = status.PluginCheckFailed ? null : status.CodexCliFound && !status.PluginInstalled;
                }
                else if (kind == "opencode" && sp.GetService<IOpenCodePluginService>() is { } openCodePlugins)
                {
                    var status = await openCodePlugins.GetStatusAsync();
                    missing = status.OpenCodeCliFound && !status.PluginInstalled;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Status plugin check for {Kind} failed", kind);
        }
        // Only a still-running memo is dropped on an unsettled result, so a concurrent caller
        // cannot keep waiting on an answer this probe could not give; a completed memo stays put.
        if (!missing.HasValue && _statusPluginMissing.TryGetValue(kind, out var memoised) && !memoised.IsCompleted)
            _statusPluginMissing.Remove(kind);
        return missing;
    }

    /// <summary>True when the worktree launches with a Claude Code profile. Best-effort:
    /// errors read as "not a Claude workspace".</summary>
    private async Task<bool> IsClaudeProfileWorkspaceAsync(string worktreePath)
    {
        if (_scopeFactory == null) return false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var launch = scope.ServiceProvider.GetService<IWorkspaceLaunchService>();
            return launch != null && (await launch.GetAsync(worktreePath))?.ClaudeProfileId != null;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Reading the launch profile of {Path} failed", worktreePath);
            return false;
        }
    }

    /// <summary>
    /// Re-computes the Status-off hint for the panel's current node, dropping any
    /// memoised plugin checks first.
    /// </summary>
    private Task RecheckStatusOffHintAsync()
    {
        // A fresh plugin probe beats any memo.
        _statusPluginMissing.Clear();
        return RefreshStatusOffHintAsync(AiPanel?.Properties.Node);
    }

    /// <summary>
    /// The hint's one-click repair: shows the Claude Code plugin prompt when the hint is
    /// for Claude Code, otherwise opens the Status integrations.
    /// </summary>
    [RelayCommand]
    private async Task FixStatusIntegrationAsync()
    {
        // Falls back to the integrations page when the hint is for another harness or no Claude
        // prompt can be built.
        if (Onboarding.StatusOffHarnessKind == "claude"
            && CreateClaudeCodePluginPromptViewModel() is { } prompt)
        {
            await ShowPluginPromptAsync(prompt);
            return;
        }
        await OpenStatusIntegrationsAsync();
    }

    /// <summary>
    /// Runs the pre-launch checks before an agent starts: the zensavex CLI on PATH, then
    /// the plugin offer for the harness being launched.
    /// </summary>
    private async Task PrepareAgentLaunchAsync(string harnessKind, string? claudeConfigDir)
    {
        // Order matters: the CLI is placed on PATH first, then only the plugin step matching
        // harnessKind does any work; the other two return at once.
        await EnsureZensavexCliOnPathAsync();
        await PrepareClaudePluginBeforeLaunchAsync(harnessKind, claudeConfigDir);
        await PrepareCodexPluginBeforeLaunchAsync(harnessKind);
        await PrepareOpenCodePluginBeforeLaunchAsync(harnessKind);
    }

    /// <summary>
    /// Installs or repairs the bundled zensavex CLI when it's off PATH. Awaited before the
    /// agent launches; once per window session, and skipped while the status setup is
    /// installing the CLI itself.
    /// </summary>
    internal async Task EnsureZensavexCliOnPathAsync()
    {
        if (_zensavexCliChecked || _scopeFactory == null) return;
        // The status setup is installing the CLI itself.
        if (_statusSetup is { IsInstallingZensavexCli: true })
            return;

        if (!await PreflightAllowsZensavexCliAsync()) return;
        // The first check ran before the preflight await; another caller may have set the flag or
        // the status setup may have started installing meanwhile, so both are tested again before
        // claiming the session-wide check.
        if (_zensavexCliChecked || _statusSetup?.IsInstallingZensavexCli == true) return;
        // Set before the install work so a concurrent launch returns early instead of probing
        // twice; a failure below still leaves it set, so there is no second try this session.
        _zensavexCliChecked = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            if (installer == null) return;
            var status = installer.GetStatus();
            LogZensavexCliStatus(status);
            if (status.OnPath)
            {
                // A different zensavex earlier on PATH shadows our file — agent status would misreport.
                if (status.ShadowedByPath is { } shadow && status.CliBinaryFound)
                {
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
                Toasts.Show(
                    "Reinstall the zensavex command to repair /usr/local/bin/zensavex after this update.",
                    "Reinstall", () => ReinstallZensavexCliAsync());
                return;
            }
            // Silent auto-install only runs on Windows with the bundled binary present; if it
            // fails, the generic "status is off" toast below is shown instead.
            if (ZensavexCliPreflightOnWindows && status.CliBinaryFound)
            {
                var result = await installer.InstallAsync();
                _logger?.LogInformation("zensavex CLI auto-install: success={Success} {Message}", result.Success, result.Message);
                if (result.Success)
                {
                    Toasts.Show("Installed the zensavex CLI so agents can report their status.");
                    return;
                }
            }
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
        _logger?.LogInformation(
            "zensavex CLI: onPath={OnPath} resolved={Resolved} bundled={Bundled} shadowed={Shadowed}",
            status.OnPath,
            status.ResolvedPath, status.CliBinaryPath, status.ShadowedByPath != null);
    }

    /// <summary>Collapses the home directory to ~ for toasts (paths still log in full).</summary>
    private static string AbbreviateHome(string path)
    {
        // Windows paths are shown unshortened.
        if (OperatingSystem.IsWindows()) return path;
        string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Needs the trailing separator so a sibling such as "/home/al2" is not shortened under
        // home "/home/al"; e.g. "/home/al/bin/zensavex" becomes "~/bin/zensavex".
        return !string.IsNullOrEmpty(home) && path.StartsWith(home + "/", StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }

    /// <summary>
    /// The toast's fix for a shadowing zensavex: re-point the PATH entry at the bundled CLI.
    /// </summary>
    internal async Task RepairShadowingZensavexCliAsync()
    {
        if (_scopeFactory == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            if (installer == null) return;
            var result = await installer.RepairShadowingAsync();
            _logger?.LogInformation("zensavex CLI shadow repair: success={Success} {Message}", result.Success, result.Message);
            LogZensavexCliStatus(installer.GetStatus());
            Toasts.Show(result.Message, duration: TimeSpan.FromSeconds(12));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "zensavex CLI shadow repair failed");
        }
    }

    /// <summary>The toast's fix for a broken zensavex entrypoint: same install action, framed as repair.</summary>
    private async Task ReinstallZensavexCliAsync()
    {
        if (_scopeFactory == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            if (installer == null) return;
            var result = await installer.InstallAsync();
            _logger?.LogInformation("zensavex CLI reinstall: success={Success} {Message}", result.Success, result.Message);
            Toasts.Show(result.Message);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "zensavex CLI reinstall failed");
        }
    }

    /// <summary>
    /// The pre-launch check for the Claude Code plugin (parallel to the bundled-CLI
    /// preflight above): once per install, offer its install if it isn't there.
    /// </summary>
    private async Task PrepareClaudePluginBeforeLaunchAsync(string harnessKind, string? claudeConfigDir)
    {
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
            // A joining caller does not re-run the check once the shared run ends, even when that
            // run returned early without prompting.
            await inFlight;
            return;
        }

        // Without a dialog owner there is nothing to show the prompt on, so the check is skipped
        // and left unflagged for a later launch.
        if (_claudeCodePluginPromptShown || _scopeFactory == null || _dialogService?.HasOwner != true)
            return;

        var preflight = CheckAndOfferClaudePluginAsync();
        // Published before the await so a concurrent launch for the same harness joins this task
        // instead of opening a second prompt.
        _claudePluginPreflightTask = preflight;
        try { await preflight; }
        finally
        {
            // Clears the slot only if it still holds this run, so a later preflight stored
            // meanwhile is not wiped by this one's finally block.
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
            if (await settings.GetBoolAsync("claudeCode.pluginPromptShown"))
            {
                _claudeCodePluginPromptShown = true;
                return;
            }

            var pluginService = scope.ServiceProvider.GetService<IClaudeCodePluginService>();
            if (pluginService == null) return;
            var status = await pluginService.GetStatusAsync();
            RememberStatusPlugin("claude", status.ClaudeCliFound, status.PluginInstalled);
            if (!status.ClaudeCliFound) return;
            if (status.PluginInstalled) return;

            // When setup is handing off or holds this harness, return without setting the flag, so
            // a later launch can still offer the plugin.
            bool holds = IsSetupHandoffActive || (await StatusSetupHoldsAsync("claude"));
            if (holds) return;

            // The flag and the stored setting are written before the dialog opens, so the offer
            // counts as shown even if the dialog throws or is dismissed.
            _claudeCodePluginPromptShown = true;
            await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
            if (CreateClaudeCodePluginPromptViewModel() is { } prompt)
                await _dialogService!.ShowDialogAsync(prompt);
            // Not awaited: the hint refresh runs on its own so the launch is not held up by it.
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
            if (await settings.GetBoolAsync("codex.pluginPromptShown"))
            {
                _codexPluginPromptShown = true;
                return;
            }

            var pluginService = scope.ServiceProvider.GetService<ICodexPluginService>();
            if (pluginService == null) return;
            var status = await pluginService.GetStatusAsync();
            // Returns before RememberStatusPlugin and before the flag is set, so a failed check
            // neither records a result nor consumes the once-per-install offer.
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
    /// OpenCode analogue of PrepareClaudePluginBeforeLaunchAsync: once per install, offer
    /// the install if the plugin is missing.
    /// </summary>
    private async Task PrepareOpenCodePluginBeforeLaunchAsync(string harnessKind)
    {
        if (!string.Equals(harnessKind, "opencode", StringComparison.Ordinal))
            return;

        // Join a check already running (e.g. a concurrent launch).
        if (_openCodePluginPreflightTask is { } inFlight)
        {
            await inFlight;
            return;
        }

        if (_openCodePluginPromptShown || _scopeFactory == null || _dialogService?.HasOwner != true)
            return;

        var preflight = CheckAndOfferOpenCodePluginAsync();
        _openCodePluginPreflightTask = preflight;
        try { await preflight; }
        finally
        {
            if (ReferenceEquals(_openCodePluginPreflightTask, preflight))
                _openCodePluginPreflightTask = null;
        }
    }

    private async Task CheckAndOfferOpenCodePluginAsync()
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings == null) return;
            if (await settings.GetBoolAsync("opencode.pluginPromptShown"))
            {
                _openCodePluginPromptShown = true;
                return;
            }
            var pluginService = scope.ServiceProvider.GetService<IOpenCodePluginService>();
            if (pluginService == null) return;
            var status = await pluginService.GetStatusAsync();
            RememberStatusPlugin("opencode", status.OpenCodeCliFound, status.PluginInstalled);
            if (!status.OpenCodeCliFound) return;
            if (status.PluginInstalled) return;
            bool holds = IsSetupHandoffActive || (await StatusSetupHoldsAsync("opencode"));
            if (holds) return;
            _openCodePluginPromptShown = true;
            await settings.SetBoolAsync("opencode.pluginPromptShown", true);
            await _dialogService!.ShowDialogAsync(new OpenCodePluginPromptViewModel(_scopeFactory!));
            RecheckStatusOffHintAsync();
        }
        catch (Exception ex)
        {
            // Best-effort: never block a launch on the check itself.
            _logger?.LogDebug(ex, "OpenCode plugin prompt check failed");
        }
    }

    /// <summary>
    /// Experiment flags: the coauthors flag and IsolatedFolderSessions. On error both
    /// fall back to off.
    /// </summary>
    private async Task LoadExperimentalSettingsAsync(bool throwOnError = false)
    {
        bool coauthors = false;
        bool isolatedFolderSessions = false;
        try
        {
            using var scope = _scopeFactory?.CreateScope();
            var settings = scope?.ServiceProvider.GetService<ISettingsService>();
            if (settings != null)
            {
                // The flags are only read on builds with experimental features enabled;
                // elsewhere they behave as off.
                if (BuildInfo.ExperimentalFeaturesEnabled)
                    coauthors = await settings.GetBoolAsync("experimental.coauthors");
                // Each flag checks the build switch on its own; on other builds both stay false
                // without touching settings.
                if (BuildInfo.ExperimentalFeaturesEnabled)
                    isolatedFolderSessions = await settings.GetBoolAsync("experimental.isolatedFolderSessions");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to load experimental settings");
            // Both flags are reset even when the first read already succeeded, so a half-loaded
            // pair is never applied.
            ShowCoauthors = false;
            IsolatedFolderSessions = false;
            // The flags are already reset before rethrowing, so a caller catching the exception
            // still sees both off.
            if (throwOnError) throw;
            return;
        }

        ShowCoauthors = coauthors;
        IsolatedFolderSessions = isolatedFolderSessions;
    }

    /// <summary>
    /// Reloads the Claude telemetry setting into the launch path. On error, keeps the
    /// last known value.
    /// </summary>
    private async Task ReloadClaudeTelemetrySettingAsync(bool throwOnError = false)
    {
        if (_scopeFactory == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var launcher = scope.ServiceProvider.GetService<ClaudeTelemetryLauncher>();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (launcher == null || settings == null) return;
            // Defaults to enabled when the setting has never been stored.
            launcher.Enabled = await settings.GetBoolAsync("claudeCode.telemetryEnabled", true);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to reload the Claude telemetry setting");
            // On error the launcher's Enabled keeps its prior value; only the caller opting in
            // sees the exception.
            if (throwOnError) throw;
        }
    }

    /// <summary>
    /// Command to add local repository
    /// </summary>
    [RelayCommand]
    private async Task AddLocalRepositoryAsync()
    {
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

        // A cancelled picker gives null or blank; that is not treated as an error.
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

        var vm = new AddRepositoryDialogViewModel(_scopeFactory, await CodeHostAccountsRead.ReadAsync(_scopeFactory));
        var ok = await _dialogService.ShowDialogAsync<bool>(vm);
        if (!ok || vm.Result == null) return;

        // The dialog found the repository already known, so it is only selected, not added again.
        if (vm.Result.ExistingRepositoryId is { } existingId)
        {
            SelectRepositoryById(existingId);
            return;
        }

        var cloneRequest = vm.Result.CloneRequest;
        if (cloneRequest != null)
        {
            IsBusy = true;
            // The URL is sanitised before it reaches the status bar or the log, so the raw clone
            // URL is not shown there.
            StatusMessage = $"Cloning {GitUrlSecurity.Sanitize(cloneRequest.Url)}...";
            try
            {
                CloneRepositoryResult cloned;
                // The scope is disposed before RefreshAsync so the clone's services are released
                // before the list reloads.
                using (var scope = _scopeFactory.CreateScope())
                {
                    cloned = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                        .CloneRepositoryAsync(cloneRequest);
                }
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
                // Cleared before the error dialog so the busy state doesn't sit behind the modal;
                // finally clears it again on every path.
                IsBusy = false;
                await ShowErrorDialogAsync("Clone failed", friendly);
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        if (!string.IsNullOrEmpty(vm.Result.LocalPath))
        {
            await AddLocalPathAsync(vm.Result.LocalPath);
        }
    }

}
