namespace Zensavex.Domain.Enums;

/// <summary>
/// The values are explicit and start at zero, so Started is the default.
/// </summary>
public enum AgentEventKind
{
    Started = 0,
    Working = 1,
    Waiting = 2,
    Idle = 3,
    Ended = 4,
    SubagentStarted = 5,
    SubagentStopped = 6,
    // Read by the App's rows and main window (agent ready for input; agent process exited).
    Ready = 7,
    Exited = 8,
    // Read by the App's AI panel, which refreshes a tab's AI title on these hook events.
    UserPromptSubmit = 9,
    BackgroundTaskCompleted = 10,
    McpServersReady = 11
}
