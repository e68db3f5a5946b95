/*
 * Holds one trigger delivery's stored record: identity fields, optional workflow and run links,
 * lease data, per-stage timestamps and a reply plan, written as JSON tagged with a schema number.
 * Two derived flags are computed from State and LeaseToken and are excluded from serialization.
 */
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Dto.Automation.Triggers;

public sealed record TriggerReceipt
{
    // Receipt JSON schema version; new receipts are always written at the
    // current schema.
    public const int CurrentSchema = 1;

    /// <summary>
    /// Defaults to CurrentSchema when an initializer or incoming JSON leaves it out, while a stored
    /// value that is present is kept as written.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;

    public required TriggerReceiptState State { get; init; }

    public required string Issuer { get; init; }

    public required string AccountId { get; init; }

    public required string SessionId { get; init; }

    public required string TriggerId { get; init; }

    // Producer idempotency key.
    public required string DeliveryId { get; init; }

    public string? RequestId { get; init; }

    public string? WorkflowId { get; init; }

    public string? NodeId { get; init; }

    public string? RunId { get; init; }

    public string? Envelope { get; init; }

    public string? WorkflowText { get; init; }

    public string? WorkflowHash { get; init; }

    public bool ConfirmFirst { get; init; }

    public ExternalPushPin? Push { get; init; }

    public bool FullAccess { get; init; }

    public string? LeaseToken { get; init; }

    public DateTimeOffset? LeaseUntil { get; init; }

    public int Generation { get; init; }

    public DateTimeOffset? OpExpiresAt { get; init; }

    public DateTimeOffset? ReceivedAt { get; init; }

    public DateTimeOffset? ClaimedAt { get; init; }

    public DateTimeOffset? AcceptedAt { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public string? Reason { get; init; }

    public string? RejectRef { get; init; }

    public TriggerReplyPlan? Reply { get; init; }

    public DateTimeOffset? CompactedAt { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// True for three states, so a receipt still counts as accepted after it moves on to Delivered
    /// or Compacted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAccepted =>
        this.State is TriggerReceiptState.Accepted
            or TriggerReceiptState.Delivered
            or TriggerReceiptState.Compacted;

    /// <summary>
    /// Needs both conditions, so a NotAccepted receipt whose LeaseToken is null gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsRejectPending =>
        this.State == TriggerReceiptState.NotAccepted && this.LeaseToken is not null;
}
