using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The movement of tokens through the graph, separated from <c>RunStepper</c> so the stepper reads as
/// the algorithm it is (factor). Works against the steps' <see cref="RunStepContext"/> and reports every
/// consequence — a new token, a question, a timer, a failure — through it.
///
/// (Applying an outcome may call a node's <c>Leave</c>, which may call back into <see cref="Move"/>. The
/// handler graph between them is acyclic — a handler never calls <c>Apply</c> — which is the invariant that
/// keeps these objects constructible.)
/// </summary>
internal static class RunFlow
{
    /// <summary>
    /// Arrives a token at a node: records the execution and offers it to the node's handler. A join sees
    /// every incoming token; any other node is entered once per token.
    /// </summary>
    public static void Enter(RunStepContext context, RunToken token)
    {
        var node = context.Graph.FindNode(token.NodeId);
        if (node is null)
        {
            FailRun(context, "node.missing", $"The workflow has no node “{token.NodeId}”.", null);
            return;
        }

        // A join gets no execution of its own here; it collects tokens and decides when to
        // proceed.
        if (node.Type == WorkflowNodeType.Join)
        {
            JoinHandler.Arrive(context, token, node);
            return;
        }

        var execution = new NodeExecution(
            context.NextId("e"), node.Id, context.IterationOf(node.Id), context.Run.Context.Cycle, 1, 0,
            ExecutionStatus.Running, context.Now, null, null, null, null, null,
            ImmutableArray<FactStep>.Empty, token.ParallelGroup, token.Branch, 0, 0, default);
        context.Put(execution);

        var bound = token with { ExecId = execution.Id, State = RunTokenState.Active };
        context.Put(bound);

        // The token passed to the handler is the bound one, already carrying the new execution's
        // id.
        Apply(context, execution.Id, context.HandlerFor(node).Enter(context, new NodeVisit(bound, execution, node)));
    }

    /// <summary>Starts a fresh attempt on an existing execution.</summary>
    public static void Reattempt(RunStepContext context, NodeExecution execution, WorkflowNode node)
    {
        var attempt = execution with { Attempt = execution.Attempt + 1, Status = ExecutionStatus.Running, Error = null, EndedAt = null };
        context.Put(attempt);
        // Tokens are reactivated before the handler runs, so a handler that looks at live tokens
        // sees this one.
        context.SetTokens(attempt.Id, RunTokenState.Active);

        var token = context.LiveTokensIn(attempt.Id).FirstOrDefault();
        Apply(context, attempt.Id, context.HandlerFor(node).Enter(context, new NodeVisit(token, attempt, node)));
    }

    /// <summary>Carries out what a node decided.</summary>
    public static void Apply(RunStepContext context, string execId, NodeOutcome outcome)
    {
        var execution = context.Execution(execId);
        var node = execution is null ? null : context.Graph.FindNode(execution.NodeId);
        // An outcome for an execution or node that no longer exists is ignored.
        if (execution is null || node is null)
        {
            return;
        }

        switch (outcome)
        {
            case NodeOutcome.Continue leave:
                Leave(context, execution, node, leave.Exit, leave.Output, ExecutionStatus.Succeeded);
                break;
            case NodeOutcome.Suspend suspended:
                context.Put(execution with { Status = suspended.Status });
                // Only a Running suspension keeps the tokens active and arms the timeout; every
                // other status parks them as Waiting.
                context.SetTokens(execution.Id, suspended.Status == ExecutionStatus.Running ? RunTokenState.Active : RunTokenState.Waiting);
                if (suspended.Status == ExecutionStatus.Running)
                {
                    ArmTimeout(context, execution, node);
                }
                break;
            case NodeOutcome.Fail failed:
                Fail(context, execution, node, failed.Code, failed.Message, failed.Retryable);
                break;
            case NodeOutcome.Fork fork:
                Fork(context, execution, node, fork);
                break;
            case NodeOutcome.Finish ended:
                FinishRun(context, ended.Status, execution, ended.Output);
                break;
        }
    }

    /// <summary>
    /// Leaves a node along the transition its exit names, moving every token that is still on it. The
    /// bounds a loop sets on a back edge are checked and entered for the whole cycle, whichever token
    /// happens to cross it — that is what “bounded” means.
    /// </summary>
    public static void Leave(RunStepContext context, NodeExecution execution, WorkflowNode node, string exit,
        RunValue? output = null, ExecutionStatus status = ExecutionStatus.Succeeded)
    {
        var edge = context.Edge(node.Id, exit);
        if (edge is null || context.Graph.FindNode(edge.To) is null)
        {
            // The output is stored before failing, and Fail gets the freshly stored execution so
            // the failure record carries that output.
            context.Put(execution with { Output = output });
            var reason = edge is null
                ? $"“{RunStepContext.StageName(node)}” has no transition for “{exit}”."
                : $"“{RunStepContext.StageName(node)}” leads to “{edge.To}”, which is not a node of this workflow.";
            // A missing or dangling transition is a wiring problem, so it is never retried.
            Fail(context, context.Execution(execution.Id)!, node, "exit.missing", reason, retryable: false);
            return;
        }

        context.CancelTimers(execution.Id);
        var ended = execution with
        {
            Status = status,
            Output = output,
            Exit = edge.Slot,
            EndedAt = context.Now,
            Error = status == ExecutionStatus.Succeeded ? null : execution.Error,
        };
        context.Put(ended);

        var tokens = context.LiveTokensIn(execution.Id);
        for (var i = 0; i < tokens.Length; i++)
        {
            // Only the first live token walks the edge. Any others on the same execution are
            // marked Done, so leaving a node never multiplies tokens.
            if (i == 0)
            {
                Move(context, tokens[i], edge, ended);
            }
            else
            {
                context.Put(tokens[i] with { State = RunTokenState.Done });
            }
        }
    }

    /// <summary>Moves one token along an edge, opening a new cycle where it is a back edge.</summary>
    public static void Move(RunStepContext context, RunToken token, WorkflowEdge edge, NodeExecution from, bool afterLimit = false)
    {
        if (edge.IsBack)
        {
            var loop = context.BoundingLoop(edge);
            if (loop is not null)
            {
                // A loop with no counter yet counts as being in its first iteration, and a loop
                // with no MaxIterations allows one. With max 3 the counter goes 1→2→3 across
                // back-edge crossings, and the crossing that would make it 4 stops at the limit.
                var counter = context.Run.LoopCounters.GetValueOrDefault(loop.Id, 1);
                var max = loop.MaxIterations ?? 1;
                // afterLimit is set when the operator chose to continue past the limit. It skips
                // the check and restarts the count at 1, so the loop gets a full new allowance
                // instead of asking again on the very next crossing.
                if (!afterLimit && counter + 1 > max)
                {
                    AtLimit(context, token, from, loop, max);
                    return;
                }
                context.Run = context.Run with { LoopCounters = context.Run.LoopCounters.SetItem(loop.Id, afterLimit ? 1 : counter + 1) };
                StartCycle(context, edge, from);
            }
            else
            {
                // A back edge that belongs to no loop has no counter to check, so it only opens a
                // new cycle.
                StartCycle(context, edge, from);
            }
        }

        // Entering the head of a loop the token arrived at from outside starts its iteration count; the
        // edges inside the loop do not.
        foreach (var loop in context.Graph.Loops)
        {
            // Only an edge from outside a loop into one of its members resets the counter to 1.
            // Back edges and edges between members leave the count alone, so re-entering the loop
            // from outside starts it fresh.
            if (loop.Members.Contains(edge.To, StringComparer.Ordinal)
                && !loop.Members.Contains(edge.From, StringComparer.Ordinal))
            {
                context.Run = context.Run with { LoopCounters = context.Run.LoopCounters.SetItem(loop.Id, 1) };
            }
        }

        // The token keeps the execution it came from as its ExecId, and it stays Ready until Enter
        // binds it to the new node's execution.
        context.Put(token with { NodeId = edge.To, ExecId = from.Id, State = RunTokenState.Ready });
    }

    /// <summary>
    /// The loop is at its limit: figured out at run time, the way <c>next</c> is decided, not drawn on the
    /// design.
    /// </summary>
    private static void AtLimit(RunStepContext context, RunToken token, NodeExecution from,
        WorkflowLoop loop, int max)
    {
        var name = string.IsNullOrWhiteSpace(loop.Name) ? loop.Id : loop.Name;

        context.Note("loop.limit", $"The loop “{name}” reached its limit of {max} iterations.", from.Id, from.NodeId,
            RunValue.Map(("loop", RunValue.Of(loop.Id)), ("max", RunValue.Of(max))));

        // Only an OnLimit of exactly "fail" ends the run; any other value asks the operator
        // whether to continue or stop.
        if (string.Equals(loop.OnLimit, "fail", StringComparison.Ordinal))
        {
            FailRun(context, "loop.limit", $"The loop “{name}” reached its limit of {max} iterations.", null);
            return;
        }

        // The token is put back on the node it came from, waiting for the answer, without crossing
        // the back edge.
        context.Put(token with { NodeId = from.NodeId, ExecId = from.Id, State = RunTokenState.Waiting });

        var node = context.Graph.FindNode(from.NodeId);
        context.Ask(from, node, kind: "limit", context.Texts.LoopLimitQuestion(name, max),
            recommendation: null!, options: ImmutableArray.Create("Continue", "Stop"), allowFreeText: false);
    }

    /// <summary>The iteration that is about to begin.</summary>
    private static void StartCycle(RunStepContext context, WorkflowEdge edge, NodeExecution from)
    {
        var reason = CycleReason(context, edge, from);
        var cycles = context.Run.Cycles;
        for (var i = 0; i < cycles.Length; i++)
        {
            if (cycles[i].EndedAt is null)
            {
                // Every cycle still open is closed. An outcome already set is kept, and the reason
                // for the new cycle fills it only when empty.
                cycles = cycles.SetItem(i, cycles[i] with { EndedAt = context.Now, Outcome = cycles[i].Outcome ?? reason });
            }
        }

        // The new cycle number is recorded both in the run context, which later executions read
        // through Enter, and in the cycle list.
        var cycle = context.Run.Context.Cycle + 1;
        context.Run = context.Run with
        {
            Context = context.Run.Context with { Cycle = cycle },
            Cycles = cycles.Add(new RunCycle(cycle, reason, null, edge.To, context.Now)),
        };
        context.Note("cycle", $"Cycle {cycle.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {reason}", from.Id, from.NodeId);
    }

    /// <summary>What an iteration was for, in words the operator can read.</summary>
    private static string CycleReason(RunStepContext context, WorkflowEdge edge, NodeExecution from)
    {
        var source = context.Graph.FindNode(edge.From);
        // The edge label is preferred, then the source stage's name, then the raw node id when the
        // source is not in the graph.
        var reason = !string.IsNullOrWhiteSpace(edge.Label) ? edge.Label! : (source is null ? edge.From : RunStepContext.StageName(source));

        var executions = context.Run.Executions;
        // Reads executions from the newest backwards and stops at the first one from an earlier
        // cycle, so only the current iteration is looked at. The most recent succeeded Wait step
        // with a map output enriches the reason, and older Wait steps are ignored.
        for (var i = executions.Length - 1; i >= 0; i--)
        {
            var execution = executions[i];
            if (execution.Cycle != context.Run.Context.Cycle)
            {
                break;
            }
            if (execution.Status != ExecutionStatus.Succeeded || context.Graph.FindNode(execution.NodeId)?.Type != WorkflowNodeType.Wait)
            {
                continue;
            }
            if (execution.Output is RunMap map)
            {
                // "status" takes precedence over "event" when both are present.
                var status = map["status"].AsText() ?? map["event"].AsText();
                if (!string.IsNullOrEmpty(status))
                {
                    reason += $": {status}";
                }

                var excerpt = Excerpt(map);
                if (excerpt is not null)
                {
                    reason += $" «{excerpt}»";
                }
                break;
            }
        }

        return reason;
    }

    /// <summary>
    /// The first line of what arrived, which is what tells iterations apart: a reviewer that found
    /// nothing against one that answered, and neither against a changes request.
    /// </summary>
    private static string? Excerpt(RunMap output)
    {
        // Candidates are tried in this order, and the first one with non-blank text wins.
        foreach (var candidate in new RunValue?[]
        {
            output["comment"]["body"],
            output["body"],
            output["text"],
            output["comment"],
        })
        {
            var text = candidate.AsText();
            if (text is not null && !string.IsNullOrWhiteSpace(text))
            {
                var line = text.Trim().Split('\n')[0].Trim();
                // Lines longer than 80 characters become 79 characters plus an ellipsis, so the
                // excerpt is never longer than 80. For example, a 120-character line yields 79 +
                // "…".
                return line.Length <= 80 ? line : line[..79] + "…";
            }
        }

        return null;
    }

    /// <summary>
    /// A fork hands one branch to each outgoing transition: every branch is its own token, walking its own
    /// path, and the join beyond collects one token from each.
    /// </summary>
    private static void Fork(RunStepContext context, NodeExecution execution, WorkflowNode node, NodeOutcome.Fork fork)
    {
        context.CancelTimers(execution.Id);

        var ended = execution with
        {
            Status = ExecutionStatus.Succeeded,
            Output = fork.Output,
            Exit = "branches",
            EndedAt = context.Now,
        };
        context.Put(ended);

        // The tokens that reached the fork are retired; only the new branch tokens carry on.
        foreach (var token in context.LiveTokensIn(execution.Id))
        {
            context.Put(token with { State = RunTokenState.Done });
        }

        foreach (var branch in fork.Branches)
        {
            // Each branch token is created with the fork's execution id as its ParallelGroup,
            // which is what the join matches branches by. The branch is named after the node the
            // transition leads to.
            var carried = new RunToken(context.NextId("t"), node.Id, execution.Id, RunTokenState.Ready, execution.Id, branch.To);
            Move(context, carried, branch, ended);
        }
    }

    /// <summary>A step could not be done: retry it, follow the failure transition the flow wired, or ask.</summary>
    public static void Fail(RunStepContext context, NodeExecution execution, WorkflowNode node, string code, string message, bool retryable)
    {
        var policy = RunPolicy.Of(node, context.Graph);
        context.CancelTimers(execution.Id);
        context.Note("failure", $"{RunStepContext.StageName(node)}: {message}", execution.Id, node.Id, RunValue.Map(
            ("code", RunValue.Of(code)), ("attempt", RunValue.Of(execution.Attempt)), ("retryable", RunValue.Of(retryable))));

        // A retry keeps the same execution. It is parked as Waiting with its tokens, and the timer
        // carries the attempt number the retry will run as.
        if (retryable && policy.MayRetry(execution.Attempt))
        {
            context.Put(execution with { Status = ExecutionStatus.Waiting, Error = message });
            context.SetTokens(execution.Id, RunTokenState.Waiting);

            context.ArmTimer("retry", context.Now + policy.RetryDelayAfter(execution.Attempt),
                execution.Id, node.Id, RunValue.Map(("attempt", RunValue.Of(execution.Attempt + 1))));
            return;
        }

        switch (policy.OnFailure)
        {
            case RunFailureAction.Fail:
                FailRun(context, code, message, execution);
                break;

            case RunFailureAction.Target when policy.FailureEdge is { } edge:
                if (context.Graph.FindNode(edge.To) is null)
                {
                    FailRun(context, "node.missing",
                        $"The failure transition of “{RunStepContext.StageName(node)}” leads to “{edge.To}”, which is not a node.", execution);
                    break;
                }

                var failed = execution with { Status = ExecutionStatus.Failed, Error = message, EndedAt = context.Now, Exit = edge.Slot };
                context.Put(failed);
                // Before the join leaves along the failure edge, the branches still converging on
                // it are cancelled.
                if (node.Type == WorkflowNodeType.Join)
                {
                    JoinHandler.CancelRest(context, failed);
                }

                var carriers = context.LiveTokensIn(execution.Id);
                // A failing join hands its token the group and branch of the fork enclosing it,
                // not those of the branches it was joining.
                var outerFork = node.Type == WorkflowNodeType.Join ? JoinHandler.OuterOf(context, failed) : (Group: null, Branch: null);
                // As in Leave, only the first carrier moves and the rest are retired.
                for (var i = 0; i < carriers.Length; i++)
                {
                    if (i > 0)
                    {
                        context.Put(carriers[i] with { State = RunTokenState.Done });
                        continue;
                    }
                    var carried = carriers[i] with
                    {
                        // This token is the fork branch that did not finish, so it moves along the failure
                        // edge still carrying the identity of that branch — otherwise any join downstream
                        // would never see the branch again, and would either short or leak.
                        ParallelGroup = node.Type == WorkflowNodeType.Join ? outerFork.Group : carriers[i].ParallelGroup,
                        Branch = node.Type == WorkflowNodeType.Join ? outerFork.Branch : carriers[i].Branch,
                    };
                    Move(context, carried, edge, failed);
                }

                // A join can fail before a single token has got there — its inputs were removed — and a fork
                // must reach the failure edge like every other node, so its wiring cannot tell the two apart.
                if (carriers.IsEmpty)
                {
                    Move(context, new RunToken(context.NextId("t"), node.Id, execution.Id, RunTokenState.Ready, outerFork.Group, outerFork.Branch), edge, failed);
                }
                break;

            default:
                // No failure transition, but the operator may be able to make a decision: retry, skip or
                // stop. Without any, the run fails here.
                context.Put(execution with { Status = ExecutionStatus.NeedsAnswer, Error = message });
                context.SetTokens(execution.Id, RunTokenState.Waiting);
                // Skip is offered only when a "next" transition leads to a real node.
                var skip = CanSkip(context, node);
                context.Ask(execution, node, kind: "failure", context.Texts.FailureQuestion(RunStepContext.StageName(node), message, skip),
                    recommendation: retryable ? "Retry" : null!, options: skip ? ImmutableArray.Create("Retry", "Skip", "Stop") : ImmutableArray.Create("Retry", "Stop"),
                    allowFreeText: false);
                break;
        }
    }

    /// <summary>Whether a step that failed may be skipped — which needs somewhere to go next.</summary>
    public static bool CanSkip(RunStepContext context, WorkflowNode node) =>
        context.Edge(node.Id, "next") is { } edge && context.Graph.FindNode(edge.To) is not null;

    /// <summary>
    /// Arms the step's timeout. It runs from the first attempt, not the last: a step that retried until the
    /// deadline ran longer than the flow allowed, and the timeout is the control over that time — so it is
    /// one per step, however many times the attempt cycles.
    /// </summary>
    private static void ArmTimeout(RunStepContext context, NodeExecution execution, WorkflowNode node)
    {
        // A timer already armed for this execution is kept, so later attempts neither reset nor
        // duplicate it.
        if (RunPolicy.Of(node, context.Graph).Timeout is not { } timeout || context.HasTimer(execution.Id, "timeout"))
        {
            return;
        }

        context.ArmTimer(
            "timeout",
            context.Now + timeout,
            execution.Id,
            node.Id,
            RunValue.Map(("attempt", RunValue.Of(execution.Attempt))));
    }

    /// <summary>Ends the run badly.</summary>
    public static void FailRun(RunStepContext context, string code, string message, NodeExecution? failed)
    {
        if (failed is not null)
        {
            context.CancelTimers(failed.Id);
            context.Put(failed with { Status = ExecutionStatus.Failed, Error = message, EndedAt = context.Now });
        }

        // Everything else is cancelled before the status changes, and the failed execution is
        // excluded so its Failed status is not overwritten with Cancelled.
        CancelLive(context, except: failed?.Id, reason: "the run failed");
        context.Run = context.Run with { Status = RunStatus.Failed };
        CloseCycle(context, message);

        context.Commands.Add(new RunCommand.Archive(RunStatus.Failed));
        context.Note("run.failed", message, failed?.Id, failed?.NodeId, RunValue.Map(("code", RunValue.Of(code))));
    }

    /// <summary>Ends the run, either well — a terminal — or because the work ran out of places to do it.</summary>
    public static void FinishRun(RunStepContext context, RunStatus status, NodeExecution? end, RunValue? output, string? reason = null)
    {
        if (end is not null)
        {
            context.CancelTimers(end.Id);
            context.Put(end with { Status = ExecutionStatus.Succeeded, Output = output, EndedAt = context.Now });
            foreach (var token in context.LiveTokensIn(end.Id))
            {
                context.Put(token with { State = RunTokenState.Done });
            }
        }

        CancelLive(context, except: end?.Id, reason: reason ?? "the run ended");
        context.Run = context.Run with { Status = status };
        // The cycle outcome is the status name in camel case, for example Completed becomes
        // "completed".
        CloseCycle(context, JsonNamingPolicy.CamelCase.ConvertName(status.ToString()));

        context.Commands.Add(new RunCommand.Archive(status));
        context.Note("run.finished", reason ?? JsonNamingPolicy.CamelCase.ConvertName(status.ToString()), end?.Id, end?.NodeId);
    }

    /// <summary>Stops one execution that is no longer needed, asking the agent to stop when one is running.</summary>
    public static void CancelExecution(RunStepContext context, NodeExecution execution, string reason)
    {
        // Executions already ended are left untouched, so CancelLive can pass every execution
        // here.
        if (!RunStepContext.IsLive(execution))
        {
            return;
        }

        if (execution.Status == ExecutionStatus.Running)
        {
            // Only a Running execution has an agent to stop; other states just lose their timers
            // and questions.
            context.Commands.Add(new RunCommand.StopExecution(context.KeyOf(execution), reason));
        }

        context.CancelTimers(execution.Id);
        context.WithdrawQuestions(execution.Id);
        context.Put(execution with { Status = ExecutionStatus.Cancelled, EndedAt = context.Now });
    }

    /// <summary>Cancels everything still live except the named execution.</summary>
    private static void CancelLive(RunStepContext context, string? except, string reason)
    {
        foreach (var token in context.Run.Tokens)
        {
            if (RunStepContext.IsLive(token))
            {
                context.Put(token with { State = RunTokenState.Cancelled });
            }
        }

        foreach (var execution in context.Run.Executions)
        {
            if (!string.Equals(execution.Id, except, StringComparison.Ordinal))
            {
                CancelExecution(context, execution, reason);
            }
        }

        foreach (var timer in context.Run.Timers)
        {
            context.CancelTimer(timer);
        }

        context.WithdrawQuestions();
    }

    /// <summary>Closes the iteration still open — whatever ends the run, the cycle that was in progress ended with it.</summary>
    private static void CloseCycle(RunStepContext context, string outcome)
    {
        var cycles = context.Run.Cycles;
        for (var i = 0; i < cycles.Length; i++)
        {
            if (cycles[i].EndedAt is null)
            {
                cycles = cycles.SetItem(i, cycles[i] with { EndedAt = context.Now, Outcome = cycles[i].Outcome ?? outcome });
            }
        }

        context.Run = context.Run with { Cycles = cycles };
    }

    /// <summary>
    /// Ends the run when nothing can move any more: no token left to walk, no execution still going, no
    /// decision outstanding. What is left waiting for an answer the operator may never give is not done.
    /// </summary>
    public static void Settle(RunStepContext context)
    {
        // Drop what has finished of what was waiting on it.
        context.Run = context.Run with
        {
            Tokens = context.Run.Tokens.Where(RunStepContext.IsLive).ToImmutableArray(),
            Expectations = context.Run.Expectations.RemoveAll(x =>
            {
                var owner = context.Execution(x.ExecId);
                return owner is null || !RunStepContext.IsLive(owner);
            }),
        };

        if (context.Run.IsFinished)
        {
            return; // the run ended where it was decided
        }

        // moving, waiting and asking are checked in that order of precedence for the status below:
        // a pending question makes the run WaitingForUser even while other branches are still
        // running.
        var moving = context.Run.Tokens.Any(t => t.State is RunTokenState.Ready or RunTokenState.Active)
            || context.Run.Executions.Any(e => e.Status == ExecutionStatus.Running);
        var waiting = context.Run.Tokens.Any(t => t.State is RunTokenState.Waiting or RunTokenState.Joining)
            || context.Run.Executions.Any(e => e.Status is ExecutionStatus.Waiting or ExecutionStatus.NeedsAnswer or ExecutionStatus.HandedOff);
        // Questions of kind "habit" never keep a run alive or make it wait for the user.
        var asking = context.Run.Questions.Any(q => q.IsPending && q.Kind != "habit");

        if (!moving && !waiting && !asking)
        {
            // A run that never executed anything is left as it is rather than marked completed.
            if (!context.Run.Executions.IsEmpty)
            {
                FinishRun(context, RunStatus.Completed, null, null, "Nothing is left to run.");
            }
            return;
        }

        context.Run = context.Run with { Status = asking ? RunStatus.NeedsAnswer : moving ? RunStatus.Running : RunStatus.Waiting };
    }

    /// <summary>The last <paramref name="max"/> items; the rest are dropped, not archived here.</summary>
    public static ImmutableArray<T> Ring<T>(ImmutableArray<T> items, int max) =>
        items.Length <= max ? items : items.RemoveRange(0, items.Length - max);

    /// <summary>
    /// Kept by count and by weight: 200 big bodies would let a single event's payload grow the stored run
    /// without limit, so the oldest goes first until the batch is back under the byte budget. The newest
    /// event is kept whenever it fits the budget on its own.
    /// </summary>
    public static ImmutableArray<AutomationEvent> KeepPending(ImmutableArray<AutomationEvent> pending, AutomationEvent added)
    {
        const int MaxPendingEvents = 200;
        const long MaxPendingEventBytes = 4L << 20; // 4 MiB

        static long SizeOf(AutomationEvent e) => System.Text.Encoding.UTF8.GetByteCount(e.Payload.ToJson());

        // The count cap of 200 is applied first, so the byte walk below only ever looks at the
        // newest 200 events.
        var kept = Ring(pending.Add(added), MaxPendingEvents);

        var bytes = SizeOf(added);
        // An event whose payload alone exceeds the 4 MiB budget is rejected before any trimming,
        // so the stored batch stays exactly as it was and the delivery still succeeds.
        if (bytes > MaxPendingEventBytes)
        {
            return pending; // could not be kept at all; drop it rather than fail the delivery
        }

        // Walks back from the newest event and adds older ones while the running total stays
        // within the budget. For example, if the newest event is 3 MiB and the one before it is 2
        // MiB, the walk stops at once and only the newest is kept. The first older event that
        // would overflow the budget ends the walk, even if events older than it are small.
        var firstKept = kept.Length - 1;
        while (firstKept > 0 && bytes + SizeOf(kept[firstKept - 1]) <= MaxPendingEventBytes)
        {
            bytes += SizeOf(kept[--firstKept]);
        }
        // firstKept == 0 means everything the count limit kept also fits by weight.
        return firstKept == 0 ? kept : kept.RemoveRange(0, firstKept);
    }
}
