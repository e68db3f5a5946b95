namespace Zensavex.Application.Services.Automation.Triggers;

// The small types the delivery receiver, its poller and the run-activity list exchange; written from their
// callers (TriggerDeliveryReceiver, TriggerComposition, ITriggerRunActivity).

/// <summary>What one claim of deliveries from the Zensavex server came to: its status, the deliveries leased to this
/// device and, when the server is busy, how long it asked to wait.</summary>
public sealed record TriggerClaim(
    TriggerClaimStatus Status,
    IReadOnlyList<ClaimedDelivery> Deliveries,
    TimeSpan? RetryAfter = null);

/// <summary>What became of one claimed delivery.</summary>
public enum TriggerDeliveryOutcome
{
    /// <summary>Its run started and the server took the acceptance.</summary>
    Started,

    /// <summary>Accepted, and its run starts as soon as the engine takes it.</summary>
    StartedLater,

    /// <summary>Handled before (a redelivery of a delivery this device already decided).</summary>
    AlreadyHandled,

    /// <summary>Kept for a later round: the server could not be told yet.</summary>
    Kept,

    /// <summary>The server did not take the acceptance; no run is on record for it.</summary>
    NotAccepted,

    /// <summary>Refused, and the server was told why.</summary>
    Rejected,

    /// <summary>Expired before it could run; recorded and not started.</summary>
    Skipped,

    /// <summary>Given back to the server for another round.</summary>
    Released,
}

/// <summary>The receiver's limits: how many deliveries it keeps at once, how long a claim and each later call may take,
/// and how often a delivery whose answer the server did not take is tried again.</summary>
public sealed record TriggerReceiverOptions
{
    public int Capacity { get; init; } = 8;

    public TimeSpan ClaimTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan StepTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan RetryEvery { get; init; } = TimeSpan.FromMinutes(1);
}

/// <summary>What a line of the webhook run activity reports.</summary>
public enum TriggerRunActivityKind
{
    /// <summary>The run finished and its answer reached the server.</summary>
    Finished,

    /// <summary>The run failed.</summary>
    RunFailed,

    /// <summary>The run's answer could not be delivered to the server.</summary>
    CallbackFailed,
}
