namespace Zensavex.Application.Services;

// Projects the four real MCP config spots into the MCP screen's tree: Zensavex's
// own machine-wide document under C# ownership, Codex's and Claude's global
// configs read-only machine-wide, and the two workspace documents for the
// selected worktree's cone. Claude is read only for the registry's probed
// placements — the caller supplies the (ClaudeRoot, path) targets it replicated
// by probe and the parser stops improvising placements from profile wiring (the
// pre-v0.33.0 five-profile loop, which conjured 3-4 duplicate "Source: Claude"
// rows per adopted skill).
// Project scope is coming soon; Zensavex never edits any of these files.
// The workspace readers treat "config" strictly as repository-controlled project
// configuration and never read harness overlays (.claude/settings.local.json,
// .codex/config.local.toml): those are user-local overrides this
// repository-controlled source must not collect.
public interface IMcpConfigReader
{
    /// <summary>
    /// Machine scope takes every probed Claude target. Claude rows come only from these, never from
    /// profile wiring.
    /// </summary>
    Task<McpConfigSnapshot> ReadMachineAsync(IReadOnlyList<McpClaudeTarget> claude, CancellationToken cancellationToken = default);

    /// <summary>
    /// Workspace scope takes one Claude target for the worktree's cone. It reads
    /// repository-controlled config only, never local overlays.
    /// </summary>
    Task<McpConfigSnapshot> ReadWorkspaceAsync(string worktreePath, McpClaudeTarget claude, CancellationToken cancellationToken = default);
}
