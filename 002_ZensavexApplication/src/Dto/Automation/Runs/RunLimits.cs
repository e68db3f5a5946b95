namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The no-cliff bounds design.md requires: reaching one produces a clear incomplete marker
/// and halts that execution's scheduler; it never deletes anything, and no interruption
/// state is silently discarded. These are growable buffers / resource bounds, not expected
/// workflow sizes.
/// </summary>
public static class RunLimits
{
    /// <summary>Fact steps one execution appends before it halts with the incomplete marker.</summary>
    public const int MaxFactStepsPerExecution = 200;

    /// <summary>Total instructions one execution emits before it halts incomplete.</summary>
    public const int MaxInstructionsPerExecution = 50;

    /// <summary>Seen event-ids retained for replay dedup (a ring).</summary>
    public const int MaxSeenEvents = 500;

    /// <summary>
    /// Undelivered queued events per execution. At the cap a newly dispatched
    /// delivery is refused and stays pending at its durable source; it is never
    /// dropped.
    /// </summary>
    public const int MaxPendingEvents = 200;

    /// <summary>Aggregate size cap for the undelivered queue, so large agent answers stay bounded.</summary>
    public const long MaxPendingEventBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Size cap on the append-only journal file. At the cap the run is marked
    /// incomplete and its scheduler halts — bounded growth plus an operator-visible
    /// marker, never truncation of the journal body.
    /// </summary>
    public const long MaxJournalBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Size cap on any single run file (journal or history). A run file loads
    /// fully; past the cap it is served as an explicit readonly-unavailable
    /// summary instead of being deserialized.
    /// </summary>
    public const long MaxRunFileBytes = 32L * 1024 * 1024;
}
