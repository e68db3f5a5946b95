using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The poller fallback for PR events. On every sweep it looks at each unfinished run that waits on PR events. It reads the current facts of the run's linked PRs (head, state, checks, reviews, comments) and publishes them as events. The trigger reducer alone decides which roles those events start. Repeats are safe because the ingress drops duplicates. Per-PR cursors are stored only after every event from that run has been published. Before a PR is seeded, a newly found activity id fires only when it lands after the run's current cycle started (the run's start for the initial cycle). Otherwise it is adopted as already seen.
/// </summary>
public sealed class PullRequestAutomationPoller : PeriodicSchedulerService {
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromSeconds(10);
    // A lag of a few seconds behind creation is normal, and a PR already checked before its run started is the cycle's due baseline; the window is for a PR first *discovered* already checked — linked later, or the app was not running when the run started.
    public static readonly TimeSpan UncheckedHeadGrace = TimeSpan.FromMinutes(10);
    // Cap on remembered activity ids per PR; the oldest age out first.
    internal const int MaxSeen = 500;

    private readonly RunActorRegistry _runs;
    private readonly IAutomationIngress _ingress;
    private readonly IRunPullRequests _prs;
    private readonly CursorStore _cursors;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public PullRequestAutomationPoller(RunActorRegistry runs, IAutomationIngress ingress, IRunPullRequests prs, CursorStore cursors, TimeProvider time, ILogger<PullRequestAutomationPoller>? logger = null) {
        _runs = runs ?? throw new ArgumentNullException(nameof(runs));
        _ingress = ingress ?? throw new ArgumentNullException(nameof(ingress));
        _prs = prs ?? throw new ArgumentNullException(nameof(prs));
        _cursors = cursors ?? throw new ArgumentNullException(nameof(cursors));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? NullLogger<PullRequestAutomationPoller>.Instance;
    }

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected override bool RunImmediately => true;

    protected override TimeSpan InitialDelay => TimeSpan.FromSeconds(25);

    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken) {
        try {
            await PollAsync(cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        } catch (Exception ex) {
            _logger.LogWarning(ex, "The PR automation poll failed");
        }
    }

    /// <summary>One sweep. Returns how many events were published.</summary>
    public async Task<int> PollAsync(CancellationToken ct) {
        var total = 0;
        try {
            foreach (var actor in _runs.Actors) {
                var run = actor.Run;
                // Finished runs, and runs with no expectation on a PR event, are skipped.
                if (run.IsFinished || !run.Expectations.Any(x => PullRequestEvents.IsPr(x.Event)))
                    continue;
                total += await RunAsync(run, ct).ConfigureAwait(false);
            }
        } finally {
            // Runs before a failure have already set their cursors, so the save still happens when
            // a later run throws.
            _cursors.Save();
        }
        return total;
    }

    private async Task<int> RunAsync(AutomationRun run, CancellationToken ct) {
        IReadOnlyList<PullRequestSnapshot> links;
        try {
            links = await PullRequestEvents.ReadAsync(run, _prs, withComments: true, ct).ConfigureAwait(false);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger.LogInformation(ex, "Run {RunId}: its PRs could not be read this time", run.Id);
            return 0;
        }
        if (links.Count == 0)
            return 0;
        var now = _time.GetUtcNow();
        // With no cycles yet, the run's start is the baseline.
        var cycleStart = run.Cycles.IsEmpty ? run.Context.StartedAt : run.Cycles[^1].StartedAt;
        // Cursor values to write once every key's ingress succeeded: partial progress must stay retryable or the run would miss facts the log is seeing for the first time.
        var firstSeen = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        var cursors = new List<(string Key, RunValue Value)>();
        var activity = new List<AutomationEvent>();
        foreach (var snapshot in links.Where(static s => s.Pr is not null)) {
            var cursor = _cursors.Get(snapshot.Key) ?? RunValue.EmptyMap;
            var head = snapshot.HeadSha;
            // The first sweep that sees a run's HEAD seals its own moment; reading back the stored timestamp keeps that sealed moment through restarts, and a moved HEAD (SHA-keyed cursors forget the old one) counts as just observed.
            var headSeenAt = string.Equals(cursor["head"].AsText(), head, StringComparison.Ordinal) && DateTimeOffset.TryParse(cursor["headSeenAt"].AsText(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stored) ? stored : now;
            firstSeen[snapshot.Key] = headSeenAt;
            // Activity ids already seen are remembered per PR. Before the PR is seeded, a new id fires only when it lands after the current cycle started; otherwise it is adopted as seen.
            var seeded = cursor["seeded"] is RunBool { Value: true };
            var seen = JiraEvents.TextsOf(cursor["seen"]).ToList();
            var known = seen.ToHashSet(StringComparer.Ordinal);
            activity.AddRange(PullRequestEvents.ActivityEvents(snapshot, (id, at) => {
                // An id already remembered, or repeated within this read, never fires again.
                if (!known.Add(id))
                    return false;
                seen.Add(id);
                // Once seeded, every new id fires; unseeded, only ids after cycleStart do.
                return seeded || at > cycleStart;
            }, "poller"));
            // Keeps the newest ids. For example, 503 ids become Slice(3, 500), dropping the three
            // oldest.
            if (seen.Count > MaxSeen)
                seen = seen.Slice(seen.Count - MaxSeen, MaxSeen);
            // Seeded is always written true, so from the next stored cursor on every new id fires.
            cursors.Add((snapshot.Key, RunValue.Map([
                ("head", RunValue.Of(head)),
                ("headSeenAt", RunValue.Of(headSeenAt.ToString("O", CultureInfo.InvariantCulture))),
                ("seeded", RunValue.True),
                ("seen", RunValue.Texts(seen)),
            ])));
        }
        var published = 0;
        // A PR is past grace when its head was first seen at least ten minutes ago. For example,
        // seen at 12:00 and now 12:10 gives true. Snapshots without a Pr have no firstSeen entry
        // and give false. State events are published before activity.
        foreach (var ev in PullRequestEvents.StateEvents(run, links, snapshot => firstSeen.TryGetValue(snapshot.Key, out var seenAt) && now - seenAt >= UncheckedHeadGrace, now, "poller").Concat(activity)) {
            // Events the ingress reports as duplicates are not counted.
            if (!(await _ingress.PublishAsync(ev, ct).ConfigureAwait(false)).Duplicate)
                published++;
        }
        // A throwing publish leaves none of this run's cursors set, so the next sweep republishes
        // and the ingress drops repeats.
        foreach (var (key, value) in cursors)
            _cursors.Set(key, value);
        return published;
    }
}
