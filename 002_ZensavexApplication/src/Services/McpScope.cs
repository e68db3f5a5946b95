namespace Zensavex.Application.Services;

/// <summary>Where an MCP server entry is declared.</summary>
public enum McpScope
{
    Workspace,
    Project,
    Local,
    User,
    Managed,
    Plugin
}
