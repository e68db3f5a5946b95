namespace Zensavex.Application.Services.Automation.Runs;

// Parses a harness's documented NDJSON lines into normalized agent events — the pure half of the
// agent integrations, and the one that prevents a CLI upgrade from silently becoming "the agent
// said nothing" while it reports changes: a line whose shape is not recognized fails the step with
// a specific code (agent.output), loudly, so the parser gets updated against the real shape rather
// than dropping output. Unknown EVENT TYPES on a known shape are the safe case — they yield one
// Unsupported event and the turn continues.
public interface IAgentStreamParser
{
    // One raw line in, zero or more normalized events out. Throws a ZensavexException coded
    // agent.output when a line is not the documented shape for the harness.
    IReadOnlyList<AgentStreamEvent> Parse(string line);
}
