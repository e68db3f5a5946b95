
namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>Triggering event for a fresh run, plus the node to start at.</summary>
/// <param name="Id">Connection-scoped unique event id.</param>
/// <param name="Connection">Connection name the event was produced by.</param>
/// <param name="DedupeKey">
/// Idempotency key for the event.
/// </param>
/// <param name="CorrelationKey">
/// Owning-scope signal such as an issue number. Empty when the event has no owning scope.
/// </param>
/// <param name="OccurredAt">Absolute timestamp of the event.</param>
/// <param name="Payload">
/// The contract payload the firing node emits to its downstream neighbors; <see cref="RunValue.Null"/>
/// when the event carries no data.
/// </param>
/// <param name="Source">
/// Free-form provenance label for where the event came from (a connection name, a test, a replay).
/// </param>
public sealed record AutomationEvent(
    string Id,
    string Connection,
    string DedupeKey,
    string CorrelationKey,
    DateTimeOffset OccurredAt,
    RunValue Payload,
    string Source)
{
    /// <summary>The contract payload the firing node emits to its downstream neighbors; <see cref="RunValue.Null"/> when the event carries no data.</summary>
    public RunValue Payload { get => field; init => field = value ?? RunValue.Null; } = Payload ?? RunValue.Null;

    /// <summary>The stable workflow coordinate of the trigger node that fired.</summary>
    public AutomationEventAddress? ForTrigger { get; init; }
}

/// <summary>
/// The stable workflow coordinate a trigger address pins an event to: the workflow file plus the
/// trigger node id.
/// </summary>
/// <param name="WorkflowId">Workflow file identity.</param>
/// <param name="NodeId">Trigger node id inside that workflow.</param>
public sealed record AutomationEventAddress(string WorkflowId, string NodeId);
