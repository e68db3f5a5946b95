using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The Zensavex server's webhook trigger (<c>event: zensavex.webhook</c>, its <c>connection</c> the server's trigger
/// id) as the router sees it: the event is the server's alone, a workflow with such a trigger runs only on its
/// deliveries (or a test run), and a delivery reaches the one trigger it was bound to.
/// </summary>
internal static class ExternalTriggers
{
    /// <summary>Whether a value is a UUID in its canonical form: 36 lowercase characters with hyphens.</summary>
    public static bool IsCanonicalUuid(string? value) =>
        value is { Length: 36 } && Guid.TryParseExact(value, "D", out var id)
        && string.Equals(id.ToString("D"), value, StringComparison.Ordinal);

    /// <summary>Whether an event name is the server's own, which nothing else may publish.</summary>
    public static bool IsReserved(string? eventId) =>
        eventId is not null && WorkflowFormat.IsWebhookEvent(eventId);

    /// <summary>Whether a trigger is a server webhook.</summary>
    public static bool IsWebhook(WorkflowTrigger trigger) => WorkflowFormat.IsWebhookEvent(trigger.Event);

    /// <summary>Whether a workflow has a server webhook trigger.</summary>
    public static bool HasWebhookTrigger(LibraryWorkflow workflow) => workflow.Triggers.Any(IsWebhook);

    /// <summary>Why a webhook workflow is not started by hand.</summary>
    public static string ManualStartRefusal(string workflowId) =>
        $"“{workflowId}” runs on its Zensavex server webhook's deliveries; start a test run to try it.";

    /// <summary>The server's trigger id a webhook trigger names in its <c>connection</c>, or null.</summary>
    public static string? TriggerIdOf(string? connection) =>
        string.IsNullOrWhiteSpace(connection) ? null : connection.Trim();

    /// <summary>A webhook trigger admits only its own deliveries; any other trigger admits no server event.</summary>
    public static bool Admits(WorkflowTrigger trigger, AutomationEvent e) =>
        IsWebhook(trigger)
            ? IsReserved(e.Id) && TriggerIdOf(trigger.Connection) is { } id
              && string.Equals(id, TriggerIdOf(e.Connection), StringComparison.Ordinal)
            : !IsReserved(e.Id);

    /// <summary>The event a delivery starts its run with, aimed at its bound trigger.</summary>
    public static AutomationEvent EventOf(ExternalRunStart start)
    {
        var external = start.External ?? throw new ArgumentException("A delivery's run has an external origin.", nameof(start));
        return new AutomationEvent(
            WorkflowFormat.WebhookEvent,
            external.TriggerId,
            start.DedupeKey,
            external.DeliveryId ?? external.RequestId ?? "",
            start.ReceivedAt,
            start.Payload,
            "zensavex")
        {
            ForTrigger = new AutomationEventAddress(external.WorkflowId, external.NodeId),
        };
    }
}
