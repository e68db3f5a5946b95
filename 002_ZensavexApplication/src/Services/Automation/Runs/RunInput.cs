using System;
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The inputs a run can receive, each stamped with the time it arrived.
/// </summary>
public abstract record RunInput(DateTimeOffset At)
{
    /// <summary>Kind: start.</summary>
    public sealed record Start(
        DateTimeOffset At,
        string? TriggerNodeId = null,
        bool ConfirmFirst = false) : RunInput(At);

    /// <summary>Kind: reopen.</summary>
    public sealed record Reopen(
        DateTimeOffset At,
        string NodeId,
        AutomationEvent Event) : RunInput(At);

    /// <summary>Kind: event_received.</summary>
    public sealed record EventReceived(
        DateTimeOffset At,
        AutomationEvent Event) : RunInput(At);

    /// <summary>Kind: answer.</summary>
    public sealed record Answer(
        DateTimeOffset At,
        string QuestionId,
        RunAnswer Reply) : RunInput(At);

    /// <summary>Kind: agent_finished.</summary>
    public sealed record AgentFinished(
        DateTimeOffset At,
        string ExecId,
        int Attempt,
        AgentTurnResult Result) : RunInput(At);

    /// <summary>Kind: effect_finished.</summary>
    public sealed record EffectFinished(
        DateTimeOffset At,
        string ExecId,
        int Attempt,
        string EffectKey,
        RunValue Result,
        string? Error,
        bool Retryable) : RunInput(At);

    /// <summary>Kind: timer_due.</summary>
    public sealed record TimerDue(
        DateTimeOffset At,
        string TimerId) : RunInput(At);

    /// <summary>Kind: reconcile.</summary>
    public sealed record Reconcile(DateTimeOffset At) : RunInput(At);

    /// <summary>Kind: cancel.</summary>
    public sealed record Cancel(
        DateTimeOffset At,
        string? Reason = null) : RunInput(At);

    /// <summary>Kind: step_reported.</summary>
    public sealed record StepReported(
        DateTimeOffset At,
        string ExecId,
        FactStep Step) : RunInput(At);

    /// <summary>Kind: agent_prepared.</summary>
    public sealed record AgentPrepared(
        DateTimeOffset At,
        string ExecId,
        int Attempt,
        RunAgentState Agent,
        RunWorkspace? Workspace,
        string? Error = null,
        string? ErrorCode = null) : RunInput(At);

    /// <summary>Kind: agent_verb.</summary>
    public sealed record AgentVerb(
        DateTimeOffset At,
        RunVerb Verb) : RunInput(At);

    /// <summary>Kind: gated.</summary>
    public sealed record Gated(
        DateTimeOffset At,
        string ExecId,
        int Attempt,
        string ActionKind,
        string Text,
        string? ProposedHash = null) : RunInput(At);

    /// <summary>Kind: classified.</summary>
    public sealed record Classified(
        DateTimeOffset At,
        string ExecId,
        int Attempt,
        string Route,
        double Confidence,
        string? Reason,
        string? Error) : RunInput(At);

    /// <summary>Kind: expectation_probed.</summary>
    public sealed record ExpectationProbed(
        DateTimeOffset At,
        string ExpectationId,
        ProbeResult Result) : RunInput(At);

    /// <summary>Kind: conversation_posted.</summary>
    public sealed record ConversationPosted(
        DateTimeOffset At,
        string QuestionId,
        int? MessageId,
        RunTelegramLink? Topic) : RunInput(At);

    /// <summary>Kind: hand_off.</summary>
    public sealed record HandOff(
        DateTimeOffset At,
        string ExecId,
        bool HandedOff) : RunInput(At);

    /// <summary>Kind: abort.</summary>
    public sealed record Abort(
        DateTimeOffset At,
        string Code,
        string Message) : RunInput(At);

    /// <summary>Kind: host_question.</summary>
    public sealed record HostQuestion(
        DateTimeOffset At,
        string Kind,
        string ExecId,
        string Text,
        ImmutableArray<string> Options,
        string? Context) : RunInput(At);

    /// <summary>Kind: instruction.</summary>
    public sealed record Instruction(
        DateTimeOffset At,
        string Text,
        AutomationEvent Event) : RunInput(At);
}
