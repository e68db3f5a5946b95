using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Routes events into workflow runs. An event continues the run it
/// names, else reopens the run that last handled it, else starts a run
/// at every trigger it matches (one per workflow) — and a delivery
/// already handled changes nothing.
/// </summary>
public sealed partial class AutomationEventRouter : IAutomationIngress
{
    private sealed record StartOutcome(
        string? RunId,
        bool Accepted,
        string? Refusal);

    /// <summary>
    /// The event name a manual start gives its event; a workflow's
    /// trigger on it is the one a manual start begins at.
    /// </summary>
    public const string ManualEvent = "zensavex.manual";

    private readonly RunActorRegistry _runs;
    private readonly RunIndex _index;
    private readonly IRunStore _store;
    private readonly CursorStore _cursors;
    private readonly AutomationTriggerCatalog _triggers;
    private readonly IAutomationSettings _settings;
    private readonly RulesGate _rules;
    private readonly IIssueTrackerService? _tracker;
    private readonly ILogger _logger;
    private readonly ScheduleReportWindows _reportWindows;

    /// <summary>
    /// Which push and access settings a webhook trigger's test runs
    /// carry. Null where the host keeps none.
    /// </summary>
    public IExternalRunPins? Pins { get; init; }

    private readonly SemaphoreSlim _gate = new(1, 1);

    public AutomationEventRouter(
        RunActorRegistry runs,
        RunIndex index,
        IRunStore store,
        CursorStore cursors,
        AutomationTriggerCatalog triggers,
        IAutomationSettings settings,
        RulesGate rules,
        IIssueTrackerService? tracker = null,
        ILogger<AutomationEventRouter>? logger = null)
    {
        _runs = runs ?? throw new ArgumentNullException(nameof(runs));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _cursors = cursors ?? throw new ArgumentNullException(nameof(cursors));
        _triggers = triggers ?? throw new ArgumentNullException(nameof(triggers));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _tracker = tracker;
        _reportWindows = new ScheduleReportWindows(store, index, cursors);
        _logger = logger ?? NullLogger<AutomationEventRouter>.Instance;
    }

    private DateTimeOffset Now => _runs.Time.GetUtcNow();

    public async Task<IngressResult> PublishAsync(AutomationEvent automationEvent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(automationEvent);

        // `zensavex.webhook` is the Zensavex server's word alone — a request
        // that names it, by hitting a public delivery path or by
        // crafting a `zensavex.event`, does not get in.
        if (ExternalTriggers.IsReserved(automationEvent.Id))
        {
            _logger.LogWarning(
                "An event published as {Event} from {Source} was refused: the event is reserved for Zensavex server deliveries",
                "zensavex.webhook",
                automationEvent.Source);
            return new IngressResult(Accepted: false, Duplicate: false, RunId: null);
        }

        // One gate serialises every route, start and receipt: the delivered check, routing and the
        // mark must happen as one step, or two deliveries of one key could both pass the check and
        // both start runs.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A duplicate reports Accepted false with Duplicate true and no run id, so a caller
            // can tell a repeat from an event nothing took.
            if (_cursors.WasDelivered(automationEvent.DedupeKey))
                return new IngressResult(Accepted: false, Duplicate: true, RunId: null);

            var result = await RouteAsync(automationEvent, ct).ConfigureAwait(false);

            // Only an accepted event leaves its mark. One that wasn't
            // accepted matched nothing — a webhook nothing listens for,
            // or a refused spawn — and marking it would dedupe its next
            // delivery to a no-op: a wait might hear the event once
            // something listens.
            if (result.Accepted)
                _cursors.MarkDelivered(automationEvent.DedupeKey);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Starts a run of <paramref name="workflowId"/> on demand — the
    /// CLI's "run this workflow". The trigger is the workflow's
    /// `zensavex.manual` one, else its first; the payload is
    /// <paramref name="input"/> as the node reads `trigger`. A workflow
    /// with a webhook trigger is not started by hand.
    /// </summary>
    public async Task<StartResult> StartAsync(string workflowId, RunValue input, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);

        LibraryWorkflow? workflow = await _triggers.ReadAsync(workflowId, ct).ConfigureAwait(false);
        if (workflow is null)
        {
            return new StartResult(
                RunId: null,
                Refusal: $"“{workflowId}” is not a workflow Zensavex can run: it is missing from the library, does not open, or has errors.");
        }

        if (ExternalTriggers.HasWebhookTrigger(workflow))
            return new StartResult(RunId: null, Refusal: ExternalTriggers.ManualStartRefusal(workflowId));

        var triggers = workflow.Triggers.ToList();
        // A trigger on zensavex.manual is preferred; otherwise the first trigger in the workflow's
        // order is used.
        var trigger = triggers.FirstOrDefault(t => string.Equals(t.Event, ManualEvent, StringComparison.Ordinal))
            ?? triggers.FirstOrDefault();
        if (trigger is null)
            return new StartResult(RunId: null, Refusal: $"“{workflowId}” has no trigger to start at.");

        var started = new AutomationEvent(
            ManualEvent,
            Connection: null,
            DedupeKey: "manual:" + Guid.NewGuid().ToString("N"),
            CorrelationKey: null,
            OccurredAt: Now,
            Payload: input ?? RunValue.EmptyMap,
            Source: "manual");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var outcome = await StartRunAsync(trigger, started, askFirst: false, ct).ConfigureAwait(false);
            return new StartResult(
                RunId: outcome.RunId,
                Refusal: outcome.RunId is not null ? null : outcome.Refusal ?? "The run could not be started.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Starts (or finds) the run of <paramref name="workflowId"/> for
    /// one Jira ticket — the CLI's "take this ticket". The run's
    /// correlation key is the ticket's: a run that already handled the
    /// ticket is found instead of starting a second. Without a workflow
    /// id, the ticket is started at the only workflow whose trigger
    /// takes assigned tickets on the connection.
    /// </summary>
    public async Task<StartResult> StartOrFindForIssueAsync(
        string connection,
        string issueKey,
        string? workflowId,
        CancellationToken ct)
    {
        if (!RunKeys.IsIssueKey(issueKey))
            return new StartResult(RunId: null, Refusal: $"“{issueKey}” is not an issue key (like ABC-42).");
        // Trimmed and upper-cased before use, so "abc-42 " and "ABC-42" resolve to one correlation
        // key.
        var key = issueKey.Trim().ToUpperInvariant();
        // A blank connection becomes null, and SameConnection treats null as matching any
        // connection.
        connection = string.IsNullOrWhiteSpace(connection) ? null : connection.Trim();

        // Answer from under the gate: a run of the ticket might be
        // mid-persist on the other side of it, and claiming a second
        // one would strand it unreadable.
        if (await FindTicketRunAsync(connection, key, ct).ConfigureAwait(false) is { } existing)
            return new StartResult(RunId: existing, Refusal: null);

        // Which workflow takes the ticket. Named: its first Jira
        // trigger, else its first trigger. Otherwise: the
        // jira.issue.assigned triggers on this connection — exactly one,
        // no more, or the ticket is ambiguous and the caller names the
        // workflow.
        WorkflowTrigger trigger;
        if (workflowId is not null)
        {
            LibraryWorkflow? named = await _triggers.ReadAsync(workflowId, ct).ConfigureAwait(false);
            if (named is null)
                return new StartResult(
                    RunId: null,
                    Refusal: $"“{workflowId}” is not a workflow Zensavex can run: it is missing from the library, does not open, or has errors.");

            if (ExternalTriggers.HasWebhookTrigger(named))
                return new StartResult(RunId: null, Refusal: ExternalTriggers.ManualStartRefusal(workflowId));

            var named_triggers = named.Triggers.ToList();
            trigger = named_triggers.FirstOrDefault(t => JiraEvents.IsJira(t.Event))
                ?? named_triggers.FirstOrDefault();
            if (trigger is null)
                return new StartResult(RunId: null, Refusal: $"“{workflowId}” has no trigger to start at.");
        }
        else
        {
            // Grouped by workflow id so a workflow with several matching triggers counts once;
            // otherwise one workflow alone could look ambiguous.
            var options = (await _triggers.ListAsync(ct).ConfigureAwait(false))
                .Where(t => string.Equals(t.Event, "jira.issue.assigned", StringComparison.Ordinal)
                         && SameConnection(t.Connection, connection)
                         && !ExternalTriggers.HasWebhookTrigger(t.Workflow))
                .GroupBy(t => t.Workflow.Id, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
            if (options.Count == 0)
                return new StartResult(
                    RunId: null,
                    Refusal: "No workflow starts on an assigned Jira ticket. Name the workflow to run.");

            if (options.Count > 1)
                return new StartResult(
                    RunId: null,
                    Refusal: $"Several workflows take Jira tickets ({string.Join(", ", options.Select(t => t.Workflow.Id))}). Name the one to run.");

            trigger = options[0];
        }

        if (_tracker is null)
            return new StartResult(RunId: null, Refusal: "No issue tracker is available in this host.");

        // The caller's connection wins; without one, the trigger's own connection is used for the
        // read and the event.
        var connectionName = connection ?? trigger.Connection;
        IssueDetail ticket;
        try
        {
            // The tracker read happens outside the gate, so a slow tracker call never holds up
            // other events.
            ticket = await _tracker.GetIssueAsync(connectionName, key, IssueReadOptions.FieldsOnly, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new StartResult(RunId: null, Refusal: $"{key} could not be read: {ex.Message}");
        }

        // Built through the same translation the webhook and the poller
        // use: the correlation key is one spelling across the automation
        // system, not three that must agree by luck.
        var assigned = JiraEvents.AssignedEvent(connectionName, ticket, "manual", "manual:" + Guid.NewGuid().ToString("N"))
            with { OccurredAt = Now };

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Looked up a second time under the gate: a run of the ticket may have started while
            // the tracker was being read outside it, and starting another would give the ticket
            // two runs.
            var found = FindActive(connection, RunKeys.Jira(connection, key))?.RunId
                ?? await FindArchivedAsync(connection, RunKeys.Jira(connection, key), ct).ConfigureAwait(false);
            if (found is not null)
                return new StartResult(RunId: found, Refusal: null);

            var outcome = await StartRunAsync(trigger, assigned, false, ct).ConfigureAwait(false);
            return new StartResult(
                RunId: outcome.RunId,
                Refusal: outcome.RunId is not null ? null : outcome.Refusal ?? "The run could not be started.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> FindTicketRunAsync(string? connection, string key, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return FindActive(connection, RunKeys.Jira(connection, key))?.RunId
                ?? await FindArchivedAsync(connection, RunKeys.Jira(connection, key), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Publishes events the CLI spooled while no host was running, in
    /// the order they were spooled. Called at startup: an event whose
    /// spool file survived a kill was durably queued, and no one is
    /// waiting on its acknowledgement. A file that is not an event is
    /// dropped; a delivery cannot become one.
    /// </summary>
    public async Task<int> DrainInboxAsync(CancellationToken ct)
    {
        var count = 0;
        foreach (var spooled in _store.ReadInbox())
        {
            ct.ThrowIfCancellationRequested();

            AutomationEvent automationEvent;
            try
            {
                // A spooled file is the `zensavex.event` envelope the CLI
                // wrote — the same shape every other caller sends.
                automationEvent = AutomationEvents.FromIpc(spooled.Event, spooled.SpooledAt, "cli");
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException)
            {
                // Dropped rather than kept: a file that fails to parse now will fail the same way
                // at every later startup.
                _logger.LogWarning(ex, "A spooled {Type} event is not one; it is dropped", spooled.Event.Type);
                _store.RemoveSpooled(spooled);
                continue;
            }

            // The result is not checked: a spooled event that routes nowhere is still removed, and
            // a cancellation thrown here leaves the file in place for the next drain.
            await PublishAsync(automationEvent, ct).ConfigureAwait(false);
            // Removed only after publishing, so a crash between the two republishes the event, and
            // the dedupe key then turns that second delivery into a no-op.
            _store.RemoveSpooled(spooled);
            count++;
        }

        return count;
    }

    private async Task<IngressResult> RouteAsync(AutomationEvent e, CancellationToken ct)
    {
        var key = e.CorrelationKey;

        // Continue: a live run that named this exact key. A run that's
        // already done takes the event onward below, as a reopen.
        if (key is { Length: > 0 })
        {
            var live = FindActive(e.Connection, key);
            // A null from DeliverAsync means the actor refused the input; the event then falls
            // through to reopen and, failing that, to fresh starts.
            if (live is not null && await DeliverAsync(live, e, ct).ConfigureAwait(false) is { } delivered)
                return delivered;

            // Reopen: the finished run that last handled this ticket —
            // archived runs stay findable by that same key. Two
            // workflows' finished runs of one ticket answer as
            // ambiguity, not one picked by name order.
            if (await FindArchivedAsync(e.Connection, key, ct).ConfigureAwait(false) is { } runId)
                return await ReopenAsync(runId, e, ct).ConfigureAwait(false);
        }

        return await StartFromTriggersAsync(e, ct).ConfigureAwait(false);
    }

    private async Task<IngressResult?> DeliverAsync(
        RunActor actor,
        AutomationEvent e,
        CancellationToken ct)
    {
        var run = actor.Run;

        // A finished run still held by the registry is reopened in place instead of through the
        // store.
        if (run.IsFinished)
        {
            var graph = await _runs.ReadGraphAsync(run.Id, ct).ConfigureAwait(false);
            if (graph is not null
                && ReopenNode(run, graph, e, _rules.Read(run)?.Rules) is { } nodeId)
            {
                return actor.Post(new RunInput.Reopen(Now, nodeId, e))
                    ? new IngressResult(Accepted: true, Duplicate: false, RunId: run.Id)
                    : null;
            }

            // A finished run that has no reopen node swallows the event: Accepted is false, and no
            // new run starts from the triggers.
            return new IngressResult(Accepted: false, Duplicate: false, RunId: run.Id);
        }

        return actor.Post(new RunInput.EventReceived(Now, e))
            ? new IngressResult(Accepted: true, Duplicate: false, RunId: run.Id)
            : null;
    }

    private async Task<IngressResult> ReopenAsync(string runId, AutomationEvent e, CancellationToken ct)
    {
        var run = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
        var graph = run is null ? null : await _runs.ReadGraphAsync(runId, ct).ConfigureAwait(false);
        if (run is null
            || graph is null
            || ReopenNode(run, graph, e, _rules.Read(run)?.Rules) is not { } node)
        {
            return new IngressResult(Accepted: false, Duplicate: false, RunId: runId);
        }

        // Reactivated only after ReopenNode agrees, so a run that would not reopen is never loaded
        // back into memory.
        var actor = await _runs.ReactivateAsync(runId, ct).ConfigureAwait(false);
        if (actor is null)
        {
            _logger.LogWarning("Run {RunId} could not be reopened by {Event}", runId, e.Id);
            return new IngressResult(Accepted: false, Duplicate: false, RunId: runId);
        }

        _logger.LogInformation("Run {RunId} reopened at {NodeId} by {Event}", runId, node, e.Id);
        return actor.Post(new RunInput.Reopen(Now, node, e))
            ? new IngressResult(Accepted: true, Duplicate: false, RunId: runId)
            : new IngressResult(Accepted: false, Duplicate: false, RunId: runId);
    }

    /// <summary>
    /// The node a finished run continues at when Jira returns its work.
    /// The cue is a Jira status change whose new status the project's
    /// rules declare a return from review; the node is the last wait the
    /// run executed that listens for it, else the first such wait in the
    /// graph. A delivery the run has already seen, or a change no newer
    /// than the last it saw, reopens nothing.
    /// </summary>
    internal static string? ReopenNode(
        AutomationRun run,
        WorkflowGraph graph,
        AutomationEvent e,
        ProjectRuleBody? rules)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(e);

        // Only a Completed run reopens, and only on a Jira status change; a run in any other
        // finished status stays put.
        if (run.Status != RunStatus.Completed
            || !string.Equals(e.Id, "jira.issue.statusChanged", StringComparison.Ordinal))
        {
            return null;
        }

        // The project's own words for "back from review": never a
        // hard-coded name. Unset, no completed run reopens — a run
        // finished on Done stays finished.
        var returned = rules?.Statuses?.Returned ?? ImmutableArray<string>.Empty;
        if (returned.IsEmpty)
            return null;

        var payload = e.Payload;
        // An exact dedupe key the run already holds is a redelivery.
        if (run.SeenEvents.Contains(e.DedupeKey, StringComparer.Ordinal))
            return null;

        // A change no newer than the latest the run has seen is a
        // redelivery, not a return.
        if (JiraEvents.HistoryNumber(RunTemplateRenderer.TextOf(payload["changelogId"])) is { } changeId
            && LatestSeenChange(run) is { } seenId
            && changeId <= seenId)
        {
            return null;
        }

        // Every spelling of the new status counts: the id, the name, the plain status and any
        // aliases, matched against the Returned list ignoring case.
        var to = new[] { payload["status"], payload["statusId"], payload["statusName"] }
            .Concat(payload["statusAliases"].AsList())
            .Select(RunTemplateRenderer.TextOf)
            .Where(t => t.Length > 0);
        if (!to.Any(s => returned.Contains(s, StringComparer.OrdinalIgnoreCase)))
            return null;

        // Where the run's own execution history stopped is the most
        // direct recipient; failing that, the first wait in the graph
        // that listens for the event.
        for (var i = run.Executions.Length - 1; i >= 0; i--)
        {
            var node = graph.FindNode(run.Executions[i].NodeId);
            if (node is not null && IsAwaitNode(node))
                return node.Id;
        }

        return graph.Nodes.FirstOrDefault(IsAwaitNode)?.Id;

        bool IsAwaitNode(WorkflowNode node)
            => node is not null
                && node.Type == WorkflowNodeType.Wait
                && WaitHandler.EventIdsOf(node).Contains(e.Id, StringComparer.Ordinal);
    }

    private static long? LatestSeenChange(AutomationRun run)
    {
        // The handoff's changelog id seeds the maximum, so a run with no seen changelog keys can
        // still turn away older changes.
        long? latest = JiraEvents.HistoryNumber(run.Context.Handoff?.ChangelogId);
        foreach (var key in run.SeenEvents)
        {
            // Seen keys carry a changelog number after the last ":changelog:"; keys without that
            // marker are ignored.
            const string marker = ":changelog:";
            var i = key.LastIndexOf(marker, StringComparison.Ordinal);
            if (i >= 0 && JiraEvents.HistoryNumber(key[(i + marker.Length)..]) is { } n && (latest is null || n > latest))
                latest = n;
        }

        return latest;
    }

    private async Task<IngressResult> StartFromTriggersAsync(AutomationEvent e, CancellationToken ct)
    {
        var triggers = await _triggers.ListAsync(ct).ConfigureAwait(false);
        // At most one run per workflow: several triggers of one workflow that match one event
        // start a single run, at the first trigger in catalog order.
        var matched = triggers
            .Where(t => Accepts(t, e))
            .GroupBy(t => t.Workflow.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        string? first = null;
        foreach (var trigger in matched)
        {
            // askFirst is true for event-started runs, while manual and ticket starts pass false.
            var outcome = await StartRunAsync(trigger, e, askFirst: true, ct).ConfigureAwait(false);
            if (outcome.Accepted)
            {
                // The result names the first run started; any later runs are started and logged,
                // not returned.
                first ??= outcome.RunId;
                continue;
            }

            if (outcome.Refusal is { } reason)
            {
                _logger.LogInformation(
                    "Workflow {WorkflowId} did not start on {Event}: {Refusal}",
                    trigger.Workflow.Id,
                    e.Id,
                    reason);
            }
        }

        // Recognised is not acceptance: a run that refused to start —
        // the spawn guards, an unreadable workflow, a refused save —
        // says no, exactly as a webhook nothing listens for does. A
        // poller's mark depends on the difference: an event marked as
        // handled while its startup failed is never announced again, so
        // the run it was meant to reach waits for an event that no
        // longer comes.
        return new IngressResult(Accepted: first is not null, Duplicate: false, RunId: first);
    }

    internal static bool Accepts(WorkflowTrigger trigger, AutomationEvent e)
    {
        // Checked first so that a webhook event only reaches the trigger it is allowed to reach,
        // before any name or connection compare.
        if (!ExternalTriggers.Admits(trigger, e))
            return false;

        // An event aimed at one trigger reaches that trigger alone.
        if (e.ForTrigger is { } address
            && (!string.Equals(address.WorkflowId, trigger.Workflow.Id, StringComparison.Ordinal)
                || !string.Equals(address.NodeId, trigger.Node.Id, StringComparison.Ordinal)))
        {
            return false;
        }

        if (!string.Equals(trigger.Event, e.Id, StringComparison.Ordinal)
            || !SameConnection(trigger.Connection, e.Connection))
        {
            return false;
        }

        // A schedule event from the poller fires only on the trigger's
        // own due slot; one whose schedule or slot can't be read fires
        // nothing.
        if (trigger.Event == "schedule"
            && e.ForTrigger is not null
            && e.Source == "poller")
        {
            if (AutomationSchedule.Read(trigger) is { } schedule
                && schedule.DueSlot(e.OccurredAt) is { } due)
            {
                // Fires only when the event's dedupe key equals the slot key of the slot due now,
                // so a late or replayed slot starts nothing.
                return ScheduleAutomationPoller.SlotKey(trigger, schedule, due) == e.DedupeKey;
            }

            return false;
        }

        // A trigger without a "with" map accepts every event that got this far.
        if (trigger.Node.Get("with") is not YamlMapping filter)
            return true;

        // The filter can refer to the payload as both trigger and event; a filter that fails to
        // render rejects the event.
        var render = RunTemplateRenderer.RenderTemplateMap(
            filter, RunScope.Empty with { Trigger = e.Payload, Event = e.Payload });
        return render.IsValid && WaitHandler.PassesFilter(e.Payload, render.Value);
    }

    /// <summary>
    /// Null on either side matches everything; otherwise names compare without regard to case.
    /// </summary>
    private static bool SameConnection(string? a, string? b)
        => a is null || b is null || string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts a test run of a workflow's Zensavex server webhook trigger,
    /// with <paramref name="data"/> as the delivery's data and the
    /// payload marked as a test.
    /// </summary>
    public async Task<StartResult> StartTestRunAsync(string workflowId, RunValue data, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);

        var workflow = await _triggers.ReadAsync(workflowId, ct).ConfigureAwait(false);
        if (workflow is null)
        {
            return new StartResult(
                RunId: null,
                Refusal: $"“{workflowId}” is not a workflow Zensavex can run: it is missing from the library, does not open, or has errors.");
        }

        var trigger = workflow.Triggers.FirstOrDefault(ExternalTriggers.IsWebhook);
        if (trigger is null || ExternalTriggers.TriggerIdOf(trigger.Connection) is not { } triggerId)
            return new StartResult(RunId: null, Refusal: $"“{workflowId}” has no Zensavex server webhook trigger to test.");

        var now = Now;
        var requestId = "test-" + Guid.NewGuid().ToString("N");
        var payload = RunValue.Map(
            ("type", RunValue.Of("zensavex.test")),
            ("timestamp", RunValue.Of(now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))),
            ("data", data ?? RunValue.EmptyMap),
            ("reply", (RunValue)RunValue.Null),
            ("requestId", RunValue.Of(requestId)),
            ("triggerId", RunValue.Of(triggerId)),
            ("test", RunValue.Of(true)));

        // Pinned the way a real delivery is: the push and the
        // autonomous-runs consent travel with the run under the
        // trigger's current disposition.
        var pins = Pins?.Find(null, null, triggerId, workflow.Id);
        var external = new RunExternal(
            triggerId,
            workflow.Id,
            trigger.Node.Id,
            Issuer: null,
            AccountId: null,
            DeliveryId: null,
            RequestId: requestId,
            Test: true)
        {
            Push = pins?.Push,
            FullAccess = pins?.FullAccess ?? false,
        };

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var id = _store.NewRunId();
            RunActor actor;
            try
            {
                var subject = new RunSubject("zensavex.webhook", trigger.Connection, requestId, null, "Test run", null);
                var created = AutomationRun.Start(id, workflow.Id, workflow.Hash, now, payload, subject, null, null, default, external);
                actor = _runs.Create(created, workflow);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "A test run of {WorkflowId} could not be created", workflow.Id);
                return new StartResult(RunId: null, Refusal: "The run could not be stored.");
            }

            // The Post result is ignored, so an id is returned even if the new actor turned the
            // start away.
            actor.Post(new RunInput.Start(now, trigger.Node.Id, false));
            _logger.LogInformation("Test run {RunId} of {WorkflowId} started", id, workflow.Id);
            return new StartResult(RunId: id, Refusal: null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private RunActor? FindActive(string? connection, string key)
    {
        // The exact key wins; connection aliases and then the bare ticket are tried only after it.
        if (_index.Find(key) is { } live && _runs.Find(live) is { } exact)
            return exact;

        foreach (var candidate in CandidateKeys(connection, key))
        {
            if (_index.Find(candidate) is { } alias && _runs.Find(alias) is { } matched)
                return matched;
        }

        if (TicketSuffix(key) is { } suffix
            && _index.FindAll("jira:", suffix) is { Count: 1 } tickets
            && _runs.Find(tickets[0]) is { } byTicket)
        {
            return byTicket;
        }

        return null;
    }

    /// <summary>
    /// The run a key names among finished ones. A key nobody has
    /// finished a run against is simply not there; two finished runs
    /// against the keys one delivery carries are ambiguity, not a coin
    /// flip in name order.
    /// </summary>
    private async Task<string?> FindArchivedAsync(string? connection, string key, CancellationToken ct)
    {
        var runId = ArchivedOf(connection, key);
        if (runId is null)
            return null;

        var stored = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
        // A stored run whose status is not Completed is not reopened; an id whose run can't be
        // read is still returned, and ReopenAsync later refuses it.
        return stored is null || stored.Status == RunStatus.Completed ? runId : null;
    }

    private string? ArchivedOf(string? connection, string key)
    {
        if (_store.FindArchived(key) is { } runId)
            return runId;

        foreach (var candidate in CandidateKeys(connection, key))
        {
            if (_store.FindArchived(candidate) is { } alias)
                return alias;
        }

        if (TicketSuffix(key) is { } suffix
            && _store.FindAllArchived("jira:", suffix) is { Count: 1 } tickets)
        {
            return tickets[0];
        }

        return null;
    }

    /// <summary>
    /// The ticket half of a key: any key whose connection is past
    /// knowing still resolves to the run of its ticket.
    /// </summary>
    private static string? TicketSuffix(string key)
    {
        var ticket = RunKeys.IssueKeyOf(key);
        // Only Jira keys and bare issue keys yield a suffix; other key kinds never fall back to a
        // ticket search. For ABC-42 the suffix is ":ABC-42".
        if (ticket is null || (!key.StartsWith("jira:", StringComparison.OrdinalIgnoreCase)
                               && !RunKeys.IsIssueKey(key)))
            return null;

        return ":" + ticket;
    }

    private static IEnumerable<string> CandidateKeys(string? connection, string key)
    {
        // Only a bare issue key has aliases: its connection-specific key, then the key with no
        // connection.
        if (!RunKeys.IsIssueKey(key))
            yield break;

        yield return RunKeys.Jira(connection, key);
        if (connection is not null)
            yield return RunKeys.Jira(null, key);
    }

    public async Task<ReceiptStartResult> StartForReceiptAsync(ExternalRunStart start, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(start);
        RunIds.EnsureRunId(start.RunId, nameof(start));
        var external = start.External ?? throw new ArgumentException("A delivery's run has an external origin.", nameof(start));
        // Only a live delivery's run comes this way: test runs and runs missing an issuer, account
        // or delivery id are refused by throwing.
        if (external.Test || external.Issuer is null || external.AccountId is null || external.DeliveryId is null)
            throw new ArgumentException("Not the run of a delivery.", nameof(start));

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A run already in memory is adopted instead of recreated, making a repeated receipt
            // idempotent.
            if (_runs.Find(start.RunId) is { } live)
                return await AdoptAsync(live, start).ConfigureAwait(false);

            var location = await _store.LocateAsync(start.RunId, ct).ConfigureAwait(false);
            switch (location.State)
            {
                case RunLocationState.Unreadable:
                    return new ReceiptStartResult(ReceiptStartOutcome.Deferred, start.RunId, "run_unreadable");
                case RunLocationState.Active:
                case RunLocationState.Archived:
                    // Run and Reservation are set for these states; the same delivery must own the
                    // id, or the recovery stops.
                    if (!external.IsSameDelivery(location.Run!.External))
                    {
                        _logger.LogWarning(
                            "Run {RunId} is not the run of delivery {DeliveryId}; the delivery's recovery stops here",
                            start.RunId,
                            external.DeliveryId);
                        return new ReceiptStartResult(ReceiptStartOutcome.Refused, start.RunId, "run_conflict");
                    }

                    return location.State == RunLocationState.Archived
                        ? new ReceiptStartResult(ReceiptStartOutcome.Adopted, start.RunId, null)
                        : new ReceiptStartResult(ReceiptStartOutcome.Deferred, start.RunId, "run_not_loaded");
                // A reservation that matches the delivery falls through to creation, as does a run
                // id not found anywhere.
                case RunLocationState.Reserved when !location.Reservation!.Matches(external):
                    _logger.LogWarning(
                        "Run id {RunId} is reserved for another delivery than {DeliveryId}",
                        start.RunId,
                        external.DeliveryId);
                    return new ReceiptStartResult(ReceiptStartOutcome.Refused, start.RunId, "reservation_conflict");
            }

            return await CreateForReceiptAsync(start).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ReceiptStartResult> AdoptAsync(RunActor live, ExternalRunStart start)
    {
        var run = live.Run;
        if (!start.External!.IsSameDelivery(run.External))
        {
            _logger.LogWarning(
                "Run {RunId} is not the run of delivery {DeliveryId}; the delivery's recovery stops here",
                start.RunId,
                start.External.DeliveryId);
            return new ReceiptStartResult(ReceiptStartOutcome.Refused, start.RunId, "run_conflict");
        }

        // A run that was saved but never took a step, with no tokens and no executions, is started
        // now; any other state is left as it stands.
        if (!run.IsFinished && run.Tokens.IsEmpty && run.Executions.IsEmpty)
        {
            if (await live.SendAsync(new RunInput.Start(Now, start.External.NodeId, start.ConfirmFirst))
                .ConfigureAwait(false) is null)
            {
                return new ReceiptStartResult(ReceiptStartOutcome.Deferred, start.RunId, "run_not_taking_inputs");
            }

            _logger.LogInformation(
                "Run {RunId} of delivery {DeliveryId} was saved but never started; it starts now",
                start.RunId,
                start.External.DeliveryId);
            return new ReceiptStartResult(ReceiptStartOutcome.Replayed, start.RunId, null);
        }

        return new ReceiptStartResult(ReceiptStartOutcome.Adopted, start.RunId, null);
    }

    private async Task<ReceiptStartResult> CreateForReceiptAsync(ExternalRunStart start)
    {
        var external = start.External!;
        var parsed = WorkflowDocuments.Parse(start.WorkflowText);
        var document = parsed.Document;
        // Any error diagnostic refuses, even when a document parsed.
        if (document is null || parsed.IsFatal || parsed.Diagnostics.Any(d => d.Severity == WorkflowDiagnosticSeverity.Error))
            return new ReceiptStartResult(ReceiptStartOutcome.Refused, start.RunId, "workflow_invalid");

        var workflow = new LibraryWorkflow(external.WorkflowId!, start.WorkflowText, start.WorkflowHash, document.Graph);
        var automationEvent = ExternalTriggers.EventOf(start);
        var trigger = workflow.Triggers.FirstOrDefault(t => string.Equals(t.Node.Id, external.NodeId, StringComparison.Ordinal));
        // The workflow text must still hold the delivery's trigger node, and that trigger must
        // still accept the event.
        if (trigger is null || !Accepts(trigger, automationEvent))
            return new ReceiptStartResult(ReceiptStartOutcome.Refused, start.RunId, "binding_mismatch");

        // Claimed before the run is created so no second run can take this dedupe key; every
        // failure below must release the claim.
        if (!_index.TryClaim(start.RunId, start.DedupeKey, out var owner))
        {
            _logger.LogWarning(
                "The key of delivery {DeliveryId} is held by run {Owner}",
                external.DeliveryId,
                owner);
            return new ReceiptStartResult(ReceiptStartOutcome.Refused, start.RunId, "key_conflict");
        }

        var now = Now;
        RunActor actor;
        try
        {
            var subject = new RunSubject("zensavex.webhook", automationEvent.Connection, external.DeliveryId, null, start.Title, null);
            var run = AutomationRun.Start(
                start.RunId,
                workflow.Id,
                workflow.Hash,
                now,
                start.Payload,
                subject,
                null,
                null,
                ImmutableArray.Create(start.DedupeKey),
                external);
            actor = _runs.Create(run, workflow);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Releases the claim so that a later retry of the same delivery can claim the key
            // again.
            _index.Remove(start.RunId);
            _logger.LogError(ex, "The run of delivery {DeliveryId} could not be created", external.DeliveryId);
            return new ReceiptStartResult(ReceiptStartOutcome.Deferred, start.RunId, "run_not_stored");
        }
        catch
        {
            _index.Remove(start.RunId);
            throw;
        }

        var result = await actor.SendAsync(new RunInput.Start(now, external.NodeId!, start.ConfirmFirst)).ConfigureAwait(false);
        _logger.LogInformation(
            "Run {RunId} of {WorkflowId} started on delivery {DeliveryId}{Ask}",
            start.RunId,
            workflow.Id,
            external.DeliveryId,
            start.ConfirmFirst ? " (asks first)" : "");
        // The run exists either way; a refused start is reported as deferred, not refused, so
        // recovery can try again.
        return result is null
            ? new ReceiptStartResult(ReceiptStartOutcome.Deferred, start.RunId, "run_not_taking_inputs")
            : new ReceiptStartResult(ReceiptStartOutcome.Started, start.RunId, null);
    }
}
