namespace Zensavex.Application.Services;

/// <summary>
/// Keeps a Zensavex-launched agent from attributing its own exchange back to its
/// AI-access registration. These variables mean "this process belongs to an
/// enclosing Claude Code session": a launched session that inherits them binds
/// its transcript to the enclosing id, then - asked to resume - writes under a
/// fresh one, and <c>rename-session</c> invoked from its tool prefers the
/// enclosing id, so every <c>rename-session</c> the agent emits rewrites the
/// AI-access label of the session that had no access. Client-specific knowledge,
/// so it stays out of the process adapter.
/// </summary>
public static class AgentSessionEnvironment
{
    /// <summary>
    /// The enclosing-session variables Zensavex never forwards. Every one is a
    /// statement about an ancestor process - the session id, its TCP ports, the
    /// executable, and the marker that it was attended - so each misleads here;
    /// none is cargo a launched session depends on. Conversely, a launch that
    /// depends on one must say so explicitly rather than lean on inheritance.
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
            "CLAUDE_EFFORT",
        ];

    public static void Strip(IDictionary<string, string> environment)
    {
        // An empty dictionary is fine; only null is rejected.
        ArgumentNullException.ThrowIfNull(environment);
        foreach (var name in SessionVariables)
        {
            // Remove on a missing name is a no-op, so stripping twice or from a clean environment
            // is harmless. Matching here is by the dictionary's own key comparer.
            environment.Remove(name);
        }
    }
}
