/*
 * Drives one step of an automation run over a working copy of an immutable AutomationRun record.
 * Every change builds a new record with `with` and stores it back in Run, and timer, question and
 * answer changes also add a RunCommand for the caller to carry out. Node handlers are looked up by
 * node type, and new ids come from the run's own context so the counter survives between steps.
 * Callers should read Run, Commands and Journal after the step, since any record captured earlier
 * goes stale on the next change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

internal sealed class RunStepContext
{
    /// <summary>
    /// Node handlers keyed by node type; HandlerFor picks the fallback for types with no entry.
    /// </summary>
    private readonly IReadOnlyDictionary<WorkflowNodeType, IRunNodeHandler> _handlers;

    public RunStepContext(
        AutomationRun run, WorkflowGraph graph, DateTimeOffset now, RunTexts texts,
        IReadOnlyDictionary<WorkflowNodeType, IRunNodeHandler> handlers)
    {
        Run = run;
        Graph = graph;
        Now = now;
        Texts = texts;
        _handlers = handlers;
    }

    /// <summary>
    /// Every mutating helper below reassigns this, so hold no copy of Run across calls.
    /// </summary>
    public AutomationRun Run { get; set; }

    /// <summary>
    /// Side effects in the order they were issued; ArmTimer, CancelTimer, Ask and Answer append
    /// here.
    /// </summary>
    public List<RunCommand> Commands { get; } = [];

    public List<RunJournalEntry> Journal { get; } = [];

    public WorkflowGraph Graph { get; }

    public DateTimeOffset Now { get; }

    public RunTexts Texts { get; }

    public IRunNodeHandler HandlerFor(WorkflowNode node)
    {
        // Unknown always gets UnsupportedNodeHandler.Instance, even if a handler is registered
        // under Unknown.
        return node.Type == WorkflowNodeType.Unknown || !_handlers.TryGetValue(node.Type, out var handler)
            ? UnsupportedNodeHandler.Instance
            : handler;
    }

    public string NextId(string prefix)
    {
        // The run context returns both the id and an advanced context, and the context must be
        // stored back or the next call would hand out the same id again.
        var (id, context) = Run.Context.NextId(prefix);
        Run = Run with { Context = context };
        return id;
    }

    public RunScope Scope(RunValue? @event = null) => RunScope.For(Run, @event);

    public StepKey KeyOf(NodeExecution execution) => new(Run.Id, execution.Id);

    public static string StageName(WorkflowNode node)
    {
        // A null, empty or blank name such as "  " falls back to the node id.
        return string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name;
    }

    public NodeExecution? Execution(string? id) => id is null ? null : Run.FindExecution(id);

    /// <summary>
    /// Upsert by ordinal id: a match is replaced at its position, otherwise the execution is
    /// appended.
    /// </summary>
    public void Put(NodeExecution execution)
    {
        var executions = Run.Executions;
        for (var i = 0; i < executions.Length; i++)
        {
            if (string.Equals(executions[i].Id, execution.Id, StringComparison.Ordinal))
            {
                Run = Run with { Executions = executions.SetItem(i, execution) };
                return;
            }
        }
        Run = Run with { Executions = executions.Add(execution) };
    }

    /// <summary>
    /// Same upsert rule as for executions, applied to tokens.
    /// </summary>
    public void Put(RunToken token)
    {
        var tokens = Run.Tokens;
        for (var i = 0; i < tokens.Length; i++)
        {
            if (string.Equals(tokens[i].Id, token.Id, StringComparison.Ordinal))
            {
                Run = Run with { Tokens = tokens.SetItem(i, token) };
                return;
            }
        }
        Run = Run with { Tokens = tokens.Add(token) };
    }

    /// <summary>
    /// A token counts as live in every state except Done and Cancelled, while an execution is live
    /// only in the four listed statuses.
    /// </summary>
    public static bool IsLive(RunToken token) =>
        token.State is not (RunTokenState.Done or RunTokenState.Cancelled);

    public static bool IsLive(NodeExecution execution) =>
        execution.Status is
            ExecutionStatus.Running or ExecutionStatus.Waiting or ExecutionStatus.NeedsAnswer
            or ExecutionStatus.HandedOff;

    public ImmutableArray<RunToken> LiveTokensIn(string execId) =>
        Run.Tokens.Where(t => IsLive(t) && string.Equals(t.ExecId, execId, StringComparison.Ordinal)).ToImmutableArray();

    public void SetTokens(string execId, RunTokenState state)
    {
        // LiveTokensIn returns an immutable snapshot, so Put replacing Run inside the loop does
        // not disturb the iteration; Joining tokens keep their state.
        foreach (var token in LiveTokensIn(execId))
        {
            if (token.State is RunTokenState.Joining)
            {
                continue;
            }
            Put(token with { State = state });
        }
    }

    public RunTimer ArmTimer(string kind, DateTimeOffset dueAt, string execId, string nodeId, RunValue? data = null)
    {
        // The timer is stored in the run and also announced as an ArmTimer command.
        var timer = new RunTimer(NextId("tm"), kind, dueAt, execId, nodeId, data);
        Run = Run with { Timers = Run.Timers.Add(timer) };
        Commands.Add(new RunCommand.ArmTimer(timer));
        return timer;
    }

    public void CancelTimers(string execId, string? kind = null)
    {
        // Enumerates the array held at loop start; CancelTimer swaps Run but the loop keeps its
        // own copy. A null kind cancels every timer of the execution.
        foreach (var timer in Run.Timers)
        {
            if (!string.Equals(timer.ExecId, execId, StringComparison.Ordinal)) continue;
            if (kind != null && !string.Equals(timer.Kind, kind, StringComparison.Ordinal)) continue;
            CancelTimer(timer);
        }
    }

    public void CancelTimer(RunTimer timer)
    {
        Run = Run with { Timers = Run.Timers.RemoveAll(t => string.Equals(t.Id, timer.Id, StringComparison.Ordinal)) };
        Commands.Add(new RunCommand.CancelTimer(timer.Id));
    }

    public bool HasTimer(string execId, string kind) =>
        Run.Timers.Any(t => string.Equals(t.ExecId, execId, StringComparison.Ordinal)
                            && string.Equals(t.Kind, kind, StringComparison.Ordinal));

    public RunQuestion Ask(NodeExecution execution, WorkflowNode node, string kind, string text,
        string recommendation, ImmutableArray<string> options, bool allowFreeText, string? questionContext = null,
        bool post = true)
    {
        // The question starts unanswered; with post false it is stored in the run but no Ask
        // command is issued.
        var question = new RunQuestion(
            NextId("q"), execution.Id, node.Id, kind, text, recommendation, options, allowFreeText,
            null, Now, null, null, questionContext, null, null);
        Run = Run with { Questions = Run.Questions.Add(question) };
        if (post)
        {
            Commands.Add(new RunCommand.Ask(question.Id, execution.Id, StageName(node)));
        }
        return question;
    }

    /// <summary>
    /// Unlike the other Put overloads, an unknown id is ignored rather than appended.
    /// </summary>
    public void Put(RunQuestion question)
    {
        var questions = Run.Questions;
        for (var i = 0; i < questions.Length; i++)
        {
            if (string.Equals(questions[i].Id, question.Id, StringComparison.Ordinal))
            {
                Run = Run with { Questions = questions.SetItem(i, question) };
                return;
            }
        }
    }

    public void DropExpectations(string execId)
    {
        Run = Run with { Expectations = Run.Expectations.RemoveAll(x => string.Equals(x.ExecId, execId, StringComparison.Ordinal)) };
    }

    public bool SeenBefore(string key)
    {
        if (Run.SeenEvents.Contains(key, StringComparer.Ordinal)) return true;
        // A first-seen key is recorded and false returned; the list is passed through RunFlow.Ring
        // with 500, and a repeat of a key still held returns true without changes.
        Run = Run with { SeenEvents = RunFlow.Ring(Run.SeenEvents.Add(key), 500) };
        return false;
    }

    public void Answer(RunQuestion question, RunAnswer answer)
    {
        var questions = Run.Questions;
        for (var i = 0; i < questions.Length; i++)
        {
            if (!string.Equals(questions[i].Id, question.Id, StringComparison.Ordinal)) continue;
            // The stored question is updated, not the argument, so only its id matters; a missing
            // id does nothing and issues no command.
            Run = Run with { Questions = questions.SetItem(i, questions[i] with { Answer = answer, AnsweredAt = Now }) };
            Commands.Add(new RunCommand.MarkAnswered(question.Id));
            return;
        }
    }

    public void WithdrawQuestions(string? execId = null)
    {
        // With a null execId every pending question is withdrawn; answered ones are skipped, so
        // calling twice issues no second MarkAnswered.
        foreach (var question in Run.Questions)
        {
            if (!question.IsPending) continue;
            if (execId != null && !string.Equals(question.ExecId, execId, StringComparison.Ordinal)) continue;
            Answer(question, Withdrawn);
        }
    }

    /// <summary>
    /// Shared answer used to close questions that no longer need a reply.
    /// </summary>
    public static RunAnswer Withdrawn { get; } = new(null, null, "zensavex", "zensavex:withdrawn");

    public void Decide(NodeExecution execution, string by, RunValue? answer, string? freeText, string? questionId)
    {
        // Decisions are only recorded in the run; no command is issued.
        var decision = new RunDecision(NextId("d"), execution.Id, execution.NodeId, by, Now, answer, freeText, questionId);
        Run = Run with { Decisions = Run.Decisions.Add(decision) };
    }

    public void Note(string kind, string text, string? execId = null, string? nodeId = null, RunValue? data = null)
    {
        // Journal entries are stamped with the step's fixed Now, not the current clock.
        Journal.Add(new RunJournalEntry(Now, kind, text, execId, nodeId, data));
    }

    public WorkflowEdge? Edge(string nodeId, string? exit)
    {
        // A null exit means the node follows no edge.
        if (exit is null)
        {
            return null;
        }
        WorkflowEdge? byExit = null;
        foreach (var edge in Graph.EdgesFrom(nodeId))
        {
            // An exact Slot match wins at once; otherwise the first non-failure edge without an
            // index whose ExitKey matches is used. For exit "yes" with edges [ExitKey "yes", Slot
            // "yes"], the second edge is returned.
            if (string.Equals(edge.Slot, exit, StringComparison.Ordinal))
            {
                return edge;
            }
            if (byExit is null && !edge.IsFailure && edge.Index is null
                && string.Equals(edge.ExitKey, exit, StringComparison.Ordinal))
            {
                byExit = edge;
            }
        }
        return byExit;
    }

    public WorkflowLoop? BoundingLoop(WorkflowEdge edge)
    {
        // Only a loop holding both ends of the edge counts, and the first such loop in Graph.Loops
        // is taken.
        return Graph.Loops.FirstOrDefault(l => l.Members.Contains(edge.From, StringComparer.Ordinal)
                                               && l.Members.Contains(edge.To, StringComparer.Ordinal));
    }

    public WorkflowLoop? LoopOf(string nodeId)
    {
        return Graph.Loops.FirstOrDefault(l => l.Members.Contains(nodeId, StringComparer.Ordinal));
    }

    public int IterationOf(string nodeId)
    {
        var loop = LoopOf(nodeId);
        // Nodes outside any loop report 0; inside a loop with no counter yet the iteration is 1.
        return loop is null ? 0 : Run.LoopCounters.GetValueOrDefault(loop.Id, 1);
    }
}
