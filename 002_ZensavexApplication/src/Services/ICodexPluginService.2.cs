namespace Zensavex.Application.Services;

/// <summary>
/// Observability-plugin management for the Codex profile (see
/// docs/plans/agent-protocol-v1.md "Other profiles": Codex gets the same
/// plugin mechanism). Mirrors <see cref="IClaudeCodePluginService"/>; GUI users
/// manage it from Settings, the <c>zensavex</c> CLI headlessly.
/// </summary>
public interface ICodexPluginService
{
    /// <summary>The codex CLI is on PATH; is the zensavex-status plugin installed?</summary>
    Task<CodexPluginStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Install the plugin into the global CODEX_HOME and migrate any legacy manual hook install.</summary>
    Task<CodexPluginInstallResult> InstallAsync(CancellationToken cancellationToken = default);

    /// <summary>Delete the plugin and remove any legacy manual hook entries.</summary>
    Task<CodexPluginInstallResult> UninstallAsync(CancellationToken cancellationToken = default);
}
