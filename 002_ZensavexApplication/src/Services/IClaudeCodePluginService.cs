namespace Zensavex.Application.Services;

/// <summary>
/// Observability plugin management for the Claude Code profile (see docs/plans/agent-protocol-v1.md
/// "Claude Code profile"). v1's content is the <c>zensavex-status</c> plugin, which ships the
/// <c>ProjectVerbs</c> skill. <b>Zensavex owns this plugin exclusively</b>: it is always installed at
/// <b>user scope</b> — never project scope, because Zensavex manages harness worktrees from the outside
/// and must not modify the repo being operated on or enter approval gates. GUI users manage it from
/// Settings; the <c>zensavex</c> CLI manages it headlessly. All operations pass
/// <c>CLAUDE_CONFIG_DIR</c>/<c>CODEX_HOME</c> to the harness CLI via the supplied config directory.
/// </summary>
public interface IClaudeCodePluginService
{
    /// <summary>The harness CLI is on PATH; is the zensavex-status plugin present, and at what version?</summary>
    Task<ClaudeCodePluginStatus> GetStatusAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Install the plugin at <b>user scope</b>. If it is already installed at project scope (a stale
    /// install from before Zensavex pivoted to user scope) the project-scope install is removed first, so
    /// Settings' "Install" is the one-click path out of that stale state.
    /// </summary>
    Task<ClaudeCodePluginInstallResult> InstallAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    /// <summary>Re-install / update the plugin at user scope (clears a stale project-scope install first).</summary>
    Task<ClaudeCodePluginInstallResult> UpdateAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uninstall the plugin from <b>both</b> scopes — user-scope (its only documented location) and any stale
    /// project-scope install (the <c>--project-dir .</c> cwd is ignored when no install exists there).
    /// </summary>
    Task<ClaudeCodePluginInstallResult> UninstallAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    // --- Claude's <b>user-scope statusLine</b> pointer (a <i>second</i>, additive Zensavex Claude surface — the
    //     plugin + hooks above remain the primary integration; agent-protocol-v1.md "Claude Code profile").
    //
    // Zensavex ships a status-line script in the plugin but NOT wired as a plugin statusLine: a
    // plugin-contributed <c>settings.json</c> is ignored, so a user never gets the status line by
    // installing the plugin. We also don't replace an existing <c>statusLine</c> — that's the
    // user's own line and any other tool's cost reporter — so a second path is exposed:
    // <b>only</b> under <c>CLAUDE_CONFIG_DIR</c> do we write user settings
    // (<c>$CLAUDE_CONFIG_DIR/settings.json#statusLine</c>, always a Zensavex-owned profile by construction),
    // so Zensavex-managed Claude runs get Zensavex's context/cost/limits; a sentinel distinguishes our own
    // wiring (reported separately, counted as "configured") from a foreign statusLine, which is left
    // alone. The script tees the same payload it prints to <c>zensavex statusline capture</c>, so the usage
    // pipeline fires for every <c>claude</c> status-line tick, and it leaves the
    // <c>zensavexPluginStatusLine</c> fallback key untouched — both consumers read it, neither displaces
    // the other.
    /// <summary>Is Zensavex's status line configured, and does it point at a script that is present?</summary>
    Task<StatuslineConfigStatus> GetStatuslineStatusAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    /// <summary>Point Claude's user-scope <c>statusLine</c> at Zensavex's status-line script, unconditionally — every Claude worktree gets Zensavex's context/cost/limits line; the script delegates to any prior line the user had (<c>zensavexStatuslineInner</c>) and tees to the usage pipeline.</summary>
    Task<StatuslineConfigResult> EnableStatuslineAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    /// <summary>Take Zensavex's status line out of Claude's user-scope <c>statusLine</c> again (the settings pane's Disable).</summary>
    Task<StatuslineConfigResult> DisableStatuslineAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);

    /// <summary>Rewrite Zensavex's heartbeat interval to the current fixed value, preserving the user's appearance flags — run before a Claude launch so the settled-session pulse cadence (display-only) tracks the build.</summary>
    Task<StatuslineConfigResult> EnsureStatuslineHeartbeatAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default);
}
