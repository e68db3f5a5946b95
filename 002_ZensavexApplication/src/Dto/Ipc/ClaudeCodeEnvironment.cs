namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// The Claude Code environment markers that identify a process running
/// inside a Claude Code session. Presence of any indicates the caller is
/// coding-agent-initiated rather than an operator at a terminal.
/// </summary>
public static class ClaudeCodeEnvironment
{
    /// <summary>
    /// Kept as its own constant and also included in ChildMarkers, so it can be read on its own as
    /// well as counted as a marker.
    /// </summary>
    public const string SessionId = "CLAUDE_CODE_SESSION_ID";

    /// <summary>
    /// Every variable that may be read as proof of coding-agent ancestry.
    /// Any single one present means ai-initiated; absence of all means
    /// unknown. Only presence is meaningful, not the value.
    /// </summary>
    public static readonly IReadOnlyList<string> ChildMarkers =
    [
        "CLAUDECODE",
        SessionId,
        "CLAUDE_CODE_CHILD_SESSION",
        "CLAUDE_CODE_SESSION_ATTENDED",
        "CLAUDE_PID",
        "CLAUDE_EFFORT",
    ];
}
