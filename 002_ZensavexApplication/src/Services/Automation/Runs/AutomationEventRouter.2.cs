using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Integrations;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The brain of the runtime. Every event enters here, in order, whatever brought it.
/// </summary>
/// <remarks>
/// Routing is three questions, asked in order:
/// <list type="number">
/// <item>Has this event been handled before? Then it is a duplicate and goes no further.</item>
/// <item>Is there a run out there that wants it? A run active under the event's key
///       gets it first. Otherwise a completed run under that key is reopened, but only
///       when the event says its ticket was handed back.</item>
/// <item>Otherwise it might start something. Every enabled trigger whose event,
///       connection and filter fit it starts its workflow, once per workflow.</item>
/// </list>
/// One event at a time, and an event is remembered as delivered only once a run accepted it.
/// </remarks>
public sealed partial class AutomationEventRouter(
  RunActorRegistry runs,
  RunIndex index,
  IRunStore store,
  CursorStore cursors,
  AutomationTriggerCatalog triggers,
  IAutomationSettings settings,
  RulesGate rules,
  IIssueTrackerService? tracker = null,
  ILogger<AutomationEventRouter>? logger = null) : IAutomationIngress
{
  /// <summary>The event the `zensavex run` CLI and the manual button publish.</summary>
  public const string ManualEvent = "zensavex.manual";

  private readonly RunActorRegistry _runs = runs ?? throw new ArgumentNullException(nameof(runs));
  private readonly RunIndex _index = index ?? throw new ArgumentNullException(nameof(index));
  private readonly IRunStore _store = store ?? throw new ArgumentNullException(nameof(store));
  private readonly CursorStore _cursors = cursors ?? throw new ArgumentNullException(nameof(cursors));
  private readonly AutomationTriggerCatalog _triggers = triggers ?? throw new ArgumentNullException(nameof(triggers));
  private readonly IAutomationSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));
  private readonly RulesGate _rules = rules ?? throw new ArgumentNullException(nameof(rules));
  private readonly IIssueTrackerService? _tracker = tracker;   // optional: without it, tickets cannot be read
  private readonly ILogger _logger = (ILogger?)logger ?? NullLogger.Instance;
  // One event at a time, so the index and the inbox never race.
  private readonly SemaphoreSlim _gate = new(1, 1);

  /// <summary>
  /// The registry's clock is used so that every timestamp in a run comes from one time source.
  /// </summary>
  private DateTimeOffset Now => _runs.Time.GetUtcNow();

  /// <inheritdoc />
  public async Task<IngressResult> PublishAsync(AutomationEvent automationEvent, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(automationEvent);
    // The wait sits before the try so that the finally releases the gate only when this call
    // actually holds it.
    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      // An event is handled once.
      if (_cursors.WasDelivered(automationEvent.DedupeKey))
        return new IngressResult(Accepted: false, Duplicate: true);

      var result = await RouteAsync(automationEvent, ct).ConfigureAwait(false);
      if (result.Accepted)
        _cursors.MarkDelivered(automationEvent.DedupeKey);   // after the run has accepted it
      return result;
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <inheritdoc />
  public async Task<StartResult> StartAsync(string workflowId, RunValue input, CancellationToken ct)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
    var workflow = await _triggers.ReadAsync(workflowId, ct).ConfigureAwait(false);
    if (workflow is null)
      return new StartResult(RunId: null, Refusal:
        $"“{workflowId}” is not a workflow Zensavex can run: it is missing from the library, does not open, or has errors.");

    // The run starts at the workflow's `zensavex.manual` trigger, or else at its first
    // trigger, handed `input` as the event.
    var triggers = workflow.Triggers.ToList();
    // Event names are compared ordinally, so "Zensavex.Manual" does not count as the manual trigger.
    var trigger = triggers.FirstOrDefault(t => string.Equals(t.Event, ManualEvent, StringComparison.Ordinal))
                  ?? triggers.FirstOrDefault();
    if (trigger is null)
      return new StartResult(RunId: null, Refusal: $"“{workflowId}” has no trigger to start at.");

    // Each manual start gets a fresh dedupe key, so two manual starts are never taken for
    // duplicates.
    var started = new AutomationEvent(
      Id: ManualEvent,
      Connection: null,
      DedupeKey: $"manual:{Guid.NewGuid():N}",
      CorrelationKey: null,
      OccurredAt: Now,
      Payload: input ?? RunValue.EmptyMap,
      Source: "manual");

    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      // The gate guards the start the same way it guards published events, so a manual start never
      // interleaves with routing.
      var started2 = await StartRunAsync(trigger, started, askFirst: false, ct).ConfigureAwait(false);
      // A start that yields no run always carries a refusal. The generic text is used when the
      // start gave none.
      return new StartResult(started2.RunId, started2.RunId is null ? started2.Refusal ?? "The run could not be started." : null);
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>
  /// Start a ticket's run, or find the one already running on it.
  /// </summary>
  public async Task<StartResult> StartOrFindForIssueAsync(string? connection, string issueKey, string? workflowId, CancellationToken ct)
  {
    if (!RunKeys.IsIssueKey(issueKey))
      return new StartResult(RunId: null, Refusal: $"“{issueKey}” is not an issue key (like ABC-42).");
    // The key is trimmed and upper-cased before any lookup, so " abc-42" and "ABC-42" find the
    // same run.
    var key = issueKey.Trim().ToUpperInvariant();
    // A blank connection is treated as none, so it matches any connection.
    connection = string.IsNullOrWhiteSpace(connection) ? null : connection.Trim();

    // The ticket's run wins over everything else, and none of it needs Jira: the
    // runtime already knows which run is this ticket's.
    var existing = await FindTicketRunAsync(connection, key, ct).ConfigureAwait(false);
    if (existing is not null)
      return new StartResult(existing, null);

    WorkflowTrigger? trigger;
    if (workflowId is not null)
    {
      var workflow = await _triggers.ReadAsync(workflowId, ct).ConfigureAwait(false);
      if (workflow is null)
        return new StartResult(RunId: null, Refusal: $"“{workflowId}” is not a workflow Zensavex can run: it is missing from the library, does not open, or has errors.");
      var triggers = workflow.Triggers.ToList();
      // A ticket workflow listens for Jira; any trigger is only a fallback for a
      // workflow that doesn't name a Jira event.
      trigger = triggers.FirstOrDefault(t => JiraEvents.IsJira(t.Event)) ?? triggers.FirstOrDefault();
      if (trigger is null)
        return new StartResult(RunId: null, Refusal: $"“{workflowId}” has no trigger to start at.");
    }
    else
    {
      // One answer, or a question Zensavex can't answer: the workflow that starts on an
      // assigned Jira ticket. If there are none, or several, the human is told to name one.
      var candidates = (await _triggers.ListAsync(ct).ConfigureAwait(false))
        .Where(t => string.Equals(t.Event, "jira.issue.assigned", StringComparison.Ordinal)
                    && SameConnection(t.Connection, connection))
        .GroupBy(t => t.Workflow.Id, StringComparer.Ordinal)
        .Select(g => g.First())
        .ToList();
      if (candidates.Count == 0)
        return new StartResult(RunId: null, Refusal: "No workflow starts on an assigned Jira ticket. Name the workflow to run.");
      if (candidates.Count > 1)
        return new StartResult(RunId: null, Refusal: $"Several workflows take Jira tickets ({string.Join(", ", candidates.Select(t => t.Workflow.Id))}). Name the one to run.");
      trigger = candidates[0];
    }

    if (_tracker is null)
      return new StartResult(RunId: null, Refusal: "No issue tracker is available in this host.");

    // A connection given by the caller overrides the trigger's own; either may be null.
    var through = connection ?? trigger.Connection;   // a saved event does not name one
    IssueDetail issue;
    try
    {
      issue = await _tracker.GetIssueAsync(through, key, IssueReadOptions.FieldsOnly, ct).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      return new StartResult(RunId: null, Refusal: $"{key} could not be read: {ex.Message}");
    }

    // The event's time is replaced with the runtime clock, so it matches the time the run records.
    var assigned = JiraEvents.AssignedEvent(through, issue, "manual", $"manual:{Guid.NewGuid():N}") with { OccurredAt = Now };
    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      // Another run took the ticket while Jira was read: that run wins, not a second one.
      var amid = FindActive(connection, RunKeys.Jira(connection, key))?.RunId
                 ?? await FindArchivedAsync(connection, RunKeys.Jira(connection, key), ct).ConfigureAwait(false);
      if (amid is not null)
        return new StartResult(amid, null);

      var started = await StartRunAsync(trigger, assigned, askFirst: false, ct).ConfigureAwait(false);
      return new StartResult(started.RunId, started.RunId is null ? started.Refusal ?? "The run could not be started." : null);
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>The run that already is this ticket's run, if there is one.</summary>
  private async Task<string?> FindTicketRunAsync(string? connection, string key, CancellationToken ct)
  {
    // The gate is held only for this lookup. It is released before the tracker is read, so the
    // same lookup is repeated under the gate before starting.
    await _gate.WaitAsync(ct).ConfigureAwait(false);  // the index changes as runs are opened
    try
    {
      var active = FindActive(connection, RunKeys.Jira(connection, key))?.RunId
                   ?? await FindArchivedAsync(connection, RunKeys.Jira(connection, key), ct).ConfigureAwait(false);
      return active;
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <inheritdoc />
  public async Task<int> DrainInboxAsync(CancellationToken ct)
  {
    var count = 0;
    foreach (var spooled in _store.ReadInbox())
    {
      ct.ThrowIfCancellationRequested();
      AutomationEvent e;
      try
      {
        e = AutomationEvents.FromIpc(spooled.Event, spooled.SpooledAt, "cli");
      }
      catch (Exception ex) when (ex is JsonException or ArgumentException)
      {
        // One bad file must not block the rest of the line. Keeping a file Zensavex cannot
        // read would retry the same poison entry forever, so it is removed and named.
        _logger.LogWarning(ex, "A spooled {Type} event is not one; it is dropped", spooled.Event.Type);
        _store.RemoveSpooled(spooled);
        continue;
      }
      // Whatever PublishAsync answers (accepted, refused or duplicate), the spooled file is
      // removed and counted. The count is events handed to routing, not runs started.
      await PublishAsync(e, ct).ConfigureAwait(false);
      _store.RemoveSpooled(spooled);
      count++;
    }
    return count;
  }

  /// <summary>
  /// One event, routed.
  /// </summary>
  private async Task<IngressResult> RouteAsync(AutomationEvent e, CancellationToken ct)
  {
    // A run active under the event's key gets it first.
    var key = e.CorrelationKey;
    if (!string.IsNullOrEmpty(key))
    {
      var active = FindActive(e.Connection, key);
      // A null from DeliverAsync means the run ended between the lookup and the post. Routing then
      // falls through to the archived lookup instead of dropping the event.
      if (active is not null && await DeliverAsync(active, e, ct).ConfigureAwait(false) is { } delivered)
        return delivered;

      // A completed run under the key is reopened where it stopped, if the event
      // says its ticket was handed back.
      var archived = await FindArchivedAsync(e.Connection, key, ct).ConfigureAwait(false);
      // When a completed owner exists, its answer is final, accepted or not. The triggers are
      // never consulted for a key that a completed run still owns.
      if (archived is not null)
        return await ReopenAsync(archived, e, ct).ConfigureAwait(false);
    }

    return await StartFromTriggersAsync(e, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Deliver the event to the run, or — for a run that has finished — reopen it at
  /// the wait the returned ticket answers. A finished run the event does not reopen
  /// is reported as not accepted.
  /// </summary>
  private async Task<IngressResult?> DeliverAsync(RunActor actor, AutomationEvent e, CancellationToken ct)
  {
    var run = actor.Run;
    if (run.IsFinished)
    {
      // The run must have completed, the event must be a Jira move to a returned
      // status, and a change the run has already seen explains nothing. Anything
      // else is reopened by hand: `zensavex run reopen …`.
      var graph = await _runs.ReadGraphAsync(run.Id, ct).ConfigureAwait(false);
      var status = graph is null ? null : ReopenNode(run, graph, e, _rules.Read(run)?.Rules);
      // A finished run that the event does not reopen still answers as not accepted. Routing stops
      // here, and no trigger gets a chance at the event.
      return status is null
        ? new IngressResult(Accepted: false, Duplicate: false, RunId: run.Id)
        : actor.Post(new RunInput.Reopen(Now, status, e))
          ? new IngressResult(Accepted: true, Duplicate: false, RunId: run.Id)
          : null;
    }
    return actor.Post(new RunInput.EventReceived(Now, e))
      ? new IngressResult(Accepted: true, Duplicate: false, RunId: run.Id)
      : null;   // the run ended between the look and the post: route again
  }

  /// <summary>Reopen a finished run where it stopped, if the event is one to reopen on.</summary>
  private async Task<IngressResult> ReopenAsync(string runId, AutomationEvent e, CancellationToken ct)
  {
    var run = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
    var graph = run is null ? null : await _runs.ReadGraphAsync(runId, ct).ConfigureAwait(false);
    var node = run is null || graph is null ? null : ReopenNode(run, graph, e, _rules.Read(run)?.Rules);
    if (node is null)
      return new IngressResult(Accepted: false, Duplicate: false, RunId: runId);

    var reopened = await _runs.ReactivateAsync(runId, ct).ConfigureAwait(false);
    if (reopened is null)
    {
      _logger.LogWarning("Run {RunId} could not be reopened by {Event}", runId, e.Id);
      return new IngressResult(Accepted: false, Duplicate: false, RunId: runId);
    }
    _logger.LogInformation("Run {RunId} reopened at {NodeId} by {Event}", runId, node, e.Id);
    return reopened.Post(new RunInput.Reopen(Now, node, e))
      ? new IngressResult(Accepted: true, Duplicate: false, RunId: runId)
      : new IngressResult(Accepted: false, Duplicate: false, RunId: runId);
  }

  /// <summary>
  /// Where a returned ticket's run stopped waiting, if the event says the ticket was
  /// handed back.
  /// </summary>
  /// <remarks>
  /// The run must have completed; the event must be a Jira status change to a status
  /// the project's rules mark as a return; and the change must be one the run has not
  /// seen yet. Any other run stays untouched: reopening it is `zensavex run reopen`.
  /// </remarks>
  internal static string? ReopenNode(AutomationRun run, WorkflowGraph graph, AutomationEvent e, ProjectRuleBody? rules)
  {
    ArgumentNullException.ThrowIfNull(run);
    ArgumentNullException.ThrowIfNull(graph);
    ArgumentNullException.ThrowIfNull(e);

    if (run.Status != RunStatus.Completed
        || !string.Equals(e.Id, "jira.issue.statusChanged", StringComparison.Ordinal))
      return null;
    var returned = rules?.Statuses?.Returned ?? [];
    // A project with no returned statuses never reopens anything automatically.
    if (returned.IsEmpty) return null;

    var payload = e.Payload;

    // A change the run has already been through is not news: a spool left over from a
    // past run, or two hands seeing the same Jira delivery, moves nothing twice.
    if (run.SeenEvents.Contains(e.DedupeKey, StringComparer.Ordinal)
        || (JiraEvents.HistoryNumber(RunTemplateRenderer.TextOf(payload["changelogId"])) is { } change
            && LatestSeenChange(run) is { } seen && change <= seen))
      return null;

    // The ticket must now be in a status the project counts as a return.
    if (!new[] { payload["status"], payload["statusId"], payload["statusName"] }
        .Concat(payload["statusAliases"].AsList())
        .Select(v => RunTemplateRenderer.TextOf(v))
        .Where(s => s.Length > 0)
        .Any(s => returned.Contains(s, StringComparer.OrdinalIgnoreCase)))
      return null;

    // Where it stopped waiting for this event, most recent first: that wait is what
    // the return answers. With no such step in its executions, the first wait in the
    // graph for this event is the fallback.
    for (var i = run.Executions.Length - 1; i >= 0; i--)
    {
      var node = graph.FindNode(run.Executions[i].NodeId);
      if (node is not null && IsWaitFor(node))
        return node.Id;
    }
    return graph.Nodes.FirstOrDefault(IsWaitFor)?.Id;

    bool IsWaitFor(WorkflowNode node) =>
      node is not null
      && node.Type == WorkflowNodeType.Wait && WaitHandler.EventIdsOf(node).Contains(e.Id, StringComparer.Ordinal);
  }

  /// <summary>The newest history the run has acted on: anything a Jira delivery names as its position.</summary>
  private static long? LatestSeenChange(AutomationRun run)
  {
    // The handoff's changelog id is the starting point, so a run that never saw a changelog-keyed
    // event still has a position.
    long? latest = JiraEvents.HistoryNumber(run.Context.Handoff?.ChangelogId);
    foreach (var dedupeKey in run.SeenEvents)
    {
      // LastIndexOf takes the last marker in the key. For example, "x:changelog:1042" yields
      // "1042", and a key with no marker is skipped.
      var at = dedupeKey.LastIndexOf(":changelog:", StringComparison.Ordinal);
      if (at < 0) continue;
      if (JiraEvents.HistoryNumber(dedupeKey[(at + ":changelog:".Length)..]) is { } change
          && (latest is null || change > latest.Value))
        latest = change;
    }
    return latest;
  }

  /// <summary>Start a run for every enabled trigger the event answers.</summary>
  private async Task<IngressResult> StartFromTriggersAsync(AutomationEvent e, CancellationToken ct)
  {
    var matching = (await _triggers.ListAsync(ct).ConfigureAwait(false))
      .Where(t => Accepts(t, e))
      .GroupBy(t => t.Workflow.Id, StringComparer.Ordinal)
      .Select(g => g.First())   // one start per workflow: two of its sensors hearing one event is one start
      .ToList();

    string? first = null;
    foreach (var trigger in matching)
    {
      var started = await StartRunAsync(trigger, e, askFirst: true, ct).ConfigureAwait(false);
      if (started.Accepted)
        first ??= started.RunId;
      else if (started.Refusal is { } refusal)
        _logger.LogInformation("Workflow {WorkflowId} did not start on {Event}: {Refusal}", trigger.Workflow.Id, e.Id, refusal);
    }
    // The event counts as accepted when at least one workflow started. Only the first run id is
    // reported, even when several start.
    return new IngressResult(Accepted: first is not null, Duplicate: false, RunId: first);
  }

  /// <summary>Does the event match the trigger?</summary>
  internal static bool Accepts(WorkflowTrigger trigger, AutomationEvent e)
  {
    // An event addressed to one trigger is that trigger's alone: it must not wake a
    // workflow that happens to listen for the same kind of event.
    if (e.ForTrigger is { } owner
        && (!string.Equals(owner.WorkflowId, trigger.Workflow.Id, StringComparison.Ordinal)
            || !string.Equals(owner.NodeId, trigger.Node.Id, StringComparison.Ordinal)))
      return false;
    if (!string.Equals(trigger.Event, e.Id, StringComparison.Ordinal)
        || !SameConnection(trigger.Connection, e.Connection))
      return false;
    // A trigger without a `with` mapping accepts every event of its id and connection.
    if (trigger.Node.Get("with") is not YamlMapping mapping)
      return true;
    // The filter is rendered with the payload as both Trigger and Event. A template that does not
    // render turns the trigger down rather than letting it pass unfiltered.
    var filter = RunTemplateRenderer.RenderTemplateMap(mapping, RunScope.Empty with { Trigger = e.Payload, Event = e.Payload });
    return filter.IsValid && WaitHandler.PassesFilter(e.Payload, filter.Value);
  }

  /// <summary>
  /// Two connections match when they are equal, ignoring case, or when either side
  /// does not name one.
  /// </summary>
  private static bool SameConnection(string? a, string? b) =>
    a is null || b is null || string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  /// <summary>The running (or settling) run a key is owned by.</summary>
  private RunActor? FindActive(string? connection, string key)
  {
    var id = _index.Find(key);
    if (id is not null && _runs.Find(id) is { } found)
      return found;
    // The same ticket under its other Jira keys: with the connection, and without it.
    foreach (var candidate in CandidateKeys(connection, key))
      if (_index.Find(candidate) is { } otherId && _runs.Find(otherId) is { } other)
        return other;
    // A ticket key owned by exactly one Jira run answers for any connection. Two
    // owners are ambiguous, and neither is taken.
    if (TicketSuffix(key) is { } suffix)
    {
      // The suffix is ":ABC-42", so every Jira key ending in that ticket is found, whatever its
      // connection.
      var owners = _index.FindAll("jira:", suffix);
      if (owners.Count == 1 && _runs.Find(owners[0]) is { } byTicket)
        return byTicket;
    }
    return null;
  }

  /// <summary>The finished run a key is owned by, reading the run itself (the owner outlives the actor).</summary>
  private async Task<string?> FindArchivedAsync(string? connection, string key, CancellationToken ct)
  {
    var id = ArchivedOf(connection, key);
    if (id is null)
      return null;
    var run = await _store.ReadAsync(id, ct).ConfigureAwait(false);
    // A run that failed or was stopped no longer owns the key.
    return run is null || run.Status == RunStatus.Completed ? id : null;
  }

  /// <summary>The archived run a key is owned by, candidates first.</summary>
  private string? ArchivedOf(string? connection, string key)
  {
    var id = _store.FindArchived(key);
    if (id is not null)
      return id;
    foreach (var candidate in CandidateKeys(connection, key))
      if (_store.FindArchived(candidate) is { } otherId)
        return otherId;
    // See FindActive: a bare ticket key answers only for one owner, and two of
    // them are ambiguous rather than two answers.
    if (TicketSuffix(key) is { } suffix)
    {
      var owners = _store.FindAllArchived("jira:", suffix);
      if (owners.Count == 1)
        return owners[0];
    }
    return null;
  }

  /// <summary>The bare ticket of a Jira key (connection or not), or null when the key is no ticket's.</summary>
  private static string? TicketSuffix(string key)
  {
    if (RunKeys.IssueKeyOf(key) is not { } issue)
      return null;
    // A key that carries an issue key but is neither a Jira key nor a bare issue key gets no
    // ticket fallback.
    if (!key.StartsWith("jira:", StringComparison.OrdinalIgnoreCase) && !RunKeys.IsIssueKey(key))
      return null;
    // The leading colon anchors the match on the ticket itself. For example, ":ABC-42" does not
    // also match a key ending in "XABC-42".
    return ":" + issue;
  }

  private static IEnumerable<string> CandidateKeys(string? connection, string key)
  {
    if (RunKeys.IsIssueKey(key))
    {
      // The connection-qualified key comes first, then the bare Jira key, so an owner recorded
      // without a connection is still found.
      yield return RunKeys.Jira(connection, key);
      if (connection is not null) yield return RunKeys.Jira(null, key);
    }
  }

  /// <summary>A start that did not begin, with the reason.</summary>
  private sealed record StartOutcome(string? RunId, bool Accepted, string? Refusal);
}
