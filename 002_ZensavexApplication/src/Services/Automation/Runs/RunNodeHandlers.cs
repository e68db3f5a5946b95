using System.Collections.Immutable;
using System.Threading.Channels;

using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The node handlers the runner uses, one type per kind of stage.</summary>
internal static class RunNodeHandlers
{
    /// <summary>The stages that carry the run forward containing no effect of their own: end,
    /// waiting, picking a way.</summary>
    public static ImmutableDictionary<WorkflowNodeType, IRunNodeHandler> ControlFlow { get; } =
        ImmutableDictionary.CreateRange<WorkflowNodeType, IRunNodeHandler>(
        [
            new(WorkflowNodeType.Trigger, TriggerHandler.Instance),
            new(WorkflowNodeType.Condition, ConditionHandler.Instance),
            new(WorkflowNodeType.Switch, SwitchHandler.Instance),
            new(WorkflowNodeType.Variables, VariablesHandler.Instance),
            new(WorkflowNodeType.Delay, DelayHandler.Instance),
            new(WorkflowNodeType.Parallel, ParallelHandler.Instance),
            new(WorkflowNodeType.Join, JoinHandler.Instance),
            new(WorkflowNodeType.End, EndHandler.Instance),
        ]);

    /// <summary>The whole set: the control-flow stages and the stages that do work.</summary>
    public static ImmutableDictionary<WorkflowNodeType, IRunNodeHandler> All { get; } =
        ControlFlow.SetItems(
        [
            new(WorkflowNodeType.Agent, AgentHandler.Instance),
            new(WorkflowNodeType.Human, HumanHandler.Instance),
            new(WorkflowNodeType.Wait, WaitHandler.Instance),
            new(WorkflowNodeType.ReadEvents, ReadEventsHandler.Instance),
            new(WorkflowNodeType.Router, RouterHandler.Instance),
            new(WorkflowNodeType.Action, ActionHandler.Instance),
            new(WorkflowNodeType.Memory, MemoryHandler.Instance),
            new(WorkflowNodeType.Artifacts, ArtifactsHandler.Instance),
        ]);
}

/// <summary>Where threads meet: holds the branches until the Join's mode is met, then carries one
/// token forward.</summary>
/// <remarks>The wait is quiet: the execution is Waiting and the branches that arrived are parked beside
/// it as joining tokens. A wait limit, when set, fails the Join if not every branch arrived in time.</remarks>
internal sealed class JoinHandler : IRunNodeHandler
{
    public static JoinHandler Instance { get; } = new();

    public NodeOutcome Enter(
        RunStepContext context,
        NodeVisit         visit)
    {
        // Entering puts the Join into a quiet wait; branches are then gathered through Arrive, and
        // Check may close it at once if the group's tokens already allow it.
        var waiting = visit.Execution with
            {
                Status = ExecutionStatus.Waiting,
            };
        context.Put(waiting);
        ArmLimit(context, waiting, visit.Node);
        Check(context, waiting.Id);
        return NodeOutcome.Handled;
    }

    /// <summary>Receives one branch of the parallel group Join sits in.</summary>
    public static void Arrive(
        RunStepContext context,
        RunToken       token,
        WorkflowNode   node)
    {
        var branch   = context.Execution(token.ExecId);
        var arm      = token.Branch ?? branch?.NodeId ?? token.Id;
        var group    = token.ParallelGroup;

        // With no group there is nothing to wait for, so a new Join execution is made and goes on
        // at once with this one output.
        if (group is null)
        {
            // A token from outside any parallel group passes straight through, its output under its
            // arm in the branches map.
            var alone = new NodeExecution(
                context.NextId("e"), node.Id,
                context.IterationOf(node.Id), context.Run.Context.Cycle, 1, 0,
                ExecutionStatus.Running, context.Now,
                null, null, null, null, null, ImmutableArray<FactStep>.Empty,
                null, token.Branch);
            context.Put(alone);
            context.Put(token with { ExecId = alone.Id, State = RunTokenState.Active });
            RunFlow.Apply(
                context, alone.Id,
                new NodeOutcome.Continue("next", Branches(RunValue.EmptyMap.With(
                    arm, branch?.Output ?? RunValue.Null))));
            return;
        }

        // Walks outward through every enclosing Parallel whose branches all lead to this Join, so
        // one Join closes nested forks together; the outermost group reached decides which Join
        // execution the branch belongs to.
        var (outerGroup, path) = Closing(context, group, arm, node);
        // The last execution of this node in that group is taken, so a Join visited again in a
        // later iteration gathers into its newest execution rather than one that already finished.
        var outer = context.Run.Executions.LastOrDefault(e =>
            string.Equals(e.NodeId, node.Id, StringComparison.Ordinal)
            && string.Equals(e.ParallelGroup, outerGroup, StringComparison.Ordinal));

        // A branch that arrives after the Join went on is dropped.
        if (outer is not null && outer.Status is not (ExecutionStatus.Waiting or ExecutionStatus.NeedsAnswer))
        {
            context.Put(token with { State = RunTokenState.Done });
            context.Note(
                "join", "A late branch reached “" + RunStepContext.StageName(node)
                + "” after it went on; dropped.", outer.Id, node.Id, null);

            return;
        }

        // The first branch to reach the Join in this group creates its Waiting execution and arms
        // the wait limit.
        if (outer is null)
        {
            outer = new NodeExecution(
                context.NextId("e"), node.Id,
                context.IterationOf(node.Id), context.Run.Context.Cycle, 1, 0,
                ExecutionStatus.Waiting, context.Now,
                null, Branches(RunValue.EmptyMap), null, null, null,
                ImmutableArray<FactStep>.Empty, outerGroup, null);
            context.Put(outer);
            ArmLimit(context, outer, node);
        }

        // Each branch's whole output lands under its own arm, buried under one branches entry per
        // join the branch passed through below this one on its way.
        var arrived = outer.Output?["branches"] as RunMap ?? RunValue.EmptyMap;
        // Place nests the output by path: with path ["a","x"] the output ends up at
        // branches.a.branches.x, following the nesting of the forks it closed.
        var branches = Place(arrived, path, 0, branch?.Output ?? RunValue.Null);
        outer = outer with { Output = Branches(branches) };
        context.Put(outer);

        // Under firstSuccess a failed branch's output is still recorded, but its token ends
        // instead of joining, so a failure can never count as the success that fires the Join.
        if (branch?.Status == ExecutionStatus.Failed && Mode(node) == "firstSuccess")
        {
            context.Put(token with { State = RunTokenState.Done });
        }
        else
        {
            context.Put(token with
            {
                NodeId = node.Id, ExecId = outer.Id,
                State  = RunTokenState.Joining,
            });
        }

        Check(context, outer.Id);
    }

    /// <summary>Checks every open Join of a parallel group. True when one fired, failed or cancelled
    /// something.</summary>
    public static bool RecheckAll(RunStepContext context)
    {
        foreach (var open in context.Run.Executions)
        {
            // Only open Joins that belong to a parallel group are checked; a token from outside
            // any group never leaves such a Join open.
            if (open.ParallelGroup is null
                || open.Status is not (ExecutionStatus.Waiting or ExecutionStatus.NeedsAnswer))
            {
                continue;
            }

            if (context.Graph.FindNode(open.NodeId)?.Type == WorkflowNodeType.Join
                && Check(context, open.Id))
            {
                // The walk stops at the first Join that changed something, because firing or
                // failing changes the executions and tokens this loop reads, and the caller is
                // expected to call again.
                return true;
            }
        }

        return false;
    }

    /// <summary>The wait limit ran out: fails the Join if it is still waiting.</summary>
    public static void OnLimit(RunStepContext context, NodeExecution join, WorkflowNode node)
    {
        // Only a wait that is still going: an arrival made since the limit timer was armed may have
        // closed the join already.
        if (join.Status != ExecutionStatus.Waiting)
        {
            return;
        }

        RunFlow.Fail(
            context, join, node, "join.timeout",
            $"“{RunStepContext.StageName(node)}” waited {node.GetText("waitLimit")} and not every branch arrived.",
            retryable: false);
    }

    /// <summary>Skips the Join: it goes on as skipped and the branches left are cancelled.</summary>
    public static void Skip(RunStepContext context, NodeExecution join, WorkflowNode node) =>
        Complete(context, join, node, cancelRest: true, skipped: true);

    /// <summary>Cancels the branches left in the Join's parallel group.</summary>
    public static void CancelRest(RunStepContext context, NodeExecution join)
    {
        if (join.ParallelGroup is string group)
        {
            CancelFamily(context, group, join.Id, "the join failed");
        }
    }

    /// <summary>The group and branch the Join's own parallel group runs in, if it runs in one.</summary>
    public static (string? Group, string? Branch) OuterOf(RunStepContext context, NodeExecution join)
    {
        var of = context.Execution(join.ParallelGroup);
        return of is null ? (null, null) : (of.ParallelGroup, of.Branch);
    }

    /// <summary>Checks one open Join. True when it fired or failed.</summary>
    private static bool Check(RunStepContext context, string joinId)
    {
        var join = context.Execution(joinId);
        if (join?.ParallelGroup is null
            || join.Status is not (ExecutionStatus.Waiting or ExecutionStatus.NeedsAnswer))
        {
            return false;
        }

        if (context.Graph.FindNode(join.NodeId) is not { } node)
        {
            return false;
        }

        // A Join waiting on an answer is only closed by the branches when the stage may be
        // skipped; otherwise the answer has to come first.
        if (join.Status == ExecutionStatus.NeedsAnswer && !RunFlow.CanSkip(context, node))
        {
            return false;
        }

        // Tokens parked on this Join count as arrived; every other live token in the joined group
        // or a group nested in it counts as still running, because it may yet arrive.
        var joining = context.Run.Tokens.Count(t =>
            t.State == RunTokenState.Joining && string.Equals(t.ExecId, join.Id, StringComparison.Ordinal));
        var running = context.Run.Tokens.Count(t => RunStepContext.IsLive(t)
            && !(t.State == RunTokenState.Joining && string.Equals(t.ExecId, join.Id, StringComparison.Ordinal))
            && InFamily(context, t.ParallelGroup, join.ParallelGroup!));

        switch (Mode(node))
        {
            case "any":
                // Mode "any" fires on the first arrival and leaves the other branches running;
                // their later arrivals are dropped as late.
                if (joining == 0)
                {
                    return false;
                }

                Complete(context, join, node, cancelRest: false, skipped: false);
                return true;

            case "firstSuccess":
                // The first arrival under firstSuccess is a success, because failed branches never
                // become joining tokens, so the rest are cancelled.
                if (joining > 0)
                {
                    Complete(context, join, node, cancelRest: true, skipped: false);
                    return true;
                }

                // Failing needs both no live branch left and a plain Waiting status; a Join that
                // is waiting on an answer is left for that answer to settle.
                if (running > 0 || join.Status != ExecutionStatus.Waiting)
                {
                    return false;
                }

                RunFlow.Fail(
                    context, join, node, "join.noSuccess",
                    "Every branch of “" + RunStepContext.StageName(node) + "” failed.",
                    retryable: false);
                return true;

            case "all":
            default:
                // "all" waits until nothing in the family is still live and at least one branch
                // arrived; with no arrival at all the Join stays open.
                if (joining == 0 || running > 0)
                {
                    return false;
                }

                Complete(context, join, node, cancelRest: false, skipped: false);
                return true;
        }
    }

    /// <summary>Closes a Join: the first token that arrived goes on along its next transition, the
    /// others end.</summary>
    private static void Complete(
        RunStepContext context,
        NodeExecution  join,
        WorkflowNode   node,
        bool           cancelRest,
        bool           skipped)
    {
        // The exit is checked before anything changes, so a Join without a "next" transition fails
        // with its tokens and timers left as they were.
        if (context.Edge(node.Id, "next") is not { } exit
            || context.Graph.FindNode(exit.To) is null)
        {
            RunFlow.Fail(context, join, node, "exit.missing",
                $"“{RunStepContext.StageName(node)}” has no transition for “next”.", retryable: false);
            return;
        }

        var group = join.ParallelGroup;
        // The wait limit timer and any open question end with the Join, so a later timeout or
        // answer can't act on a Join that has already closed.
        context.CancelTimers(join.Id, null);
        context.WithdrawQuestions(join.Id);

        var ended = join with
        {
            Status  = skipped ? ExecutionStatus.Skipped : ExecutionStatus.Succeeded,
            EndedAt = context.Now, Exit = exit.Slot,
            Error   = skipped ? join.Error : null,
        };
        context.Put(ended);

        if (cancelRest && group is string cancelled)
        {
            CancelFamily(context, cancelled, ended.Id, "another branch went on first");
        }

        // The tokens are read after the cancelling, which leaves the tokens joining this Join
        // untouched, so the earliest arrival survives to be the one carried on.
        var arrived = context.Run.Tokens.Where(t =>
                t.State == RunTokenState.Joining
                && string.Equals(t.ExecId, join.Id, StringComparison.Ordinal))
            .ToList();
        foreach (var spare in arrived.Skip(1))
        {
            context.Put(spare with { State = RunTokenState.Done });
        }

        // The token goes on in the group and branch the Join's own group runs in, if any.
        var (ahead, arm) = OuterOf(context, ended);
        // A skipped Join may have no arrivals; then a fresh token is made to carry the run forward
        // from it.
        var through = arrived.Count > 0 ? arrived[0] : new RunToken(
            context.NextId("t"), node.Id, ended.Id, RunTokenState.Ready);
        // The carried token leaves the closed group and takes the group and branch of the fork
        // around it, so any Join further out counts it as one of its own branches.
        RunFlow.Move(context, through with { ParallelGroup = ahead, Branch = arm }, exit, ended);
    }

    /// <summary>Cancels every live token and execution of one parallel group or the groups inside it,
    /// except the Join itself and the tokens joining it.</summary>
    private static void CancelFamily(RunStepContext context, string group, string joinId, string reason)
    {
        // Tokens are cancelled first, together with the execution each one holds, then any live
        // execution of the family still left over; the Join itself and its own arrivals are spared
        // so it can still finish.
        foreach (var token in context.Run.Tokens)
        {
            if (RunStepContext.IsLive(token) && InFamily(context, token.ParallelGroup, group)
                && (token.State != RunTokenState.Joining
                    || !string.Equals(token.ExecId, joinId, StringComparison.Ordinal)))
            {
                context.Put(token with { State = RunTokenState.Cancelled });

                if (context.Execution(token.ExecId) is { } owned)
                {
                    RunFlow.CancelExecution(context, owned, reason);
                }

                if (token.ExecId is { } execId)
                {
                    context.WithdrawQuestions(execId);
                }
            }
        }

        foreach (var stepped in context.Run.Executions)
        {
            if (!string.Equals(stepped.Id, joinId, StringComparison.Ordinal) && RunStepContext.IsLive(stepped)
                && InFamily(context, stepped.ParallelGroup, group))
            {
                RunFlow.CancelExecution(context, stepped, reason);
            }
        }
    }

    /// <summary>Walks up from a branch's group through every Parallel whose branches all lead to this
    /// Join, putting each branch name in front of the path the output goes under. Returns the outermost
    /// group so closed and the path.</summary>
    private static (string Group, List<string> Path) Closing(
        RunStepContext context,
        string         group,
        string         key,
        WorkflowNode   node)
    {
        var path = new List<string> { key };
        // The climb stops after 64 levels, so a cycle in the parent links can't make it run
        // forever.
        for (var seen = 0; seen < 64; seen++)
        {
            var through   = context.Execution(group);
            var threading = through?.ParallelGroup;
            var arm       = through?.Branch;
            if (threading is null || arm is null
                || context.Execution(threading) is not { } parallel
                || !EveryBranchLeadsTo(context.Graph, parallel.NodeId, node.Id))
            {
                // No further parallel node, or not every branch of it leads here.
                break;
            }

            // Put the branch in front and go up a level.
            path.Insert(0, arm);
            group = threading;
        }

        return (group, path);
    }

    /// <summary>True when a Parallel node has at least one branch edge and every one of them leads to
    /// the Join.</summary>
    private static bool EveryBranchLeadsTo(WorkflowGraph graph, string parallelId, string joinId)
    {
        var branched = false;
        foreach (var edge in graph.EdgesFrom(parallelId))
        {
            if (!edge.IsFailure && string.Equals(edge.ExitKey, "branches", StringComparison.Ordinal))
            {
                branched = true;

                if (!Reaches(graph, edge.To, joinId))
                {
                    return false;
                }
            }
        }

        // A Parallel with no branch edges gives false, so it never counts as closed by this Join.
        return branched;
    }

    /// <summary>Whether a path along forward edges leads from one node to another.</summary>
    private static bool Reaches(WorkflowGraph graph, string from, string to)
    {
        var seen  = new HashSet<string>(StringComparer.Ordinal) { from };
        var queue = new Queue<string>();
        queue.Enqueue(from);
        while (queue.TryDequeue(out var current))
        {
            if (string.Equals(current, to, StringComparison.Ordinal))
            {
                return true;
            }

            foreach (var edge in graph.EdgesFrom(current))
            {
                // Back edges are skipped so loops don't count as reaching the Join, and the seen
                // set keeps each node from being queued twice.
                if (edge.IsBack)
                {
                    continue;
                }

                if (seen.Add(edge.To))
                {
                    queue.Enqueue(edge.To);
                }
            }
        }

        return false;
    }

    /// <summary>Puts a branch's output under its path: the thread's own arm when the Join is the nearest
    /// closing one, otherwise buried in the <c>branches</c> entry of the join standing on that thread.</summary>
    private static RunMap Place(RunMap branches, List<string> path, int at, RunValue value) =>
        at == path.Count - 1
            ? branches.With(path[at], value)
            : branches.With(path[at], Branches(
                Place(branches[path[at]]["branches"] as RunMap ?? RunValue.EmptyMap, path, at + 1, value)));

    /// <summary>Whether a group is the one joined or runs inside it.</summary>
    private static bool InFamily(
        RunStepContext context,
        string?        of,
        string         group)
    {
        // Bounded walk up the threads.
        var steps = 0;
        // The walk follows each group's execution up to the group it runs in, at most 64 steps, so
        // a broken parent chain gives false instead of looping.
        for (var up = of; up is not null && steps < 64; up = context.Execution(up)?.ParallelGroup, steps++)
        {
            if (string.Equals(up, group, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static void ArmLimit(RunStepContext context, NodeExecution join, WorkflowNode node)
    {
        // An unreadable or missing waitLimit sets no timer, and the HasTimer check keeps Enter and
        // a first arrival from arming a second timer.
        if (RunDurations.TryParse(node.GetText("waitLimit"), out var limit) && limit is not null
            && !context.HasTimer(join.Id, "joinLimit"))
        {
            context.ArmTimer("joinLimit", context.Now + limit.Value, join.Id, node.Id);
        }
    }

    /// <summary>
    /// Any mode that is unknown or left out falls back to "all".
    /// </summary>
    private static string Mode(WorkflowNode node) => node.GetText("mode") switch
    {
        "any"          => "any",
        "firstSuccess" => "firstSuccess",
        _              => "all",
    };

    private static RunValue Branches(RunMap branches) => RunValue.Map(("branches", branches));
}

/// <summary>
/// The Memory stage: it does not touch the store itself but hands the runner a command,
/// and goes on with the result the runner brings back.
/// </summary>
internal sealed class MemoryHandler : IRunNodeHandler
{
    /// <summary>The number of records the store is asked for when the stage sets no limit.</summary>
    public const int DefaultLimit = 10;

    public static MemoryHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        // A bad operation or expression fails the stage before any command is queued.
        var request = Request(context, visit, out var mistake);
        if (request is null)
        {
            return mistake;
        }

        context.Commands.Add(request);
        // The stage stays Running until the runner reports the effect; the result arrives through
        // Resume.
        return new NodeOutcome.Suspend(ExecutionStatus.Running);
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        switch (signal.Input)
        {
            // A missing result continues as an empty map, so the next stages always see a map.
            case RunInput.EffectFinished { Error: null } finished:
                return new NodeOutcome.Continue("next", finished.Result ?? RunValue.EmptyMap);

            case RunInput.EffectFinished { Error: { } error, Retryable: var retryable }:
                return new NodeOutcome.Fail("storage.failed", error, retryable);

            // A reconcile while the store was still working sends the command again.
            case RunInput.Reconcile when visit.Execution.Status == ExecutionStatus.Running:
            {
                var command = Request(context, visit, out var mistake);
                if (command is null)
                {
                    return mistake;
                }

                context.Commands.Add(command);
                return NodeOutcome.Ignore;
            }

            default:
                return NodeOutcome.Ignore;
        }
    }

    /// <summary>The command this stage asks the store to do, or the outcome that stops it: a bad operation
    /// or a bad expression fails the stage.</summary>
    private static RunCommand.Remember? Request(
        RunStepContext context,
        NodeVisit visit,
        out NodeOutcome failure)
    {
        var node = visit.Node;
        var stage   = RunStepContext.StageName(node);
        failure = NodeOutcome.Ignore;

        // An empty or missing operation means read; the value is trimmed, so " write " is taken as
        // write.
        var operation = node.GetText("operation") is {
                Length: > 0
            } op
            ? op.Trim()
            : "read";

        if (operation != "read" && operation != "search" && operation != "write")
        {
            failure = new NodeOutcome.Fail(
                "memory.invalid", $"“{stage}” asks for the memory operation “{operation}”, which Zensavex does not know.",
                Retryable: false);
            return null;
        }

        string? query  = null;
        RunValue?  record = null;

        if (operation == "write")
        {
            if (node.GetText("record") is not { } raw || string.IsNullOrWhiteSpace(raw))
            {
                failure = new NodeOutcome.Fail("memory.invalid", $"“{stage}” writes to memory but has no record.",
                    Retryable: false);
                return null;
            }

            // A write is an expression, so “{{trigger.invoice.number}}” writes the invoice's number, not
            // its text: the record a run remembers is as structured as the run it came from.
            var write = RunTemplateRenderer.Render(raw, WorkflowTextKind.Expression, context.Scope());
            if (!write.IsValid)
            {
                failure = new NodeOutcome.Fail(
                    "expression.invalid", $"The record of “{stage}” does not parse: {write.Error}",
                    Retryable: false);
                return null;
            }

            record = write.Value;
        }
        else if (node.GetText("query") is { } raw)
        {
            var search = RunTemplateRenderer.Render(raw, WorkflowTextKind.Template, context.Scope());
            if (!search.IsValid)
            {
                failure = new NodeOutcome.Fail(
                    "expression.invalid", $"The query of “{stage}” does not parse: {search.Error}", Retryable: false);
                return null;
            }

            query = RunTemplateRenderer.TextOf(search.Value);
        }

        var execution = visit.Execution;
        return new RunCommand.Remember(
            context.KeyOf(execution), execution.Attempt, operation, query, record,
            node.GetInteger("limit") is { } limit and > 0
                ? limit
                : DefaultLimit,

            // A key of this execution, so a reconciled retry finds the record an earlier write made.
            $"{context.Run.Id}:{execution.Id}");
    }
}

/// <summary>Sends each branch of a Parallel node on its way; the parallel fork.</summary>
/// <remarks>Every forward transition of the node named "branches" is a branch; the fork's output
/// lists the nodes the branches lead to.</remarks>
internal sealed class ParallelHandler : IRunNodeHandler
{
    public static ParallelHandler Instance { get; } = new();

    public NodeOutcome Enter(
        RunStepContext context,
        NodeVisit      visit)
    {
        var node     = visit.Node;
        var stage    = RunStepContext.StageName(node);
        // Failure edges are left out, so a failure transition named "branches" never starts a
        // branch.
        var branches = System.Collections.Immutable.ImmutableArray.ToImmutableArray(context.Graph.EdgesFrom(node.Id)
            .Where(e => !e.IsFailure && string.Equals(e.ExitKey, "branches", StringComparison.Ordinal)));

        if (branches.IsEmpty)
        {
            return new NodeOutcome.Fail("exit.missing", $"“{stage}” has no branches.",
                Retryable: false);
        }

        // Every branch target is checked before the fork, so a bad edge fails the stage without
        // starting any branch.
        if (branches.FirstOrDefault(e => context.Graph.FindNode(e.To) is null) is { } stranded)
        {
            return new NodeOutcome.Fail(
                "exit.missing", $"A branch of “{stage}” leads to “{stranded.To}”, which is not a node of this workflow.",
                Retryable: false);
        }

        // The output lists the target node of each branch in edge order, for example
        // ["fetch","score"].
        return new NodeOutcome.Fork(
            branches, RunValue.Map(("branches", RunValue.Texts(branches.Select(e => e.To)))));
    }
}
