using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The pull-request expectation probe.</summary>
/// <remarks>
/// <para>Reads the run's pull requests and looks for an event matching the expectation,
/// from their state and, for review and comment expectations, from their activity.</para>
/// </remarks>
public sealed class PullRequestProbe : IExpectationProbe
{
    private readonly IRunPullRequests prs;
    private readonly TimeProvider time;

    public PullRequestProbe(IRunPullRequests prs, TimeProvider time)
    {
        this.prs = prs;
        this.time = time;
    }

    /// <inheritdoc />
    public bool Handles(string eventId) => PullRequestEvents.IsPr(eventId);

    /// <inheritdoc />
    public async Task<ProbeResult> ProbeAsync(AutomationRun run, RunExpectation expectation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(expectation);

        // Only review and comment expectations need each pull request's activity read; state
        // events come from the pull request itself.
        var activity = expectation.Event is "pr.review.changesRequested" or "pr.review.approved" or "pr.comment.created";
        var pulls = await PullRequestEvents.ReadAsync(run, prs, activity, ct).ConfigureAwait(false);

        // No pull request to look at: nothing can have happened yet.
        if (pulls.Count is 0) { return ProbeResult.NotYet; }

        var now = time.GetUtcNow();

        // State events for every pull request read.
        IEnumerable<AutomationEvent> events = PullRequestEvents.StateEvents(run, pulls, _ => false, now, "reconcile");
        if (activity)
        {
            // Review and comment activity since the expectation was registered.
            events = events.Concat(pulls.SelectMany(s => PullRequestEvents.ActivityEvents(s, (_, at) => at > expectation.RegisteredAt, "reconcile")));
        }

        // The first event matching both the id and the filter wins; later matches are dropped.
        var hit = events.FirstOrDefault(e => string.Equals(e.Id, expectation.Event, StringComparison.Ordinal)
                                              && WaitHandler.PassesFilter(e.Payload, expectation.With));
        // A matching pull-request event dismisses no change keys.
        return hit is null ? ProbeResult.NotYet : new ProbeResult(true, hit, null, default);
    }
}
