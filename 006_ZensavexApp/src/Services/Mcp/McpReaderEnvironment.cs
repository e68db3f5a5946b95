using System;
using System.IO;
using Zensavex.App.Services.AgentSessions;

namespace Zensavex.App.Services.Mcp;

/// <summary>
/// Home-directory and env-derived inputs a user-MCP reader needs, captured once per scan so the
/// readers stay synchronous and free of ambient probing; tests construct one with fixtures.
/// </summary>
internal sealed record McpReaderEnvironment(
    string Home,
    string ClaudeManagedDir,
    string CodexHome,
    string OpenCodeConfigDir,
    string? OpenCodeConfigEnv) {

    public static McpReaderEnvironment Current() {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty variable counts as unset, so readers see null rather than a blank path.
        var envOverride = Environment.GetEnvironmentVariable("OPENCODE_CONFIG");
        // Every path is resolved here once; later methods only combine strings and never query the
        // environment again.
        return new McpReaderEnvironment(
            Home: home,
            ClaudeManagedDir: ClaudePaths.ManagedDirectory,
            CodexHome: CodexPaths.Home,
            OpenCodeConfigDir: OpenCodePaths.ConfigDirectory(),
            OpenCodeConfigEnv: string.IsNullOrEmpty(envOverride) ? null : envOverride);
    }

    /// <summary>
    /// Claude Code config root for a direction's configDirectory (never override-resolved):
    /// a non-blank configDirectory is the root as given (trimmed, NOT normalized — plugin
    /// paths and MCP scope keys embed this path exactly as declared), otherwise
    /// <c>{home}/.claude</c>.
    /// </summary>
    public string ClaudeHomeFor(string? configDirectory)
        => string.IsNullOrWhiteSpace(configDirectory) ? Path.Combine(Home, ".claude") : configDirectory.Trim();

    /// <summary>
    /// Claude Code GLOBAL config file for a direction — a NORMAL OS-home file
    /// (<c>{override}/.claude.json</c>, or <c>{home}/.claude.json</c> for the bare default),
    /// NOT the <c>{override}/settings.json</c> shape of the sibling settings editor: MCP
    /// scopes (<c>mcpServers</c>, <c>projects[*].mcpServers</c>) live in the GLOBAL
    /// <c>.claude.json</c>, not the un-namespaced <c>settings.json</c> that mcpServers is
    /// ignored in.
    /// </summary>
    public string ClaudeGlobalConfigFor(string? configDirectory)
        => string.IsNullOrWhiteSpace(configDirectory)
           ? Path.Combine(Home, ".claude.json")
           : Path.Combine(configDirectory.Trim(), ".claude.json");
}
