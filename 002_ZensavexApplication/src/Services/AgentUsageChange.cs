namespace Zensavex.Application.Services;

/// <summary>
/// Describes a session-state change: which agent cwd, session and tab are affected.
/// </summary>
public sealed record AgentUsageChange(string NormalizedCwd, string SessionKey, string TabId);
