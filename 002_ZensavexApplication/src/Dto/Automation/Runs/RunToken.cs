/*
 * Records for tracking a run: a token that ties an execution id to a node, and one node
 * execution's counters, timing, status, output, agent state, steps and instructions. ParallelGroup
 * and Branch default to null, and Nudges and Corrections default to zero.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record RunToken(
    string Id,
    string NodeId,
    string ExecId,
    RunTokenState State,
    string? ParallelGroup = null,
    string? Branch = null);

public sealed record NodeExecution(
    string Id,
    string NodeId,
    int Iteration,
    int Cycle,
    int Attempt,
    int ResumeCount,
    ExecutionStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    RunValue Output,
    string? Error,
    string? Exit,
    RunAgentState Agent,
    System.Collections.Immutable.ImmutableArray<FactStep> Steps,
    string? ParallelGroup = null,
    string? Branch = null,
    int Nudges = 0,
    int Corrections = 0,
    System.Collections.Immutable.ImmutableArray<RunInstruction> Instructions = default)
{
    /// <summary>
    /// Steps and Instructions redeclare their parameters so construction passes them through
    /// RunCollections.OrEmpty; an omitted Instructions reaches it as a default array.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<FactStep> Steps { get; init; } =
        RunCollections.OrEmpty(Steps);
    public System.Collections.Immutable.ImmutableArray<RunInstruction> Instructions { get; init; } =
        RunCollections.OrEmpty(Instructions);
}
