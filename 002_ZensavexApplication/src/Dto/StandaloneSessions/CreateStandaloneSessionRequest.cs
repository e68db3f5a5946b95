namespace Zensavex.Application.Dto.StandaloneSessions;

/// <summary>
/// Inbound payload for the sessions-only path: register an agent
/// session against a repository without requiring an issue or
/// dedicated-worktree body.
/// </summary>
/// <param name="HarnessKind">
/// A short kebab-case string identifying the agent harness to use
/// (e.g. <c>"claude-code"</c>). Not validated against a known-harness
/// registry.
/// </param>
/// <param name="HarnessCommand">
/// The CLI command used to launch the agent (e.g. <c>"claude"</c>).
/// </param>
/// <param name="ClaudeProfileId">
/// Optional id of a Claude profile to use for this session; null
/// (the default) when none is chosen.
/// </param>
/// <param name="InitialPrompt">
/// Optional initial prompt for this session.
/// </param>
/// <param name="Id">
/// Optional caller-supplied session id. Null (the default) when the
/// caller does not supply one.
/// </param>
public sealed record CreateStandaloneSessionRequest(
    string HarnessKind,
    string HarnessCommand,
    Guid? ClaudeProfileId,
    string? InitialPrompt,
    Guid? Id = null);
