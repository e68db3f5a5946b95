using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The <c>jira.issue.statusChanged</c> expectation probe.</summary>
/// <remarks>
/// <para>Reads the ticket's changelog, fetched with <see cref="IssueReadOptions.IncludeStatusHistory"/>,
/// and turns the latest transition since the expectation's baseline into a status-changed event.
/// The transitions before it are reported back by their change keys.</para>
/// </remarks>
public sealed class JiraStatusProbe : IExpectationProbe
{
    /// <summary>Reads an issue with its status history and without its comments.</summary>
    private static readonly IssueReadOptions WithHistory = new(Comments: false, Changelog: true);

    private readonly IIssueTrackerService jira;

    /// <summary>Creates a probe reading the shared issue tracker.</summary>
    public JiraStatusProbe(IIssueTrackerService tracker)
    {
        this.jira = tracker;
    }

    /// <inheritdoc />
    public bool Handles(string eventId) => string.Equals(eventId, "jira.issue.statusChanged", StringComparison.Ordinal);

    /// <inheritdoc />
    public async Task<ProbeResult> ProbeAsync(AutomationRun run, RunExpectation expectation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(expectation);

        // A run with no resolvable ticket is not a failure; the probe simply waits and is asked
        // again later.
        if (JiraEvents.TicketOf(run, expectation) is not (var connection, var key))
        {
            return ProbeResult.NotYet;
        }

        var issue = await jira.GetIssueAsync(connection, key, WithHistory, ct).ConfigureAwait(false);

        var newer = Newer(issue, expectation);
        if (newer.Count is 0)
        {
            return ProbeResult.NotYet;
        }

        // Settle on the LAST transition; everything before it is dismissed.
        var settled = newer[^1];
        var ticketKey = RunKeys.Jira(connection, issue.Key);
        // Only the transitions before the settled one are dismissed; the settled one is either
        // reported or becomes the new baseline.
        var dismissed = newer[..^1].Select(c => JiraEvents.ChangeKey(ticketKey, c.Id)).ToList();

        // Either list of statuses counts.
        var wanted = JiraEvents.TextsOf(expectation.With["statuses"])
            .Concat(JiraEvents.TextsOf(expectation.With["orStatuses"])).ToList();
        // Statuses named elsewhere in the run are added so the event can label them, ignoring case
        // and duplicates.
        var known = wanted.Concat(JiraEvents.NamedStatuses(run)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var at = JiraEvents.StatusChangedEvent(connection, issue, settled, known, "reconcile");
        // With no statuses listed, any transition satisfies the expectation.
        if (wanted.Count is 0 || JiraEvents.AliasesOf(issue, wanted).Count > 0)
        {
            return new ProbeResult(true, at, null, ImmutableCollectionsMarshal.AsImmutableArray(dismissed.ToArray()));
        }

        // Nothing reached a wanted status: move the baseline up to the settled transition.
        var baseline = new RunBaseline(issue.Status.Id, settled.Id, settled.At);
        return new ProbeResult(false, null, baseline, ImmutableCollectionsMarshal.AsImmutableArray(dismissed.ToArray()));
    }

    /// <summary>
    /// The transitions recorded since the expectation's baseline, ordered by changelog number, then by time.
    /// With a numbered <see cref="RunBaseline.ChangelogId"/> only numbered changes past it count;
    /// otherwise changes after the baseline's time, or the registration time, count.
    /// </summary>
    internal static List<IssueStatusChange> Newer(IssueDetail issue, RunExpectation expectation)
    {
        // An unnumbered or absent baseline changelog id yields null here, which switches the
        // filter below to comparing times.
        var since = JiraEvents.HistoryNumber(expectation.Baseline?.ChangelogId);
        // Without a baseline the registration time is the cutoff, so transitions made before the
        // expectation existed never count.
        var at = expectation.Baseline?.At ?? expectation.RegisteredAt;

        // A numbered baseline compares by number; one without a number compares by time.
        return issue.StatusChanges
            .Where(c => since is { } s ? JiraEvents.HistoryNumber(c.Id) is { } n && n > s : c.At > at)
            .OrderBy(c => JiraEvents.HistoryNumber(c.Id) ?? long.MaxValue)
            .ThenBy(c => c.At)
            .ToList();
    }
}
