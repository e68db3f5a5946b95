/*
 * Runs a workflow stage that drives a coding agent, as a state machine split across calls. Enter
 * builds a Plan from the node, queues a PrepareAgent command and suspends. Every later input comes
 * back through Resume, which dispatches on its type to handlers that launch or resume turns, pass
 * on answers and instructions, record steps, set watches or finish. All state lives in the
 * RunStepContext: the execution record (Agent, Output, Error, ResumeCount, Nudges, Corrections,
 * Instructions) and the run's questions, expectations and pending events; handlers change it
 * through Put and only append to Commands. Launch is where a Plan becomes a StartAgent or
 * ResumeAgent command, and Proceed and Deliver both end there.
 */
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The stage whose node is <c>agent</c>.
/// </summary>
internal sealed class AgentHandler : IRunNodeHandler
{
    /// <summary>The most times a turn may be lost and begun again before the stage fails.</summary>
    public const int MaxResumes = 3;

    /// <summary>
    /// One shared instance serves every stage, since the class has no instance fields; all state
    /// travels through the context and the visit.
    /// </summary>
    public static AgentHandler Instance { get; } = new();

    /// <summary>
    /// The only permission strings Plan.Build accepts, compared ordinally so case must match; a
    /// node without permissions gets readOnly.
    /// </summary>
    private static readonly ImmutableArray<string> PermissionValues =
        ["readOnly", "development", "fullAccess"];

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        // The execution is read from the context by id, so the edit made through Put below starts
        // from the current record rather than the copy the visit carried.
        var execution = context.Execution(visit.Execution.Id);

        // Build returns null after writing an agent.invalid journal note; Failure reads that note
        // back to word the failure.
        var plan = Plan.Build(context, node);
        if (plan is null)
        {
            return Plan.Failure(context, node);
        }

        // When the named stage captured an agent session, its worktree is lent to this one.
        var lent = plan.ReuseSessionOf is { } donorNode
            ? ReusedAgent(context, donorNode, execution.Id)
            : null;
        // A missing repository is allowed only when a session's worktree is lent or the worktree
        // mode is scratch, because PrepareAgent needs one of them to make a workspace.
        if (lent is null && plan.Repository is null && plan.WorktreeMode != "scratch")
        {
            return new NodeOutcome.Fail("agent.invalid",
                $"“{RunStepContext.StageName(node)}” has no repository.", false);
        }
        // Reuse was asked for but no earlier execution of that node has a session, so the stage
        // falls back to a workspace of its own.
        if (plan.ReuseSessionOf is { } wantedNode && lent is null)
        {
            context.Note("warning",
                $"“{wantedNode}” has no agent session to reuse yet; starting a new one.",
                execution.Id, node.Id, null);
        }

        // Entering clears the per-turn state and blanks the agent's token, so Launch cannot start
        // a turn until OnPrepared stores an agent with a new token.
        context.Put(execution with { ResumeCount = 0, Output = null, Error = null, Agent = execution.Agent is null ? null : execution.Agent with { Token = "" } });

        // The repository is passed only when no worktree is lent; with a lent worktree its path
        // goes in instead. The reply arrives as AgentPrepared and is handled by OnPrepared.
        context.Commands.Add(new RunCommand.PrepareAgent(
            context.KeyOf(execution), execution.Attempt, node.Id, plan.Harness,
            lent is null ? plan.Repository! : null,
            plan.Branch, plan.WorktreeMode, plan.Permissions,
            lent?.WorktreePath, plan.Profile, plan.Model, plan.Effort));
        // Running here means the workspace is being prepared; no turn has started yet.
        return new NodeOutcome.Suspend(ExecutionStatus.Running);
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        var execution = context.Execution(visit.Execution.Id);
        // The visit is refreshed so every handler below checks the status and fields of the
        // current execution.
        visit = visit with { Execution = execution };

        switch (signal.Input)
        {
            case RunInput.AgentPrepared prepared:
                return OnPrepared(context, visit, prepared);

            case RunInput.AgentFinished done:
                return OnTurn(context, visit, done.Result);

            // A gate with empty text asks nothing of a person; the workspace is prepared again and
            // the turn is relaunched from OnPrepared.
            case RunInput.Gated { Text: "" }:
                Reprepare(context, visit);
                return new NodeOutcome.Suspend(ExecutionStatus.Running);

            // A gate with text becomes a rule question; the timeout timers are cancelled so the
            // stage does not time out while a person decides.
            case RunInput.Gated gated:
                context.CancelTimers(execution.Id, "timeout");
                RunQuestionFactory.Rule(context, execution, visit.Node, gated.ActionKind, gated.Text,
                    RunFlow.CanSkip(context, visit.Node), gated.ProposedHash);
                return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);

            // Rule answers must be matched before the general answer case below, since both
            // patterns accept an Answer; Reprepare is passed so an approved gate can prepare the
            // workspace again.
            case RunInput.Answer answer when signal.Question is { Kind: "rule" } ruleQuestion:
                return ActionHandler.OnRuleAnswer(context, visit, ruleQuestion, answer.Reply, Reprepare);

            // An answer with no question attached reaches none of these cases and is ignored at
            // the end.
            case RunInput.Answer answer when signal.Question is { } question:
                return OnAnswer(context, visit, question, answer.Reply);

            case RunInput.AgentVerb verb:
                return OnVerb(context, visit, verb.Verb);

            case RunInput.HandOff handOff:
                return OnHandOff(context, visit, handOff.HandedOff);

            case RunInput.Instruction instruction:
                return OnInstruction(context, visit, instruction);

            case RunInput.EventReceived received when signal.Expectation is { } expectation:
                return OnExpected(context, visit, received.Event, expectation);

            // Reconcile only matters while the stage waits on its own watches; each is probed
            // again and the status is left as it is.
            case RunInput.Reconcile when execution.Status == ExecutionStatus.Waiting:
                // Every expectation of this execution is probed again.
                foreach (var expectation in context.Run.Expectations.Where(x => string.Equals(
                             x.ExecId, execution.Id, StringComparison.Ordinal)))
                {
                    context.Commands.Add(new RunCommand.ProbeExpectation(expectation.Id));
                }
                return NodeOutcome.Ignore;
        }
        // Any other input, or one whose guard fails, leaves the execution untouched.
        return NodeOutcome.Ignore;
    }

    // --- preparation ----------------------------------------------------------

    private static NodeOutcome OnPrepared(RunStepContext context, NodeVisit visit, RunInput.AgentPrepared prepared)
    {
        var execution = visit.Execution;
        // A missing agent is treated like an error, since Launch cannot run without the token and
        // worktree it carries.
        if (prepared.Error is not null || prepared.Agent is null)
        {
            return new NodeOutcome.Fail("agent.workspace",
                prepared.Error ?? "The agent's workspace could not be prepared.", true);
        }

        // The plan is rebuilt from the node rather than kept, so it reflects the scope as it is
        // now; a failing build stops the stage.
        var plan = Plan.Build(context, visit.Node);
        if (plan is null)
        {
            return Plan.Failure(context, visit.Node);
        }

        // A turn that resumes an existing session is told that it is being retried.
        var sessionId = execution.Agent?.SessionId;
        // An execution that already has a session is being prepared again, for instance after its
        // token was blanked, so its next turn is resumed with a retry message.
        string? message = sessionId is null ? null : context.Texts.AgentRetry(null);

        // Without a session of its own, the turn continues the named stage's session when
        // that stage captured one with the same harness.
        if (sessionId is null && plan.ReuseSessionOf is { } donorNode &&
            ReusedAgent(context, donorNode, execution.Id) is { SessionId: { } session } donor &&
            string.Equals(donor.Harness, prepared.Agent.Harness, StringComparison.OrdinalIgnoreCase))
        {
            // The donor's session is taken only when its harness matches this one, compared
            // without case; the prompt becomes the message because a resumed turn receives the
            // message, not the prompt.
            sessionId = session;
            message = plan.Prompt;
        }
        // The prepared agent supplies the new token and worktree; only the session id chosen above
        // is carried over.
        context.Put(execution with { Agent = prepared.Agent with { SessionId = sessionId } });

        if (prepared.Workspace is { } workspace)
        {
            // The prepared workspace is recorded on the run, so later agents of the run see it
            // among their directories.
            AddWorktree(context, workspace, plan.WorktreeMode, execution.Id);
        }

        return Launch(context, visit, plan, sessionId, message, ImmutableArray<string>.Empty);
    }

    private static void Reprepare(RunStepContext context, NodeVisit visit)
    {
        var plan = Plan.Build(context, visit.Node);
        if (plan is null)
        {
            // When the plan cannot be built nothing is queued; the caller's own outcome stands.
            return;
        }

        var execution = context.Execution(visit.Execution.Id);
        var lent = plan.ReuseSessionOf is { } donorNode
            ? ReusedAgent(context, donorNode, execution.Id)
            : null;
        // The same command as in Enter, under the execution's current attempt; its reply comes
        // back through OnPrepared.
        context.Commands.Add(new RunCommand.PrepareAgent(
            context.KeyOf(execution), execution.Attempt, visit.Node.Id, plan.Harness,
            lent is null ? plan.Repository! : null,
            plan.Branch, plan.WorktreeMode, plan.Permissions,
            lent?.WorktreePath, plan.Profile, plan.Model, plan.Effort));
    }

    /// <summary>Starts the turn: a new session, or one that is resumed.</summary>
    private static NodeOutcome Launch(RunStepContext context, NodeVisit visit, Plan plan,
        string? session, string? message, ImmutableArray<string> grantedOnce)
    {
        var execution = context.Execution(visit.Execution.Id);
        var agent = execution.Agent;
        // A blank token means the agent has not been prepared since Enter cleared it, so a turn
        // cannot start yet.
        if (agent is null || string.IsNullOrEmpty(agent.Token))
        {
            // Prepare again for a fresh token.
            Reprepare(context, visit);
            return new NodeOutcome.Suspend(ExecutionStatus.Running);
        }

        // Instructions not yet told are put before the message and marked as delivered.
        var owed = Untold(execution);
        // Example: untold instructions "a" and "b" with message "x" give the instruction text, a
        // blank line, then "x"; every untold instruction is then marked delivered at the same
        // moment.
        if (!owed.IsEmpty)
        {
            var told = context.Texts.AgentInstructions([.. owed.Select(i => i.Text)], RunStepContext.StageName(visit.Node));
            message = string.IsNullOrWhiteSpace(message)
                ? told
                : told + "\n\n" + message;
            execution = execution with
            {
                Instructions = execution.Instructions
                    .Select(i => i.DeliveredAt is null ? i with { DeliveredAt = context.Now } : i).ToArray()
                    .ToImmutableArray(),
            };
            // The marked instructions are stored before the command is queued, so Owed no longer
            // counts them when the turn ends.
            context.Put(execution);
        }

        // The run's shared worktrees, other than the agent's own, are given to it too.
        var directories = context.Run.Context.Worktrees
            .Where(w => w.Mode == "run" && !string.Equals(w.Path, agent.WorktreePath, StringComparison.Ordinal))
            .Select(w => w.Path).Distinct(StringComparer.Ordinal).ToImmutableArray();

        // A new session gets the message after the prompt.
        var harnessMessage = message is not null && session is null
            ? plan.Prompt + "\n\n" + message
            : plan.Prompt;

        // For a new session the message follows the prompt, so prompt "P" and message "M" give
        // "P", a blank line, "M"; a resumed session gets only the prompt here and the message
        // separately in ResumeAgent. Zero timeouts come from a policy without them.
        var request = new AgentStepRequest(
            context.KeyOf(execution), agent.Harness, agent.WorktreePath, directories,
            harnessMessage,
            agent.Model, agent.Effort, agent.Profile, plan.Permissions,
            plan.Allow, plan.Deny, null, null, plan.OutputSchema, plan.Strict,
            plan.Timeout, plan.IdleTimeout, agent.Token, grantedOnce,
            RunStepContext.StageName(visit.Node), context.Texts.Language);

        // A resumed turn always carries a message; without one it falls back to the harness's
        // restart text.
        context.Commands.Add(session is null
            ? new RunCommand.StartAgent(request, execution.Attempt, plan.Skills)
            : new RunCommand.ResumeAgent(request, execution.Attempt, session,
                message ?? context.Texts.AgentRestartFor(agent.Harness), plan.Skills));
        return new NodeOutcome.Suspend(ExecutionStatus.Running);
    }

    /// <summary>
    /// Launches the next turn in the execution's session with the given message.
    /// </summary>
    private static NodeOutcome Proceed(RunStepContext context, NodeVisit visit, string message,
        ImmutableArray<string> grantedOnce = default)
    {
        // The plan is rebuilt on each turn, so template parts such as the prompt reflect the
        // current scope.
        var plan = Plan.Build(context, visit.Node);
        if (plan is null)
        {
            return Plan.Failure(context, visit.Node);
        }

        // A default ImmutableArray cannot be enumerated, so an omitted grantedOnce is replaced by
        // an empty array before it reaches the request.
        return Launch(context, visit, plan,
            context.Execution(visit.Execution.Id).Agent?.SessionId, message,
            grantedOnce.IsDefault ? ImmutableArray<string>.Empty : grantedOnce);
    }

    // --- the turn -------------------------------------------------------------

    private static NodeOutcome OnTurn(RunStepContext context, NodeVisit visit, AgentTurnResult result)
    {
        var execution = visit.Execution;

        // The turn's session id is stored only when it is non-empty and differs, and the visit is
        // refreshed so every later check uses it.
        if (result.SessionId is { Length: > 0 } id && execution.Agent is { } agent && agent.SessionId != id)
        {
            // The session the turn reports is kept.
            execution = execution with { Agent = agent with { SessionId = id } };
            context.Put(execution);
            visit = visit with { Execution = execution };
        }

        // An error stored by a failed finish verb during the turn outweighs whatever outcome the
        // turn itself reports.
        if (execution.Error is not null)
        {
            // The agent reported a failure during the turn.
            return new NodeOutcome.Fail("agent.reportedFailure", execution.Error, false);
        }

        // Either a finish verb stored an output during the turn or the harness says the turn
        // finished; both lead to Finish.
        if (execution.Output is not null || result.Outcome is AgentTurnOutcome.Finished)
        {
            // One last look: an instruction may have come while the turn wound down.
            if (!Untold(execution).IsEmpty && execution.Agent?.SessionId is not null)
            {
                // The stored output is cleared so the next turn has to finish again, with a fresh
                // finish verb or a finished outcome, before the stage completes.
                context.Put(execution with { Output = null });
                context.Note("instruction", "An instruction came while the agent worked: it is told before the stage finishes.", execution.Id, visit.Node.Id, null);
                return Proceed(context, visit with { Execution = context.Execution(execution.Id) },
                    context.Texts.AgentFinishAgainFor(execution.Agent?.Harness));
            }

            if (execution.Output is { } output)
            {
                // An output from a finish verb is preferred over the JSON or text the turn ended
                // with.
                return Finish(context, visit, output, mayCorrect: true);
            }

            return Finish(context, visit, OutputOf(result.OutputJson, result.FinalText), mayCorrect: true);
        }

        // The turn ended without a result: the outcome decides between failing, resuming and
        // asking.
        switch (result.Outcome)
        {
            case AgentTurnOutcome.Failed when result.AgentReported:
                return new NodeOutcome.Fail("agent.reportedFailure",
                    result.Error ?? "The agent reported that the stage failed.", false);

            case AgentTurnOutcome.Failed:
                return new NodeOutcome.Fail("agent.failed",
                    result.Error ?? "The agent's turn ended in an error.", true);

            case AgentTurnOutcome.Timeout:
                return new NodeOutcome.Fail("timeout",
                    result.Error ?? "The agent's turn ran past its timeout.", true);

            case AgentTurnOutcome.IdleTimeout:
                return new NodeOutcome.Fail("agent.idle",
                    result.Error ?? "The agent wrote nothing for longer than its idle timeout.", true);

            // ResumeCount starts at 0 on entry. With MaxResumes 3 the first three interruptions
            // resume, raising the count to 3; the fourth sees 3 and fails, reporting 4
            // interruptions.
            case AgentTurnOutcome.Interrupted when execution.ResumeCount >= MaxResumes:
                return new NodeOutcome.Fail("agent.interrupted",
                    $"The agent's turn was interrupted {execution.ResumeCount + 1} times.", false);

            case AgentTurnOutcome.Interrupted:
                // An open question with nothing owed waits for its answer without spending a
                // resume; otherwise the count rises and the turn restarts, carrying anything owed.
                var queued = Owed(context, execution);
                if (!queued && PendingOf(context, execution.Id) is not null)
                {
                    // A question is open: its answer begins the turn again.
                    return AwaitAnswer(context, execution);
                }
                context.Put(execution with { ResumeCount = execution.ResumeCount + 1 });
                return queued
                    ? Deliver(context, visit, context.Texts.AgentRestartFor(execution.Agent?.Harness))
                    : Proceed(context, visit, context.Texts.AgentRestartFor(execution.Agent?.Harness));

            // Questions, permission denials and any other outcome are settled by AfterTurn.
            default:
                return AfterTurn(context, visit, result);
        }
    }

    private static NodeOutcome AfterTurn(RunStepContext context, NodeVisit visit, AgentTurnResult result)
    {
        var execution = visit.Execution;
        var node = visit.Node;

        // The agent's question is put to a person only when none is open, so at most one pending
        // question exists per execution from this path.
        if (result is { Outcome: AgentTurnOutcome.AskedQuestion, Question: { } question }
            && PendingOf(context, execution.Id) is null)
        {
            // The agent's question is put to the person unless one is already open.
            RunQuestionFactory.AgentBlock(context, execution, node, question);
        }

        // Owed is checked before the open question, so answers or instructions that came during
        // the turn are passed on at once instead of waiting behind it.
        if (Owed(context, execution))
        {
            // Whatever is owed to the agent is told in a new turn.
            return Deliver(context, visit);
        }

        if (PendingOf(context, execution.Id) is not null)
        {
            // A question is already with the person: the answer returns this node.
            return AwaitAnswer(context, execution);
        }

        // The harness denied actions: the person decides on them.
        if (result.Outcome is AgentTurnOutcome.PermissionDenied && result.Denials.Count > 0)
        {
            // Each denial is put to a person in one permission question; Deliver later grants what
            // was allowed.
            RunQuestionFactory.Permission(context, execution, node, result.Denials);
            return AwaitAnswer(context, execution);
        }

        // An expectation set during the turn makes the stage wait; a pending event that
        // matches it resumes the agent at once.
        var expected = context.Run.Expectations.Where(x => string.Equals(
            x.ExecId, execution.Id, StringComparison.Ordinal)).ToImmutableArray();
        // Watches the agent set with the expect verb belong to this execution and outlive the
        // turn.
        if (!expected.IsEmpty)
        {
            // A matching event that arrived during the turn would otherwise be missed, because the
            // run was not yet waiting when it came.
            foreach (var pending in context.Run.PendingEvents)
            {
                // One the agent was already told cannot set anything off again.
                if (execution.Instructions.Any(i => string.Equals(i.Key, pending.DedupeKey, StringComparison.Ordinal)))
                {
                    continue;
                }
                // The first matching watch wins; the event is removed from the run's pending
                // events so it is not used a second time.
                if (expected.FirstOrDefault(x => WaitHandler.Matches(context, x, pending)) is { } at)
                {
                    context.Run = context.Run with
                    {
                        PendingEvents = context.Run.PendingEvents.Remove(pending),
                    };
                    // The visit is passed with status Waiting because OnExpected ignores an
                    // execution in any other status.
                    return OnExpected(context, visit with
                    {
                        Execution = execution with { Status = ExecutionStatus.Waiting },
                    }, pending, at);
                }
            }
            // No event matched: the stage waits without its timeout until an event, an instruction
            // or a reconcile moves it.
            context.CancelTimers(execution.Id, "timeout");
            return new NodeOutcome.Suspend(ExecutionStatus.Waiting);
        }

        // A turn that ended with neither a result nor a question is nudged once.
        var asked = result.Outcome == AgentTurnOutcome.AskedQuestion;
        // The nudge needs a session to resume into and a Nudges counter still at 0; a final text
        // that reads as a question skips it and becomes the question instead.
        if (!asked && execution.Agent?.SessionId is not null && execution.Nudges < 1
            && !RunQuestionFactory.LooksLikeQuestion(result.FinalText))
        {
            context.Put(execution with { Nudges = execution.Nudges + 1 });
            context.Note("nudge", "The turn ended with neither a result nor a question; asking the agent once.",
                execution.Id, node.Id, null);
            return Proceed(context, visit, context.Texts.AgentNudgeFor(execution.Agent?.Harness));
        }

        // The turn's final text is put to a person as an implicit question, and the stage waits
        // for the answer.
        RunQuestionFactory.Implicit(context, execution, node, result.FinalText);
        return AwaitAnswer(context, execution);
    }

    private static NodeOutcome Finish(RunStepContext context, NodeVisit visit, RunValue output, bool mayCorrect)
    {
        var execution = visit.Execution;
        var node = visit.Node;

        // The result is checked against the stage's declared output.
        var mismatches = RunOutputSchema.Check(RunOutputSchema.FieldsOf(node.Get("output")), output);
        // Each mismatch is a text; they are joined with semicolons into one detail for the note,
        // the correction message or the failure.
        if (!mismatches.IsEmpty)
        {
            var detail = string.Join("; ", mismatches);
            // A correction needs a strict output, a call from a turn's end, no earlier correction,
            // a session to resume and a running execution; a finish verb outside a turn passes
            // mayCorrect false.
            if (node.GetBoolean("strictOutput") == true && mayCorrect && execution.Corrections == 0
                && execution.Agent?.SessionId is not null && execution.Status == ExecutionStatus.Running)
            {
                // The agent is asked to correct it exactly once; a persistent mismatch fails.
                context.Put(execution with { Corrections = 1, Output = null });
                context.Note("nudge", $"The result does not match the output: {detail}; asking the agent to correct it once.",
                    execution.Id, node.Id, null);
                return Proceed(context, visit with { Execution = context.Execution(execution.Id) },
                    context.Texts.AgentOutputFix(detail, execution.Agent?.Harness));
            }
            if (node.GetBoolean("strictOutput") == true)
            {
                return new NodeOutcome.Fail("agent.output",
                    $"The result of “{RunStepContext.StageName(node)}” does not match its output: {detail}.", false);
            }
            // Without strictOutput a mismatch only leaves a warning and the result is passed on as
            // it is.
            context.Note("warning",
                $"The result of “{RunStepContext.StageName(node)}” does not match its output: {detail}.",
                execution.Id, node.Id, null);
        }

        // Open questions are withdrawn and watches dropped before leaving, so neither can return
        // to a stage that has ended.
        context.WithdrawQuestions(execution.Id);
        context.DropExpectations(execution.Id);
        return new NodeOutcome.Continue("next", output);
    }

    private static NodeOutcome AwaitAnswer(RunStepContext context, NodeExecution execution)
    {
        // The timeout does not run while a person is asked.
        context.CancelTimers(execution.Id, "timeout");
        // The stage stays suspended until an answer, an instruction or a handoff input resumes it.
        return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);
    }

    // --- what the people there said ------------------------------------------

    private static NodeOutcome OnAnswer(RunStepContext context, NodeVisit visit,
        RunQuestion question, RunAnswer reply)
    {
        var execution = visit.Execution;
        // Interpret splits the reply into a chosen option and typed text; either may be null.
        var (choice, typed) = RunQuestionFactory.Interpret(question, reply);
        // A reply that carries neither, or has no option where the question requires one, is noted
        // and leaves everything as it was.
        if ((choice is null && typed is null)
            || (choice is null && RunQuestionFactory.OptionRequired(question)))
        {
            context.Note("ignored", $"“{RunQuestionFactory.Render(reply.Option, reply.Text)}” does not answer {question.Id}.",
                execution.Id, visit.Node.Id, null);
            return NodeOutcome.Ignore;
        }

        context.Answer(question, reply);

        // The answer is recorded as a decision under the key answer, with the typed text and the
        // question id.
        context.Decide(execution, reply.By, RunValue.Map(("answer", RunValue.Of(choice))), typed, question.Id);

        // Only a stage that is waiting on a person or a watch delivers at once; a running turn
        // learns of the answer through Owed when it ends.
        return execution.Status switch
        {
            ExecutionStatus.NeedsAnswer or ExecutionStatus.Waiting => Deliver(context, visit),
            _ => NodeOutcome.Ignore,
        };
    }

    /// <summary>
    /// Tells the agent, in a new turn, the answers it has not been told yet.
    /// </summary>
    private static NodeOutcome Deliver(RunStepContext context, NodeVisit visit, string? lead = null)
    {
        var execution = context.Execution(visit.Execution.Id);
        var stage = RunStepContext.StageName(visit.Node);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(lead))
        {
            // The lead, for instance the restart text after an interruption, comes before the
            // answers.
            parts.Add(lead);
        }
        var widened = ImmutableArray.CreateBuilder<string>();
        foreach (var question in Undelivered(context, execution.Id))
        {
            // Each question is marked delivered as it is added, so a later Owed check does not
            // send it twice.
            context.Put(question with { DeliveredAt = context.Now });
            // Undelivered only yields questions with an answer, so the null-forgiving operator
            // holds here.
            var (choice, typed) = RunQuestionFactory.Interpret(question, question.Answer!);
            if (question.Kind == "permission")
            {
                // The denied tools the person allowed are granted to the next launch.
                var paths = RunQuestionFactory.DeniedTools(question);
                // Only these two choices grant anything; any other choice tells the agent the
                // tools stay denied.
                var repeats = choice is "Allow once" or "Always allow here";
                if (repeats)
                {
                    // Example: Allow once for tools a and b puts both in the next launch's
                    // one-time grants and queues no GrantTool.
                    widened.AddRange(paths);
                }
                // Narrow rules that are always allowed are granted for later launches too.
                if (choice == "Always allow here")
                {
                    // Only tools that count as narrow rules are granted for later launches; the
                    // others are allowed for the next launch alone.
                    foreach (var allow in paths.Where(RunQuestionFactory.IsNarrowRule))
                    {
                        context.Commands.Add(new RunCommand.GrantTool(context.KeyOf(execution), allow));
                    }
                }
                parts.Add(context.Texts.AgentPermission(string.Join(", ", paths), repeats, stage));
                continue;
            }
            parts.Add(context.Texts.AgentAnswer(question.Text, RunQuestionFactory.Render(choice, typed), stage));
        }
        // Parts are joined with blank lines and the one-time grants go with the next launch
        // through Proceed and Launch.
        return Proceed(context, visit with { Execution = context.Execution(execution.Id) }, string.Join("\n\n", parts), widened.ToImmutable());
    }

    /// <summary>The answered questions not yet told to the agent.</summary>
    private static ImmutableArray<RunQuestion> Undelivered(RunStepContext context, string execId) =>
        context.Run.Questions
            .Where(q => string.Equals(q.ExecId, execId, StringComparison.Ordinal) && q.Answer is not null
                && q.DeliveredAt is null && q.Answer.By != RunStepContext.Withdrawn.By
                && q.Kind is "agent" or "implicit" or "permission")
            .ToImmutableArray();

    /// <summary>The instructions the turn has been given no chance to receive.</summary>
    private static ImmutableArray<RunInstruction> Untold(NodeExecution execution) =>
        execution.Instructions.Where(i => i.DeliveredAt is null).ToImmutableArray();

    /// <summary>True when anything is owed to a turn that stopped.</summary>
    private static bool Owed(RunStepContext context, NodeExecution execution) =>
        Undelivered(context, execution.Id).Length > 0 || Untold(execution).Length > 0;

    /// <summary>The question nobody has answered yet, if there is one.</summary>
    private static RunQuestion? PendingOf(RunStepContext context, string execId) =>
        context.Run.Questions.FirstOrDefault(
            q => q.IsPending && string.Equals(q.ExecId, execId, StringComparison.Ordinal));

    // --- what the agent reported ---------------------------------------------

    private static NodeOutcome OnVerb(RunStepContext context, NodeVisit visit, RunVerb verb)
    {
        var execution = visit.Execution;
        var node = visit.Node;

        // A verb for an execution that is no longer live is noted and has no effect.
        if (!RunStepContext.IsLive(execution))
        {
            context.Note("ignored", $"A {verb.Op} for {execution.Id}, which is over.", execution.Id, node.Id, null);
            return NodeOutcome.Ignore;
        }

        // A verb repeated under the same client id is acted on once.
        if (verb.ClientId is { Length: > 0 } ownId && context.SeenBefore("verb:" + ownId))
        {
            // SeenBefore is given the client id with a verb prefix, so the check is separate from
            // other ids the context keeps.
            return NodeOutcome.Ignore;
        }
        // Running means a turn is in progress, so results are stored for OnTurn instead of acted
        // on.
        var live = execution.Status == ExecutionStatus.Running;

        switch (verb.Op)
        {
            case "step.add":
            case "step.update":
                // Step verbs only change the record and never move the stage.
                RecordStep(context, execution, verb);
                return NodeOutcome.Ignore;

            case "ask":
            case "propose":
                RunQuestionFactory.AgentAsked(context, execution, node, verb);
                // During a handoff the question stays open, and OnHandOff waits on it when the
                // session returns.
                if (!live && execution.Status is not ExecutionStatus.HandedOff)
                {
                    // Outside a turn the answer is awaited at once; a running turn waits when it ends.
                    return AwaitAnswer(context, execution);
                }
                return NodeOutcome.Ignore;

            case "link":
                RunLinkBook.FromVerb(context, verb);
                return NodeOutcome.Ignore;

            // An expect verb without an event does not match this case and is reported as an
            // unknown verb.
            case "expect" when verb.Event is { Length: > 0 } agentEvent:
            {
                // A watch the agent sets itself; it is probed at once.
                var match = verb.Match is null || verb.Match.Count == 0
                    ? RunValue.EmptyMap
                    : RunValue.Map(verb.Match.Select(m => new KeyValuePair<string, RunValue>(
                        m.Key, RunValue.Of(m.Value))));
                // Without a subject of its own, the watch is on the run's subject.
                var expectation = new RunExpectation(context.NextId("x"), execution.Id, node.Id, agentEvent,
                    null, verb.On ?? context.Run.Subject?.Key,
                    match, null, context.Run.Context.Handoff, context.Run.Context.HandoffGeneration,
                    context.Now, null, null);
                // The watch is added to the run and probed at once, so an event that already
                // happened can still match it.
                context.Run = context.Run with { Expectations = context.Run.Expectations.Add(expectation) };
                context.Commands.Add(new RunCommand.ProbeExpectation(expectation.Id));
                if (verb.Detail is { Length: > 0 } detail)
                {
                    // The detail is recorded as a running note step; Id is cleared so the step
                    // takes the verb's client id or a fresh one.
                    RecordStep(context, execution, verb with { Op = "step.add", Title = detail, Kind = "note", Status = "running", Id = null });
                }
                return NodeOutcome.Ignore;
            }

            case "finish":
                // While the turn runs, the result is kept until the turn ends; otherwise it is
                // acted on at once.
                if (string.Equals(verb.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    var reason = string.IsNullOrWhiteSpace(verb.Summary)
                        ? "The agent reported that the stage failed."
                        : verb.Summary!;
                    // Inside a turn the error is stored and Output cleared, and OnTurn fails the
                    // stage when the turn ends.
                    if (live)
                    {
                        context.Put(execution with { Error = reason, Output = null });
                        return NodeOutcome.Ignore;
                    }
                    // Outside a turn the stage fails at once and its open questions are withdrawn
                    // first.
                    context.WithdrawQuestions(execution.Id);
                    return new NodeOutcome.Fail("agent.reportedFailure", reason, false);
                }

                var output = OutputOf(verb.OutputJson, verb.Summary);
                if (live)
                {
                    // Error is cleared so a failed finish earlier in the turn does not outweigh
                    // this result.
                    context.Put(execution with { Output = output, Error = null });
                    return NodeOutcome.Ignore;
                }
                context.WithdrawQuestions(execution.Id);
                // Outside a turn there is no session turn to correct into, so a mismatch is not
                // sent back to the agent.
                return Finish(context, visit, output, mayCorrect: false);

            default:
                // Unknown verbs are noted and ignored rather than failing the stage.
                context.Note("ignored", $"“{verb.Op}” is not a verb Zensavex knows.", execution.Id, node.Id, null);
                return NodeOutcome.Ignore;
        }
    }

    private static NodeOutcome OnHandOff(RunStepContext context, NodeVisit visit, bool handedOff)
    {
        var execution = visit.Execution;

        if (handedOff)
        {
            // A handoff is accepted only from a stage waiting on a person or a watch and only with
            // a session to continue; the timeout is then cancelled for the handoff.
            if (execution.Status is not (ExecutionStatus.NeedsAnswer or ExecutionStatus.Waiting)
                || execution.Agent?.SessionId is null)
            {
                context.Note("ignored", "Only an agent that is not working and has a session can be continued in a terminal.", execution.Id, visit.Node.Id, null);
                return NodeOutcome.Ignore;
            }
            context.CancelTimers(execution.Id, "timeout");
            return new NodeOutcome.Suspend(ExecutionStatus.HandedOff);
        }

        // A return is acted on only while the execution is handed off; any other status ignores
        // it.
        if (execution.Status != ExecutionStatus.HandedOff)
        {
            return NodeOutcome.Ignore;
        }

        // The returned session is resumed with what is owed first, before the question check
        // below.
        if (Owed(context, execution))
        {
            // What is owed to the agent is told first.
            return Deliver(context, visit);
        }
        if (PendingOf(context, execution.Id) is not null)
        {
            // The session ended with the stage's question open. Without this the
            // execution would wait HandedOff with no turn to return it, forever.
            return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);
        }
        // With nothing owed and nothing open, the agent is resumed with the returned text.
        return Proceed(context, visit,
            context.Texts.AgentReturned(RunStepContext.StageName(visit.Node), execution.Agent?.Harness));
    }

    /// <summary>
    /// An instruction a person gives the agent.
    /// </summary>
    private static NodeOutcome OnInstruction(RunStepContext context, NodeVisit visit, RunInput.Instruction instruction)
    {
        var execution = visit.Execution;
        // Instructions are deduplicated by their event's key, so the same event delivered twice is
        // stored once.
        if (!RunStepContext.IsLive(execution) || string.IsNullOrWhiteSpace(instruction.Text)
            || execution.Instructions.Any(i => string.Equals(i.Key, instruction.Event.DedupeKey, StringComparison.Ordinal)))
        {
            return NodeOutcome.Ignore;
        }
        // The list passes through RunFlow.Ring with 50, as RecordStep does with 200 for steps.
        execution = execution with
        {
            Instructions = RunFlow.Ring(execution.Instructions.Add(
                new RunInstruction(instruction.Event.DedupeKey, instruction.Text.Trim(), context.Now, null)), 50),
        };
        context.Put(execution);

        // A running turn is told when it ends; an open question or a standing watch is told now.
        if (execution.Status != ExecutionStatus.NeedsAnswer
            && !(execution.Status == ExecutionStatus.Waiting
                && context.Run.Expectations.Any(x => string.Equals(x.ExecId, execution.Id, StringComparison.Ordinal))))
        {
            return NodeOutcome.Ignore;
        }
        return Deliver(context, visit with { Execution = execution });
    }

    /// <summary>
    /// The agent's own watch came true: the agent resumes in a new turn.
    /// </summary>
    private static NodeOutcome OnExpected(RunStepContext context, NodeVisit visit, AutomationEvent e, RunExpectation expectation)
    {
        var execution = visit.Execution;
        // Only a waiting execution whose watch matches the event resumes; anything else is
        // ignored.
        if (execution.Status != ExecutionStatus.Waiting || !WaitHandler.Matches(context, expectation, e))
        {
            return NodeOutcome.Ignore;
        }
        // All watches of the execution are dropped, so one event ends every watch the agent set.
        context.DropExpectations(execution.Id);
        var payload = e.Payload.ToJson();
        // Example: a payload of 5,000 characters keeps its first 3,999 and gains an ellipsis,
        // 4,000 in all.
        if (payload.Length > 4000)
        {
            payload = payload[..3999] + "…";
        }
        return Proceed(context, visit, context.Texts.AgentExpected(e.Id, payload, RunStepContext.StageName(visit.Node)));
    }

    // --- bookkeeping ----------------------------------------------------------

    /// <summary>
    /// Adds or updates a step of the stage, keeping the last two hundred.
    /// </summary>
    /// <remarks>
    /// A step whose id the agent reuses is updated rather than written a second time.
    /// </remarks>
    private static void RecordStep(RunStepContext context, NodeExecution execution, RunVerb verb)
    {
        var steps = execution.Steps;
        // The step id is the verb's id, else its client id, else a fresh id with prefix s.
        var id = verb.Id is { Length: > 0 } own ? own
            : verb.ClientId is { Length: > 0 } stated ? stated
            : context.NextId("s");
        var existing = -1;
        // The loop stops at the first step with that id.
        for (var i = 0; i < steps.Length && existing < 0; i++)
        {
            if (string.Equals(steps[i].Id, id, StringComparison.Ordinal))
            {
                existing = i;
            }
        }

        if (existing >= 0)
        {
            var step = steps[existing];
            // Fields the verb leaves null keep their earlier values; At always moves to now.
            steps = steps.SetItem(existing, step with
            {
                Status = verb.Status ?? step.Status,
                Result = verb.Result ?? step.Result,
                Url = verb.Url ?? step.Url,
                Title = verb.Title ?? step.Title,
                Detail = verb.Detail ?? step.Detail,
                At = context.Now,
            });
        }
        else if (verb.Op == "step.add")
        {
            // A new step gets defaults for title, kind and status and is marked as written by the
            // agent.
            steps = RunFlow.Ring(steps.Add(new FactStep(
                id, verb.Title ?? "", verb.Kind ?? "work", verb.Status ?? "running",
                verb.Result, verb.Url, "agent", context.Now, verb.Detail)), 200);
        }
        else
        {
            // step.update for an id that does not exist is noted and leaves the steps alone.
            context.Note("ignored", $"No step {id} to update.", execution.Id, execution.NodeId, null);
            return;
        }

        // The execution is read again before the steps are stored, so changes made to it after
        // this record was passed in are kept.
        context.Put(context.Execution(execution.Id) with { Steps = steps });
    }

    /// <summary>
    /// Reads the agent's stated result; its text is added under <c>summary</c>, or under
    /// <c>text</c> when there is no JSON, unless the map already holds either.
    /// </summary>
    private static RunValue OutputOf(string? json, string? text)
    {
        // Missing, invalid or JSON null input gives an empty map.
        var output = RunValue.TryParseJson(json, out var fromJson) && !fromJson.IsNull
            ? fromJson : RunValue.EmptyMap;
        // Text is added only to a map; a JSON array or scalar keeps its value and the text is
        // dropped.
        if (!string.IsNullOrWhiteSpace(text) &&
            output is RunMap map && map["summary"].IsNull && map["text"].IsNull)
        {
            // Example: no JSON and text " done " gives {text: "done"}; JSON {"a":1} with text "x"
            // gives {a: 1, summary: "x"}; invalid JSON with text "x" gives {summary: "x"}, since
            // json is not null.
            output = map.With(json is null ? "text" : "summary", RunValue.Of(text.Trim()));
        }
        return output;
    }

    /// <summary>
    /// The nearest earlier execution of a stage that captured an agent session.
    /// </summary>
    private static RunAgentState? ReusedAgent(RunStepContext context, string nodeId, string selfExecId)
    {
        // The executions are scanned from the end, so the most recent matching one wins; the
        // asking execution itself is skipped.
        for (var i = context.Run.Executions.Length - 1; i >= 0; i--)
        {
            var execution = context.Run.Executions[i];
            if (string.Equals(execution.NodeId, nodeId, StringComparison.Ordinal)
                && !string.Equals(execution.Id, selfExecId, StringComparison.Ordinal)
                && execution.Agent is { SessionId: not null } agent)
            {
                return agent;
            }
        }
        return null;
    }

    private static void AddWorktree(RunStepContext context, RunWorkspace workspace, string mode, string execId)
    {
        var run = context.Run;
        var worktrees = run.Context.Worktrees;
        // Worktrees are deduplicated by path, so preparing again with the same worktree does not
        // add it twice.
        if (!worktrees.Any(w => string.Equals(w.Path, workspace.WorktreePath, StringComparison.Ordinal)))
        {
            // An isolated worktree records the execution that owns it; other modes are shared by
            // the run.
            worktrees = worktrees.Add(new RunWorktree(workspace.Repository, workspace.RepositoryId,
                workspace.WorktreePath, workspace.WorktreeId, workspace.Branch, mode,
                mode == "isolated" ? execId : null));
        }

        // The run is replaced even when no worktree was added, because the run's branch is set
        // from the first workspace that reports one.
        context.Run = run with
        {
            Context = run.Context with
            {
                Worktrees = worktrees,
                Branch = run.Context.Branch ?? workspace.Branch,
            },
        };
    }

    /// <summary>
    /// What a stage is going to ask of the agent, worked out in one place.
    /// </summary>
    private sealed record Plan(string Harness, string Profile, string Model, string Effort,
        string? Repository, string Branch, string WorktreeMode, string Permissions,
        string Prompt, ImmutableArray<string> Allow, ImmutableArray<string> Deny,
        ImmutableArray<string> Skills, string OutputSchema, bool Strict,
        TimeSpan Timeout, TimeSpan IdleTimeout, string? ReuseSessionOf)
    {
        /// <summary>
        /// Build writes its journal note under this kind, and Failure looks for the same kind.
        /// </summary>
        private const string FailureNote = "agent.invalid";

        /// <summary>
        /// Returns null when any part fails to render, the permissions are unknown or the
        /// instructions are missing; later checks are skipped once failure is set, so the first
        /// reason is kept.
        /// </summary>
        public static Plan? Build(RunStepContext context, WorkflowNode node)
        {
            var stage = RunStepContext.StageName(node);
            var scope = context.Scope();
            string? failure = null;
            // The failure code stays expression.invalid for a template that does not parse and
            // becomes agent.invalid for unknown permissions or missing instructions.
            var code = "expression.invalid";

            // Returns null when a failure is already recorded, the key is absent, or a dynamic
            // scalar is blank; only the first parse error is recorded.
            string Part(string key, WorkflowTextKind kind)
            {
                if (failure is not null || node.GetText(key) is not { } text ||
                    (kind == WorkflowTextKind.DynamicScalar && string.IsNullOrWhiteSpace(text)))
                {
                    return null!;
                }
                var rendered = RunTemplateRenderer.Render(text, kind, scope);
                if (!rendered.IsValid)
                {
                    failure = $"The {key} of “{stage}” does not parse: {rendered.Error}";
                    return null!;
                }
                var value = RunTemplateRenderer.TextOf(rendered.Value).Trim();
                // A value that renders to nothing after trimming counts as absent.
                return value.Length == 0 ? null! : value;
            }

            var permissions = node.GetText("permissions") is { Length: > 0 } p ? p.Trim() : "readOnly";
            var profile = Part("profile", WorkflowTextKind.DynamicScalar);
            var model = Part("model", WorkflowTextKind.DynamicScalar);
            var effort = Part("effort", WorkflowTextKind.DynamicScalar);
            var repository = Part("repository", WorkflowTextKind.DynamicScalar);
            var branch = Part("branch", WorkflowTextKind.Template);
            var instructions = Part("instructions", WorkflowTextKind.Template);

            if (failure is null && !PermissionValues.Contains(permissions, StringComparer.Ordinal))
            {
                code = FailureNote;
                failure = $"“{stage}” asks for permissions “{permissions}”, which Zensavex does not know.";
            }

            if (failure is null && instructions is null)
            {
                code = FailureNote;
                failure = $"“{stage}” has no instructions.";
            }

            // Missing instructions are rechecked here so the non-null prompt below cannot be built
            // from null, even when the failure text is absent.
            if (failure is not null || instructions is null)
            {
                context.Note(FailureNote, failure ?? $"“{stage}” cannot be started.", null, node.Id,
                    RunValue.Map(("code", RunValue.Of(code))));
                return null;
            }

            // allow and deny are read from the node's tools mapping; a missing mapping gives empty
            // lists.
            var tools = node.Get("tools") as YamlMapping;
            var policy = RunPolicy.Of(node, context.Graph);

            // A stage without harness or worktree gets a fixed default harness and worktree mode
            // run, the mode Launch shares with later agents.
            return new Plan(
                node.GetText("harness") is { Length: > 0 } harness ? harness.Trim() : "claude",
                profile,
                model,
                effort,
                repository,
                branch,
                node.GetText("worktree") is { Length: > 0 } w ? w.Trim() : "run",
                permissions,
                instructions,
                ListOf(tools?.Get("allow")),
                ListOf(tools?.Get("deny")),
                node.GetList("skills"),
                RunOutputSchema.JsonSchema(RunOutputSchema.FieldsOf(node.Get("output"))),
                node.GetBoolean("strictOutput") == true,
                policy.Timeout ?? TimeSpan.Zero,
                policy.IdleTimeout ?? TimeSpan.Zero,
                // The stage whose session is reused, by its node id.
                node.GetText("reuseSessionOf") is { Length: > 0 } reuse ? reuse.Trim() : null);
        }

        /// <summary>
        /// Stops a run whose stage has nothing that can be said to an agent.
        /// </summary>
        /// <remarks>
        /// Reads what <see cref="Build"/> noted under <c>agent.invalid</c> for the node.
        /// </remarks>
        public static NodeOutcome Failure(RunStepContext context, WorkflowNode node)
        {
            // The last note for the node is used, so an earlier failure of the same node is not
            // reported again.
            var note = context.Journal.LastOrDefault(
                j => j.Kind == FailureNote && j.NodeId == node.Id);
            // The code comes from the note's data, so an expression error is reported as
            // expression.invalid rather than under the note's kind.
            return new NodeOutcome.Fail(note?.Data?["code"].AsText() ?? FailureNote,
                note?.Text ?? $"“{RunStepContext.StageName(node)}” cannot be started.", false);
        }

        /// <summary>The entries of a flow sequence that are text.</summary>
        private static ImmutableArray<string> ListOf(YamlNode? node)
        {
            // Anything other than a sequence, including a missing node or a single scalar, gives
            // an empty list.
            if (node is not YamlSequence sequence)
            {
                return ImmutableArray<string>.Empty;
            }
            // Only scalar entries that are present and not blank are kept, trimmed; nested maps
            // and sequences are dropped.
            return sequence.Items.Select(i => i.Value)
                .OfType<YamlScalar>().Where(s => !s.IsAbsent && s.Value.Trim().Length > 0)
                .Select(s => s.Value.Trim()).ToImmutableArray();
        }
    }
}
