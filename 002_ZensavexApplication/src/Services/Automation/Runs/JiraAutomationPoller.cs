/*
 * Polls the issue tracker on a fixed cycle and turns what it finds into automation events
 * published through the ingress. A cycle first reads the ticket of each unfinished run that
 * expects a Jira event, then re-reads tickets of recently archived runs to catch reopenings, then
 * searches assigned tickets for each "jira.issue.assigned" trigger. Progress per ticket and per
 * trigger is kept in the cursor store, which is saved at the end of each enabled poll, failed or
 * not, so later cycles only raise what changed. A per-cycle key set keeps a ticket from being read
 * twice in one cycle.
 */
using System;
using System.Linq;
using Zensavex.Application.Services.Automation.Integrations;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

public sealed partial class JiraAutomationPoller : PeriodicSchedulerService
{
	private sealed partial class ArchiveWatch
	{
		/// <summary>
		/// Set once per archive load so every archived run is measured against the same instant.
		/// </summary>
		public DateTimeOffset now;

		// An archived ticket run is watched for a reopening while it finished within the reopen window.
		public bool tdm(Dto.Automation.Runs.AutomationRun run) =>
			run.Subject?.Key is { Length: > 0 } && now - run.UpdatedAt <= ReopenWindow;
	}

	private readonly RunActorRegistry _runs;

	private readonly IRunStore _store;

	private readonly AutomationTriggerCatalog _triggers;

	private readonly IAutomationIngress _ingress;

	private readonly IIssueTrackerService _tracker;

	private readonly CursorStore _cursors;

	private readonly IAutomationSettings _settings;

	private readonly System.TimeProvider _time;

	private readonly Microsoft.Extensions.Logging.ILogger _logger;

	/// <summary>
	/// Time of the last archive load; null until the first load, which forces one.
	/// </summary>
	private System.Nullable<System.DateTimeOffset> _lastReopenWatch;

	/// <summary>
	/// Archived runs from the last load, returned as-is between loads and kept when a load fails.
	/// </summary>
	private System.Collections.Generic.IReadOnlyList<Dto.Automation.Runs.AutomationRun> _watched = System.Array.Empty<Dto.Automation.Runs.AutomationRun>();

	/// <summary>
	/// Last read time of each watched ticket by queue key; entries for tickets no longer watched
	/// are dropped at the end of each poll.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, System.DateTimeOffset> _watchReadAt = new System.Collections.Generic.Dictionary<string, System.DateTimeOffset>(RunIndex.KeyComparer);

	internal static readonly System.TimeSpan CycleInterval = System.TimeSpan.FromSeconds(60.0);

	internal static readonly System.TimeSpan CycleMaxJitter = System.TimeSpan.FromSeconds(10.0);

	/// <summary>
	/// An archived run updated 15 days ago is no longer watched.
	/// </summary>
	public static readonly System.TimeSpan ReopenWindow = System.TimeSpan.FromDays(14.0);

	/// <summary>
	/// Minimum gap both between archive loads and between reads of one watched ticket.
	/// </summary>
	internal static readonly System.TimeSpan ReopenWatchEvery = System.TimeSpan.FromMinutes(5.0);

	/// <summary>
	/// Page size of the assigned-ticket search.
	/// </summary>
	internal const int MaxAssignedRead = 50;

	internal const int MaxWatchedArchived = 50;

	/// <summary>
	/// Comment ids kept per ticket cursor; the oldest recorded fall off first.
	/// </summary>
	internal const int MaxSeenComments = 500;

	/// <summary>
	/// Assigned keys kept per trigger cursor.
	/// </summary>
	internal const int MaxKnownAssigned = 2000;

	protected override System.TimeSpan Interval => CycleInterval;

	protected override System.TimeSpan MaxJitter => CycleMaxJitter;

	protected override bool RunImmediately => true;

	protected override System.TimeSpan InitialDelay => System.TimeSpan.FromSeconds(20.0);

	/// <summary>
	/// Every dependency except the logger must be non-null; a missing logger becomes a no-op
	/// logger.
	/// </summary>
	public JiraAutomationPoller(
		RunActorRegistry runs,
		IRunStore store,
		AutomationTriggerCatalog triggers,
		IAutomationIngress ingress,
		IIssueTrackerService tracker,
		CursorStore cursors,
		IAutomationSettings settings,
		System.TimeProvider time,
		Microsoft.Extensions.Logging.ILogger<JiraAutomationPoller>? logger = null) : base()
	{
		ArgumentNullException.ThrowIfNull(runs);
		_runs = runs;
		ArgumentNullException.ThrowIfNull(store);
		_store = store;
		ArgumentNullException.ThrowIfNull(triggers);
		_triggers = triggers;
		ArgumentNullException.ThrowIfNull(ingress);
		_ingress = ingress;
		ArgumentNullException.ThrowIfNull(tracker);
		_tracker = tracker;
		ArgumentNullException.ThrowIfNull(cursors);
		_cursors = cursors;
		ArgumentNullException.ThrowIfNull(settings);
		_settings = settings;
		ArgumentNullException.ThrowIfNull(time);
		_time = time;
		_logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<JiraAutomationPoller>.Instance;
	}

	/// <summary>
	/// Cancellation while the token is set ends the cycle quietly; any other failure is logged as a
	/// warning and not rethrown.
	/// </summary>
	protected internal override async System.Threading.Tasks.Task RunCycleAsync(System.Threading.CancellationToken cancellationToken)
	{
		try
		{
			await PollAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (System.Exception error2)
		{
			_logger.LogWarning(error2, "The Jira automation poll failed");
		}
	}

	/// <summary>
	/// Returns the number of events published; when automation is disabled it returns 0 without
	/// reading or saving cursors.
	/// </summary>
	public async System.Threading.Tasks.Task<int> PollAsync(System.Threading.CancellationToken ct)
	{
		if (!(await _settings.IsEnabledAsync(ct).ConfigureAwait(continueOnCapturedContext: false)))
		{
			return 0;
		}
		int published = 0;
		// Queue keys already read this cycle, shared by the live and archived passes.
		System.Collections.Generic.HashSet<string> polled = new System.Collections.Generic.HashSet<string>(RunIndex.KeyComparer);
		try
		{
			foreach (RunActor actor in _runs.Actors)
			{
				Dto.Automation.Runs.AutomationRun run = actor.Run;
				// Only the first Jira expectation of a run decides which ticket is read.
				Dto.Automation.Runs.RunExpectation? expectation = run.Expectations.FirstOrDefault(x => JiraEvents.IsJira(x.Event));
				if (!run.IsFinished && expectation != null)
				{
					(string Connection, string Key)? ticket = JiraEvents.TicketOf(run, expectation);
					if (ticket.HasValue && polled.Add(RunKeys.Jira(ticket.Value.Connection, ticket.Value.Key)))
					{
						// Live runs read comments too, counting only what happened after the run
						// started.
						published += await TicketAsync(run, ticket.Value.Connection, ticket.Value.Key, run.Context.StartedAt, true, ct).ConfigureAwait(continueOnCapturedContext: false);
					}
				}
			}
			System.Collections.Generic.IReadOnlyList<Dto.Automation.Runs.AutomationRun> archived = await WatchedAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			System.DateTimeOffset now = _time.GetUtcNow();
			System.Collections.Generic.HashSet<string> watchedKeys = new System.Collections.Generic.HashSet<string>(RunIndex.KeyComparer);
			foreach (Dto.Automation.Runs.AutomationRun run2 in archived)
			{
				(string Connection, string Key)? ticket2 = JiraEvents.TicketOf(run2, null);
				if (!ticket2.HasValue)
				{
					continue;
				}
				string queueKey2 = RunKeys.Jira(ticket2.Value.Connection, ticket2.Value.Key);
				watchedKeys.Add(queueKey2);
				// A ticket read at 10:00 is skipped at 10:04 and read again at 10:05; a ticket
				// with no read time is read at once.
				if (!_watchReadAt.TryGetValue(queueKey2, out DateTimeOffset lastRead) || !(now - lastRead < ReopenWatchEvery))
				{
					// A ticket already read for a live run is skipped without recording a read
					// time, so it is considered again next cycle.
					if (!polled.Add(queueKey2))
					{
						continue;
					}
					_watchReadAt[queueKey2] = now;
					// Archived runs read status only, counting changes after the run's last
					// update.
					published += await TicketAsync(run2, ticket2.Value.Connection, ticket2.Value.Key, run2.UpdatedAt, false, ct).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			// The keys are copied first because removing entries while enumerating the dictionary
			// would throw.
			foreach (string key in _watchReadAt.Keys.Where((string k) => !watchedKeys.Contains(k)).ToList())
			{
				_watchReadAt.Remove(key);
			}
			System.Collections.Generic.IReadOnlyList<WorkflowTrigger> triggers = await _triggers.ListAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			foreach (WorkflowTrigger trigger in triggers)
			{
				if (string.Equals(trigger.Event, "jira.issue.assigned", System.StringComparison.Ordinal))
				{
					published += await AssignedAsync(trigger, ct).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}
		finally
		{
			// Cursors advanced before a failure are still saved.
			_cursors.Save();
		}
		return published;
	}

	/// <summary>
	/// Reads one ticket, publishes events for status changes and comments past its cursor, then
	/// writes the cursor back; returns the number published.
	/// </summary>
	private async System.Threading.Tasks.Task<int> TicketAsync(Dto.Automation.Runs.AutomationRun run, string connection, string key, System.DateTimeOffset since, bool comments, System.Threading.CancellationToken ct)
	{
		Dto.Automation.Runs.RunMap runMap;
		Zensavex.Domain.Dto.IssueDetail ticket;
		try
		{
			ticket = await _tracker.GetIssueAsync(connection, key, new Zensavex.Domain.Dto.IssueReadOptions(comments, true), ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (System.Exception error) when (!(error is System.OperationCanceledException))
		{
			// A failed read leaves the cursor untouched and counts as nothing published.
			_logger.LogInformation(error, "Run {RunId}: its ticket could not be read this time", run.Id);
			return 0;
		}
		// The cursor is keyed by the key the tracker returns, not the one passed in.
		string queueKey = RunKeys.Jira(connection, ticket.Key);
		Dto.Automation.Runs.RunValue cursor = _cursors.Get(queueKey) ?? Dto.Automation.Runs.RunValue.EmptyMap;
		System.Collections.Generic.List<Dto.Automation.Runs.AutomationEvent> events = new System.Collections.Generic.List<Dto.Automation.Runs.AutomationEvent>();
		long? floor = JiraEvents.HistoryNumber(cursor["status"].AsText());
		// With a status cursor, only changes whose history number exceeds it count, and changes
		// without one are dropped; e.g. cursor 105 with changes 103, 106, 108 keeps 106 and 108.
		// Without a cursor, changes after `since` count.
		System.Collections.Generic.List<Zensavex.Domain.Dto.IssueStatusChange> fresh = ticket.StatusChanges.Where(delegate(Zensavex.Domain.Dto.IssueStatusChange c)
		{
			if (floor.HasValue)
			{
				long value = floor.GetValueOrDefault();
				long? num = JiraEvents.HistoryNumber(c.Id);
				if (num.HasValue)
				{
					long valueOrDefault = num.GetValueOrDefault();
					return valueOrDefault > value;
				}
				return false;
			}
			return c.At > since;
		}).OrderBy((Zensavex.Domain.Dto.IssueStatusChange c) => JiraEvents.HistoryNumber(c.Id) ?? long.MaxValue).ToList();
		// With no stored cursor, the highest history number on the ticket becomes the baseline
		// even when nothing is fresh.
		string? statusCursor = cursor["status"].AsText() ?? ticket.StatusChanges.Select((Zensavex.Domain.Dto.IssueStatusChange c) => JiraEvents.HistoryNumber(c.Id)).Where((long? n) => n.HasValue).Max()?.ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (fresh.Count > 0)
		{
			// Only the newest fresh change raises an event; in the example above one event for
			// 108, and the cursor moves to 108.
			events.Add(JiraEvents.StatusChangedEvent(connection, ticket, fresh[^1], JiraEvents.NamedStatuses(run, null), "poller"));
			statusCursor = fresh[^1].Id;
		}
		System.Collections.Generic.List<string> seen = JiraEvents.TextsOf(cursor["comments"]).ToList();
		// When comments are not read, the stored ids are written back unchanged.
		if (comments)
		{
			System.Collections.Generic.HashSet<string> known = seen.ToHashSet(System.StringComparer.Ordinal);
			foreach (Zensavex.Domain.Dto.IssueComment comment in from c in ticket.Comments
				orderby c.Created ?? c.Updated
				select c)
			{
				if (!known.Add(comment.Id))
				{
					continue;
				}
				seen.Add(comment.Id);
				DateTimeOffset? at = comment.Created ?? comment.Updated;
				// A comment with neither timestamp is recorded as seen but raises no event.
				if (at.HasValue)
				{
					DateTimeOffset value2 = at.GetValueOrDefault();
					// Ids are recorded even when no event is raised, so a comment from before
					// `since`, or one written by Zensavex itself, is skipped for good.
					if (value2 > since && !JiraEvents.IsZensavexComment(comment))
					{
						events.Add(JiraEvents.CommentEvent(connection, ticket, comment, "poller"));
					}
				}
			}
			// Keeps the newest 500 ids; with 520 the first 20 recorded are dropped.
			if (seen.Count > 500)
			{
				System.Collections.Generic.List<string> list = seen;
				int count = list.Count;
				int num2 = count - 500;
				seen = list.Slice(num2, count - num2);
			}
		}
		// Events go out in occurrence order; if a publish throws, the cursor is not written and
		// the same changes are found again next cycle.
		foreach (Dto.Automation.Runs.AutomationEvent item in events.OrderBy((Dto.Automation.Runs.AutomationEvent e) => e.OccurredAt))
		{
			await _ingress.PublishAsync(item, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		runMap = Dto.Automation.Runs.RunValue.Map([
			new System.ValueTuple<string, Dto.Automation.Runs.RunValue>("status", Dto.Automation.Runs.RunValue.Of(statusCursor)),
			new System.ValueTuple<string, Dto.Automation.Runs.RunValue>("comments", Dto.Automation.Runs.RunValue.Texts(seen))
		]);
		_cursors.Set(queueKey, runMap);
		return events.Count;
	}

	/// <summary>
	/// Returns archived runs to watch, reloading from the store at most once per ReopenWatchEvery.
	/// </summary>
	private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Dto.Automation.Runs.AutomationRun>> WatchedAsync(System.Threading.CancellationToken ct)
	{
		ArchiveWatch watch = new ArchiveWatch();
		watch.now = _time.GetUtcNow();
		DateTimeOffset value;
		if (_lastReopenWatch.HasValue)
		{
			value = _lastReopenWatch.GetValueOrDefault();
			if (watch.now - value < ReopenWatchEvery)
			{
				return _watched;
			}
		}
		// Set before loading, so a failed load also waits the full interval and the previous list
		// is returned meanwhile.
		_lastReopenWatch = watch.now;
		try
		{
			System.Collections.Generic.IReadOnlyList<Dto.Automation.Runs.AutomationRun> archived = await _store.LoadArchivedAsync(50, ct).ConfigureAwait(continueOnCapturedContext: false);
			_watched = [.. archived.Where(new System.Func<Dto.Automation.Runs.AutomationRun, bool>(watch.tdm))];
		}
		catch (System.Exception error) when (error is System.IO.IOException || error is System.UnauthorizedAccessException)
		{
			_logger.LogInformation(error, "The run archive could not be read for tickets to watch");
		}
		return _watched;
	}

	/// <summary>
	/// Publishes an assigned event for each ticket that appears in the trigger's search and was not
	/// in its last result; returns how many.
	/// </summary>
	private async System.Threading.Tasks.Task<int> AssignedAsync(WorkflowTrigger trigger, System.Threading.CancellationToken ct)
	{
		string? jql = Jql(trigger);
		// With a jql of "project = X" the query is "assignee = currentUser() AND (project = X)
		// ORDER BY updated DESC".
		string query = "assignee = currentUser()" + ((jql == null) ? "" : (" AND (" + jql + ")")) + " ORDER BY updated DESC";
		Zensavex.Domain.Dto.IssueSearchResult result;
		try
		{
			result = await _tracker.SearchAsync(trigger.Connection, query, 50, Zensavex.Domain.Dto.IssueReadOptions.FieldsOnly, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (System.Exception error) when (!(error is System.OperationCanceledException))
		{
			_logger.LogInformation(error, "Workflow {WorkflowId}: assigned tickets could not be read this time", trigger.Workflow.Id);
			return 0;
		}
		string cursorKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, "assigned:{0}:{1}", trigger.Workflow.Id, trigger.Node.Id);
		// Keys are stored upper-cased and compared ignoring case.
		System.Collections.Generic.List<string> current = result.Issues.Select((Zensavex.Domain.Dto.IssueDetail i) => i.Key.ToUpperInvariant()).ToList();
		Dto.Automation.Runs.RunValue? cursor = _cursors.Get(cursorKey);
		// With no cursor or a changed query, the current result becomes the baseline and nothing
		// is published, so tickets already assigned do not fire.
		if (cursor == null || !string.Equals(cursor["query"].AsText(), query, System.StringComparison.Ordinal))
		{
			_cursors.Set(cursorKey, Dto.Automation.Runs.RunValue.Map([new System.ValueTuple<string, Dto.Automation.Runs.RunValue>("query", Dto.Automation.Runs.RunValue.Of(query)), new System.ValueTuple<string, Dto.Automation.Runs.RunValue>("known", (Dto.Automation.Runs.RunValue)Dto.Automation.Runs.RunValue.Texts(current))]));
			return 0;
		}
		System.Collections.Generic.HashSet<string> known = JiraEvents.TextsOf(cursor["known"]).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
		// The result is newest-updated first, so reversing publishes the oldest new assignment
		// first.
		System.Collections.Generic.List<Zensavex.Domain.Dto.IssueDetail> fresh = result.Issues.Where((Zensavex.Domain.Dto.IssueDetail i) => !known.Contains(i.Key)).Reverse().ToList();
		Dto.Automation.Runs.AutomationEventAddress address = new Dto.Automation.Runs.AutomationEventAddress(trigger.Workflow.Id, trigger.Node.Id);
		foreach (Zensavex.Domain.Dto.IssueDetail issue in fresh)
		{
			Dto.Automation.Runs.AutomationEvent e = JiraEvents.AssignedEvent(trigger.Connection, issue, "poller", null) with
			{
				ForTrigger = address
			};
			await _ingress.PublishAsync(e, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		// When the search was cut off, old keys are kept so tickets past the page do not fire
		// again; otherwise only the current result is kept, so known A, B then result C, A fires
		// C, and B fires again if it returns.
		System.Collections.Generic.List<string> nextKnown = (result.Truncated ? JiraEvents.TextsOf(cursor["known"]).Concat(current).Distinct(System.StringComparer.OrdinalIgnoreCase)
			.ToList() : current);
		// Keeps the last 2000 keys in list order.
		if (nextKnown.Count > 2000)
		{
			System.Collections.Generic.List<string> list = nextKnown;
			int count = list.Count;
			int num = count - 2000;
			nextKnown = list.Slice(num, count - num);
		}
		_cursors.Set(cursorKey, Dto.Automation.Runs.RunValue.Map([new System.ValueTuple<string, Dto.Automation.Runs.RunValue>("query", Dto.Automation.Runs.RunValue.Of(query)), new System.ValueTuple<string, Dto.Automation.Runs.RunValue>("known", (Dto.Automation.Runs.RunValue)Dto.Automation.Runs.RunValue.Texts(nextKnown))]));
		return fresh.Count;
	}

	/// <summary>
	/// Returns the trigger's extra JQL from its "with" mapping, or null when the mapping is absent,
	/// does not render, or the jql is blank.
	/// </summary>
	private static string? Jql(WorkflowTrigger trigger)
	{
		if (!(trigger.Node.Get("with") is Format.YamlMapping yamlMapping))
		{
			return null;
		}
		// Rendered with an empty scope, so the filter cannot depend on run values.
		RunRender runRender = RunTemplateRenderer.RenderTemplateMap(yamlMapping, RunScope.Empty);
		if (!runRender.IsValid)
		{
			return null;
		}
		string text = RunTemplateRenderer.TextOf(runRender.Value["jql"]).Trim();
		if (text.Length != 0)
		{
			return text;
		}
		return null;
	}
}
