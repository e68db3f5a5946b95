
/*
 * Immutable records carry one agent step: the request holds everything needed to run it, and the
 * turn result reports its outcome, session id, final text, structured output and permission
 * denials.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record PermissionDenial(string Tool, string InputSummary);

/// <summary>
/// External is not a positional parameter, so it stays false unless set in an object initializer or
/// a with-expression.
/// </summary>
public sealed record AgentStepRequest(
    StepKey Key, string Harness, string WorktreePath,
    IReadOnlyList<string> ExtraDirs, string Prompt,
    string? Model, string? Effort, string? ProfileName, string Permissions,
    IReadOnlyList<string> AllowTools, IReadOnlyList<string> DenyTools,
    string? SkillsPluginDir, string? InlineSkills,
    string? OutputSchemaJson, bool StrictOutput,
    TimeSpan Timeout, TimeSpan IdleTimeout, string Token,
    IReadOnlyList<string> GrantedTools, string? StageName = null,
    string? Language = null)
{
    /// <summary>Whether the run came from outside (see ExternalRunPolicy); its agent is narrowed.</summary>
    public bool External { get; init; }
}

/// <summary>
/// Only the first three values are required; omitting Denials leaves it null.
/// </summary>
public sealed record AgentTurnResult(
    AgentTurnOutcome Outcome, string? SessionId, string? FinalText,
    string? OutputJson = null, IReadOnlyList<PermissionDenial> Denials = null!, string? Error = null,
    bool AgentReported = false, AgentTurnQuestion? Question = null);
