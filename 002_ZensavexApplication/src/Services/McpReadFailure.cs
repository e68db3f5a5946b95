namespace Zensavex.Application.Services;

/// <summary>Why an MCP config source could not be read.</summary>
public enum McpReadFailure
{
    Unreadable,
    ReadFailed,
    AccessDenied,
    Oversized,
    TooLarge,
    Undecodable
}
