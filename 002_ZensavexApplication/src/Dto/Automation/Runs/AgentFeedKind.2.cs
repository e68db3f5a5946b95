/*
 * Agent feed entry kinds, each with a fixed explicit integer value.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum AgentFeedKind
{
    Session = 0, Assistant = 1, Thinking = 2, Command = 3, ToolCall = 4, ToolResult = 5,
    Check = 6, Question = 7, Answer = 8, Note = 9, Error = 10, TurnEnd = 11
}
