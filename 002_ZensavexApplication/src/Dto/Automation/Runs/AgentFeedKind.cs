namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The kind of one run observation.
/// </summary>
public enum AgentFeedKind
{
    /// <summary>
    /// The instance's started fact (its session id).
    /// </summary>
    Session,

    /// <summary>
    /// An assistant message.
    /// </summary>
    Assistant,

    /// <summary>
    /// Reasoning (audit only).
    /// </summary>
    Thinking,

    /// <summary>
    /// A shell command being run.
    /// </summary>
    Command,

    /// <summary>
    /// A tool invocation.
    /// </summary>
    ToolCall,

    /// <summary>
    /// A tool's result.
    /// </summary>
    ToolResult,

    /// <summary>
    /// A check observed in the run. Members carry no explicit numbers, so inserting one renumbers
    /// every later member; any stored integer form would then read as a different kind.
    /// </summary>
    Check,

    /// <summary>
    /// A question surfaced to a human.
    /// </summary>
    Question,

    /// <summary>
    /// A recorded answer.
    /// </summary>
    Answer,

    /// <summary>
    /// Session meta.
    /// </summary>
    Note,

    /// <summary>
    /// An error event observed in the stream.
    /// </summary>
    Error,

    /// <summary>
    /// The harness concluded.
    /// </summary>
    TurnEnd,
    /// <summary>
    /// An instruction the user sent that started a turn of its own.
    /// </summary>
    InputSent,
}
