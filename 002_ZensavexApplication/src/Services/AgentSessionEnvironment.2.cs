namespace Zensavex.Application.Services;

/// <summary>
/// The Claude Code bridge variables a child process must not inherit, and their removal
/// from a process environment.
/// </summary>
/// <remarks>
/// Preserving them would make the shell indistinguishable from an agent shell: the inherited
/// pid, token and entrypoint denote the process that started Claude Code rather than the
/// shell now running.
/// </remarks>
public static class AgentSessionEnvironment
{
    /// <summary>Removes every Claude Code bridge variable from a process environment.</summary>
    public static void Strip(IDictionary<string, string> environment)
    {
        // A null dictionary throws here instead of partway through the removal loop.
        ArgumentNullException.ThrowIfNull(environment);
        foreach (string name in SessionVariables)
        {
            // Remove returns false for an absent name, so variables that were never set are
            // skipped without error.
            environment.Remove(name);
        }
    }

    /// <summary>
    /// Every variable the Claude bridge sets.
    /// </summary>
    public static IReadOnlyList<string> SessionVariables { get; } =
    [
        "CLAUDECODE",
        "CLAUDE_CODE_ENTRYPOINT",
        "CLAUDE_CODE_SESSION_ID",
        "CLAUDE_CODE_CHILD_SESSION",
        "CLAUDE_CODE_SESSION_ATTENDED",
        "CLAUDE_CODE_EXECPATH",
        "CLAUDE_CODE_MESSAGING_SOCKET",
        "CLAUDE_CODE_MESSAGING_TOKEN",
        "CLAUDE_CODE_SSE_PORT",
        "CLAUDE_PID",
        // A child inherits whatever effort the launching process carries; clearing it
        // leaves the choice to the caller that launches the child.
        "CLAUDE_EFFORT",
    ];
}
