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


    /// <summary>
    /// Raised when there is an outdated OpenCode plugin copy that should be offered a one-click
    /// update. The view shows a dialog for <see cref="CreateOpenCodePluginUpdatePromptViewModel"/>.
    /// </summary>
    public event EventHandler? OpenCodePluginUpdatePromptRequested;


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
                        missing = openCodeStatus.IsInstalled && !openCodeStatus.PluginInstalled;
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
