namespace Zensavex.Application.Services;

/// <summary>
/// One MCP server entry parsed from a harness config file. The record intentionally
/// captures only what the management surface needs: an identity (name + scope),
/// where it came from (file path), the transport kind, and a redacted envelope of
/// args/env keys so the user can tell servers apart at a glance without any value
/// payloads (which routinely carry bearer tokens and API keys).
/// </summary>
public sealed record McpServerInfo(
    string HarnessKind,
    string Name,
    McpScope Scope,
    McpTransport Transport,
    string? CommandName,
    string? UrlHost,
    string SourceFile,
    string SourceLabel,
    McpServerState State,
    McpScope? ShadowedBy,
    IReadOnlyList<string> EnvKeys,
    IReadOnlyList<string> HeaderKeys,
    int ArgumentCount,
    bool HasHeadersHelper,
    bool HasOAuth);

/// <summary>
/// A config source that could not be read, kept apart from the server list so the failure can be
/// reported alongside whatever other sources did parse.
/// </summary>
public sealed record McpSourceFailure(
    string HarnessKind,
    McpScope Scope,
    string SourceFile,
    McpReadFailure Failure);

/// <summary>
/// Result of one inventory pass; servers and failures can both be non-empty when only some sources
/// were readable.
/// </summary>
public sealed record McpConfigSnapshot(
    IReadOnlyList<McpServerInfo> Servers,
    IReadOnlyList<McpSourceFailure> Failures)
{
    /// <summary>
    /// Shared instance with zero servers and zero failures, usable where no sources were scanned.
    /// </summary>
    public static McpConfigSnapshot Empty { get; } = new(Array.Empty<McpServerInfo>(), Array.Empty<McpSourceFailure>());
}

public sealed record McpClaudeTarget(string ConfigDirectory, string Label);
