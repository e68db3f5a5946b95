using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Bridge from the pull-request observation to the automation event bus: the
/// cycle's tracked pull requests are read once through
/// <see cref="IRunPullRequests"/>, and provider-neutral <c>pr.*</c> events are
/// derived from the observed states — a lifecycle event on every state change,
/// and a cycle-level <c>pr.ready</c> when they all hold together.
/// </summary>
public static class PullRequestEvents
{
    public const string ChecksFailed = "pr.checks.failed";

    public const string ChecksPassed = "pr.checks.passed";

    public const string ChangesRequested = "pr.review.changesRequested";

    public const string Approved = "pr.review.approved";

    public const string CommentCreated = "pr.comment.created";

    public const string Conflict = "pr.conflict";

    public const string Ready = "pr.ready";

    public const string Merged = "pr.merged";

    public const string Closed = "pr.closed";

    private const int MaxReviewComments = 30;

    /// <summary>
    /// Whether an event id names a pull-request event of this module
    /// (<c>pr.checks.failed</c>, <c>pr.ready</c>, ...).
    /// </summary>
    public static bool IsPr(string eventId) =>
        eventId is not null && eventId.StartsWith("pr.", StringComparison.Ordinal);

    /// <summary>
    /// The pull requests a cycle is proceeding on: those linked to that cycle,
    /// or — for a run still at its intake, whose cycle nothing has stamped yet —
    /// the most recent cycle among them.
    /// </summary>
    public static IReadOnlyList<RunPullRequestLink> CycleLinks(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        // Links with no repository are dropped here, which is what lets ReadAsync dereference
        // RepositoryId without a check.
        var all = run.Links.PullRequests.Where(l => l.RepositoryId is not null).ToList();
        if (all.Count == 0)
        {
            return [];
        }

        // Links already stamped with the run's cycle take precedence. Only when none match does
        // the most recent cycle among the links stand in.
        var one = all.Where(l => l.Cycle == run.Context.Cycle).ToList();
        if (one.Count > 0)
        {
            return one;
        }

        var latest = all.Max(l => l.Cycle);
        return [.. all.Where(l => l.Cycle == latest)];
    }

    /// <summary>
    /// Reads the observed states of a cycle's tracked pull requests.
    /// </summary>
    public static async Task<IReadOnlyList<PullRequestSnapshot>> ReadAsync(
        AutomationRun run,
        IRunPullRequests prs,
        bool withComments,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(prs);

        var snapshots = new List<PullRequestSnapshot>();

        foreach (var link in CycleLinks(run))
        {
            // The links only come from `create`, where the repository is bound.
            var repository = link.RepositoryId!.Value;
            var pr = await prs.GetAsync(repository, link.Id, ct).ConfigureAwait(false);
            // Checks, reviews and comments are fetched only for an Open or Draft pull request. A
            // missing, merged or closed one gets empty lists, so it makes no provider calls.
            var checks = pr is not null &&
                pr.State is PullRequestState.Open or PullRequestState.Draft &&
                pr.SourceSha is { Length: > 0 }
                ? await prs.ChecksAsync(repository, link.Id, pr.SourceSha, ct).ConfigureAwait(false)
                : [];
            var reviews = pr is not null && pr.State is PullRequestState.Open or PullRequestState.Draft
                ? await prs.ReviewsAsync(repository, link.Id, ct).ConfigureAwait(false)
                : [];
            // Comments are fetched only when the caller asks for them, and otherwise stay empty
            // for the review payloads as well.
            var comments = pr is not null && withComments && pr.State is PullRequestState.Open or PullRequestState.Draft
                ? await prs.CommentsAsync(repository, link.Id, ct).ConfigureAwait(false)
                : [];

            snapshots.Add(new PullRequestSnapshot(link, pr, checks, reviews, comments));
        }

        return snapshots;
    }

    /// <summary>
    /// The single verdict a pull request's checks reduce to.
    /// </summary>
    public static PullRequestChecks ChecksOf(IReadOnlyList<PrCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);

        if (checks.Count == 0)
        {
            return PullRequestChecks.None;
        }

        if (checks.Any(c => c.State == PrCheckState.Pending))
        {
            return PullRequestChecks.Pending;
        }

        // Pending takes priority over failure, so a failed check is reported only once every check
        // has settled. Cancelled and TimedOut count as failures.
        return checks.Any(c => c.State is PrCheckState.Failure or PrCheckState.Canceled or PrCheckState.Error)
            ? PullRequestChecks.Failed
            : PullRequestChecks.Passed;
    }

    /// <summary>
    /// Whether any reviewer's latest standing review asks for changes.
    /// </summary>
    public static bool ChangesOutstanding(IReadOnlyList<PrReviewDto> reviews)
    {
        ArgumentNullException.ThrowIfNull(reviews);

        return reviews
            .Where(r => !r.AuthorIsMe && r.Verdict is
                PrReviewVerdict.Approved or
                PrReviewVerdict.ChangesRequested or
                PrReviewVerdict.Dismissed)
            .GroupBy(r => r.AuthorExternalId, StringComparer.Ordinal)
            .Any(g => g.OrderBy(r => r.SubmittedAt).Last().Verdict == PrReviewVerdict.ChangesRequested);
    }

    /// <summary>
    /// Derives the pull-request events implied by the observed snapshots:
    /// for every tracked pull request the current verdict of each automatable
    /// facet, and — for a cycle sitting on several open pull requests together —
    /// the cycle-level <c>pr.ready</c> when every one of them is green and
    /// unreviewed-against.
    /// </summary>
    /// <param name="run">The run the snapshots were read from: its cycle, and the step paging stamps onto the events.</param>
    /// <param name="snapshots">The observed states — <see cref="ReadAsync"/>.</param>
    /// <param name="uncheckedHeadPasses">
    /// Whether a pull request whose head carries no checks at all passed on the
    /// provider's word — a host with no continuous-integration pipeline is green
    /// with nothing to wait for, and waiting for a check that never exists
    /// would hold such a pull request behind <see cref="ChecksPassed"/> forever.
    /// </param>
    /// <param name="now">The stamp of the generated events.</param>
    /// <param name="source">The automation name to stamp on the generated events.</param>
    public static IReadOnlyList<AutomationEvent> StateEvents(
        AutomationRun run,
        IReadOnlyList<PullRequestSnapshot> snapshots,
        Func<PullRequestSnapshot, bool> uncheckedHeadPasses,
        DateTimeOffset now,
        string source)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(uncheckedHeadPasses);

        var result = new List<AutomationEvent>();

        // A pull request that no longer resolves left the cycle — it was closed
        // and deleted in the meantime, so it neither blocks the cycle nor ends
        // it (an open one is still out there).
        var open = snapshots.Where(s => s.Pr is not null).ToList();
        var ready = new List<PullRequestSnapshot>();

        foreach (var snapshot in open)
        {
            if (snapshot.IsClosed)
            {
                // Terminal-without-merge: the cycle ends here, through an event a
                // cycle's `every` can name (`:every pr.merged=false` ends it in
                // either terminal outcome; `pr.merged=true` requires the merge).
                result.Add(Event(
                    Closed,
                    $"{snapshot.Key}:terminal:closed",
                    snapshot.Key,
                    now,
                    RunValue.Map(("pullRequest", Value(snapshot))),
                    source));

                continue;
            }

            // This also skips pull requests without a head sha, because the checks, conflict and
            // ready dedupe keys are all built from the sha.
            if (!snapshot.IsOpen || snapshot.HeadSha is null)
            {
                continue;
            }

            var checks = ChecksOf(snapshot.Checks);
            // A head with no checks at all passes only when the caller's callback says so. Pending
            // never passes, and Failed is handled separately and never counts as passing.
            var headPasses = checks == PullRequestChecks.Passed ||
                (checks == PullRequestChecks.None && uncheckedHeadPasses(snapshot));

            if (checks == PullRequestChecks.Failed)
            {
                result.Add(Event(
                    ChecksFailed,
                    $"{snapshot.Key}:checks:{snapshot.HeadSha}:failed",
                    snapshot.Key,
                    now,
                    ChecksPayload(snapshot, snapshot.HeadSha),
                    source));
            }
            else if (headPasses)
            {
                result.Add(Event(
                    ChecksPassed,
                    $"{snapshot.Key}:checks:{snapshot.HeadSha}:passed",
                    snapshot.Key,
                    now,
                    ChecksPayload(snapshot, snapshot.HeadSha),
                    source));
            }

            // HasConflicts is compared to true because null means the provider has not reported a
            // conflict state, and that case is not treated as a conflict.
            if (snapshot.Pr!.HasConflicts == true)
            {
                result.Add(Event(
                    Conflict,
                    $"{snapshot.Key}:conflict:{snapshot.HeadSha}",
                    snapshot.Key,
                    now,
                    RunValue.Map(("pullRequest", Value(snapshot)), ("headSha", RunValue.Of(snapshot.HeadSha))),
                    source));

                continue;
            }

            // Only State Open can be ready, so a Draft with passing checks is left out. A conflict
            // never reaches this test, because the conflict branch continues first.
            if (headPasses && snapshot.Pr.State is PullRequestState.Open && !ChangesOutstanding(snapshot.Reviews))
            {
                ready.Add(snapshot);
            }
        }

        // The cycle-level events only describe a run whose every pull request
        // could be read this time: until then it proceeds against what it knows.
        if (open.Count == 0 ||
            open.Count < snapshots.Count ||
            open.Any(s => s.IsClosed))
        {
            return result;
        }

        var all = RunValue.List(open.Select(Value));
        var first = open[0];

        if (open.All(s => s.IsMerged))
        {
            // A single pull request uses a key that depends only on the PR, so its merge fires
            // once. Several pull requests share one aggregate key for the whole cycle.
            var dedupe = open.Count == 1
                ? $"{first.Key}:merged"
                : Aggregate(run, "merged", open.Select(s => s.Key));

            result.Add(Event(Merged, dedupe, first.Key, now, RunValue.Map(
                ("pullRequest", Value(first)),
                ("pullRequests", all)), source));
        }
        else if (ready.Count > 0 && open.All(s => s.IsMerged || ready.Contains(s)))
        {
            // Each member is "key@headSha", so a new commit on any pull request gives a new
            // aggregate key and a fresh pr.ready. An unchanged head set repeats the same key.
            var members = open.Select(s => $"{s.Key}@{s.HeadSha}").ToList();
            var dedupe = open.Count == 1
                ? $"{first.Key}:ready:{first.HeadSha}"
                : Aggregate(run, "ready", members);

            result.Add(Event(Ready, dedupe, first.Key, now, RunValue.Map(
                ("pullRequest", Value(first)),
                ("pullRequests", all),
                ("headShas", RunValue.Texts(open.Select(s => s.HeadSha)))), source));
        }

        return result;
    }

    /// <summary>
    /// Derives the pull-request comment and review events a snapshot implies:
    /// one <see cref="CommentCreated"/> or
    /// <see cref="ChangesRequested"/>/<see cref="Approved"/> event per new foreign
    /// review or comment, so a filter can route a cycle on the concrete human
    /// feedback.
    /// </summary>
    /// <param name="snapshot">The observed pull request, with its comments.</param>
    /// <param name="isNew">
    /// Whether a never-observed thing — a comment <em>or</em> a review, told
    /// apart by the dedupe key's prefix (<c>comment:</c> or <c>review:</c>) — was
    /// created at that instant, so an event is only ever generated once.
    /// </param>
    /// <param name="source">The automation name to stamp on the generated events.</param>
    public static IReadOnlyList<AutomationEvent> ActivityEvents(
        PullRequestSnapshot snapshot,
        Func<string, DateTimeOffset, bool> isNew,
        string source)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(isNew);

        // Ordered by when they happened, so a batch offered in one move leaves
        // in that order.
        var result = new List<(DateTimeOffset At, AutomationEvent Event)>();

        // One event per review, carrying the verdict and the tracked pull
        // request, the reviewer, and the open comments on it.
        // Only an event a watcher could be waiting for: foreign account, an
        // approving or blocking verdict. Reviews carry their own watermark,
        // beside comments, so a review and a comment created in the same instant
        // each surface once.
        foreach (var review in snapshot.Reviews)
        {
            var eventId = review.Verdict switch
            {
                PrReviewVerdict.Approved => Approved,
                PrReviewVerdict.ChangesRequested => ChangesRequested,
                _ => null,
            };

            // The review is checked for a known verdict and a foreign author before isNew. Because
            // the && chain stops early, isNew is never asked about a review that would produce no
            // event, which matters if asking marks the review as seen.
            if (eventId is not null && !review.AuthorIsMe && isNew($"review:{review.ExternalId}", review.SubmittedAt))
            {
                var payload = RunValue.Map(
                    ("pullRequest", Value(snapshot)),
                    ("review", RunValue.Map(
                        ("id", RunValue.Of(review.ExternalId)),
                        ("author", RunValue.Of(review.AuthorLogin ?? review.AuthorExternalId)),
                        ("verdict", RunValue.Of(JsonNamingPolicy.CamelCase.ConvertName(review.Verdict.ToString()))),
                        ("submittedAt", RunValue.Of(review.SubmittedAt.ToString("O", CultureInfo.InvariantCulture))))),
                    ("author", RunValue.Of(review.AuthorLogin ?? review.AuthorExternalId)),
                    ("comments", RunValue.List(snapshot.Comments
                        .Where(c => !c.AuthorIsMe && (!c.ResolutionKnown || !c.IsResolved))
                        .OrderBy(c => c.CreatedAt)
                        .Take(MaxReviewComments)
                        .Select(Comment))));

                result.Add((
                    review.SubmittedAt,
                    Event(
                        eventId,
                        $"{snapshot.Key}:review:{review.ExternalId}",
                        snapshot.Key,
                        review.SubmittedAt,
                        payload,
                        source)));
            }
        }

        foreach (var comment in snapshot.Comments)
        {
            // The "comment:" prefix keeps comment ids in a separate isNew namespace from "review:"
            // ids, so equal ids from the two kinds do not collide.
            if (comment.AuthorIsMe || !isNew($"comment:{comment.ExternalId}", comment.CreatedAt))
            {
                continue;
            }

            var payload = RunValue.Map(
                ("pullRequest", Value(snapshot)),
                ("comment", Comment(comment)),
                ("body", RunValue.Of(comment.Body)),
                ("author", RunValue.Of(comment.AuthorLogin ?? comment.AuthorExternalId)));

            result.Add((
                comment.CreatedAt,
                Event(
                    CommentCreated,
                    $"{snapshot.Key}:comment:{comment.ExternalId}",
                    snapshot.Key,
                    comment.CreatedAt,
                    payload,
                    source)));
        }

        var all = new List<AutomationEvent>();
        // Sorting by timestamp merges reviews and comments into one chronological stream. Each
        // event's own timestamp is the review or comment time, not now.
        all.AddRange(result.OrderBy(e => e.At).Select(e => e.Event));

        return all;
    }

    /// <summary>
    /// The bounded payload of a pull request.
    /// </summary>
    public static RunValue Value(PullRequestSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(s);

        var link = s.Link;
        var pr = s.Pr;

        return RunValue.Map(
            ("provider", RunValue.Of(link.Provider)),
            ("repository", RunValue.Of(link.Repository)),
            ("id", RunValue.Of(link.Id)),
            // The provider's own URL from a live read.
            ("url", RunValue.Of(pr?.ExternalUrl ?? link.Url)),
            ("headSha", RunValue.Of(s.HeadSha)),
            ("state", RunValue.Of(pr is not null ? JsonNamingPolicy.CamelCase.ConvertName(pr.State.ToString()) : link.State)),
            ("sourceBranch", RunValue.Of(pr?.SourceBranch ?? link.SourceBranch)),
            ("targetBranch", RunValue.Of(pr?.TargetBranch ?? link.TargetBranch)),
            ("title", RunValue.Of(pr?.Title ?? link.Title)),
            ("repositoryId", RunValue.Of(link.RepositoryId?.ToString())));
    }

    /// <summary>
    /// The bounded payload of a checks event.
    /// </summary>
    private static RunValue ChecksPayload(PullRequestSnapshot s, string sha)
    {
        return RunValue.Map(
            ("pullRequest", Value(s)),
            ("headSha", RunValue.Of(sha)),
            ("checks", RunValue.List(s.Checks.Select(c => RunValue.Map(
                ("name", RunValue.Of(c.Name)),
                ("state", RunValue.Of(JsonNamingPolicy.CamelCase.ConvertName(c.State.ToString()))),
                ("url", RunValue.Of(c.Url)),
                ("description", RunValue.Of(c.Description)))))),
            ("failed", RunValue.Texts(s.Checks
                .Where(c => c.State is PrCheckState.Failure or PrCheckState.Canceled or PrCheckState.Error)
                .Select(c => c.Name))));
    }

    /// <summary>
    /// The bounded payload of a pull request comment.
    /// </summary>
    private static RunValue Comment(PrCommentDto c) => RunValue.Map(
        ("id", RunValue.Of(c.ExternalId)),
        ("author", RunValue.Of(c.AuthorLogin ?? c.AuthorExternalId)),
        ("body", RunValue.Of(c.Body)),
        ("path", RunValue.Of(c.FilePath)),
        ("line", c.Line is int line ? RunValue.Of(line) : RunValue.Null),
        ("createdAt", RunValue.Of(c.CreatedAt.ToString("O", CultureInfo.InvariantCulture))));

    /// <summary>
    /// The dedupe key of a cycle-level event spanning several pull requests:
    /// actor-free, naming the cycle and the member states — so the same
    /// condition under the same head set is one event, and a new commit or a
    /// new pull request is a new one.
    /// </summary>
    private static string Aggregate(AutomationRun run, string kind, IEnumerable<string> members)
    {
        // The digest covers only the sorted member strings, so the result does not depend on the
        // order the pull requests were read in. The run id and cycle in the prefix keep two cycles
        // with the same heads apart. Sorting is case-insensitive, and the digest is the first 16
        // hex characters of SHA-256, which is 64 bits.
        var digest = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join("\n", members.Order(StringComparer.OrdinalIgnoreCase)))))[..16];

        return string.Create(CultureInfo.InvariantCulture, $"prs:{run.Id}:c{run.Context.Cycle}:{kind}:{digest}");
    }

    /// <summary>
    /// A generated pull-request event, stamped with the automation's name.
    /// </summary>
    private static AutomationEvent Event(string id, string dedupe, string? correlation, DateTimeOffset at, RunValue payload, string source)
    {
        return new AutomationEvent(id, null, dedupe, correlation, at, payload, source);
    }
}
