/*
 * Builds the read-only run page model from one stored run and its workflow graph. Project is the
 * entry point: it combines a summary, one card per stage-type graph node, a timeline merged from
 * executions, questions and decisions, the cycle list, the visible questions, the known links and
 * a status for every graph node. Most helpers find a node's execution through Latest, which walks
 * the executions array from the end, so the last recorded entry for a node decides its status and
 * waiting reason. The optional isLive callback only affects whether an agent is shown as running.
 * Without it, the stored Running status decides.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Turns one stored ledger into the visual page model: steps, stages and questions are read off
/// the ledger; <c>isLive</c> decides which agents are running now, and nothing here guesses what
/// Zensavex did not remember.
/// </summary>
public static class WorkflowRunViewProjector
{
    /// <summary>The workflow-level stages the One-pager draws as cards; everything else renders as
    /// steps inside a stage.</summary>
    private static readonly ImmutableHashSet<WorkflowNodeType> StageTypes =
        ImmutableHashSet.Create(WorkflowNodeType.Agent, WorkflowNodeType.Human, WorkflowNodeType.Wait);

    /// <summary>
    /// workflowName and isLive may be null; run, graph and workflowText must not be, and a null one
    /// throws before any projection starts.
    /// </summary>
    public static WorkflowRunView Project(AutomationRun run, WorkflowGraph graph, string workflowText,
        string? workflowName = null, Func<StepKey, bool>? isLive = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(workflowText);

        // Questions whose answer carries the Withdrawn marker are dropped here and from the
        // timeline in Steps. NodeStatuses covers every graph node, not just the stage cards.
        return new WorkflowRunView(
            Summarize(run, graph, workflowName),
            workflowText,
            Stages(run, graph, isLive),
            Steps(run, graph),
            [.. run.Cycles.Select(c => new WorkflowRunCycle(c.Number, c.Reason, c.Outcome, c.StartNodeId, c.StartedAt, c.EndedAt))],
            [.. run.Questions.Where(q => q.Answer?.By != RunStepContext.Withdrawn.By).Select(Question)],
            Links(run))
        { NodeStatuses = NodeStatuses(run, graph) };
    }

    /// <summary>
    /// The title falls back from workflowName to the graph name to the workflow id. The heading is
    /// the subject key and title joined by a middle dot, for example "ABC-1 · Fix login", just the
    /// key when the title is blank, or the title when there is no subject. graph may be null;
    /// WaitingOf then uses the raw node id as the stage name.
    /// </summary>
    public static WorkflowRunSummary Summarize(AutomationRun run, WorkflowGraph? graph, string? workflowName = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        string title = workflowName ?? graph?.Name ?? run.WorkflowId;
        string? heading = run.Subject is { } subject
            ? string.IsNullOrWhiteSpace(subject.Title) ? subject.Key : $"{subject.Key} · {subject.Title}"
            : title;

        // The node a live token is at, else the node of the latest execution.
        string? atNodeId = run.Tokens.FirstOrDefault(RunStepContext.IsLive)?.NodeId
                        ?? (run.Executions.IsEmpty ? null : run.Executions[^1].NodeId);
        // WaitingOf returns null unless the node's latest execution is still live, so a run whose
        // last node has finished shows no waiting reason.
        WorkflowRunWaiting? waiting = atNodeId is null ? null : WaitingOf(run, graph, atNodeId);

        return new WorkflowRunSummary(
            run.Id,
            run.WorkflowId,
            title,
            heading,
            run.Subject?.Key,
            PhaseOf(run),
            atNodeId,
            waiting,
            run.Context.Cycle,
            run.Context.StartedAt,
            run.UpdatedAt);
    }

    /// <summary>One row for a record that would not load, so the list still tells the parent run's
    /// child runs apart and lets them be deleted; see <see cref="UnreadableRun"/>.</summary>
    public static WorkflowRunSummary Unreadable(UnreadableRun unreadable, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(unreadable);
        // An unreadable record has no stored workflow, title or times, so its run id stands in for
        // the title and the heading, the workflow id is empty, the cycle is 0, and both timestamps
        // are the given now.
        return new WorkflowRunSummary(
            unreadable.RunId, "", unreadable.RunId, unreadable.RunId, null,
            WorkflowRunPhase.Unreadable, null, null,
            0, now, now);
    }

    /// <summary>Every configured stage's status under the design-system states -- the map keyed by
    /// node id that the Two-pager's actions card uses.</summary>
    public static ImmutableDictionary<string, WorkflowNodeRunStatus> NodeStatuses(AutomationRun run, WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(graph);

        // The ordinal comparer matches the ordinal node-id comparisons Latest and AgentOf use, so
        // keys line up with execution node ids.
        var builder = ImmutableDictionary.CreateBuilder<string, WorkflowNodeRunStatus>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            // Indexer assignment means a repeated node id overwrites instead of throwing. A node
            // with no execution gets Pending, or Skipped once the run is finished.
            builder[node.Id] = StatusOf(run, Latest(run, node.Id));
        }
        return builder.ToImmutable();
    }

    /// <summary>The run-level phase the subtitle states, from durable data only.</summary>
    public static WorkflowRunPhase PhaseOf(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        // Terminal run statuses are checked first, so a finished run with a leftover pending
        // question still reads Completed, Failed or Cancelled. Skipped counts as Completed.
        switch (run.Status)
        {
            case RunStatus.Completed:
            case RunStatus.Skipped:
                return WorkflowRunPhase.Completed;
            case RunStatus.Failed:
                return WorkflowRunPhase.Failed;
            case RunStatus.Cancelled:
                return WorkflowRunPhase.Cancelled;
        }

        // Pending questions of kind "habit" do not put the run into WaitingForYou, but a
        // NeedsAnswer run status does even without any pending question.
        bool awaitingHuman = run.Questions.Any(q => q.IsPending && q.Kind != "habit")
                          || run.Status is RunStatus.NeedsAnswer;
        if (awaitingHuman)
        {
            return WorkflowRunPhase.WaitingForYou;
        }

        // If nothing is running and no token is Ready or Active, the run falls to WaitingExternal.
        // This includes a non-terminal run with no executions or tokens at all.
        if (run.Executions.Any(e => e.Status == ExecutionStatus.Running) ||
            run.Tokens.Any(t => t.State is RunTokenState.Ready or RunTokenState.Active))
        {
            return WorkflowRunPhase.Running;
        }

        return WorkflowRunPhase.WaitingExternal;
    }

    private static ImmutableArray<WorkflowRunStageState> Stages(AutomationRun run, WorkflowGraph graph, Func<StepKey, bool>? isLive)
    {
        var result = ImmutableArray.CreateBuilder<WorkflowRunStageState>();
        foreach (var node in graph.Nodes)
        {
            // Only agent, human, wait and completing-end nodes become cards; the order of cards
            // follows graph.Nodes.
            if (!IsStage(node))
            {
                continue;
            }
            var latest = Latest(run, node.Id);
            // Counts every execution of the node across all cycles; for example, a stage run once
            // in each of three cycles shows 3.
            int cycles = run.Executions.Count(e => string.Equals(e.NodeId, node.Id, StringComparison.Ordinal));
            // The liveness check here only avoids the call; WaitingOf checks the latest execution
            // again itself.
            var waiting = latest is not null && RunStepContext.IsLive(latest) ? WaitingOf(run, graph, node.Id) : null;
            // AgentOf may report an older execution than latest when the latest one recorded no
            // agent state.
            result.Add(new WorkflowRunStageState(node.Id, StatusOf(run, latest), cycles, waiting, AgentOf(run, node.Id, isLive)));
        }
        return result.ToImmutable();
    }

    /// <summary>A workflow-level stage is an agent, a decision, an explicit wait, or a completing end
    /// (the final step of the picture); everything else renders as cards inside a stage.</summary>
    private static bool IsStage(WorkflowNode node) =>
        StageTypes.Contains(node.Type) || (node.Type == WorkflowNodeType.End && (node.GetText("status") ?? "completed") == "completed");

    /// <summary>One node can have several executions; the page shows the latest one.</summary>
    private static NodeExecution? Latest(AutomationRun run, string nodeId)
    {
        // Scans backwards so the last entry in array order for this node wins; returns null when
        // the node never executed.
        for (int i = run.Executions.Length - 1; i >= 0; i--)
        {
            if (string.Equals(run.Executions[i].NodeId, nodeId, StringComparison.Ordinal))
            {
                return run.Executions[i];
            }
        }
        return null;
    }

    /// <summary>Execution status under the design-system states: nothing ran yet is pending (skipped
    /// once the run has finished), one mid-wait is waiting; anything unrecognised ends as "skipped",
    /// never as a fake success.</summary>
    private static WorkflowNodeRunStatus StatusOf(in AutomationRun run, NodeExecution? execution) => execution?.Status switch
    {
        null => run.IsFinished ? WorkflowNodeRunStatus.Skipped : WorkflowNodeRunStatus.Pending,
        ExecutionStatus.Pending => WorkflowNodeRunStatus.Pending,
        ExecutionStatus.Running => WorkflowNodeRunStatus.Active,
        ExecutionStatus.Waiting or ExecutionStatus.NeedsAnswer or ExecutionStatus.HandedOff => WorkflowNodeRunStatus.Waiting,
        ExecutionStatus.Succeeded => WorkflowNodeRunStatus.Done,
        ExecutionStatus.Failed => WorkflowNodeRunStatus.Failed,
        _ => WorkflowNodeRunStatus.Skipped,
    };

    /// <summary>The agent a stage ran (or runs) -- from the latest execution of the node that
    /// recorded one.</summary>
    private static WorkflowRunAgentRef? AgentOf(in AutomationRun run, string nodeId, in Func<StepKey, bool>? isLive)
    {
        // Skips executions of other nodes and those without agent state, returning the newest one
        // that has both.
        for (int i = run.Executions.Length - 1; i >= 0; i--)
        {
            var execution = run.Executions[i];
            if (!string.Equals(execution.NodeId, nodeId, StringComparison.Ordinal) || execution.Agent is not { } state)
            {
                continue;
            }

            var key = run.KeyOf(execution);
            // A supplied isLive callback overrides the stored status, so a record still marked
            // Running can be shown as not running when the callback says the key is not live.
            bool running = isLive is not null ? isLive(key) : execution.Status == ExecutionStatus.Running;
            // A blank profile, session id or worktree path becomes null; the profile is also
            // trimmed.
            string? profile = string.IsNullOrWhiteSpace(state.Profile) ? null : state.Profile.Trim();
            return new WorkflowRunAgentRef(
                run.Id,
                execution.Id,
                state.Harness,
                running,
                execution.Status == ExecutionStatus.HandedOff,
                string.IsNullOrWhiteSpace(state.SessionId) ? null : state.SessionId,
                string.IsNullOrWhiteSpace(state.WorktreePath) ? null : state.WorktreePath,
                profile);
        }
        return null;
    }

    /// <summary>Why a stage is waiting, from its own durable declaration; a question-stage is
    /// "waiting for you", an unclassified event is said as itself.</summary>
    private static WorkflowRunWaiting? WaitingOf(in AutomationRun run, in WorkflowGraph? graph, string nodeId)
    {
        // A stage whose latest execution is not live has no waiting reason, even if an older
        // execution was waiting.
        var execution = Latest(run, nodeId);
        if (execution is null || !RunStepContext.IsLive(execution))
        {
            return null;
        }
        var node = graph?.FindNode(nodeId);
        // Uses the raw node id as the name when there is no graph or the node is not in it.
        string name = node is not null ? RunStepContext.StageName(node) : nodeId;

        // A pending question raised by this exact execution takes precedence over every other
        // reason and dates the wait from when it was asked.
        var question = run.Questions.FirstOrDefault(q => q.IsPending && string.Equals(q.ExecId, execution.Id, StringComparison.Ordinal));
        if (question is not null)
        {
            return new WorkflowRunWaiting(WorkflowRunWaitKind.YourAnswer, name, null, question.AskedAt);
        }
        // A handed-off execution also waits on the user, labelled with the source "Terminal" and
        // timed from the execution start.
        if (execution.Status == ExecutionStatus.HandedOff)
        {
            return new WorkflowRunWaiting(WorkflowRunWaitKind.YourAnswer, name, "Terminal", execution.StartedAt);
        }
        // A live execution that is neither questioned, handed off nor Waiting, for example
        // Running, has no waiting reason.
        if (execution.Status != ExecutionStatus.Waiting)
        {
            return null;
        }
        // The first expectation registered for this execution classifies the wait and dates it.
        // Without one, the wait is a generic event timed from the execution start.
        var expectation = run.Expectations.FirstOrDefault(x => string.Equals(x.ExecId, execution.Id, StringComparison.Ordinal));
        if (expectation is not null)
        {
            var (kind, source) = KindOf(expectation.Event);
            return new WorkflowRunWaiting(kind, name, source, expectation.RegisteredAt);
        }
        return new WorkflowRunWaiting(WorkflowRunWaitKind.Event, name, null, execution.StartedAt);
    }

    private static (WorkflowRunWaitKind Kind, string? Source) KindOf(string eventId)
    {
        // Checks run in order and match prefixes unless written as equality. For example,
        // "pr.checks.failed" gives Ci, "pr.ready" gives Review, "pr.merged" gives Merge, and
        // "pr.opened" matches nothing and falls through to a generic Event with no source.
        if (eventId.StartsWith("jira.comment", StringComparison.Ordinal)) return (WorkflowRunWaitKind.ExternalReply, "Jira");
        if (eventId.StartsWith("telegram.", StringComparison.Ordinal)) return (WorkflowRunWaitKind.ExternalReply, "Telegram");
        if (eventId.StartsWith("jira.issue.statusChanged", StringComparison.Ordinal)) return (WorkflowRunWaitKind.Qa, "Jira");
        if (eventId.StartsWith("pr.checks", StringComparison.Ordinal)) return (WorkflowRunWaitKind.Ci, null);
        if (eventId.StartsWith("pr.review", StringComparison.Ordinal) || eventId.StartsWith("pr.comment", StringComparison.Ordinal) || eventId == "pr.ready") return (WorkflowRunWaitKind.Review, null);
        if (eventId == "pr.merged") return (WorkflowRunWaitKind.Merge, null);
        if (eventId.StartsWith("deploy.", StringComparison.Ordinal)) return (WorkflowRunWaitKind.Deploy, null);
        return (WorkflowRunWaitKind.Event, null);
    }

    /// <summary>The timeline, oldest first: declared steps, work performed as actions, events a
    /// wait received, questions and your answers, decisions.</summary>
    private static ImmutableArray<WorkflowRunStep> Steps(in AutomationRun run, in WorkflowGraph graph)
    {
        // For each execution, its recorded steps come first, then at most one synthesized action
        // step and one event step; questions and decisions are appended afterwards and everything
        // is sorted at the end.
        var result = new List<WorkflowRunStep>();
        foreach (var execution in run.Executions)
        {
            var node = graph.FindNode(execution.NodeId);
            foreach (var step in execution.Steps)
            {
                // Prefixing the execution id keeps step ids distinct across executions of the same
                // node. An unknown step kind renders as Work, and any AddedBy other than "agent"
                // counts as Zensavex.
                result.Add(new WorkflowRunStep(
                    execution.Id + "/" + step.Id,
                    execution.NodeId,
                    execution.Cycle,
                    step.AddedBy == "agent" ? WorkflowRunStepOrigin.Agent : WorkflowRunStepOrigin.Zensavex,
                    step.Kind switch
                    {
                        "check" => WorkflowRunStepKind.Check,
                        "note" => WorkflowRunStepKind.Note,
                        _ => WorkflowRunStepKind.Work,
                    },
                    step.Title,
                    StepStatus(step.Status),
                    step.Result,
                    step.Url,
                    step.At,
                    null));
            }
            // Action nodes get a summary step only once they have Succeeded or Failed; running or
            // skipped actions add nothing.
            if (node?.Type == WorkflowNodeType.Action && execution.Status is ExecutionStatus.Succeeded or ExecutionStatus.Failed)
            {
                result.Add(ActionStep(execution, node));
            }
            // A wait contributes an event step only when it succeeded and its output is a map to
            // read the event from.
            if (node?.Type == WorkflowNodeType.Wait && execution.Status == ExecutionStatus.Succeeded
                && execution.Output is RunMap output)
            {
                result.Add(EventStep(run, execution, node, output));
            }
        }

        foreach (var question in run.Questions)
        {
            if (question.Answer?.By == RunStepContext.Withdrawn.By)
            {
                continue;
            }
            // Uses the asking execution's cycle, or the run's current cycle when that execution
            // cannot be found.
            int cycle = run.FindExecution(question.ExecId)?.Cycle ?? run.Context.Cycle;
            // Only these three kinds are attributed to the agent; any other kind counts as
            // Zensavex.
            bool agentSays = question.Kind is "agent" or "implicit" or "permission";
            // A missing question id becomes an empty step id. Pending questions show Waiting,
            // answered ones Done with the rendered answer as their result.
            result.Add(new WorkflowRunStep(
                question.Id ?? "",
                question.NodeId,
                cycle,
                agentSays ? WorkflowRunStepOrigin.Agent : WorkflowRunStepOrigin.Zensavex,
                WorkflowRunStepKind.Question,
                FirstLine(question.Text),
                question.IsPending ? WorkflowNodeRunStatus.Waiting : WorkflowNodeRunStatus.Done,
                question.Answer is { } answer ? RunQuestionFactory.Render(answer.Option, answer.Text) : null,
                null,
                question.AskedAt,
                null));
        }

        // Decisions are always user-originated and Done, with their free text as the result.
        foreach (var decision in run.Decisions)
        {
            int cycle = run.FindExecution(decision.ExecId)?.Cycle ?? run.Context.Cycle;
            result.Add(new WorkflowRunStep(
                decision.Id ?? "",
                decision.NodeId,
                cycle,
                WorkflowRunStepOrigin.User,
                WorkflowRunStepKind.Decision,
                DecisionTitle(decision),
                WorkflowNodeRunStatus.Done,
                decision.FreeText,
                null,
                decision.At,
                null));
        }

        // Sorting by time then ordinal step id fixes the order of same-time entries; for example,
        // "e1/action" sorts before "e1/event".
        return result
            .OrderBy(s => s.At)
            .ThenBy(s => s.StepId, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    private static WorkflowRunStep ActionStep(NodeExecution execution, WorkflowNode node)
    {
        // A node counts as a pull-request action when its "uses" text starts with "pr." or
        // contains "MergeRequest".
        string uses = node.GetText("uses") ?? "";
        bool pr = uses.StartsWith("pr.", StringComparison.Ordinal) || uses.Contains("MergeRequest", StringComparison.Ordinal);
        // Takes a top-level "url" output first and falls back to the nested pullRequest url.
        string? url = execution.Output?["url"].AsText() ?? execution.Output?["pullRequest"]["url"].AsText();
        // A failed action shows its error text as the result instead of the url, and is timed at
        // its end or, failing that, its start.
        bool failed = execution.Status == ExecutionStatus.Failed;
        return new WorkflowRunStep(
            execution.Id + "/action",
            execution.NodeId,
            execution.Cycle,
            WorkflowRunStepOrigin.Zensavex,
            pr ? WorkflowRunStepKind.PullRequest : WorkflowRunStepKind.Work,
            RunStepContext.StageName(node),
            failed ? WorkflowNodeRunStatus.Failed : WorkflowNodeRunStatus.Done,
            failed ? execution.Error : url,
            url,
            execution.EndedAt ?? execution.StartedAt,
            null);
    }

    /// <summary>A succeeded wait is the event it received -- "Pull request changes requested";
    /// a wait after which the next cycle started says it sent the work back instead.</summary>
    private static WorkflowRunStep EventStep(AutomationRun run, NodeExecution execution, WorkflowNode node, RunMap output)
    {
        string eventId = output["event"].AsText() ?? "";
        DateTimeOffset at = execution.EndedAt ?? execution.StartedAt;
        // The wait counts as having sent work back when the next-numbered cycle started at or
        // after this wait ended. For example, a wait in cycle 2 whose end precedes cycle 3's start
        // becomes QaReturn.
        bool returned = run.Cycles.Any(c => c.Number == execution.Cycle + 1 && c.StartedAt >= at);

        // The return check wins over the event id, and "pr.checks" and "pr.review"/"pr.comment"
        // are tested before the generic "pr." prefix.
        var kind = returned ? WorkflowRunStepKind.QaReturn
            : eventId.StartsWith("pr.checks", StringComparison.Ordinal) ? WorkflowRunStepKind.Check
            : eventId.StartsWith("pr.review", StringComparison.Ordinal) || eventId.StartsWith("pr.comment", StringComparison.Ordinal) ? WorkflowRunStepKind.Review
            : eventId.StartsWith("pr.", StringComparison.Ordinal) ? WorkflowRunStepKind.PullRequest
            : WorkflowRunStepKind.Wait;

        // Takes the first text found among status, comment body, body and text, then shortens it
        // to its first line. An event id ending in ".failed" marks the step Failed.
        string? text = output["status"].AsText() ?? output["comment"]["body"].AsText() ?? output["body"].AsText() ?? output["text"].AsText();
        return new WorkflowRunStep(
            execution.Id + "/event",
            execution.NodeId,
            execution.Cycle,
            WorkflowRunStepOrigin.Zensavex,
            kind,
            string.IsNullOrWhiteSpace(eventId) ? RunStepContext.StageName(node) : RunStepContext.StageName(node) + ": " + eventId,
            eventId.EndsWith(".failed", StringComparison.Ordinal) ? WorkflowNodeRunStatus.Failed : WorkflowNodeRunStatus.Done,
            text is not null ? FirstLine(text) : null,
            output["url"].AsText(),
            at,
            null);
    }

    private static string DecisionTitle(RunDecision decision)
    {
        // Joins the non-null answer entries as "key: value" pairs rendered by TextOf. If every
        // value is null, the title is an empty string and does not fall back.
        if (decision.Answer is RunMap map && map.Entries.Count > 0)
        {
            return string.Join(", ", map.Entries.Where(e => !e.Value.IsNull)
                .Select(e => e.Key + ": " + RunTemplateRenderer.TextOf(e.Value)));
        }
        // With no answer map, or an empty one, the free text is used, then the node id.
        return decision.FreeText ?? decision.NodeId;
    }

    /// <summary>
    /// Any status string not listed, including an empty one, is shown as Pending.
    /// </summary>
    private static WorkflowNodeRunStatus StepStatus(string status) => status switch
    {
        "running" => WorkflowNodeRunStatus.Active,
        "done" => WorkflowNodeRunStatus.Done,
        "failed" => WorkflowNodeRunStatus.Failed,
        "skipped" => WorkflowNodeRunStatus.Skipped,
        _ => WorkflowNodeRunStatus.Pending,
    };

    /// <summary>
    /// Maps a stored question to its page form; of the answer, only its source is carried over.
    /// </summary>
    private static WorkflowRunQuestion Question(RunQuestion question) => new(
        question.Id,
        question.NodeId,
        question.Text,
        question.Recommendation,
        question.Options,
        question.AskedAt,
        question.Answer?.Source,
        question.Kind,
        question.AllowFreeText,
        question.ExecId);

    /// <summary>Known links only. The subject link is typed a ticket (the ticket link when there is
    /// one, else the subject itself) so it still gets its right icon.</summary>
    private static ImmutableArray<WorkflowRunLink> Links(in AutomationRun run)
    {
        var result = ImmutableArray.CreateBuilder<WorkflowRunLink>();
        // The ticket link is used only when it has a URL. Otherwise a subject with a URL is shown
        // as a ticket link without a status.
        if (run.Links.Ticket is { Url.Length: > 0 } ticket)
        {
            result.Add(new WorkflowRunLink(
                WorkflowRunLinkKind.Ticket,
                string.IsNullOrWhiteSpace(ticket.Title) ? ticket.Key : ticket.Key + " · " + ticket.Title,
                ticket.Url,
                ticket.Status));
        }
        else if (run.Subject is { Url.Length: > 0 } subject)
        {
            result.Add(new WorkflowRunLink(
                WorkflowRunLinkKind.Ticket,
                string.IsNullOrWhiteSpace(subject.Title) ? subject.Key : subject.Key + " · " + subject.Title,
                subject.Url,
                null));
        }

        foreach (var pr in run.Links.PullRequests)
        {
            // Labels read "repo#12", or just "#12" when the repository is empty.
            string label = string.IsNullOrEmpty(pr.Repository) ? "#" + pr.Id : pr.Repository + "#" + pr.Id;
            result.Add(new WorkflowRunLink(WorkflowRunLinkKind.PullRequest, label, pr.Url, pr.State));
        }

        // The Telegram topic appears only with a non-empty URL, with state "closed" when the topic
        // is closed.
        if (run.Links.Telegram is { TopicUrl.Length: > 0 } telegram)
        {
            result.Add(new WorkflowRunLink(
                WorkflowRunLinkKind.TelegramTopic, "Telegram", telegram.TopicUrl,
                telegram.Closed ? "closed" : null));
        }

        return result.ToImmutable();
    }

    private static string FirstLine(string text)
    {
        // Trims, keeps the text before the first newline, and trims again, which also drops a
        // trailing carriage return.
        string line = text.Trim().Split('\n')[0].Trim();
        // A line longer than 140 characters is cut to 139 plus an ellipsis, so the result never
        // exceeds 140 characters.
        return line.Length > 140 ? line[..139] + "…" : line;
    }
}
