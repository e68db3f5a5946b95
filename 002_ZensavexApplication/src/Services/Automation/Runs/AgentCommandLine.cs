namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// How to spawn one harness CLI: the arguments, what to write to its stdin, and where to pick
/// up the final message. A file, not stdout, because Codex wraps that message in progress
/// chatter and Claude says nothing to stdout at all.
/// </summary>
public sealed record AgentCommandLine(
    IReadOnlyList<string> Arguments,
    string? StandardInput,
    string? LastMessageFile = null);
