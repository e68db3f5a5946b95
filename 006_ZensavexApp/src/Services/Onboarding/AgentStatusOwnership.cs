namespace Zensavex.App.Services.Onboarding;

using Zensavex.Application.Services;
using Zensavex.App.Services.AgentSessions;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Lock-free pieces of status-line ownership: targets, setting keys, store
/// plumbing, and the kind-keyed dispatch the two commands share.
/// </summary>
internal static class AgentStatusOwnership
{
    internal static string CodexDirectory => CodexPaths.Home;

    internal static string OpenCodeDirectory => Zensavex.App.Services.OpenCodePaths.ConfigDirectory();

    internal static string ClaudeDirectory(string configDir) => ClaudePaths.HomeFor(configDir);

    /// <summary>
    /// Run one consent-gesture decision through the mutation owner, borrowing
    /// this kind's in-flight operation when one exists — waiting is honest
    /// (everything funnels through one lock), and the settings layer still
    /// dedupes against the other entry point's committed state.
    /// </summary>
    internal static async Task<T> RunAsync<T>(
        IServiceProvider services,
        string kind,
        string targetDirectory,
        Func<bool, Task<T>> operation,
        Action? onWait = null)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // Without a registered AgentStatusOperations there is no lock, so the operation runs
        // directly and is told it did not wait.
        var ownership = services.GetService<AgentStatusOperations>();
        if (ownership is null)
        {
            return await operation(false);
        }

        // This is checked before RunAsync queues the call; the flag is only a hint for onWait and
        // the operation, because the slot can change hands in between.
        var waits = ownership.InFlight(kind, targetDirectory) is not null;
        if (waits)
        {
            onWait?.Invoke();
        }

        // The operation receives the captured waits value, not a fresh check taken once it
        // actually runs.
        return await ownership.RunAsync(kind, targetDirectory, () => operation(waits));
    }

    /// <summary>
    /// Clear a recorded decline so an explicit enable can decide — a no-op when
    /// none is recorded, so callers can clear unconditionally.
    /// </summary>
    internal static async Task ClearDeclineAsync(ISettingsService? settings, string kind)
    {
        if (settings is null)
        {
            return;
        }

        var key = SettingsKeys.AgentStatusDeclined(kind);
        // The write happens only when the flag currently reads true, so clearing an absent or
        // already-false decline leaves settings untouched.
        if (AgentStatusSetupGate.IsTrue(await settings.GetAsync(key)))
        {
            // Writing "false" keeps the key present, and IsTrue reads it exactly as it reads a
            // missing key.
            await settings.SetAsync(key, "false");
        }
    }

    /// <summary>
    /// Persist what Zensavex owns for a target — the lifecycle ownership row. Written
    /// by every mutation (install, stale/conflict outcome) but cleared only by
    /// successful release ("owned, not active" is a real row state, and clearing
    /// on failure would forget ownership of files Zensavex may still have changed).
    /// </summary>
    internal static Task WriteRecordAsync(
        ISettingsService? settings,
        string kind,
        AgentStatusSetupState state,
        string target,
        string? reason = null)
        => settings?.SetAsync(
            SettingsKeys.AgentStatusSetup(kind),
            new AgentStatusSetupRecord(kind, state, target, reason, DateTime.UtcNow).Serialize())
            ?? Task.CompletedTask;

    /// <summary>
    /// Forget the ownership row — success-only, per the lifecycle rule above.
    /// </summary>
    internal static Task ClearRecordAsync(ISettingsService? settings, string kind)
        => settings?.SetAsync(SettingsKeys.AgentStatusSetup(kind), string.Empty)
            ?? Task.CompletedTask;

    /// <summary>
    /// The remembered plugin-prompt flag for a kind, so a Forget can re-offer (a
    /// declined Forget stays a settings NOOP, not a state change).
    /// </summary>
    internal static string? PluginPromptShownKey(string kind) => kind switch
    {
        "claude" => "claudeCode.pluginPromptShown",
        "codex" => "codex.pluginPromptShown",
        "opencode" => "opencode.pluginPromptShown",
        _ => null,
    };
}
