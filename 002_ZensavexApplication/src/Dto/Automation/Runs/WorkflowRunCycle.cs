/*
 * Holds one cycle's banner data as an immutable record. Its constructor and Deconstruct take the
 * same parameters in the same order, so a caller can build a cycle positionally and take it apart
 * with a tuple pattern.
 */
using System;
using Zensavex;
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One cycle banner: number, reason, outcome, start node and timing.
/// </summary>
public sealed record WorkflowRunCycle
{
    /// <summary>
    /// Each parameter has the same name as its property, so every assignment needs this. to reach
    /// the property. Without it the parameter would be assigned to itself.
    /// </summary>
    public WorkflowRunCycle(int Number, string Reason, string Outcome, string StartNodeId, DateTimeOffset StartedAt, DateTimeOffset? EndedAt)
    {
        this.Number = Number;
        this.Reason = Reason;
        this.Outcome = Outcome;
        this.StartNodeId = StartNodeId;
        this.StartedAt = StartedAt;
        this.EndedAt = EndedAt;
    }

    public int Number { get; init; }

    public string Reason { get; init; }

    public string Outcome { get; init; }

    public string StartNodeId { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset? EndedAt { get; init; }

    public void Deconstruct(out int Number, out string Reason, out string Outcome, out string StartNodeId, out DateTimeOffset StartedAt, out DateTimeOffset? EndedAt)
    {
        Number = this.Number;
        Reason = this.Reason;
        Outcome = this.Outcome;
        StartNodeId = this.StartNodeId;
        StartedAt = this.StartedAt;
        EndedAt = this.EndedAt;
    }
}
