namespace Zensavex.App.Services.Onboarding;

using Zensavex.Application.Services;

/// <summary>
/// Read-side predicates over the decline and setup-record keys.
/// </summary>
/// <remarks>
/// <para>
/// <b>Hold decides whether to edit anything</b>, so it needs both signals: the
/// decline flag forbids writes, and Zensavex's own record forbids repair without
/// first offering to restore it.
/// </para>
/// <para>
/// <b>The preflight decides whether to reset the remembered plugin-prompt flags</b>,
/// so it consults only the Zensavex-wide declines. The setup record is deliberately
/// ignored: the plugin prompt is what offers to recreate the shim, and suppressing
/// the thing being offered would be circular.
/// </para>
/// </remarks>
internal static class AgentStatusSetupGate
{
    /// <summary>
    /// Whether Zensavex must not write this target's setup — a recorded decline, or
    /// Zensavex's own status-line record for it, resolves both to "hold".
    /// </summary>
    internal static async Task<bool> HoldsAsync(
        ISettingsService settings,
        string kind,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var declinedKey = SettingsKeys.AgentStatusDeclined(kind);
        var setupKey = SettingsKeys.AgentStatusSetup(kind);
        // Both keys are read in one batch so the decline flag and the setup record come from the
        // same snapshot.
        var values = await settings.GetManyAsync([declinedKey, setupKey], cancellationToken);

        // A recorded decline holds regardless of the setup record, so it is checked first and the
        // record is never parsed.
        if (IsTrue(values.GetValueOrDefault(declinedKey)))
        {
            return true;
        }

        var record = AgentStatusSetupRecord.Parse(values.GetValueOrDefault(setupKey));
        // Configured, Stale and Conflict all hold; any other state, or a record that fails to
        // parse to a non-null value, lets setup proceed.
        return record is { State: AgentStatusSetupState.Installed };
    }

    /// <summary>
    /// Whether the Zensavex CLI statusline may run on Zensavex's startup sync — false only
    /// when every target whose check needs it has a recorded decline.
    /// </summary>
    internal static async Task<bool> PreflightAllowsZensavexCliAsync(ISettingsService settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Only targets whose status check needs the Zensavex CLI on the path count; a decline on any
        // other target never affects this answer.
        var keys = AiHarness.All
            .Where(option => option.StatusNeedsZensavexOnPath)
            .Select(option => SettingsKeys.AgentStatusDeclined(option.Kind))
            .ToArray();
        var values = await settings.GetManyAsync(keys, cancellationToken);
        // If no target needs the CLI, keys is empty and All returns true, so the preflight answers
        // false.
        return !keys.All(key => IsTrue(values.GetValueOrDefault(key)));
    }

    /// <summary>
    /// Lenient bool read of a settings value, shared by both gates so they cannot
    /// disagree about what counts as a recorded answer.
    /// </summary>
    internal static bool IsTrue(string? value)
        => bool.TryParse(value, out var flag) && flag;
}
