namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One pass of a meta-run body. <see cref="Outcome"/> is what ENDED the
/// cycle: <c>iterate</c> (the goal was not judged met, so the body ran
/// again from <c>start</c>) · <c>bounded</c> (the cycle cap was hit and
/// the run paused — raise the cap or redirect) · <c>met</c> / <c>blocked</c>
/// (the goal was reached / declared unreachable).
/// </summary>
public sealed record RunCycle
{
    /// <summary>
    /// Outcome is a free string; only iterate, bounded, met and blocked carry meaning, and nothing
    /// here rejects other values.
    /// </summary>
    public RunCycle(int Number, string Reason, string Outcome, string StartNodeId, DateTimeOffset StartedAt, DateTimeOffset? EndedAt = null)
    {
        this.Number = Number;
        this.Reason = Reason;
        this.Outcome = Outcome;
        this.StartNodeId = StartNodeId;
        this.StartedAt = StartedAt;
        this.EndedAt = EndedAt;
    }

    /// <summary>
    /// Number identifies the pass within one run; nothing here checks that it is unique or
    /// increasing.
    /// </summary>
    public int Number { get; init; }

    /// <summary>The reviewer's verdict text (the unmet proof on iterate, the
    /// blocker on blocked); empty at bounded.</summary>
    public string Reason { get; init; }

    /// <summary>iterate · bounded · met · blocked.</summary>
    public string Outcome { get; init; }

    public string StartNodeId { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Null while the cycle is still running.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }
}
