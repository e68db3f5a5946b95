using System.Linq;

namespace Zensavex.App.Services;

internal static class ClaudePluginProfiles
{
    /// <summary>
    /// The fan-out targets — <c>[default]</c> (no <c>CLAUDE_CONFIG_DIR</c>) plus each named
    /// profile's configuration directory. A profile read failure still yields the
    /// <c>[default]</c> target, so a broken profile store cannot block the default install
    /// or update.
    /// </summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ClaudePluginTarget>> TargetsAsync(
        Zensavex.Application.Services.IClaudeProfileService profiles,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Labelled from the profile store so a named default profile shows under its own
        // name in the fan-out results.
        var targets = new System.Collections.Generic.List<ClaudePluginTarget>
        {
            new(null, "Default"),
        };

        if (profiles is null)
        {
            return targets;
        }

        try
        {
            // The default target is replaced rather than added so it stays at index 0, which
            // UpdateOutdatedAsync relies on when nothing is stale.
            targets[0] = new ClaudePluginTarget(null, (await profiles.GetDefaultAsync(cancellationToken)).Name);
            foreach (var profile in await profiles.ListAsync(cancellationToken))
            {
                // Profiles without a directory share the default store, which already has the
                // index 0 target.
                if (string.IsNullOrWhiteSpace(profile.ConfigDirectory))
                {
                    continue;
                }

                // One configuration directory can back several profiles; the plugin is
                // installed once per config directory, so fan those out to one target.
                if (targets.All(t => !string.Equals(t.ConfigDir, profile.ConfigDirectory, System.StringComparison.Ordinal)))
                {
                    targets.Add(new ClaudePluginTarget(profile.ConfigDirectory, profile.Name));
                }
            }
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Reading the profile store failed — keep the [default] target only.
        }

        return targets;
    }

    /// <summary>Reads the install / version-skew state for every fan-out target.</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ClaudePluginTargetStatus>> ReadAllAsync(
        Zensavex.Application.Services.IClaudeCodePluginService plugin,
        Zensavex.Application.Services.IClaudeProfileService profiles,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var statuses = new System.Collections.Generic.List<ClaudePluginTargetStatus>();
        // Targets are read one after another, so one slow or failing status read holds up or
        // aborts the whole list.
        foreach (var target in await TargetsAsync(profiles, cancellationToken))
        {
            statuses.Add(new ClaudePluginTargetStatus(
                target,
                await plugin.GetStatusAsync(target.ConfigDir, cancellationToken)));
        }

        return statuses;
    }

    /// <summary>
    /// <c>true</c> when a profile holds an <b>older</b> shipped plugin than the bundled one —
    /// flagged stale. A profile the plugin was never installed for
    /// (<see cref="Zensavex.Application.Services.ClaudeCodePluginStatus.PluginInstalled"/> false)
    /// is excluded because there is nothing there to update.
    /// </summary>
    public static bool NeedsUpdate(Zensavex.Application.Services.ClaudeCodePluginStatus status) =>
        status.PluginInstalled && status.UpdateAvailable;

    /// <summary>
    /// Re-stages <b>every</b> stale profile target — reinstalls the bundled shipped plugin
    /// into each one. Every outcome is surfaced on its own
    /// <see cref="ClaudePluginTargetResult"/>. When no target is stale, the first target
    /// (<c>[default]</c>) is updated instead.
    /// </summary>
    public static async System.Threading.Tasks.Task<ClaudePluginUpdateResult> UpdateOutdatedAsync(
        Zensavex.Application.Services.IClaudeCodePluginService plugin,
        Zensavex.Application.Services.IClaudeProfileService profiles,
        System.Threading.CancellationToken cancellationToken = default,
        System.Func<string, System.Func<System.Threading.Tasks.Task<Zensavex.Application.Services.ClaudeCodePluginInstallResult>>, System.Threading.Tasks.Task<Zensavex.Application.Services.ClaudeCodePluginInstallResult>> runFor = null)
    {
        var all = await ReadAllAsync(plugin, profiles, cancellationToken);
        var stale = all.Where(s => NeedsUpdate(s.Status)).ToList();

        // all is never empty because TargetsAsync always yields the default target, so all[0] is
        // safe here.
        if (stale.Count == 0)
        {
            // Nothing is stale — update the [default] target.
            stale.Add(all[0]);
        }

        var results = new System.Collections.Generic.List<ClaudePluginTargetResult>();
        foreach (var t in stale)
        {
            var configDir = t.Target.ConfigDir;
            results.Add(new ClaudePluginTargetResult(t.Target, t.Status.ShippedVersion,
                runFor is null ? await plugin.UpdateAsync(configDir, cancellationToken) :
                await runFor(configDir, () => plugin.UpdateAsync(configDir, cancellationToken))));
        }

        return new ClaudePluginUpdateResult(results);
    }

    /// <summary>
    /// Re-runs <b>only the failed</b> profiles of a prior result, each against its recorded
    /// <c>ConfigDir</c> and keeping its recorded <c>ShippedVersion</c> — it never re-walks
    /// the full target list. Only the retried profiles are returned.
    ///
    /// Returns an empty result when there are no failed targets (no-op).
    /// </summary>
    public static async System.Threading.Tasks.Task<ClaudePluginUpdateResult> RetryFailedAsync(
        Zensavex.Application.Services.IClaudeCodePluginService plugin,
        ClaudePluginUpdateResult previous,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var results = new System.Collections.Generic.List<ClaudePluginTargetResult>();
        // A null previous result throws here; an all-successful one gives an empty result without
        // calling the plugin service.
        foreach (var prior in previous.Profiles.Where(p => !p.Result.Success))
        {
            // Re-run only this target; its target and shipped version are carried over.
            var retried = prior with
            {
                Result = await plugin.UpdateAsync(prior.Target.ConfigDir, cancellationToken),
            };
            results.Add(retried);
        }

        return new ClaudePluginUpdateResult(results);
    }
}
