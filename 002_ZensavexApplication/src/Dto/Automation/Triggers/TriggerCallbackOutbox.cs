using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>One unit of playbook-authored SIGNING work, queued in the
/// single <c>outbox</c> SQLite (§5 Verdict). Its durable checkpoint
/// <see cref="ReportedSeq"/> is the <c>trigger_callback_outbox</c>
/// report-intent columns.
/// <para>
/// The runner ACKs over UNAUTHENTICATED local HTTP and never signs
/// (isolation: no key, no port checkout); ZENSAVEX holds the key, does the
/// TLS redirect, and signs at send. The body is copied byte-exact
/// (<see cref="Body"/> BLOB) and integrity rests on HMAC. One row
/// carries the whole exchange.
/// </para></summary>
public sealed record TriggerCallbackOutbox
{
    /// <summary>Machine state. <c>deliverable</c> =
    /// <see cref="TriggerCallbackStatus.Pending"/> and not yet past
    /// <see cref="Deadline"/>; <c>exhausted</c> =
    /// <see cref="TriggerCallbackStatus.Failed"/>.</summary>
    public required TriggerCallbackStatus Status { get; init; }

    /// <summary>The playbook declared this url final — single try, no
    /// backoff re-entry; the next non-202 fails the row.</summary>
    public bool Final { get; init; }

    /// <summary>Frozen per retry target (§5 Verdict: the ACK freezes the
    /// answer — URLs/headers/body). Exactly one of
    /// <see cref="Url"/> / <see cref="Network"/> is set.</summary>
    public string? Url { get; init; }

    /// <summary>Network target for the network mode (ZENSAVEX resolves to
    /// <c>http://127.0.0.1:&lt;host port&gt;</c>; unpublished =
    /// <c>callback_unpublished</c>).</summary>
    public string? Network { get; init; }

    /// <summary>The byte-exact frozen request body (the BLOB the
    /// callback-key signature covers). Immutable from enqueue.</summary>
    public byte[]? Body { get; init; }

    /// <summary>Playbook <c>status.json</c> outcome (the ACK carries no
    /// outcome; the outbox learns it from here, §5 Verdict).</summary>
    public string? ReportedOutcome { get; init; }

    /// <summary>Closed outcome code (the core vocabulary; unknown kept
    /// verbatim = "unsupported").</summary>
    public string? ErrorCode { get; init; }

    /// <summary>When the body/targets were frozen (the ACK's effective
    /// time, ZENSAVEX's clock).</summary>
    public required DateTimeOffset FrozenAt { get; init; }

    /// <summary>Past this a due row fails
    /// <c>callback_deadline_exceeded</c>.
    /// </summary>
    public required DateTimeOffset Deadline { get; init; }

    /// <summary>Deliveries attempted to <see cref="Url"/>/
    /// <see cref="Network"/> (0..3 for auto-retryable outcomes; a 202 on
    /// a <see cref="Final"/> row is attempt 0).</summary>
    public int Attempts { get; init; }

    /// <summary>When the last delivery attempt finished.</summary>
    public DateTimeOffset? LastAttemptAt { get; init; }

    /// <summary>Backoff calendar the dispatcher drains by (§10 drains by
    /// here; the "due" query). <c>Enqueued</c> = now.</summary>
    public DateTimeOffset? NextAttemptAt { get; init; }

    /// <summary>Lease stamp the dispatcher sets on claim, cleared at the
    /// end. ATOMIC with the <c>Enqueued</c> publish (that transition
    /// writes <c>InFlightSince = now</c> + <c>NextAttemptAt = now</c>).
    /// </summary>
    public DateTimeOffset? InFlightSince { get; init; }

    /// <summary>Last problem detail, verbatim.</summary>
    public string? LastProblem { get; init; }

    /// <summary>The last HTTP status received.</summary>
    public int? LastHttpStatus { get; init; }

    /// <summary>Which key signed (§5.2 "per-row key versions";
    /// <see cref="Body"/>/<see cref="Url"/> are frozen, so this is how
    /// the delivered host matches the <see cref="Body"/> signature).
    /// </summary>
    public string? KeyVersion { get; init; }

    /// <summary>When every target got a 2xx (informational).</summary>
    public DateTimeOffset? DeliveredAt { get; init; }

    /// <summary>Demand stamp for an operator resend.</summary>
    public DateTimeOffset? ResendRequestedAt { get; init; }

    /// <summary>ZENSAVEX's grand total of epoch changes (injected by the
    /// writer).</summary>
    public int Seq { get; init; }

    /// <summary>The whole-status <c>callbackReport</c> SIGNING
    /// high-water mark; durable against close (§5).</summary>
    public int ReportedSeq { get; init; }

    /// <summary>A state change is owed: exactly the report invariant
    /// (§5 Verdict: epochs wake at demand via the outbox path task).
    /// </summary>
    [JsonIgnore]
    public bool ReportDue => Seq > ReportedSeq;
}
