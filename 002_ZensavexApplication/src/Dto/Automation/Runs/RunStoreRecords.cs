using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Dto.Automation.Runs;

// Small records the run store, the conversation and the external-run ingress exchange; written from
// their callers (RunStore, AutomationInbox, RunStepContext, TelegramRunConversation, RunActor,
// AutomationEventRouter, TriggerDeliveryReceiver, TriggerPreflight, TriggerBindingStore).

/// <summary>One line of a run's journal (journal.jsonl): when, what kind, the text, and where in the
/// run it happened.</summary>
public sealed record RunJournalEntry(
    DateTimeOffset At,
    string Kind,
    string Text,
    string? ExecId = null,
    string? NodeId = null,
    RunValue? Data = null);

/// <summary>An active run folder the engine cannot read, for the start-up report.</summary>
public sealed record UnreadableRun(string RunId, string Folder, string Reason, bool NewerSchema);

/// <summary>One event envelope waiting in the automation inbox: its file, the decoded event and the
/// time it was spooled.</summary>
public sealed record SpooledEvent(string Path, IpcAutomationEventParams Event, DateTimeOffset SpooledAt);

/// <summary>What a conversation post did: whether it was sent, the message id, the run's topic and,
/// when it failed, why.</summary>
public sealed record ConversationPost(bool Sent, int? MessageId, RunTelegramLink? Topic, string? Error = null)
{
    /// <summary>No chat is set up: nothing was posted.</summary>
    public static ConversationPost NotConfigured { get; } = new(false, null, null, null);
}

/// <summary>Everything a server delivery starts its run from: the run id, the delivery identity, the
/// workflow as it was bound, the payload, whether to ask first, when it came, its idempotency key
/// and the subject title.</summary>
public sealed record ExternalRunStart(
    string RunId,
    RunExternal? External,
    string WorkflowText,
    string WorkflowHash,
    RunValue Payload,
    bool ConfirmFirst,
    DateTimeOffset ReceivedAt,
    string DedupeKey,
    string? Title);

/// <summary>What became of a receipt's start: the outcome, the run id and, unless started, why.</summary>
public sealed record ReceiptStartResult(ReceiptStartOutcome Outcome, string RunId, string? Reason);

/// <summary>The pins an external trigger binding gives its runs: the push target and full access.</summary>
public sealed record ExternalRunPinning(ExternalPushPin? Push, bool FullAccess);

/// <summary>The gate's answer for one effect: allowed, or refused with a reason.</summary>
public sealed record ExternalEffectDecision(bool Allowed, string? Reason)
{
    /// <summary>The effect may be made.</summary>
    public static ExternalEffectDecision Allow { get; } = new(true, null);

    /// <summary>The effect is refused for <paramref name="reason"/>.</summary>
    public static ExternalEffectDecision Refuse(string reason) => new(false, reason);
}
