using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>One config the plugin check sweeps: <c>ConfigDir</c> <c>null</c> is the default home.</summary>
internal sealed record ClaudePluginTarget(string? ConfigDir, string Label);

internal sealed record ClaudePluginTargetStatus(ClaudePluginTarget Target, ClaudeCodePluginStatus Status);

internal sealed record ClaudePluginTargetResult(
    ClaudePluginTarget Target,
    string ShippedVersion,
    ClaudeCodePluginInstallResult Result);

/// <summary>
/// The shared core of the startup sync and the manual update: fan a plugin operation out
/// across every Claude profile's config root, and fold the per-profile results back together.
/// </summary>
internal static class ClaudePluginProfiles
{
    /// <summary>
    /// The ordered configs to sweep: the default home first, then any profile pinned to a
    /// distinct config directory. No service or a read failure → just the default home.
    /// </summary>
    public static async Task<IReadOnlyList<ClaudePluginTarget>> TargetsAsync(
        IClaudeProfileService? profiles,
        CancellationToken cancellationToken = default)
    {
        // The default home is always first, so callers can index [0] without checking for an empty
        // list.
        var targets = new List<ClaudePluginTarget> { new(ConfigDir: null, Label: "Default") };
        if (profiles is null)
        {
            return targets;
        }

        try
        {
            // Replaced in place so a failure while reading the default's name still leaves the
            // generic "Default" label at index 0.
            targets[0] = new ClaudePluginTarget(
                ConfigDir: null,
                Label: (await profiles.GetDefaultAsync(cancellationToken)).Name);
            foreach (var profile in await profiles.ListAsync(cancellationToken))
            {
                // Ordinal comparison, so directories differing only in case or a trailing
                // separator count as distinct targets; only the first profile naming a directory
                // keeps its label.
                if (!string.IsNullOrWhiteSpace(profile.ConfigDirectory)
                    && targets.All(t => !string.Equals(t.ConfigDir, profile.ConfigDirectory, StringComparison.Ordinal)))
                {
                    targets.Add(new ClaudePluginTarget(profile.ConfigDirectory, profile.Name));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keep the targets gathered so far.
        }

        return targets;
    }

    /// <summary>
    /// Per-profile install status across the sweep targets. The result is non-empty: it
    /// always contains at least the default-home target.
    /// </summary>
    public static async Task<IReadOnlyList<ClaudePluginTargetStatus>> ReadAllAsync(
        IClaudeCodePluginService plugin,
        IClaudeProfileService? profiles,
        CancellationToken cancellationToken = default)
    {
        var statuses = new List<ClaudePluginTargetStatus>();
        // Statuses are read one target at a time in sweep order, so the first status always
        // belongs to the default home.
        foreach (var target in await TargetsAsync(profiles, cancellationToken))
        {
            statuses.Add(new ClaudePluginTargetStatus(
                target,
                await plugin.GetStatusAsync(target.ConfigDir, cancellationToken)));
        }

        return statuses;
    }

    /// <summary>Whether an existing install predates this build's shipped version.</summary>
    public static bool NeedsUpdate(ClaudeCodePluginStatus status) =>
        status.PluginInstalled && status.UpdateAvailable;

    /// <summary>
    /// Update across every profile: each outdated installed profile gets the update, and
    /// with nothing outdated the default home gets it instead.
    /// </summary>
    public static async Task<ClaudePluginUpdateResult> UpdateOutdatedAsync(
        IClaudeCodePluginService plugin,
        IClaudeProfileService? profiles,
        CancellationToken cancellationToken = default)
    {
        var statuses = await ReadAllAsync(plugin, profiles, cancellationToken);
        var targets = statuses.Where(s => NeedsUpdate(s.Status)).ToList();
        if (targets.Count == 0)
        {
            // With nothing outdated, statuses[0] is the default home, so a manual update always
            // attempts at least one install.
            targets.Add(statuses[0]);
        }

        var results = new List<ClaudePluginTargetResult>();
        foreach (var target in targets)
        {
            // Records the shipped version seen at status time, which a later retry carries over
            // unchanged.
            results.Add(new ClaudePluginTargetResult(
                target.Target,
                target.Status.ShippedVersion,
                await plugin.UpdateAsync(target.Target.ConfigDir, cancellationToken)));
        }

        return new ClaudePluginUpdateResult(results);
    }

    /// <summary>
    /// Retry only the previous run's failures. Each failure keeps the target and the
    /// shipped version it was attempted with; only its result is replaced.
    /// </summary>
    public static async Task<ClaudePluginUpdateResult> RetryFailedAsync(
        IClaudeCodePluginService plugin,
        ClaudePluginUpdateResult previous,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ClaudePluginTargetResult>();
        // Only failed entries are retried and successes are dropped, so the new result covers just
        // the retried profiles; with no failures it is empty.
        foreach (var failed in previous.Profiles.Where(p => !p.Result.Success))
        {
            var retry = failed with
            {
                Result = await plugin.UpdateAsync(failed.Target.ConfigDir, cancellationToken),
            };
            results.Add(retry);
        }

        return new ClaudePluginUpdateResult(results);
    }
}

/// <summary>Per-profile plugin-update results, folded for the manual update and its toast.</summary>
internal sealed record ClaudePluginUpdateResult(IReadOnlyList<ClaudePluginTargetResult> Profiles)
{
    /// <summary>Every attempted profile updated.</summary>
    public bool Success => Profiles.All(p => p.Result.Success);

    /// <summary>The toast text: a lone default-home result shows its message alone; otherwise each is labeled.</summary>
    public string Message => Profiles is [{ Target.ConfigDir: null } single]
        ? single.Result.Message
        : string.Join(
            "\n\n",
            Profiles.Select(p => $"{p.Target.Label}: {p.Result.Message}"));
}
