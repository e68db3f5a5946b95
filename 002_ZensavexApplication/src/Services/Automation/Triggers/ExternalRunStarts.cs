using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>Why a delivery's payload cannot start its trigger's run.</summary>
public enum ExternalRunRefusal
{
    /// <summary>The bound trigger is no server webhook.</summary>
    NotWebhook,

    /// <summary>The payload is not a JSON object, which a webhook run's event carries.</summary>
    PayloadNotObject,
}

/// <summary>The refusal codes a delivery is rejected with.</summary>
public static class ExternalRunRefusals
{
    public static string ToCode(this ExternalRunRefusal refusal) => refusal switch
    {
        ExternalRunRefusal.NotWebhook => TriggerRejectionReasons.Unsupported,
        _ => "payload_invalid",
    };
}

/// <summary>
/// What a delivery's run starts from once its trigger is resolved: the workflow as it is now (text and hash, pinned into
/// the receipt), the payload it carries, and the local hour it arrived at — or why it cannot start.
/// </summary>
public sealed record ExternalRunStartDecision(
    bool Accepted,
    ExternalRunRefusal? Refusal,
    RunValue? RequestPayload,
    int LocalHour,
    string? WorkflowText,
    string? WorkflowHash,
    bool ConfirmFirst);

/// <summary>Decides whether a delivery's payload starts its bound trigger's run, and pins what it starts from.</summary>
internal static class ExternalRunStarts
{
    public static ExternalRunStartDecision Resolve(WorkflowTrigger trigger, RunValue payload, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(payload);
        var hour = now.ToLocalTime().Hour;
        if (!ExternalTriggers.IsWebhook(trigger))
            return new(false, ExternalRunRefusal.NotWebhook, null, hour, null, null, false);
        if (payload.Kind != RunValueKind.Map)
            return new(false, ExternalRunRefusal.PayloadNotObject, null, hour, null, null, false);
        return new(true, null, payload, hour, trigger.Workflow.Text, trigger.Workflow.Hash, false);
    }
}

/// <summary>The reasons a delivery is refused with, as the Zensavex server reads them.</summary>
public static class TriggerRejectionReasons
{
    /// <summary>This desktop or the bound node cannot take server deliveries.</summary>
    public const string Unsupported = "unsupported";

    /// <summary>The trigger is bound to no workflow here, or its workflow no longer has it.</summary>
    public const string Unbound = "unbound";

    /// <summary>The workflow may not start now.</summary>
    public const string OutsideAllowedHours = "outside_allowed_hours";
}
