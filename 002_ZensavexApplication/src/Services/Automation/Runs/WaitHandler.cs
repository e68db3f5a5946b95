using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Holds a run until an event arrives, optionally reminding while it waits and giving up (or going on) after a deadline.
/// </summary>
internal sealed class WaitHandler : IRunNodeHandler
{
    /// <summary>The singleton handler.</summary>
    public static WaitHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var execution = visit.Execution;
        var name = RunStepContext.StageName(node);

        // A sequence of mappings, each naming an event and optionally its filter and connection, is an event list, not a scalar.
        List<(string Event, string? Connection, YamlNode? Filter)> specs = [];
        if (node.Get("event") is YamlSequence sequence)
        {
            foreach (var item in sequence.Items)
            {
                // List items that are not mappings, or whose event is absent or blank, are skipped
                // silently rather than failing the node.
                if (item.Value is YamlMapping member && member.Get("event") is YamlScalar name2 && !name2.IsAbsent
                    && string.IsNullOrWhiteSpace(name2.Value) is false)
                {
                    // A member's own non-empty connection wins; otherwise the node-level
                    // connection applies to that event.
                    specs.Add((name2.Value.Trim(), ((member.Get("connection") as YamlScalar)?.Value is { Length: > 0 } c ? c : node.GetText("connection")), member.Get("with")));
                }
            }
        }
        else if (node.Get("event") is YamlScalar scalar && scalar.IsAbsent is false && string.IsNullOrWhiteSpace(scalar.Value) is false)
        {
            specs.Add((scalar.Value.Trim(), node.GetText("connection"), node.Get("with")));
        }

        // Both an absent event and a list whose every item was skipped end here, so a wait never
        // suspends with nothing to match.
        if (specs.Count is 0)
        {
            return new NodeOutcome.Fail("wait.noEvent", "“" + name + "” names no event to wait for.");
        }

        // A templated correlateBy binds at entry; without one the run's own subject is the correlation.
        var correlation = context.Run.Subject?.Key;
        if (node.GetText("correlateBy") is { Length: > 0 } key && string.IsNullOrWhiteSpace(key) is false)
        {
            var rendered = RunTemplateRenderer.Render(key, WorkflowTextKind.Expression, context.Scope());
            if (rendered.IsValid is false)
            {
                return new NodeOutcome.Fail("expression.invalid", "The correlation of “" + name + "” does not parse: " + rendered.Error);
            }

            var text = RunTemplateRenderer.TextOf(rendered.Value);
            // A correlateBy that renders to empty text keeps the subject key rather than clearing
            // the correlation.
            correlation = text is { Length: > 0 } ? text : correlation;
        }

        // The node declares its own reminding and its own deadline; without them the wait is unbounded.
        var (remind, after, _) = IfNo(node, "ifNoEvent");

        // One expectation per awaited event.
        var expectations = System.Collections.Immutable.ImmutableArray.CreateBuilder<RunExpectation>(specs.Count);
        foreach (var (eventId, connection, filterNode) in specs)
        {
            RunValue filter = RunValue.EmptyMap;
            if (filterNode is YamlMapping mapping)
            {
                var rendered = RunTemplateRenderer.RenderTemplateMap(mapping, context.Scope());
                if (rendered.IsValid is false)
                {
                    return new NodeOutcome.Fail("expression.invalid", "A filter of “" + name + "” does not parse: " + rendered.Error);
                }

                filter = rendered.Value;
            }

            expectations.Add(new RunExpectation(
                context.NextId("x"),
                ExecId: execution.Id,
                NodeId: node.Id,
                Event: eventId,
                Connection: connection,
                Correlation: correlation,
                With: filter,
                Match: node.GetText("match"),
                Baseline: context.Run.Context.Handoff,
                Generation: context.Run.Context.HandoffGeneration,
                RegisteredAt: context.Now,
                Deadline: after is null ? null : context.Now + after.Value,
                RemindAt: remind is null ? null : context.Now + remind.Value));
        }

        // The expectations are recorded on the run before the probes are queued, so a probe
        // answering at once finds its expectation.
        context.Run = context.Run with { Expectations = context.Run.Expectations.AddRange(expectations) };

        // A probe is requested now, not left to the next cadence tick: the event may already have happened.
        foreach (var expectation in expectations)
        {
            context.Commands.Add(new RunCommand.ProbeExpectation(expectation.Id));
        }

        // Reminders are counted from 1; each later reminder carries the next count.
        ArmIfNo(context, execution, node, remind, after, 1);

        return new NodeOutcome.Suspend(ExecutionStatus.Waiting);
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        var execution = visit.Execution;
        var node = visit.Node;
        // Late timers or events for an execution that has already continued, failed or timed out
        // are ignored, not re-applied.
        if (execution.Status is not ExecutionStatus.Waiting)
        {
            return NodeOutcome.Ignore;
        }

        switch (signal.Input)
        {
            case RunInput.EventReceived arrived when signal.Expectation is { } expectation:
                // A non-matching event leaves every expectation armed, so the wait keeps
                // listening.
                if (Matches(context, expectation, arrived.Event) is false)
                {
                    return NodeOutcome.Ignore;
                }

                // Every other expectation of the same execution goes with it: one satisfying event is enough.
                context.DropExpectations(execution.Id);
                return new NodeOutcome.Continue("next", OutputOf(arrived.Event));

            case RunInput.TimerDue when signal.Timer is { Kind: "remind" } timer:
                // A timer without a count is read as the first reminder.
                var count = (int)((timer.Data?["count"] as RunNumber)?.AsInteger() ?? 1);
                context.Commands.Add(new RunCommand.Notify(
                    context.Texts.WaitReminder(RunStepContext.StageName(node)),
                    string.Create(System.Globalization.CultureInfo.InvariantCulture, $"remind:{execution.Id}:{count}")));
                var (remind, _, _) = IfNo(node, "ifNoEvent");
                // Only the reminder is re-armed here; passing null keeps each reminder from arming
                // another deadline timer.
                ArmIfNo(context, execution, node, remind, null, count + 1);
                return NodeOutcome.Ignore;

            case RunInput.TimerDue when signal.Timer is { Kind: "deadline" }:
                // Expectations are dropped whichever branch follows, so an event arriving after
                // the deadline cannot resume the node.
                context.DropExpectations(execution.Id);
                var (_, _, then) = IfNo(node, "ifNoEvent");
                // Only the exact, case-sensitive "continue" goes on; an absent or any other value
                // fails the run.
                if (string.Equals(then, "continue", StringComparison.Ordinal))
                {
                    // The event did not arrive; the run goes on with no event and timedOut true, never with a made-up event payload.
                    return new NodeOutcome.Continue("next", RunValue.Map(
                        ("event", RunValue.Null),
                        ("timedOut", RunValue.True)));
                }

                return new NodeOutcome.Fail("wait.timeout", "“" + RunStepContext.StageName(node) + "” waited past its limit with no event.");

            case RunInput.Reconcile:
                // A wait arms one expectation per awaited event, so a reconciliation re-asks all of this execution's still-open expectations.
                foreach (var open in context.Run.Expectations.Where(x => string.Equals(x.ExecId, execution.Id, StringComparison.Ordinal)))
                {
                    context.Commands.Add(new RunCommand.ProbeExpectation(open.Id));
                }

                return NodeOutcome.Ignore;

            default:
                return NodeOutcome.Ignore;
        }
    }

    // ----------------------------------------------------------------------------- matching

    /// <summary>Whether an arrived event satisfies an expectation: same event, same correlation, the filter, the advancement, and the match predicate.</summary>
    public static bool Matches(RunStepContext context, RunExpectation expectation, AutomationEvent e)
    {
        // Event ids compare case-sensitively, unlike the correlation and the filter.
        if (string.Equals(expectation.Event, e.Id, StringComparison.Ordinal) is false)
        {
            return false;
        }

        // An empty or absent key on either side does not constrain. Otherwise the event's key must name the correlation,
        // or the correlation must name the run and the key be one of the run's own correlation keys.
        if (expectation.Correlation is { Length: > 0 } correlation && e.CorrelationKey is { Length: > 0 } key
            && (Names(key, correlation) is false
                && (NamesRun(context.Run, correlation) is false || context.Run.CorrelationKeys.Contains(key, StringComparer.OrdinalIgnoreCase) is false)))
        {
            // For example, a key "jira:ABC-1" names the correlation "ABC-1" through its ":" suffix
            // and passes here.
            return false;
        }

        // Only a changelog newer than the baseline counts; one at the mark was already seen.
        var payload = e.Payload;
        // When either changelog id is absent or not numeric, this check does not apply.
        if (expectation.Baseline?.ChangelogId is { } mark
            && Number(payload["changelogId"]) is { } seen && Number(RunValue.Of(mark)) is { } since
            && seen <= since)
        {
            return false;
        }

        // A comment does not move the revision, so a comment's own moment is compared to the moment the wait armed.
        if (string.Equals(e.Id, "jira.comment.created", StringComparison.Ordinal) && e.OccurredAt <= JiraEvents.CommentsSince(expectation))
        {
            return false;
        }

        if (PassesFilter(payload, expectation.With) is false)
        {
            return false;
        }

        // The match predicate is evaluated with the payload in scope; one that does not evaluate true leaves the wait open rather than failing it.
        if (expectation.Match is { Length: > 0 } predicate && string.IsNullOrWhiteSpace(predicate) is false)
        {
            var rendered = RunTemplateRenderer.Render(predicate, WorkflowTextKind.Expression, context.Scope(payload));
            if (rendered.IsValid is false)
            {
                // An unparsable match is noted and treated as no match, so a bad predicate leaves
                // the wait open rather than failing it.
                context.Note("ignored", "The match of " + expectation.NodeId + " does not parse: " + rendered.Error, execId: expectation.ExecId, nodeId: expectation.NodeId);
                return false;
            }

            return RunExpressionEvaluator.IsTruthy(rendered.Value);
        }

        return true;
    }

    /// <summary>The event as the node hands it on: the payload with the event name within it, or the event name and the payload side by side when the payload is not a map.</summary>
    public static RunValue OutputOf(AutomationEvent e) =>
        e.Payload is RunMap payload
            ? payload.With("event", RunValue.Of(e.Id))
            : RunValue.Map(("event", RunValue.Of(e.Id)), ("payload", e.Payload));

    /// <summary>The 'ifNoEvent' policy a node declares: its reminder interval, its deadline and what to do then.</summary>
    public static (TimeSpan? Remind, TimeSpan? After, string? Then) IfNo(WorkflowNode node, string key)
    {
        static TimeSpan? Read(YamlMapping record, string field) =>
            record.Get(field) is YamlScalar scalar && scalar.IsAbsent is false && RunDurations.TryParse(scalar.Value, out var span) && span is { } value && value > TimeSpan.Zero ? value : null;

        return node.Get(key) is not YamlMapping policy
            ? (null, null, null)
            : (Read(policy, "remindEvery"), Read(policy, "after"), (policy.Get("then") as YamlScalar)?.Value);
    }

    /// <summary>Arms the reminding and/or the deadline timers of a wait, the reminder carrying its count.</summary>
    public static void ArmIfNo(RunStepContext context, NodeExecution execution, WorkflowNode node, TimeSpan? remind, TimeSpan? deadline, int count)
    {
        if (remind is { } every)
        {
            context.ArmTimer("remind", context.Now + every, execution.Id, node.Id, RunValue.Map(("count", RunValue.Of((long)count))));
        }

        if (deadline is { } limit)
        {
            context.ArmTimer("deadline", context.Now + limit, execution.Id, node.Id);
        }
    }

    /// <summary>An event's filter: every named part compared by equality, a 'statuses' / 'orStatuses' list read as the status the event is “in”.</summary>
    public static bool PassesFilter(RunValue payload, RunValue filter)
    {
        ArgumentNullException.ThrowIfNull(payload);

        if (filter is not RunMap map)
        {
            return true;
        }

        List<RunValue> statuses = [];
        foreach (var (part, wanted) in map.Entries)
        {
            switch (part)
            {
                case "statuses" or "orStatuses":
                    if (wanted is RunList list)
                    {
                        statuses.AddRange(list.Items);
                    }
                    else if (RunTemplateRenderer.TextOf(wanted).Length > 0)
                    {
                        statuses.Add(wanted);
                    }

                    break;

                default:
                    var actual = payload[part];
                    // A part the payload carries as an explicit null does not filter; a part the
                    // payload lacks is still compared.
                    if (actual is not null && actual.IsNull)
                    {
                        break;
                    }

                    // A null or empty comparand names nothing to match, so that part does not filter.
                    if (wanted.IsNull is false && wanted is not RunText { Value.Length: 0 } && OneOf(payload[part], wanted) is false)
                    {
                        return false;
                    }

                    break;
            }
        }

        // Listed statuses are alternatives: one matching status, id or alias is enough, and no
        // statuses means no status constraint.
        return statuses.Count is 0 || statuses.Any(s => StatusIs(payload, s));
    }

    /// <summary>The event ids a node listens for, none for a node that names no event.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> EventIdsOf(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (node.Get("event") is YamlSequence sequence)
        {
            return sequence.Items
                .Select(i => (i.Value as YamlMapping)?.Get("event") as YamlScalar)
                .Where(s => s is not null && s.IsAbsent is false && string.IsNullOrWhiteSpace(s.Value) is false)
                .Select(s => s!.Value.Trim())
                .ToArray();
        }

        return node.Get("event") is YamlScalar scalar && scalar.IsAbsent is false && string.IsNullOrWhiteSpace(scalar.Value) is false
            ? [scalar.Value.Trim()]
            : [];
    }

    /// <summary>
    /// Case-insensitive; the suffix form lets a prefixed key such as "conn:KEY-1" name a bare
    /// "KEY-1".
    /// </summary>
    private static bool Names(string key, string correlation) =>
        string.Equals(key, correlation, StringComparison.OrdinalIgnoreCase)
        || key.EndsWith(":" + correlation, StringComparison.OrdinalIgnoreCase);

    private static bool NamesRun(AutomationRun run, string correlation) =>
        run.Subject is { } subject && string.Equals(subject.Key, correlation, StringComparison.OrdinalIgnoreCase)
        || run.CorrelationKeys.Any(k => Names(k, correlation));

    private static bool StatusIs(RunValue payload, RunValue wanted) =>
        SameText(payload["status"], wanted) || SameText(payload["statusId"], wanted) || payload["statusAliases"].AsList().Any(a => SameText(a, wanted));

    /// <summary>Whether a value is the wanted one, or one of a wanted list.</summary>
    private static bool OneOf(RunValue actual, RunValue wanted) =>
        wanted is RunList list ? list.Items.Any(item => SameText(actual, item)) : SameText(actual, wanted);

    /// <summary>Equality of two values, or case-insensitive equality of two texts or numbers read as text.</summary>
    private static bool SameText(RunValue actual, RunValue wanted) =>
        RunExpressionEvaluator.AreEqual(actual, wanted)
        || actual is RunText or RunNumber && wanted is RunText or RunNumber
        && string.Equals(RunTemplateRenderer.TextOf(actual), RunTemplateRenderer.TextOf(wanted), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Text is parsed with the invariant culture, so "12.5" reads the same on any machine's locale;
    /// unparsable text gives null.
    /// </summary>
    private static double? Number(RunValue value) => value switch
    {
        RunNumber number => number.Value,
        RunText { Value: var text } when double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var whole) => whole,
        _ => null,
    };
}
