namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Environment variable names used by Claude Code, including the markers by which
/// it recognises that it runs inside another Claude Code session.
/// </summary>
public static class ClaudeCodeEnvironment
{
    /// <summary>The environment variable that carries the Claude Code session id.</summary>
    public const string SessionId = "CLAUDE_CODE_SESSION_ID";

    /// <summary>The variables that mark a nested (child) Claude Code session.</summary>
    public static readonly IReadOnlyList<string> ChildMarkers =
    [
        "CLAUDECODE",
        "CLAUDE_CODE_SESSION_ID",
        "CLAUDE_CODE_CHILD_SESSION",
        "CLAUDE_CODE_SESSION_ATTENDED",
        "CLAUDE_PID",
        "CLAUDE_EFFORT"
    ];
}
