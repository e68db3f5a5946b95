namespace Zensavex.Application.Services;

/// <summary>
/// A Claude session's token totals: the main agent's, and those of its subagent and workflow
/// transcripts.
/// </summary>
/// <param name="Main">The main transcript's own turns.</param>
/// <param name="Subagents">Subagent turns, from the main transcript's sidechain and the subagent files.</param>
/// <param name="AgentTranscriptCount">How many subagent transcript files the session has.</param>
public sealed record ClaudeSessionTokenStats(
    ClaudeTokenTotals Main,
    ClaudeTokenTotals Subagents,
    int AgentTranscriptCount)
{
    public ClaudeTokenTotals Total => Main + Subagents;
}
