using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The step function of a run. It takes the persisted state and one input, and returns
/// the next state, the commands to perform and the journal entries of the step.
/// </summary>
public sealed class RunEngine
{
    /// <summary>
    /// The most nodes one step enters without waiting. A step that goes past it fails the
    /// run as a loop with no end.
    /// </summary>
    public const int MaxNodeEntriesPerStep = 1000;

    /// <summary>The handler of each node kind.</summary>
    private readonly IReadOnlyDictionary<WorkflowNodeType, IRunNodeHandler> _handlers;
    private readonly RunTexts _texts;

    /// <summary>
    /// Creates the engine with the standard handlers, speaking <paramref name="language"/>
    /// (<see langword="null"/> for the default language).
    /// </summary>
    public RunEngine(string? language = null) : this(RunNodeHandlers.All, language) { }

    /// <summary>The language of the engine's texts.</summary>
    public string Language => _texts.Language;

    /// <summary>The engine's texts.</summary>
    public RunTexts Texts => _texts;

    /// <summary>Creates the engine with an explicit handler set.</summary>
    internal RunEngine(IReadOnlyDictionary<WorkflowNodeType, IRunNodeHandler> handlers, string? language = null)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        _handlers = handlers;
        _texts = RunTexts.For(language);
    }

    /// <summary>
    /// One step: apply <paramref name="input"/> to the run, move it along the workflow as
    /// far as there is anywhere to go, and return what changed. A finished run ignores
    /// everything that is not <see cref="RunInput.Reopen"/>.
    /// </summary>
    public RunStepResult Step(AutomationRun run, WorkflowGraph graph, RunInput input)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(input);

        // A finished run returns unchanged, with no commands and no journal, so a late input after
        // completion or cancellation leaves no trace; only Reopen gets past this.
        if (run.IsFinished && input is not RunInput.Reopen)
            return new RunStepResult(run, ImmutableArray<RunCommand>.Empty, ImmutableArray<RunJournalEntry>.Empty);

        // Every step stamps UpdatedAt with the input's own time, not a clock, so replaying the
        // same inputs gives the same state.
        var context = new RunStepContext(run with { UpdatedAt = input.At }, graph, input.At, _texts, _handlers);

        switch (input)
        {
            case RunInput.Start start:
                OnStart(context, start);
                break;
            case RunInput.Reopen reopen:
                // A refused reopen returns the original run, not context.Run, so nothing changes;
                // only the journal note saying why is kept.
                if (!OnReopen(context, reopen)) return new RunStepResult(run, ImmutableArray<RunCommand>.Empty,
                    ImmutableCollectionsMarshal.AsImmutableArray(context.Journal.ToArray()));
                break;
            case RunInput.EventReceived received:
                OnEvent(context, received);
                break;
            case RunInput.Answer answer:
                OnAnswer(context, answer);
                break;
            case RunInput.AgentFinished finished:
                OnResult(context, input, finished.ExecId, finished.Attempt);
                break;
            case RunInput.EffectFinished effect:
                OnResult(context, input, effect.ExecId, effect.Attempt);
                break;
            case RunInput.TimerDue due:
                OnTimer(context, due);
                break;
            case RunInput.Reconcile:
                OnReconcile(context, input);
                break;
            case RunInput.Cancel cancel:
                RunFlow.FinishRun(context, RunStatus.Cancelled, null, null, cancel.Reason ?? "Cancelled.");
                break;
            case RunInput.StepReported reported:
                OnStepReported(context, reported);
                break;
            case RunInput.AgentPrepared prepared:
                OnResult(context, input, prepared.ExecId, prepared.Attempt);
                break;
            case RunInput.Gated gated:
                OnResult(context, input, gated.ExecId, gated.Attempt);
                break;
            case RunInput.Classified classified:
                OnResult(context, input, classified.ExecId, classified.Attempt);
                break;
            case RunInput.AgentVerb agentVerb:
                OnExecutionInput(context, input, agentVerb.Verb.Exec);
                break;
            case RunInput.HandOff handoff:
                OnExecutionInput(context, input, handoff.ExecId);
                break;
            case RunInput.ExpectationProbed probed:
                OnProbed(context, probed);
                break;
            case RunInput.ConversationPosted posted:
                OnPosted(context, posted);
                break;
            case RunInput.Abort abort:
                RunFlow.FailRun(context, abort.Code, abort.Message, null);
                break;
            case RunInput.HostQuestion asked:
                OnHostQuestion(context, asked);
                break;
            case RunInput.Instruction instruction:
                OnInstruction(context, instruction);
                break;
        }

        // Drive runs after every input, even one that was ignored, so tokens made ready by the
        // input or left ready earlier move on in this same step.
        Drive(context);
        // Settle comes last, after Drive has moved every token it can.
        RunFlow.Settle(context);

        return new RunStepResult(context.Run,
            ImmutableCollectionsMarshal.AsImmutableArray(context.Commands.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(context.Journal.ToArray()));
    }

    /// <summary>
    /// Enters ready tokens, rechecking the joins whenever none is ready, until nothing can
    /// move or the run is finished. After <see cref="MaxNodeEntriesPerStep"/> entries the
    /// run fails.
    /// </summary>
    private static void Drive(RunStepContext context)
    {
        var stepped = 0;
        while (!context.Run.IsFinished)
        {
            // Tokens are taken one at a time in list order, and the list is read again on each
            // pass because entering a node can add or change tokens.
            RunToken? ready = context.Run.Tokens.FirstOrDefault(t => t.State == RunTokenState.Ready);
            // Joins are rechecked only when no token is ready; when none of them opens either,
            // nothing can move and the loop ends with the run still waiting.
            if (ready is null && !JoinHandler.RecheckAll(context)) break;
            // A recheck of the joins counts toward the limit too, so a step of 1000 join rechecks
            // fails the same way as one of 1000 node entries.
            if (++stepped > MaxNodeEntriesPerStep)
            {
                RunFlow.FailRun(context, "run.runaway",
                    $"The run entered {MaxNodeEntriesPerStep} nodes without waiting once, at “{ready?.NodeId ?? "a join"}”: a loop with no end.",
                    null);
                return;
            }
            if (ready is not null) RunFlow.Enter(context, ready);
        }
    }

    // The input handlers. An input addressed to something that is no longer there — an
    // execution that has finished, a question already answered, a timer no longer armed —
    // is noted as ignored, not an error.

    private static void OnStart(RunStepContext context, RunInput.Start start)
    {
        // A run counts as started once it has any token or execution, so a second Start does
        // nothing rather than opening a second first cycle.
        if (!context.Run.Tokens.IsEmpty || !context.Run.Executions.IsEmpty)
        {
            context.Note("ignored", "The run has already started.");
            return;
        }
        WorkflowNode? trigger = start.TriggerNodeId is { } named
            ? context.Graph.FindNode(named)
            : context.Graph.Nodes.FirstOrDefault(n => n.Spec?.StartsRun == true);
        // A named node that exists but does not start runs fails the same way as a missing one.
        if (trigger is not { Spec.StartsRun: true })
        {
            RunFlow.FailRun(context, "workflow.noTrigger",
                start.TriggerNodeId is { } tid
                    ? "The workflow has no trigger “" + tid + "”."
                    : "The workflow has no trigger to start at.",
                null);
            return;
        }
        context.Run = context.Run with
        {
            Context = context.Run.Context with { Cycle = 1, ConfirmStart = start.ConfirmFirst },
            // The first cycle begins at the trigger.
            Cycles = [new RunCycle(1, context.Texts.StartReason(RunStepContext.StageName(trigger)),
                null, trigger.Id, context.Now)]
        };
        context.Put(new RunToken(context.NextId("t"), trigger.Id, null, RunTokenState.Ready, null, null));
        context.Note("start", "Started at “" + RunStepContext.StageName(trigger) + "”.",
            nodeId: trigger.Id);
    }

    /// <summary>
    /// The host reopens a completed run at one of its wait nodes: the run is running again
    /// from a fresh token there, the conversation is reopened, and the event that reopened
    /// it is then taken like any other. Returns false when the run cannot reopen there.
    /// </summary>
    private static bool OnReopen(RunStepContext context, RunInput.Reopen reopen)
    {
        if (context.Run.Status != RunStatus.Completed)
        {
            context.Note("ignored",
                "Only a completed run reopens; this one is " + JsonNamingPolicy.CamelCase.ConvertName(context.Run.Status.ToString()) + ".");
            return false;
        }
        WorkflowNode? node = context.Graph.FindNode(reopen.NodeId);
        if (node is null || node.Type != WorkflowNodeType.Wait)
        {
            context.Note("ignored", "The run cannot reopen at “" + reopen.NodeId + "”: that is no wait of its workflow.");
            return false;
        }
        // Only the status changes here; cycles, executions and seen events are kept from the
        // completed run.
        context.Run = context.Run with { Status = RunStatus.Running };
        context.Put(new RunToken(context.NextId("t"), node.Id, null, RunTokenState.Ready, null, null));
        context.Commands.Add(new RunCommand.ReopenConversation());
        context.Note("reopen",
            $"Reopened at “{RunStepContext.StageName(node)}” by {reopen.Event.Id} ({reopen.Event.DedupeKey}).",
            nodeId: node.Id);
        // The fresh token is driven into the wait node first, so the wait is armed before the
        // reopening event is offered and can take that event.
        Drive(context);
        OnEvent(context, new RunInput.EventReceived(reopen.At, reopen.Event));
        return true;
    }

    /// <summary>
    /// An event arrives: dedupe it, and if something is waiting that the event satisfies, let
    /// that node resume; otherwise keep it for waits that arm later. Returns true when the
    /// event was new and no waiting node took it.
    /// </summary>
    private static bool OnEvent(RunStepContext context, RunInput.EventReceived received)
    {
        AutomationEvent evt = received.Event;
        // An event is a duplicate when its key is among the seen keys or the held events, compared
        // by ordinal, so the same key never resumes a node twice or is held twice.
        if (context.Run.SeenEvents.Contains(evt.DedupeKey, StringComparer.Ordinal)
            || context.Run.PendingEvents.Any(p => string.Equals(p.DedupeKey, evt.DedupeKey, StringComparison.Ordinal)))
        {
            context.Note("duplicate", $"The event {evt.Id} ({evt.DedupeKey}) was seen before; dropped.");
            return false;
        }

        var handled = false;
        foreach (RunExpectation expectation in context.Run.Expectations)
        {
            if (!string.Equals(expectation.Event, evt.Id, StringComparison.Ordinal)) continue;
            NodeExecution? execution = context.Execution(expectation.ExecId);
            // Expectations left behind by executions that are no longer live are skipped, not
            // removed.
            if (execution is null || !RunStepContext.IsLive(execution)) continue;
            WorkflowNode? node = context.Graph.FindNode(execution.NodeId);
            if (node is null) continue;
            NodeOutcome outcome = context.HandlerFor(node).Resume(context, Visit(context, execution, node),
                new NodeSignal(received, Expectation: expectation));
            // A handler that answers Ignore lets the loop try the next expectation for this event
            // id.
            if (ReferenceEquals(outcome, NodeOutcome.Ignore)) continue;
            handled = true;
            RunFlow.Apply(context, execution.Id, outcome);
            break; // a wait stops at the first satisfying event
        }

        context.Run = context.Run with
        {
            SeenEvents = RunFlow.Ring(context.Run.SeenEvents.Add(evt.DedupeKey), 500)
        };

        // An event no wait took is kept for waits that arm later.
        if (handled) return false;
        ImmutableArray<AutomationEvent> kept = RunFlow.KeepPending(context.Run.PendingEvents, evt);
        context.Run = context.Run with { PendingEvents = kept };
        // KeepPending may refuse the event; when the last held event is not this one, that is
        // taken to mean it was not kept.
        if (kept.IsEmpty || !ReferenceEquals(kept[^1], evt))
            context.Note("ignored", $"The event {evt.Id} ({evt.DedupeKey}) is too large to keep for later; dropped.");
        return true;
    }

    /// <summary>
    /// A host instruction: its event is taken like any other, and when no wait took it and
    /// the instruction has text, every live agent execution is resumed with it.
    /// </summary>
    private static void OnInstruction(RunStepContext context, RunInput.Instruction instruction)
    {
        // OnEvent returns false both for a duplicate and for an event a wait took, so in either
        // case the text goes to no agent.
        if (!OnEvent(context, new RunInput.EventReceived(instruction.At, instruction.Event))) return;
        if (string.IsNullOrWhiteSpace(instruction.Text)) return;
        // The live executions are copied into a list first, because Apply replaces executions in
        // the run while this loop goes through them.
        foreach (NodeExecution execution in context.Run.Executions.Where(RunStepContext.IsLive).ToList())
        {
            WorkflowNode? node = context.Graph.FindNode(execution.NodeId);
            if (node is not { Type: WorkflowNodeType.Agent }) continue;
            // Each execution is read again, since resuming an earlier agent may already have ended
            // or changed it.
            NodeExecution? current = context.Execution(execution.Id);
            if (current is null || !RunStepContext.IsLive(current)) continue;
            NodeOutcome outcome = context.HandlerFor(node).Resume(context, Visit(context, current, node),
                new NodeSignal(instruction));
            if (ReferenceEquals(outcome, NodeOutcome.Ignore)) continue;
            RunFlow.Apply(context, current.Id, outcome);
        }
    }

    /// <summary>
    /// An answer arrives: find its question, confirm its owner is still alive and still
    /// asking, and hand the answer to whatever node is waiting on it.
    /// </summary>
    private static void OnAnswer(RunStepContext context, RunInput.Answer answer)
    {
        RunQuestion? question = context.Run.Questions.FirstOrDefault(q => string.Equals(q.Id, answer.QuestionId, StringComparison.Ordinal));
        // An answer to a question that is missing or already answered changes nothing, so a
        // repeated answer is harmless.
        if (question is null || !question.IsPending)
        {
            context.Note("ignored",
                question is null ? "No question " + answer.QuestionId + "." : "The question " + answer.QuestionId + " was already answered.");
            return;
        }
        NodeExecution? execution = context.Execution(question.ExecId);
        // The node comes from the question's own NodeId, not the execution's.
        WorkflowNode? node = execution is null ? null : context.Graph.FindNode(question.NodeId);
        if (execution is null || node is null)
        {
            context.Note("ignored", "The question " + question.Id + " asks about a step that is gone.");
            return;
        }

        switch (question.Kind)
        {
            case "limit":
                OnLimitAnswer(context, question, answer.Reply, execution, node);
                break;
            case "failure":
                OnFailureAnswer(context, question, answer.Reply, execution, node);
                break;
            case "habit":
                // The engine's own habit check is answered only with one of its options.
                if (Choice(context, question, answer.Reply) is not null) context.Answer(question, answer.Reply);
                break;
            default:
                RunFlow.Apply(context, execution.Id, context.HandlerFor(node).Resume(context,
                    Visit(context, execution, node), new NodeSignal(answer, Question: question)));
                break;
        }
    }

    private static void OnLimitAnswer(RunStepContext context, RunQuestion question, RunAnswer reply,
        NodeExecution execution, WorkflowNode node)
    {
        // A reply that names no option leaves the question pending, so it can be answered again.
        if (Choice(context, question, reply) is not { } choice) return;
        context.Answer(question, reply);
        context.Decide(execution, reply.By, RunValue.Map(("decision", RunValue.Of(choice))), reply.Text, question.Id);
        // Option names are compared by ordinal case here; Choice returns the question's own
        // spelling, so "stop" typed in any case still matches "Stop".
        if (choice == "Stop")
        {
            RunFlow.FailRun(context, "loop.limit",
                $"Stopped at the iteration limit, after “{RunStepContext.StageName(node)}”.", null);
            return;
        }

        // The waiting token leaves by the execution's Exit edge; when it is gone the decision
        // stays recorded but nothing moves.
        RunToken? token = context.LiveTokensIn(execution.Id).FirstOrDefault(t => t.State == RunTokenState.Waiting);
        WorkflowEdge? route = token is null ? null : context.Edge(node.Id, execution.Exit);
        if (token is null || route is null)
        {
            context.Note("ignored", "Nothing waits at this loop limit any more.", execution.Id, node.Id);
            return;
        }
        RunFlow.Move(context, token, route, execution, true);
    }

    private static void OnFailureAnswer(RunStepContext context, RunQuestion question, RunAnswer reply,
        NodeExecution execution, WorkflowNode node)
    {
        if (Choice(context, question, reply) is not { } choice) return;
        context.Answer(question, reply);
        context.Decide(execution, reply.By, RunValue.Map(("decision", RunValue.Of(choice))), reply.Text, question.Id);
        switch (choice)
        {
            case "Retry": RunFlow.Reattempt(context, execution, node); break;
            case "Skip":
            {
                // A join is skipped by its own handler.
                if (node.Type == WorkflowNodeType.Join) JoinHandler.Skip(context, execution, node);
                else RunFlow.Leave(context, execution, node, "next", null, ExecutionStatus.Skipped);
                break;
            }
            // Any option other than Retry or Skip stops the run, and the execution's own error is
            // used as the message when it has one.
            default: RunFlow.FailRun(context, "run.stopped", execution.Error ?? $"Stopped at “{RunStepContext.StageName(node)}”.", execution); break;
        }
    }

    /// <summary>
    /// The chosen option, or null when the reply names none of the options the question
    /// offered. The reply's <see cref="RunAnswer.Option"/> is read first, then its
    /// <see cref="RunAnswer.Text"/>, matched without case. A reply that names no option is
    /// noted as ignored.
    /// </summary>
    private static string? Choice(RunStepContext context, RunQuestion question, RunAnswer reply)
    {
        // An Option, when given, wins over the Text, even when the Text names a different option;
        // text "  skip " matches the option "Skip".
        string? said = (reply.Option ?? reply.Text)?.Trim();
        string? chosen = said is null
            ? null
            : question.Options.FirstOrDefault(o => string.Equals(o, said, StringComparison.OrdinalIgnoreCase));
        if (chosen is null)
            context.Note("ignored", $"“{said}” is not one of the answers to {question.Id}: {string.Join(", ", question.Options)}.",
                question.ExecId, question.NodeId);
        return chosen;
    }

    private static void OnResult(RunStepContext context, RunInput input, string execId, int attempt)
    {
        NodeExecution? execution = context.Execution(execId);
        WorkflowNode? node;
        // A result counts only for a running execution of the same attempt, so a result from
        // attempt 1 that arrives after a retry has started attempt 2 is only noted as ignored.
        if (execution is null || execution.Status != ExecutionStatus.Running || execution.Attempt != attempt ||
            (node = context.Graph.FindNode(execution.NodeId)) is null)
        {
            // A late agent result still gives its execution the session id it lacks.
            if (input is RunInput.AgentFinished { Result.SessionId: { Length: > 0 } sessionId } &&
                context.Execution(execId) is { Agent: { SessionId: null } agentState } running)
                context.Put(running with { Agent = agentState with { SessionId = sessionId } });
            // A late effect result still completes the ledger entry its execution started.
            if (input is RunInput.EffectFinished { Error: null, EffectKey: { Length: > 0 } key } finished &&
                EffectLedger.Find(context.Run, key) is { State: not RunEffectState.Done } effect &&
                string.Equals(effect.ExecId, execId, StringComparison.Ordinal))
            {
                EffectLedger.Complete(context, key, finished.Result);
                RunLinkBook.FromOutput(context, finished.Result);
            }
            context.Note("ignored", $"A result for {execId} (attempt {attempt}) that nothing waits for.", execId);
            return;
        }
        RunFlow.Apply(context, execution.Id, context.HandlerFor(node).Resume(context, Visit(context, execution, node),
            new NodeSignal(input)));
    }

    private static void OnTimer(RunStepContext context, RunInput.TimerDue due)
    {
        RunTimer? timer = context.Run.Timers.FirstOrDefault(t => string.Equals(t.Id, due.TimerId, StringComparison.Ordinal));
        if (timer is null)
        {
            context.Note("ignored", "The timer " + due.TimerId + " is no longer armed.");
            return;
        }
        // A timer is removed before it is acted on, so it fires once even when its execution is
        // gone.
        context.Run = context.Run with { Timers = context.Run.Timers.Remove(timer) };
        NodeExecution? execution = context.Execution(timer.ExecId);
        WorkflowNode? node = execution is null ? null : context.Graph.FindNode(execution.NodeId);
        if (execution is null || node is null) return;

        switch (timer.Kind)
        {
            case "retry":
                // A retry timer restarts the execution only while it still waits; a retry timer
                // that arrives for an execution in any other state does nothing.
                if (execution.Status == ExecutionStatus.Waiting) RunFlow.Reattempt(context, execution, node);
                break;
            case "timeout":
                if (execution.Status == ExecutionStatus.Running)
                {
                    // The stop command goes out before the failure is recorded; the failure is
                    // marked retryable, so the node's retry rules still apply.
                    context.Commands.Add(new RunCommand.StopExecution(context.KeyOf(execution), "timeout"));
                    RunFlow.Fail(context, execution, node, "timeout",
                        $"“{RunStepContext.StageName(node)}” ran past its timeout of {node.GetText("timeout") ?? node.Spec?.Policy?.Timeout}.",
                        retryable: true);
                }
                break;
            case "joinLimit":
                JoinHandler.OnLimit(context, execution, node);
                break;
            default:
                RunFlow.Apply(context, execution.Id, context.HandlerFor(node).Resume(context,
                    Visit(context, execution, node), new NodeSignal(due, timer)));
                break;
        }
    }

    /// <summary>
    /// Hands every waiting or running execution to its handler's
    /// <see cref="IRunNodeHandler.Resume"/> with the reconcile input, so each node can bring
    /// its state up to date.
    /// </summary>
    private static void OnReconcile(RunStepContext context, RunInput input)
    {
        foreach (NodeExecution started in context.Run.Executions)
        {
            // The sweep goes through the executions as they were when it began; one added during
            // the sweep is not resumed by it.
            if (started.Status is not (ExecutionStatus.Waiting or ExecutionStatus.Running)) continue;
            WorkflowNode? node = context.Graph.FindNode(started.NodeId);
            if (node is null) continue;
            // Re-read by now: an earlier execution this sweep touched may have changed it.
            NodeExecution? execution = context.Execution(started.Id);
            if (execution is not { Status: ExecutionStatus.Waiting or ExecutionStatus.Running }) continue;
            NodeOutcome outcome = context.HandlerFor(node).Resume(context, Visit(context, execution, node),
                new NodeSignal(input));
            if (!ReferenceEquals(outcome, NodeOutcome.Ignore)) RunFlow.Apply(context, execution.Id, outcome);
        }
    }

    /// <summary>An input addressed to one execution, delivered to that execution's handler only.</summary>
    private static void OnExecutionInput(RunStepContext context, RunInput input, string execId)
    {
        NodeExecution? execution = context.Execution(execId);
        WorkflowNode? node;
        if (execution is null || (node = context.Graph.FindNode(execution.NodeId)) is null)
        {
            // The execution id is reported as "(no execution)" when it is null.
            context.Note("ignored", "An input for " + (execId ?? "(no execution)") + ", which this run does not have.", execId);
            return;
        }
        RunFlow.Apply(context, execution.Id, context.HandlerFor(node).Resume(context, Visit(context, execution, node),
            new NodeSignal(input)));
    }

    /// <summary>
    /// One of the run's expectations was probed: the ids it saw are recorded, its new
    /// baseline is saved and, when the expectation was satisfied, the current state as an
    /// event goes through the ordinary event path.
    /// </summary>
    private static void OnProbed(RunStepContext context, RunInput.ExpectationProbed probed)
    {
        RunExpectation? expectation = context.Run.Expectations.FirstOrDefault(x => string.Equals(x.Id, probed.ExpectationId, StringComparison.Ordinal));
        if (expectation is null)
        {
            context.Note("ignored", "A probe of " + probed.ExpectationId + ", which nothing waits on any more.");
            return;
        }
        ProbeResult result = probed.Result;
        // Every id the probe saw is marked as seen before the event is offered, so those items are
        // not taken as new later.
        foreach (string id in result.Seen) context.SeenBefore(id);
        if (result.Baseline is { } baseline)
            context.Run = context.Run with
            {
                Expectations = context.Run.Expectations.Replace(expectation, expectation with { Baseline = baseline })
            };
        // A satisfied probe goes through OnEvent, so its event is still deduplicated by key, and
        // it is kept for later when no wait takes it.
        if (result.Satisfied && result.Event is { } current)
            OnEvent(context, new RunInput.EventReceived(probed.At, current));
    }

    /// <summary>
    /// The host asks a question about one of the run's executions: asked once per kind and
    /// context.
    /// </summary>
    private static void OnHostQuestion(RunStepContext context, RunInput.HostQuestion asked)
    {
        NodeExecution? execution = context.Execution(asked.ExecId);
        WorkflowNode? node = execution is null ? null : context.Graph.FindNode(execution.NodeId);
        if (execution is null || node is null)
        {
            context.Note("ignored", "A question about " + asked.ExecId + ", which this run does not have.", asked.ExecId);
            return;
        }
        // The check is across all of the run's questions, answered or not, so a given kind and
        // context is asked at most once in the run.
        if (context.Run.Questions.Any(q => string.Equals(q.Kind, asked.Kind, StringComparison.Ordinal)
            && string.Equals(q.Context, asked.Context, StringComparison.Ordinal)))
        {
            context.Note("ignored", "The question about " + asked.Context + " was asked before.", execution.Id, node.Id);
            return;
        }
        context.Ask(execution, node, asked.Kind, asked.Text, null, asked.Options, false, asked.Context, true);
    }

    /// <summary>
    /// A conversation message was posted: its question keeps the message id, and a new
    /// topic is linked to the run.
    /// </summary>
    private static void OnPosted(RunStepContext context, RunInput.ConversationPosted posted)
    {
        if (posted.QuestionId is { } questionId && posted.MessageId is { } messageId)
        {
            RunQuestion? question = context.Run.Questions.FirstOrDefault(q => string.Equals(q.Id, questionId, StringComparison.Ordinal));
            if (question is not null) context.Put(question with { TelegramMessageId = messageId });
        }
        // The topic is linked only when it differs from the one already linked.
        if (posted.Topic is { } topic && context.Run.Links.Telegram != topic) RunLinkBook.Topic(context, topic);
    }

    /// <summary>
    /// A step reported for an execution: added in order, or replacing the step with the
    /// same id.
    /// </summary>
    private static void OnStepReported(RunStepContext context, RunInput.StepReported reported)
    {
        NodeExecution? execution = context.Execution(reported.ExecId);
        if (execution is null)
        {
            context.Note("ignored", "A step for " + reported.ExecId + ", which this run does not have.");
            return;
        }
        ImmutableArray<FactStep> steps = execution.Steps;
        var index = -1;
        // The first step with the same id is the one replaced; a replaced step keeps its place in
        // the order.
        for (var i = 0; i < steps.Length && index < 0; i++)
            if (string.Equals(steps[i].Id, reported.Step.Id, StringComparison.Ordinal)) index = i;
        steps = index >= 0 ? steps.SetItem(index, reported.Step)
            : RunFlow.Ring(steps.Add(reported.Step), 200);
        context.Put(execution with { Steps = steps });
    }

    /// <summary>
    /// What a node's handler sees: the execution's first live token, if it has one, the
    /// execution and the node.
    /// </summary>
    private static NodeVisit Visit(RunStepContext context, NodeExecution execution, WorkflowNode node) =>
        new(context.LiveTokensIn(execution.Id).FirstOrDefault(), execution, node);
}
