namespace Zensavex.Application.Dto;

/// <summary>Property values for a standalone (non-workspace) session.</summary>
public sealed record StandaloneSessionPropertiesDto(
    Guid SessionId,
    string WorkspaceRoot,
    string HarnessKind,
    string HarnessCommand,
    string InitialPrompt,
    WorkspaceClaudeAccount ClaudeAccount);
