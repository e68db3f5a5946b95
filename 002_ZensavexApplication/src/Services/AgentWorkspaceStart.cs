namespace Zensavex.Application.Services;

/// <summary>Starting point shown when the user begins a new agent workspace.</summary>
public sealed record AgentWorkspaceStart(Guid Id, string Harness, DateTime CreatedAt);
