using Zensavex.App.Services.Telemetry;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// What the status step decided for one agent: whether its status integration can be installed,
/// is already on, or why not; the directory it would go into; and whether it reports through the
/// zensavex command, which then has to be on the PATH first.
/// </summary>
internal sealed record StatusTargetDecision(
    StatusInstallability Verdict,
    EffectiveStatusTarget? Target,
    string? Reason,
    bool NeedsZensavexCli);

/// <summary>
/// Runs an agent's CLI check and decides its status target from it.
/// </summary>
internal static class AgentStatusDetector
{
    /// <summary>The agents the status step offers, in the order they are shown.</summary>
    private static readonly string[] StatusKinds = ["claude", "codex", "opencode"];

    /// <summary>Checks every status-plugin agent from one CLI snapshot.</summary>
    public static async Task<IReadOnlyList<AgentStatusDetection>> DetectAllAsync(
        IServiceScopeFactory scopes, CancellationToken cancellationToken = default)
    {
        CliInstallStatus cli;
        InstalledHarnesses installed;
        using (var scope = scopes.CreateScope())
        {
            cli = scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();
            installed = scope.ServiceProvider.GetService<AgentCliPresence>()?.Probe() ?? InstalledHarnesses.Unknown;
        }
        var detections = await Task.WhenAll(
            StatusKinds.Select(kind => DetectAsync(kind, scopes, cli, installed, cancellationToken)));
        return detections;
    }

    /// <summary>Checks one agent and decides where, and whether, its status can be set up.</summary>
    public static async Task<AgentStatusDetection> DetectAsync(
        string kind,
        IServiceScopeFactory scopes,
        CliInstallStatus cli,
        InstalledHarnesses installed,
        CancellationToken cancellationToken = default)
    {
        var check = await AgentChecks.RunAsync(kind, scopes, cli, installed, stored: null,
            cancellationToken: cancellationToken);
        if (!StatusKinds.Contains(kind))
        {
            return new AgentStatusDetection(check, new StatusTargetDecision(StatusInstallability.NotApplicable, null, null, false));
        }

        EffectiveStatusTarget? target = null;
        using (var scope = scopes.CreateScope())
        {
            var services = scope.ServiceProvider;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var shell = services.GetService<LoginShellEnvironment>();
            try
            {
                var profileDir = kind == "claude"
                    ? await AgentStatusTargets.RememberedClaudeConfigDirAsync(services, cancellationToken)
                    : null;
                target = AgentStatusTargets.Resolve(kind, profileDir, home,
                    shell?.State ?? LoginShellState.NotApplicable, shell?.Environment,
                    Environment.GetEnvironmentVariable);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new AgentStatusDetection(check, new StatusTargetDecision(StatusInstallability.TargetUnknown, null, ex.Message, false));
            }
        }

        var needsCli = AiHarness.All.Any(o => o.Kind == kind && o.StatusNeedsZensavexOnPath) && !cli.OnPath;
        return new AgentStatusDetection(check, Decide(check, target, cli, needsCli));
    }

    private static StatusTargetDecision Decide(
        AgentCheckResult check, EffectiveStatusTarget target, CliInstallStatus cli, bool needsCli)
    {
        StatusTargetDecision Verdict(StatusInstallability verdict, string? reason = null) =>
            new(verdict, target, reason, needsCli);

        if (!check.Succeeded) return Verdict(StatusInstallability.CheckFailed, check.Failure);
        if (check.Install != AgentInstallState.Installed) return Verdict(StatusInstallability.CliNotFound);
        if (target.Conflict == StatusTargetConflict.ShellDiffers)
        {
            return Verdict(StatusInstallability.ShellTargetDiffers,
                $"Your shell points at {target.ShellDirectory}, not {target.Label}.");
        }

        switch (check.Kind)
        {
            case "claude" when check.Claude is { } claude:
                if (claude.Plugin is { PluginInstalled: true, UpdateAvailable: false })
                    return Verdict(StatusInstallability.AlreadyOn);
                break;
            case "codex" when check.Codex is { } codex:
                if (codex.Plugin.PluginsUnsupported) return Verdict(StatusInstallability.PluginsUnsupported);
                if (codex.Plugin.PluginCheckFailed)
                    return Verdict(StatusInstallability.CheckFailed, codex.Plugin.CheckFailure);
                if (codex.Plugin is { PluginInstalled: true, UpdateAvailable: false })
                    return Verdict(codex.StatusConfirmed ? StatusInstallability.AlreadyOn : StatusInstallability.AwaitingTrust);
                break;
            case "opencode" when check.OpenCode is { } openCode:
                if (openCode.Plugin is { PluginInstalled: true, PluginIsCurrent: true })
                    return Verdict(StatusInstallability.AlreadyOn);
                break;
        }

        // The plugin reports through the zensavex command: without a bundled binary to link, the
        // command can't be put on the PATH, so status stays off.
        if (needsCli && !cli.CliBinaryFound) return Verdict(StatusInstallability.ZensavexCliUnavailable);
        return Verdict(StatusInstallability.Installable);
    }
}
