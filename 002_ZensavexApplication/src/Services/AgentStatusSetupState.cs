namespace Zensavex.Application.Services;

/// <summary>
/// The persisted outcome of preparing one environment's reasoning-status setup, shared by
/// every eligible workspace in it.
/// </summary>
public enum AgentStatusSetupState
{
    /// <summary>Installed and not known to need a new tab.</summary>
    Approved,

    /// <summary>
    /// Installed, but the environment's freshness is unverified — a running session may have
    /// loaded an older library (<c>codex-plugin-reasoning-status-display.md</c>). Relaunching
    /// these workspaces needs explicit confirmation that no running session of the environment
    /// will see the change silently.
    /// </summary>
    Installed,

    /// <summary>The chokepoint gate failed; the harness launched plain. The gate re-tries.</summary>
    Failed,

    /// <summary>
    /// Ineligible is the only state for an environment that is not eligible for the setup at all.
    /// </summary>
    Ineligible
}
