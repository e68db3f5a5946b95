using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Integration prompts (Claude Code / Codex / OpenCode plugin offers and their pre-launch
/// preflights) and the agent-launch preflight.
/// </summary>
public partial class MainWindowViewModel
{
    // ---------------------------------------------------------------------
    // Claude Code plugin auto-prompt
    // ---------------------------------------------------------------------

    /// <summary>
    /// After load, once (per install, not per selection): if the Claude Code CLI is
    /// installed and the plugin is not, offer to install it — unless the offer has
    /// already been shown, or there never was an agent workspace. When an installed copy
    /// is older than the shipped one, offer an update once per shipped version.
    /// </summary>
    private async Task MaybePromptClaudeCodePluginAsync()
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;
            var plugin = scope.ServiceProvider.GetService<IClaudeCodePluginService>();
            if (plugin is null) return;
            // Probe the default profile (shared install) and each registered profile's store.
            var statuses = await ClaudePluginProfiles.ReadAllAsync(plugin, scope.ServiceProvider.GetService<IClaudeProfileService>());
            // Entry 0 is the default profile, the shared install. The install prompt and the
            // remembered status both use only this entry; the update check below looks at every
            // entry.
            var status = statuses[0].Status;
            RememberStatusPlugin("claude", status.ClaudeCliFound, status.PluginInstalled);

            // Heartbeat hook: ensured for the default profile and every registered profile's
            // store — independent of the plugin prompts and the suppressions below.
            await EnsureStatuslineHeartbeatsAsync(plugin, statuses.Select(s => s.Target.ConfigDir).ToList());

            if (!status.ClaudeCliFound) return;
            // Suppression applies only to the offers. The status has already been remembered and
            // the heartbeats ensured above.
            if (_startupOffersSuppressed) return;

            if (!status.PluginInstalled)
            {
                // The in-memory flag is checked first, so the settings read only happens the first
                // time in a session.
                var shown = _claudeCodePluginPromptShown
                    || await settings.GetBoolAsync("claudeCode.pluginPromptShown");
                if (!shown)
                {
                    // The prompt-shown flag is deliberately left unset here. Someone who has never
                    // had an agent workspace still gets the offer once they have one.
                    if (!Onboarding.HasEverHadAgentWorkspace) return;
                    _claudeCodePluginPromptShown = true;
                    await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
                    ClaudeCodePluginPromptRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // The offer was already shown in an earlier session. The flag is cached so later
                // pre-launch checks return early without reading settings again.
                _claudeCodePluginPromptShown = true;
            }
            else
            {
                // The plugin is installed: remember that so later spawns skip the check.
                var seen = _claudeCodePluginPromptShown
                    || await settings.GetBoolAsync("claudeCode.pluginPromptShown");
                if (!seen)
                {
                    _claudeCodePluginPromptShown = true;
                    await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
                }
            }

            // Some profile's copy is older than what this version of the app ships.
            var outdated = statuses.FirstOrDefault(s => ClaudePluginProfiles.NeedsUpdate(s.Status))?.Status;
            if (outdated is null) return;
            // Offer each shipped version at most once, no matter how many profiles or
            // restarts show it the same outdated copy; on the next version the offer is
            // due again.
            if (await settings.GetAsync("claudeCode.pluginUpdatePromptedVersion") == outdated.ShippedVersion) return;
            // The version is recorded before the dialog is raised, so the offer counts as made
            // even if the dialog is dismissed or never shown.
            await settings.SetAsync("claudeCode.pluginUpdatePromptedVersion", outdated.ShippedVersion);
            // These are cached so CreateClaudeCodePluginUpdatePromptViewModel can show the same
            // version pair that triggered the offer.
            _pluginUpdateInstalledVersion = outdated.InstalledVersion;
            _pluginUpdateShippedVersion = outdated.ShippedVersion;
            ClaudeCodePluginUpdatePromptRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Claude Code plugin prompt check failed");
        }
    }

    /// <summary>
    /// Ensures the statusline heartbeat wiring for each given config dir's install. Every
    /// dir is probed on its own; changes are logged as information, failures stay
    /// debug-logged.
    /// </summary>
    private async Task EnsureStatuslineHeartbeatsAsync(IClaudeCodePluginService plugin,
        IReadOnlyList<string?> configDirs)
    {
        foreach (var dir in configDirs)
        {
            // A null dir means the default install. The label is only for the logs.
            var label = dir ?? "~/.claude";
            try
            {
                var result = await plugin.EnsureStatuslineHeartbeatAsync(dir);
                if (result.Changed)
                    _logger?.LogInformation("Statusline heartbeat upgrade ({ConfigDir}): {Message}", label, result.Message);
                else if (!result.Success)
                    _logger?.LogDebug("Statusline heartbeat upgrade ({ConfigDir}) failed: {Message}", label, result.Message);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Statusline heartbeat upgrade ({ConfigDir}) failed", label);
            }
        }
    }

    /// <summary>
    /// Raised when there is an outdated OpenCode plugin copy that should be offered a one-click
    /// update. The view shows a dialog for <see cref="CreateOpenCodePluginUpdatePromptViewModel"/>.
    /// </summary>
    public event EventHandler? OpenCodePluginUpdatePromptRequested;

    /// <summary>
    /// After load, once per shipped version: if OpenCode is installed, the plugin is
    /// installed, and its copy is not current, offer a one-click update. Suppressed with
    /// the other startup offers; never auto-installs.
    /// </summary>
    private async Task MaybeOfferOpenCodePluginUpdateAsync()
    {
        if (_scopeFactory is null) return;
        try
        {

            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            var plugin = scope.ServiceProvider.GetService<IOpenCodePluginService>();
            if (settings is null || plugin is null) return;

            var status = await plugin.GetStatusAsync();
            // The status is remembered before the suppression and eligibility checks, so the off
            // hint reuses this probe even when no offer is made.
            RememberStatusPlugin("opencode", status.OpenCodeCliFound, status.PluginInstalled);
            if (_startupOffersSuppressed) return;
            // A missing plugin is not offered here. This path only updates an existing copy and
            // never installs one.
            if (!status.OpenCodeCliFound || !status.PluginInstalled || status.PluginCurrent) return;
            var shipped = status.ShippedVersion;
            // Without a shipped version there is nothing to compare with or record, so no offer is
            // made.
            if (shipped is null) return;

            // Offer each shipped version at most once; on the next version the offer is due again.
            if (await settings.GetAsync("opencode.pluginUpdatePromptedVersion") == shipped) return;
            await settings.SetAsync("opencode.pluginUpdatePromptedVersion", shipped);
            _openCodePluginUpdateShippedVersion = shipped;
            OpenCodePluginUpdatePromptRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "OpenCode plugin update check failed");
        }
    }

    /// <summary>
    /// The update dialog for an outdated OpenCode plugin copy, or null when the scope factory
    /// is unavailable. The caller shows it as a dialog and drives its
    /// <see cref="OpenCodePluginPromptViewModel.InstallCommand"/>.
    /// </summary>
    public OpenCodePluginPromptViewModel? CreateOpenCodePluginUpdatePromptViewModel() =>
        _scopeFactory is null
            ? null
            : new OpenCodePluginPromptViewModel(_scopeFactory, isUpdate: true, _openCodePluginUpdateShippedVersion);

    /// <summary>
    /// The Claude Code plugin dialog for AI Preferences supports all three states:
    /// missing, outdated, or already current. The install action remains available
    /// for repair or reinstall.
    /// </summary>
    public ClaudeCodePluginPromptViewModel? CreateClaudeCodePluginPromptViewModel() =>
        _scopeFactory is null ? null : new ClaudeCodePluginPromptViewModel(_scopeFactory, isUpdate: false);

    /// <summary>
    /// The update dialog for an outdated Claude Code plugin copy, cached version pair
    /// baked in. The caller shows it as a dialog and drives its
    /// <see cref="ClaudeCodePluginPromptViewModel.InstallCommand"/>.
    /// </summary>
    public ClaudeCodePluginPromptViewModel? CreateClaudeCodePluginUpdatePromptViewModel() =>
        _scopeFactory is null ? null
            : new ClaudeCodePluginPromptViewModel(_scopeFactory, isUpdate: true,
                installedVersionOverride: _pluginUpdateInstalledVersion,
                shippedVersionOverride: _pluginUpdateShippedVersion);

    /// <summary>
    /// Shows a plugin prompt dialog via the dialog service, then rechecks the AI panel's
    /// status off hint so it does not linger after the dialog closes.
    /// </summary>
    public async Task ShowPluginPromptAsync(ViewModelBase prompt)
    {
        if (_dialogService is null) return;
        await _dialogService.ShowDialogAsync(prompt);
        // The dialog may have installed a plugin, so the cached missing-plugin results are dropped
        // and probed again.
        await RecheckStatusOffHintAsync();
    }

    /// <summary>
    /// Remembers a status check — including the CLI-missing case — so the status
    /// off-hint can use it without its own probe.
    /// </summary>
    private void RememberStatusPlugin(string kind, bool cliFound, bool pluginInstalled)
    {
        // A finished task is stored in the same map as the probes. A missing CLI counts as "not
        // missing" (false), so the hint only appears when the CLI exists but the plugin does not.
        _statusPluginMissing[kind] = Task.FromResult<bool?>(cliFound && !pluginInstalled);
    }

    /// <summary>
    /// True when the given harness's status plugin is missing — the CLI is installed but
    /// the plugin is not. Uses a remembered result when there is one, otherwise starts
    /// and caches a probe. Null means nobody knows — no hint then.
    /// </summary>
    private Task<bool?> GetStatusPluginMissingAsync(string kind)
    {
        if (_statusPluginMissing.TryGetValue(kind, out var cached)) return cached;
        // The probe task itself is cached before it finishes, so lookups made while it is still
        // running share this one probe and do not start more.
        var probe = ProbeStatusPluginMissingAsync(kind);
        _statusPluginMissing[kind] = probe;
        return probe;
    }

    /// <summary>
    /// The missing-status-plugin probe: asks the harness's plugin service for its status.
    /// Observed only — never creates or fixes anything. A failed probe returns null and
    /// forgets the cached task, so a later lookup can retry.
    /// </summary>
    private async Task<bool?> ProbeStatusPluginMissingAsync(string kind)
    {
        bool? missing = null;
        try
        {
            if (_scopeFactory is not null)
            {
                using var scope = _scopeFactory.CreateScope();
                switch (kind)
                {
                    case "claude" when scope.ServiceProvider.GetService<IClaudeCodePluginService>() is { } claude:
                        var claudeStatus = await claude.GetStatusAsync();
                        missing = claudeStatus.ClaudeCliFound && !claudeStatus.PluginInstalled;
                        break;
                    case "codex" when scope.ServiceProvider.GetService<ICodexPluginService>() is { } codex:
                        var codexStatus = await codex.GetStatusAsync();
                        missing = codexStatus.CodexCliFound && !codexStatus.PluginInstalled;
                        break;
                    case "opencode" when scope.ServiceProvider.GetService<IOpenCodePluginService>() is { } opencode:
                        var openCodeStatus = await opencode.GetStatusAsync();
                        missing = openCodeStatus.OpenCodeCliFound && !openCodeStatus.PluginInstalled;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Status plugin check for {Kind} failed", kind);
        }

        // Only a failed probe still cached as unfinished is dropped; when RememberStatusPlugin has
        // already stored a real result, that result stays in place and is not forgotten.
        if (missing is null && _statusPluginMissing.TryGetValue(kind, out var cachedTask)
            && !cachedTask.IsCompleted)
            _statusPluginMissing.Remove(kind);
        return missing;
    }

    /// <summary>
    /// Whether <paramref name="worktreePath"/> is a Claude profile workspace — its
    /// recorded launch carries a Claude profile.
    /// </summary>
    private async Task<bool> IsClaudeProfileWorkspaceAsync(string worktreePath)
    {
        if (_scopeFactory is null) return false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var launches = scope.ServiceProvider.GetService<IWorkspaceLaunchService>();
            // A workspace with no recorded launch, or no launch service, counts as not a profile
            // workspace.
            return launches is not null
                && (await launches.GetAsync(worktreePath))?.ClaudeProfileId is not null;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Reading the launch profile of {Path} failed", worktreePath);
            return false;
        }
    }

    /// <summary>Rechecks the missing status plugin off hint after plugin setup finishes.</summary>
    private Task RecheckStatusOffHintAsync()
    {
        // The whole cache is cleared, not just one harness, because the dialog that just closed
        // could have changed any plugin's state.
        _statusPluginMissing.Clear();
        return RefreshStatusOffHintAsync(AiPanel?.Properties.Node);
    }

    /// <summary>
    /// Fixes the status off hint's gap: for Claude, offer its plugin dialog; otherwise
    /// open the status integrations area.
    /// </summary>
    [RelayCommand]
    private async Task FixStatusIntegrationAsync()
    {
        // Only Claude has a dialog here. Other harnesses, or a Claude dialog that could not be
        // created, fall through to the integrations area.
        if (Onboarding.StatusOffHarnessKind == "claude")
        {
            if (CreateClaudeCodePluginPromptViewModel() is { } claudePrompt)
            {
                await ShowPluginPromptAsync(claudePrompt);
                return;
            }
        }
        await OpenStatusIntegrationsAsync();
    }

    /// <summary>
    /// Work every agent launch needs before its command runs: put the zensavex CLI on the
    /// PATH so hooks can resolve it, then offer the harness's status plugin if it's
    /// missing (Claude only for the shared install, not for profile workspace sessions).
    /// </summary>
    private async Task PrepareAgentLaunchAsync(string harnessKind, string? claudeConfigDir)
    {
        // The CLI goes on PATH first, because the plugins offered next run hooks that call it by
        // its bare name.
        await EnsureZensavexCliOnPathAsync();
        await PrepareClaudePluginBeforeLaunchAsync(harnessKind, claudeConfigDir);

        // Each prepare method returns at once unless the harness kind matches, so at most one of
        // them does any work.
        await PrepareCodexPluginBeforeLaunchAsync(harnessKind);
        await PrepareOpenCodePluginBeforeLaunchAsync(harnessKind);
    }

    /// <summary>
    /// Makes sure the zensavex CLI is somewhere the agents' hooks will find it (PATH). Warns
    /// when a different zensavex shadows it, offers a reinstall for a stale link, installs it
    /// on Windows, and otherwise toasts a signpost to settings.
    /// Runs once per app session.
    /// </summary>
    internal async Task EnsureZensavexCliOnPathAsync()
    {
        if (_zensavexCliChecked || _scopeFactory is null) return;
        // The flag is set before any work, so a failure or exception still counts as the one check
        // for this session and is not repeated.
        _zensavexCliChecked = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            if (installer is null) return;

            var status = installer.GetStatus();
            LogZensavexCliStatus(status);
            if (status.OnPath)
            {
                // A shadowing zensavex only matters when this app has its own binary to switch to.
                // Otherwise the repair action would have nothing to point at.
                if (status.ShadowedByPath is { } shadow && status.CliBinaryFound)
                {
                    // A different zensavex wins PATH, so hooks would call it instead of this app's CLI.
                    _logger?.LogWarning("zensavex CLI: {Shadow} is first on PATH and is not this app's CLI ({Bundled}); agent status may misreport",
                        shadow, status.CliBinaryPath);
                    Toasts.Show($"A different zensavex ({AbbreviateHome(shadow)}) is first on your PATH, so agent status may misreport.",
                        "Use this app's CLI",
                        action: () => _ = RepairShadowingZensavexCliAsync(), duration: TimeSpan.FromSeconds(12));
                }
                return;
            }

            // The reinstall is offered only when the bundled binary exists to link to.
            if (status.StaleLinkTarget is not null && status.CliBinaryFound)
            {
                // The installed link points at a target that no longer exists; offer to reinstall.
                Toasts.Show("Reinstall the zensavex command to repair /usr/local/bin/zensavex after this update.",
                    "Reinstall", action: () => _ = ReinstallZensavexCliAsync());
                return;
            }

            // Windows: install the bundled CLI so it is on PATH.
            if (OperatingSystem.IsWindows() && status.CliBinaryFound)
            {
                var result = await installer.InstallAsync();
                _logger?.LogInformation("zensavex CLI auto-install: success={Success} {Message}", result.Success, result.Message);
                if (result.Success)
                {
                    Toasts.Show("Installed the zensavex CLI so agents can report their status.");
                    return;
                }
            }

            Toasts.Show("Agent status is off: the zensavex CLI isn't on your PATH.",
                "Open settings", action: () => OpenSettingsCommand.ExecuteAsync(null));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "zensavex CLI pre-launch check failed");
        }
    }

    private void LogZensavexCliStatus(CliInstallStatus status) =>
        _logger?.LogInformation("zensavex CLI: onPath={OnPath} resolved={Resolved} bundled={Bundled} shadowed={Shadowed}",
            status.OnPath, status.ResolvedPath, status.CliBinaryPath, status.ShadowedByPath is not null);

    /// <summary>Home prefix as the tilde notation people write paths in.</summary>
    private static string AbbreviateHome(string path)
    {
        if (OperatingSystem.IsWindows()) return path;
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        // The "/" suffix makes sure only real children of home get a tilde, so a sibling such as
        // "/home/al2" under "/home/al" is left alone. For example, "/home/al/bin/zensavex" becomes
        // "~/bin/zensavex".
        return !string.IsNullOrEmpty(home) && path.StartsWith(home + "/", StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }

    /// <summary>Runs the repair that makes bare 'zensavex' resolve to this app's own CLI.</summary>
    internal async Task RepairShadowingZensavexCliAsync()
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            if (installer is null) return;
            var result = await installer.RepairShadowingAsync();
            _logger?.LogInformation("zensavex CLI shadow repair: success={Success} {Message}", result.Success, result.Message);
            // Logging the status again records whether the repair actually changed which zensavex
            // wins PATH.
            LogZensavexCliStatus(installer.GetStatus());
            Toasts.Show(result.Message, duration: TimeSpan.FromSeconds(12));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "zensavex CLI shadow repair failed");
        }
    }

    /// <summary>Runs the install again — repairs a link whose target no longer exists.</summary>
    private async Task ReinstallZensavexCliAsync()
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var installer = scope.ServiceProvider.GetService<ICliInstaller>();
            if (installer is null) return;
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
    /// The plugin auto-offer folded into the pre-launch flow: a Claude launch into the
    /// shared install with the plugin missing waits behind the plugin dialog (reusing the
    /// existing prompt). A profile workspace session is never offered here.
    /// </summary>
    private async Task PrepareClaudePluginBeforeLaunchAsync(string harnessKind, string? claudeConfigDir)
    {
        if (!string.Equals(harnessKind, "claude", StringComparison.Ordinal)) return;
        // A non-null config dir means a profile workspace, which is never given the offer here.
        if (claudeConfigDir is not null) return; // profile workspace: never offered here
        // A launch that arrives while a preflight is already running waits for that preflight and
        // then returns. This way two launches never open the plugin dialog twice.
        var existing = _claudePluginPreflightTask;
        if (existing is not null)
        {
            await existing;
            return;
        }
        // Without an owner window the dialog service cannot show the dialog, so the check is
        // skipped. It stays due for a later launch, because nothing marks it as shown.
        if (_claudeCodePluginPromptShown || _scopeFactory is null || _dialogService is not { HasOwner: true })
            return; // the plugin check already ran (or no scope factory is available to re-check)

        var preflight = CheckAndOfferClaudePluginAsync();
        _claudePluginPreflightTask = preflight;
        try
        {
            await preflight;
        }
        finally
        {
            // Clear the slot only when it still holds this preflight, so a newer preflight stored
            // here later is never wiped by an older one finishing.
            if (ReferenceEquals(_claudePluginPreflightTask, preflight))
            {
                _claudePluginPreflightTask = null;
            }
        }
    }

    /// <summary>
    /// Checks the Claude Code plugin and, when it is missing and the offer was never shown,
    /// shows the plugin prompt through the dialog service.
    /// </summary>
    private async Task CheckAndOfferClaudePluginAsync()
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;
            // The offer was already made; no CLI probe to repeat.
            if (await settings.GetBoolAsync("claudeCode.pluginPromptShown"))
            {
                _claudeCodePluginPromptShown = true;
                return;
            }
            var plugin = scope.ServiceProvider.GetService<IClaudeCodePluginService>();
            if (plugin is null) return;

            var status = await plugin.GetStatusAsync();
            RememberStatusPlugin("claude", status.ClaudeCliFound, status.PluginInstalled);
            if (!status.ClaudeCliFound || status.PluginInstalled) return;

            // The offer is marked as shown before the dialog opens, so a failure during the dialog
            // still never repeats the offer.
            _claudeCodePluginPromptShown = true;
            await settings.SetBoolAsync("claudeCode.pluginPromptShown", true);
            if (CreateClaudeCodePluginPromptViewModel() is { } prompt)
                await _dialogService!.ShowDialogAsync(prompt);
            // This is not awaited, so the launch continues without waiting for the hint refresh.
            _ = RecheckStatusOffHintAsync();
        }
        catch (Exception ex)
        {
            // A probe failure never blocks a launch — the offer simply doesn't happen this spawn.
            _logger?.LogDebug(ex, "Claude Code plugin pre-launch check failed");
        }
    }

    private async Task PrepareCodexPluginBeforeLaunchAsync(string harnessKind)
    {
        if (!string.Equals(harnessKind, "codex", StringComparison.Ordinal)) return;
        var existing = _codexPluginPreflightTask;
        if (existing is not null)
        {
            await existing;
            return;
        }
        if (_codexPluginPromptShown || _scopeFactory is null || _dialogService is not { HasOwner: true }) return;

        var preflight = CheckAndOfferCodexPluginAsync();
        _codexPluginPreflightTask = preflight;
        try
        {
            await preflight;
        }
        finally
        {
            if (ReferenceEquals(_codexPluginPreflightTask, preflight))
            {
                _codexPluginPreflightTask = null;
            }
        }
    }

    /// <summary>
    /// Checks the Codex plugin and, when it is missing and the offer was never shown,
    /// shows the plugin prompt through the dialog service.
    /// </summary>
    private async Task CheckAndOfferCodexPluginAsync()
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;
            // This is the Codex version of the Claude check: an offer made earlier skips the
            // probe, and the result is cached in memory.
            if (await settings.GetBoolAsync("codex.pluginPromptShown")) { _codexPluginPromptShown = true; return; }
            var plugin = scope.ServiceProvider.GetService<ICodexPluginService>();
            if (plugin is null) return;

            var status = await plugin.GetStatusAsync();
            RememberStatusPlugin("codex", status.CodexCliFound, status.PluginInstalled);
            if (!status.CodexCliFound || status.PluginInstalled) return;

            // The offer is marked as shown before the dialog, the same as for Claude, so it is
            // made at most once.
            _codexPluginPromptShown = true;
            await settings.SetBoolAsync("codex.pluginPromptShown", true);
            var prompt = new CodexPluginPromptViewModel(_scopeFactory);
            await _dialogService!.ShowDialogAsync(prompt);
            _ = RecheckStatusOffHintAsync();
        }
        catch (Exception ex)
        {
            // A probe failure never blocks a launch — the offer simply doesn't happen this spawn.
            _logger?.LogDebug(ex, "Codex plugin prompt check failed");
        }
    }

    /// <summary>
    /// The OpenCode plugin offer folded into the pre-launch flow: an OpenCode launch waits
    /// behind a running check, or starts one when the offer was never shown.
    /// </summary>
    private async Task PrepareOpenCodePluginBeforeLaunchAsync(string harnessKind)
    {
        if (!string.Equals(harnessKind, "opencode", StringComparison.Ordinal)) return;
        var existing = _openCodePluginPreflightTask;
        if (existing is not null)
        {
            await existing;
            return;
        }
        if (_openCodePluginPromptShown || _scopeFactory is null || _dialogService is not { HasOwner: true })
            return; // the offer was already shown, or no scope factory is available to re-check

        var preflight = CheckAndOfferOpenCodePluginAsync();
        _openCodePluginPreflightTask = preflight;
        try
        {
            await preflight;
        }
        finally
        {
            if (ReferenceEquals(_openCodePluginPreflightTask, preflight))
            {
                _openCodePluginPreflightTask = null;
            }
        }
    }
}
