/*
 * Builds the set of run actions and trigger events that automation runs can refer to. Actions come
 * from registered IRunAction instances: the list is deduplicated by Uses, keeping the first,
 * sorted ordinally and cached after the first call. Entries from the optional local element store
 * are then appended, unless a registered action already has the same Uses. Events are a fixed
 * static list. The static helpers query any catalog with exact, case-sensitive matching.
 */
using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The registered catalog plus every locally installed element.</summary>
public sealed class RunCapabilityCatalog : IRunCapabilityCatalog
{
    /// <summary>
    /// Group tags passed as the last argument of each KnownEvents entry.
    /// </summary>
    private const string Jira = "jira";
    private const string Pr = "pr";
    private const string Telegram = "telegram";
    private const string Zensavex = "zensavex";

    private readonly Func<IEnumerable<IRunAction>> _actions;
    private readonly LocalElementStore? _elements;

    /// <summary>
    /// Null until the first Actions call, so the action factory runs only once per instance; there
    /// is no locking around the assignment.
    /// </summary>
    private ImmutableArray<RunActionInfo>? _registered;

    public RunCapabilityCatalog(IEnumerable<IRunAction> actions, LocalElementStore? elements = null)
        : this(() => actions, elements)
    {
        // The chained constructor gets a non-null lambda even when actions is null, so a null
        // sequence is rejected here, not there.
        ArgumentNullException.ThrowIfNull(actions);
    }

    public RunCapabilityCatalog(Func<IEnumerable<IRunAction>> actions, LocalElementStore? elements = null)
    {
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _elements = elements;
    }

    public IReadOnlyList<RunActionInfo> Actions()
    {
        // For registered Uses "b", "a", "b", the first "b" is kept and the result is "a", "b".
        var registered = _registered ??= _actions().Select(a => a.Info).GroupBy(i => i.Uses, StringComparer.Ordinal)
            .Select(g => g.First()).OrderBy(i => i.Uses, StringComparer.Ordinal).ToArray().ToImmutableArray();

        if (_elements is null)
            return registered;

        // Unlike the registered list, the store is read again on every call, and every local
        // element is reported with Writes set to true.
        var local = _elements.List()
            .Select(e => new RunActionInfo(e.Uses, e.Title, e.Inputs, Writes: true))
            .Where(i => !registered.Any(r => string.Equals(r.Uses, i.Uses, StringComparison.Ordinal)));

        // Registered entries come first in their sorted order, and local ones follow in store
        // order.
        var combined = new System.Collections.Generic.List<RunActionInfo>();
        foreach (var i in registered)
            combined.Add(i);

        combined.AddRange(local);

        return combined.AsReadOnly();
    }

    public IReadOnlyList<RunEventInfo> Events() => KnownEvents;

    /// <summary>
    /// <see cref="IRunCapabilityCatalog.Actions"/> but accepting an alias — replaying a history frozen before
    /// the rename still resolves.
    /// </summary>
    public static RunActionInfo? Find(IRunCapabilityCatalog catalog, string uses)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(uses);
        // The search runs in Actions order, so a registered action wins over a local one with the
        // same Uses or alias.
        return catalog.Actions().FirstOrDefault(a => string.Equals(a.Uses, uses, StringComparison.Ordinal) || a.Aliases.Contains(uses, StringComparer.Ordinal));
    }

    /// <summary>Is this one of what we know how to deliver?</summary>
    public static bool IsKnownEvent(IRunCapabilityCatalog catalog, string eventId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(eventId);
        // An event matches only when its Id is exactly equal; for example, "PR.merged" does not
        // match "pr.merged".
        return catalog.Events().Any(e => string.Equals(e.Id, eventId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Every event a run can be started by.
    /// </summary>
    public static ImmutableArray<RunEventInfo> KnownEvents { get; } =
    [
        // Jira
        new("jira.issue.assigned", "Jira: issue assigned to me", ["jql"], Jira),
        new("jira.issue.statusChanged", "Jira: issue status changed", ["statuses", "orStatuses"], Jira),
        new("jira.comment.created", "Jira: new comment", [], Jira),

        // Pull / merge requests
        new("pr.checks.failed", "PR/MR: checks failed on the current head", ["ref"], Pr),
        new("pr.checks.passed", "PR/MR: checks passed on the current head", ["ref"], Pr),
        new("pr.review.changesRequested", "PR/MR: changes requested", [], Pr),
        new("pr.review.approved", "PR/MR: approved", [], Pr),
        new("pr.comment.created", "PR/MR: new comment", [], Pr),
        new("pr.conflict", "PR/MR: merge conflict", [], Pr),
        new("pr.ready", "PR/MR: ready to merge (checks passed, no changes requested)", [], Pr),
        new("pr.merged", "PR/MR: merged", [], Pr),
        new("pr.closed", "PR/MR: closed without merge", [], Pr),

        // Telegram
        new("telegram.reply", "Telegram: reply in the run's topic", [], Telegram),
        new("telegram.message", "Telegram: message in the group", [], Telegram),

        // Zensavex
        new("zensavex.manual", "Zensavex: started by hand", [], Zensavex),
        new("deploy.finished", "Deploy finished (sent with zensavex automation event)", [], Zensavex),
        new("schedule", "Schedule", ["days", "at", "lead", "timeZone", "ifMissed"], Zensavex),
    ];
}
