namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The agent CLIs a work step can drive — the value of a step's <c>with.harness</c>. Capability
/// reporting deliberately does not name them: a status report says what was done, not which CLI
/// did it.
/// </summary>
public static class AgentHarnesses
{
    /// <summary>Anthropic's Claude Code CLI.</summary>
    public const string Claude = "claude";

    /// <summary>OpenAI's Codex CLI.</summary>
    public const string Codex = "codex";

    /// <summary>Whether a harness id names Codex.</summary>
    public static bool IsCodex(string? harness) =>
        string.Equals(harness?.Trim(), Codex, StringComparison.OrdinalIgnoreCase);
}
