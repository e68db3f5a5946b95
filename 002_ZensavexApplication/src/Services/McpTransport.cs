namespace Zensavex.Application.Services;

/// <summary>How an MCP server is reached.</summary>
public enum McpTransport
{
    Stdio,
    Http,
    Sse,
    WebSocket,
    Unknown
}
