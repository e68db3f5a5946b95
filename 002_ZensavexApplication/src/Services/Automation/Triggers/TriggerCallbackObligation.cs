/*
 * A stored record of what one trigger delivery owes its issuer: the run it started, the outcome
 * once that run ends, and the state of its reply and callback. Derived properties are marked
 * JsonIgnore, so only the stored fields are serialized. OutcomeOf maps a run status to an outcome,
 * and WireName turns that outcome into a lowercase status string that
 * TriggerCallbackMessage.TypeOf accepts.
 */
using System.Text.Json.Serialization;
using Zensavex.Application.Dto.Automation.Triggers;

namespace Zensavex.Application.Services.Automation.Triggers;

public sealed record TriggerCallbackObligation
{
    public const int CurrentSchema = 1;

    /// <summary>
    /// The initializer stamps new records with CurrentSchema, and a stored record that lacks the
    /// field reads back as 1.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;

    public required string Issuer { get; init; }
    public required string AccountId { get; init; }
    public required string SessionId { get; init; }
    public required string TriggerId { get; init; }
    public required string DeliveryId { get; init; }

    // The issuer's own request id.
    public string? RequestId { get; init; }
    public required string RunId { get; init; }
    public required int Generation { get; init; }
    public required string WorkflowId { get; init; }
    public required string NodeId { get; init; }

    public string? ReplyUrl { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public TriggerRunOutcome? Outcome { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public long? EndedRevision { get; init; }
    public DateTimeOffset? OutcomeReportedAt { get; init; }
    public string? OutcomeUnreportable { get; init; }
    public string? ErrorCode { get; init; }
    public string? CallbackSuppressed { get; init; }
    public DateTimeOffset? SuppressedAt { get; init; }

    // The kind of obligation this row discharges.
    public TriggerObligationKind Kind { get; init; }

    public string? RejectRef { get; init; }

    public string? RejectReason { get; init; }

    public TriggerReplyPlan? Reply { get; init; }
    public TriggerCallbackOutbox? Callback { get; init; }
    public DateTimeOffset? InboxDismissedAt { get; init; }
    public DateTimeOffset? NotifiedAt { get; init; }
    public DateTimeOffset? CompactedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }

    [JsonIgnore]
    public bool IsRun => Kind == TriggerObligationKind.Run;

    /// <summary>
    /// True only for a Run obligation that has neither an outcome nor an unreportable reason;
    /// setting either one releases the slot.
    /// </summary>
    [JsonIgnore]
    public bool HoldsSlot =>
        IsRun && Outcome == null && OutcomeUnreportable == null;

    // What the issuer is owed for this request: the callback's reported outcome, else the run's own.
    [JsonIgnore]
    public string? OutcomeToReport =>
        Callback?.ReportedOutcome ?? (Outcome is { } outcome ? WireName(outcome) : null);

    /// <summary>
    /// Any status other than these four yields null.
    /// </summary>
    public static TriggerRunOutcome? OutcomeOf(Zensavex.Application.Dto.Automation.Runs.RunStatus status) => status switch
    {
        Zensavex.Application.Dto.Automation.Runs.RunStatus.Completed => TriggerRunOutcome.Succeeded,
        Zensavex.Application.Dto.Automation.Runs.RunStatus.Failed    => TriggerRunOutcome.Failed,
        Zensavex.Application.Dto.Automation.Runs.RunStatus.Cancelled => TriggerRunOutcome.Cancelled,
        Zensavex.Application.Dto.Automation.Runs.RunStatus.Skipped   => TriggerRunOutcome.Skipped,
        _                                                         => null
    };

    /// <summary>
    /// Skipped and any value not listed fall through to "skipped".
    /// </summary>
    public static string WireName(TriggerRunOutcome outcome) => outcome switch
    {
        TriggerRunOutcome.Succeeded => "succeeded",
        TriggerRunOutcome.Failed    => "failed",
        TriggerRunOutcome.Cancelled => "cancelled",
        _                           => "skipped"
    };
}
