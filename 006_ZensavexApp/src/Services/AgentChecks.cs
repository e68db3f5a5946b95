using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services;

/// <summary>
/// Runs one agent's whole Settings check. <see cref="CheckClaudeAsync"/>,
/// <see cref="CheckCodexAsync"/> and <see cref="CheckOpenCodeAsync"/> read
/// the CLI version and plugin state from their services;
/// <see cref="CheckAntigravityAsync"/> locates its binary and probes its
/// version; <see cref="CheckCatalog"/> reports presence only for the other
/// catalog kinds.
/// </summary>
/// <remarks>
/// Every check gathers EVERYTHING before returning, and the return replaces
/// the whole card on the page: a check page never assembles one fact at a
/// time into a half-built card.
/// </remarks>
public static class AgentChecks
{
    /// <summary>
    /// A failed check returns a result that did not succeed and carries no
    /// record, so nothing is remembered. A successful check that couldn't
    /// read the version keeps the version the stored record had for an
    /// installed CLI. A fresh record that should replace the stored one is
    /// saved.
    /// </summary>
    public static async Task<AgentCheckResult> RunAsync(
        string kind,
        IServiceScopeFactory scopes,
        CliInstallStatus cli,
        InstalledHarnesses presence,
        AgentCheckRecord? stored,
        Func<DateTime>? utcNow = null,
        Func<string, string?>? locate = null,
        CancellationToken cancellationToken = default)
    {
        // Assigned only inside the try, so every path past the catch blocks holds a check's
        // result.
        AgentCheckResult result;
        try
        {
            // An unknown kind throws here and is caught below, so the caller gets a failed result
            // naming the kind rather than an exception.
            result = kind switch
            {
                "claude" => await CheckClaudeAsync(scopes, cli, presence, utcNow, cancellationToken),
                "codex" => await CheckCodexAsync(scopes, cli, presence, utcNow, cancellationToken),
                "opencode" => await CheckOpenCodeAsync(scopes, cli, presence, utcNow, cancellationToken),
                "antigravity" => await CheckAntigravityAsync(scopes, presence, locate, utcNow, cancellationToken),
                _ when AiHarness.IsCatalogKind(kind) => CheckCatalog(kind, presence),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an agent Settings checks."),
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The dialog is closing; there is no page left to post to.
            throw;
        }
        catch (Exception ex)
        {
            // A failed check carries no record, so the stored one is neither replaced nor touched.
            return new AgentCheckResult(kind, false, AgentInstallState.Unknown, null, ex.Message, null);
        }

        // Only a successful check with no version read falls back to memory; a failed result keeps
        // its null version.
        if (result is { Succeeded: true, CliVersion: null })
        {
            var verdict = result.Record;
            // The remembered version is borrowed only when both the fresh and the stored record
            // say the CLI is installed, so a CLI that has since gone missing never shows an old
            // version.
            if (verdict is { CliInstalled: true } && stored is { CliInstalled: true }
                && stored.CliVersion is { } remembered)
            {
                // The card and the record get the same remembered version, so what is saved
                // matches what is shown.
                result = result with { CliVersion = remembered, Record = verdict with { CliVersion = remembered } };
            }
        }

        var fresh = result.Record;
        // A null record (Unknown install state or a catalog kind) never compares true here, so
        // nothing is written for it.
        if (fresh?.ShouldReplace(stored) == true)
        {
            // Saving happens after the result is final, including any borrowed version.
            await RememberAsync(scopes, fresh, cancellationToken);
        }
        return result;
    }

    public static async Task<AgentCheckResult> CheckClaudeAsync(
        IServiceScopeFactory scopes,
        CliInstallStatus cli,
        InstalledHarnesses presence,
        Func<DateTime>? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // One scope per check, disposed on return, so each check resolves its own services.
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var plugin = services.GetRequiredService<IClaudeCodePluginService>();

        // Zensavex's plugin is installed PER CONFIG DIR, so the check reads it
        // where a new launch would mount it: one status for EVERY resolved
        // target (Settings shows them all), the representative being the
        // first target.
        ClaudeCodePluginStatus? own = null;
        // Set only by targets after the first; the first target's own update flag is read from it
        // directly below.
        var profileOutdated = false;
        var targets = new List<ClaudeTargetCheck>();
        foreach (var target in await ClaudePluginProfiles.TargetsAsync(
                     services.GetService<IClaudeProfileService>(), cancellationToken))
        {
            // Every target is read in turn with the same CLI status, so one slow config dir delays
            // the whole card.
            var profileStatus = await plugin.GetStatusAsync(target.ConfigDir, cancellationToken);
            targets.Add(new ClaudeTargetCheck(target.ConfigDir, target.Label, profileStatus));
            // The first target becomes the representative; later ones only add to the outdated
            // flag.
            if (own == null) own = profileStatus;
            else profileOutdated |= ClaudePluginProfiles.NeedsUpdate(profileStatus);
        }

        // No target resolved: read the default config dir.
        if (own is null)
        {
            // A null config dir reads the default one, and the card lists it as a single "Default"
            // target.
            own = await plugin.GetStatusAsync(null, cancellationToken);
            targets.Add(new ClaudeTargetCheck(null, "Default", own));
        }

        // The status line is read from the default config dir only, whatever targets resolved.
        var statusline = await plugin.GetStatuslineStatusAsync(null, cancellationToken);
        // A CLI found by the plugin probe overrides a presence scan that missed it.
        var install = Combine(presence.StateOf("claude"), own.ClaudeCliFound);
        // The version comes from the path the plugin probe resolved, not from a PATH scan.
        var version = await VersionAsync(services, own.ClaudeCliPath, cancellationToken);
        var record = RecordFor(
            "claude",
            install,
            version,
            own.PluginInstalled,
            own.UpdateAvailable || profileOutdated,
            own.InstalledVersion,
            utcNow);
        return new AgentCheckResult(
            "claude",
            Succeeded: true,
            install,
            version,
            Failure: null,
            record,
            new ClaudeAgentCheck(own, profileOutdated, statusline) { Targets = targets },
            Codex: null, OpenCode: null, Antigravity: null);
    }

    public static async Task<AgentCheckResult> CheckCodexAsync(
        IServiceScopeFactory scopes,
        CliInstallStatus cli,
        InstalledHarnesses presence,
        Func<DateTime>? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;

        // A missing Codex plugin service throws and RunAsync turns that into a failed result.
        var status = await services.GetRequiredService<ICodexPluginService>().GetStatusAsync(cli, cancellationToken);
        // Settings is optional here; without it the status reads as unconfirmed.
        var settings = services.GetService<ISettingsService>();
        // The stored value only counts when it parses as a date; its value is not otherwise
        // compared.
        var confirmed = IsConfirmed(settings == null
            ? null
            : await settings.GetAsync("codex.statusConfirmedAt", cancellationToken));

        var install = Combine(presence.StateOf("codex"), status.CodexCliFound);
        var version = await VersionAsync(services, status.CodexCliPath, cancellationToken);

        // ONE coherent card: the version above, then the plugin facts
        // from this same run. A failed `codex plugin list` replaces the
        // whole card with that failure instead of freezing a
        // half-checked one on screen. The install facts above are the
        // CLI probe's own, so they stand either way.
        if (status.PluginCheckFailed)
        {
            // The failure result still carries the install state and version, but no record, so
            // the stored check is kept.
            return new AgentCheckResult(
                "codex",
                Succeeded: false,
                install,
                version,
                status.CheckFailure ?? "Codex didn't answer.",
                Record: null);
        }

        var record = RecordFor(
            "codex",
            install,
            version,
            status.PluginsUnsupported ? null : status.PluginInstalled,
            status.UpdateAvailable,
            status.InstalledVersion,
            utcNow);
        return new AgentCheckResult(
            "codex", Succeeded: true, install, version, Failure: null, record,
            Claude: null,
            new CodexAgentCheck(status, confirmed),
            OpenCode: null, Antigravity: null);
    }

    public static async Task<AgentCheckResult> CheckOpenCodeAsync(
        IServiceScopeFactory scopes,
        CliInstallStatus cli,
        InstalledHarnesses presence,
        Func<DateTime>? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;

        var status = await services.GetRequiredService<IOpenCodePluginService>().GetStatusAsync(cli, cancellationToken);
        var install = Combine(presence.StateOf("opencode"), status.IsInstalled);
        var version = await VersionAsync(services, status.CliPath, cancellationToken);

        // OpenCode reports no plugin version, so the record always stores null for it.
        var record = RecordFor(
            "opencode",
            install,
            version,
            status.PluginInstalled,
            outdated: status.PluginInstalled && !status.PluginIsCurrent,
            pluginVersion: null,
            utcNow);
        return new AgentCheckResult(
            "opencode", Succeeded: true, install, version, Failure: null, record,
            Claude: null, Codex: null,
            new OpenCodeAgentCheck(status), Antigravity: null);
    }

    public static async Task<AgentCheckResult> CheckAntigravityAsync(
        IServiceScopeFactory scopes,
        InstalledHarnesses presence,
        Func<string, string?>? locate = null,
        Func<DateTime>? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();

        // Antigravity has no plugin service, so its install state is the presence scan's alone.
        var install = presence.StateOf("antigravity");
        // The binary is only located when the scan says it is installed; otherwise no version
        // probe runs.
        var path = install == AgentInstallState.Installed
            ? (locate ?? LocateOnAgentPath)(AntigravityExecutable)
            : null;
        string? version = null;
        if (path != null
            && scope.ServiceProvider.GetService<AgentCliVersionProbe>() is { } probe)
        {
            // The version probe runs from the catalog reader's working directory when one is
            // registered, else from the default under the data root.
            version = (await probe.GetAsync(path, scope.ServiceProvider.GetService<AntigravityCatalogReader>()?.WorkingDirectory
                    ?? AntigravityWorkingDirectory, cancellationToken))
                ?.ToString();
        }
        // No plugin for this agent: the record stores plugin state as unknown and never outdated.
        var record = RecordFor("antigravity", install, version, pluginInstalled: null, outdated: false, pluginVersion: null, utcNow);
        return new AgentCheckResult(
            "antigravity", Succeeded: true, install, version, Failure: null, record,
            Claude: null, Codex: null, OpenCode: null, new AntigravityAgentCheck(path));
    }

    /// <summary>
    /// Catalog kinds get presence only; with no record nothing is ever remembered for them.
    /// </summary>
    public static AgentCheckResult CheckCatalog(string kind, InstalledHarnesses presence)
        => new(kind, Succeeded: true, presence.StateOf(kind), CliVersion: null, Failure: null, Record: null);

    /// <summary>
    /// Antigravity's binary name. Tests pass their own locator through
    /// <see cref="RunAsync"/>.
    /// </summary>
    private const string AntigravityExecutable = "agy";

    internal static string AntigravityWorkingDirectory
        => AntigravityCatalogReader.WorkingDirectoryUnder(Zensavex.Domain.PlatformPaths.GetDefaultDataRoot());

    internal static string? LocateOnAgentPath(string executable) => AgentCliLocator.Locate(executable, CliInstaller.BuildAugmentedPath());

    /// <summary>
    /// A CLI the probe resolved is the strongest proof the agent is there: a
    /// login-shell rc that shadows our PATH scan must not keep reporting a
    /// RUNNING agent as missing. A probe that didn't find the CLI proves
    /// nothing, so the probed presence carries through unchanged.
    /// </summary>
    public static AgentInstallState Combine(AgentInstallState presence, bool cliFound)
        => cliFound ? AgentInstallState.Installed : presence;

    /// <summary>
    /// True for any string that parses as a date; empty, whitespace or null read as unconfirmed.
    /// </summary>
    public static bool IsConfirmed(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && DateTime.TryParse(
               value,
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.RoundtripKind,
               out _);

    private static AgentCheckRecord? RecordFor(
        string kind,
        AgentInstallState install,
        string? version,
        bool? pluginInstalled,
        bool outdated,
        string? pluginVersion,
        Func<DateTime>? utcNow)
    {
        // An Unknown state yields no record, so a probe that didn't answer can't overwrite a good
        // stored check.
        if (install == AgentInstallState.Unknown)
        {
            // The probe didn't answer this time; it is not a record.
            return null;
        }
        // PluginOutdated is forced false unless the plugin is known installed, so a null or false
        // plugin never reads as outdated.
        return new AgentCheckRecord(
            kind,
            CliInstalled: install == AgentInstallState.Installed,
            CliVersion: version,
            PluginInstalled: pluginInstalled,
            PluginOutdated: pluginInstalled == true && outdated,
            PluginVersion: pluginVersion,
            CheckedAtUtc: (utcNow ?? (() => DateTime.UtcNow))());
    }

    private static async Task<string?> VersionAsync(IServiceProvider services, string? cliPath, CancellationToken cancellationToken)
    {
        // No path or no registered probe gives no version rather than an error.
        if (string.IsNullOrEmpty(cliPath) || services.GetService<AgentCliVersionProbe>() is not { } probe)
        {
            return null;
        }
        return (await probe.GetAsync(cliPath, cancellationToken))?.ToString();
    }

    /// <summary>
    /// Persistence failures must not fail a check whose facts are already on screen.
    /// </summary>
    private static async Task RememberAsync(IServiceScopeFactory scopes, AgentCheckRecord record, CancellationToken cancellationToken)
    {
        try
        {
            using var scope = scopes.CreateScope();
            // Without a settings service the check is simply not remembered.
            if (scope.ServiceProvider.GetService<ISettingsService>() is { } settings)
            {
                await settings.SetAsync(SettingsKeys.AgentLastCheck(record.Kind), record.Serialize(), cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The write is refused. The page already holds this check's
            // fresh facts; only the memory of them is lost.
        }
    }
}
