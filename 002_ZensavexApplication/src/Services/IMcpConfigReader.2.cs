using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads MCP server configuration for the Settings MCP panel.
/// </summary>
public interface IMcpConfigReader
{
    /// <summary>
    /// Reads machine-wide configuration for every Claude target in the list.
    /// </summary>
    Task<McpConfigSnapshot> ReadMachineAsync(
        IReadOnlyList<McpClaudeTarget> claude,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the configuration of one worktree for a single Claude target.
    /// </summary>
    Task<McpConfigSnapshot> ReadWorkspaceAsync(
        string worktreePath,
        McpClaudeTarget claude,
        CancellationToken cancellationToken = default);
}
