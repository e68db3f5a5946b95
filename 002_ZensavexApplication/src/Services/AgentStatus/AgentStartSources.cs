namespace Zensavex.Application.Services.AgentStatus;

/// <summary>
/// The <c>source</c> values of Claude Code's SessionStart hook: <c>startup</c>, <c>resume</c>,
/// <c>clear</c> and <c>compact</c>.
/// </summary>
public static class AgentStartSources
{
    public const string Compact = "compact";

    /// <summary>True for the restart Claude Code makes after compacting the conversation.</summary>
    public static bool IsCompaction(string? source)
        => string.Equals(source?.Trim(), Compact, StringComparison.OrdinalIgnoreCase);
}
