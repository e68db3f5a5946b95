/*
 * Checks one agent stream parser from AgentStreamParsers. A result line with a permission denial
 * yields a ToolDenied event first and a TurnEnded event last, and TurnEnded repeats the denials. A
 * line that is not an event throws InvalidDataException with a message starting with agent.output.
 */
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Tests.Automation.Runs;

public sealed class AgentStreamParserTests
{
    [Fact]
    public void A_Claude_result_with_denials_ends_the_turn_with_them_and_a_line_that_is_no_event_fails_loudly()
    {
        var parser = AgentStreamParsers.For("claude");

        // ReplaceLineEndings joins the raw literal into a single line, which is the form Parse
        // takes.
        var events = parser.Parse("""
            {"type":"result","subtype":"success","is_error":false,"result":"All done.","session_id":"s-1",
             "permission_denials":[{"tool_name":"Bash","tool_use_id":"t-1","tool_input":{"command":"rm -rf /"}}]}
            """.ReplaceLineEndings(""));

        var denied = Assert.IsType<AgentStreamEvent.ToolDenied>(events[0]);
        Assert.Equal("Bash", denied.Tool);
        var ended = Assert.IsType<AgentStreamEvent.TurnEnded>(events[^1]);
        Assert.False(ended.IsError);
        Assert.Equal("All done.", ended.FinalText);
        Assert.Equal("Bash", Assert.Single(ended.Denials).Tool);

        var failure = Assert.Throws<InvalidDataException>(() => parser.Parse("Claude crashed: out of memory"));
        Assert.StartsWith("agent.output", failure.Message);
    }
}
