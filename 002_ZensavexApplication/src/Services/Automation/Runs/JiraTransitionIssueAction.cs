/*
 * Moves a Jira issue to a target status through the issue tracker service, and can check
 * afterwards whether that move already happened. ExecuteAsync and ProbeAsync both parse the
 * targets from the step's arguments. Both then read the issue with its changelog and the
 * transitions Jira offers now, and turn the targets into status ids through TargetIds.
 * ExecuteAsync then either accepts the current status or performs one transition. ProbeAsync
 * instead looks for the move in the changelog since the recorded intent. Both build the same
 * output shape through Output, which adds a handoff map when asked.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

public sealed class JiraTransitionIssueAction(IIssueTrackerService tracker) : IRunAction
{
    public const string Id = "jira.transitionIssue";

    /// <summary>
    /// The changelog is read because LandedAsync needs the status changes and OutputAsync needs the
    /// latest changelog id; comments are not needed.
    /// </summary>
    private static readonly IssueReadOptions WithHistory = new(Comments: false, Changelog: true);

    // What the intent and the read of changelog.created may differ by: the Cloud clocks are
    // near-enough synchronised, and "not earlier" is the whole of the check.
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);

    public string Uses => Id;

    /// <summary>
    /// These are the argument names the action accepts; Writes marks that executing it changes the
    /// issue.
    /// </summary>
    public RunActionInfo Info { get; } = new(
        Id,
        "Jira: Transition issue",
        [ "issue", "to", "transition", "handoff", "acceptIfAlready" ],
        Writes: true);

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        var issueKey = JiraAddCommentAction.IssueOf(request);
        var connection = JiraAddCommentAction.ConnectionOf(request);
        // Throws before any call to Jira when neither a status nor a transition id is given.
        var (targets, transitionId) = TargetsOf(request);

        var issue = await tracker.GetIssueAsync(connection, issueKey, WithHistory, ct).ConfigureAwait(false);
        var transitions = await tracker.GetTransitionsAsync(connection, issueKey, ct).ConfigureAwait(false);
        // Both reads come first because targets resolve against the issue's current status and the
        // transitions offered to it.
        var ids = TargetIds(targets, transitionId, issue, transitions);

        // With acceptIfAlready on, which is the default, an issue already in a target status is
        // left alone. It is reported with transitioned false and no transition.
        if (ActionArgs.Bool(request.With, "acceptIfAlready", fallback: true)
            && ids.Contains(issue.Status.Id, StringComparer.Ordinal))
        {
            return await OutputAsync(request, issue, issue.Status, transition: null,
                                     transitioned: false, connection, ct).ConfigureAwait(false);
        }

        // An explicit transition id wins. Otherwise targets are tried in their given order, and
        // the first one an offered transition leads to is picked. For example, targets resolved to
        // "3" then "10001", with only a transition to 10001 offered, pick that transition.
        var transition = transitionId is not null
            ? transitions.FirstOrDefault(candidate => string.Equals(candidate.Id, transitionId, StringComparison.Ordinal))
            : ids.Select(id => transitions.FirstOrDefault(candidate => string.Equals(candidate.To.Id, id, StringComparison.Ordinal)))
                 .FirstOrDefault(candidate => candidate is not null);

        if (transition is null)
        {
            var wanted = transitionId is not null ? "transition " + transitionId : "“" + string.Join("”, “", targets) + "”";
            // Each destination is listed once, since several transitions can lead to the same
            // status.
            var offered = transitions.Count == 0
                ? "nothing"
                : string.Join(", ", transitions.Select(candidate => candidate.To.Name + " (" + candidate.To.Id + ")").Distinct());

            throw new InvalidOperationException(
                $"{issueKey} cannot move to {wanted} from “{issue.Status.Name}”. Jira offers: {offered}.");
        }

        // After this call the new status is taken from the transition's destination, not from a
        // fresh read of the issue.
        await tracker.TransitionAsync(connection, issueKey, transition.Id, ct).ConfigureAwait(false);

        return await OutputAsync(request, issue, transition.To, transition,
                                 transitioned: true, connection, ct).ConfigureAwait(false);
    }

    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        var issueKey = JiraAddCommentAction.IssueOf(request);
        var connection = JiraAddCommentAction.ConnectionOf(request);
        var (targets, transitionId) = TargetsOf(request);

        var issue = await tracker.GetIssueAsync(connection, issueKey, WithHistory, ct).ConfigureAwait(false);
        var transitions = await tracker.GetTransitionsAsync(connection, issueKey, ct).ConfigureAwait(false);
        var ids = TargetIds(targets, transitionId, issue, transitions);

        // A transition named only by id may be unknown to this Jira the way it is unknown to the
        // intent, and no match then is an outcome to read, not a failure to repeat.
        var anyTarget = transitionId is not null
                     && targets.Count == 0
                     && !transitions.Any(candidate => string.Equals(candidate.Id, transitionId, StringComparison.Ordinal));

        // anyTarget lets any status change since the intent count, because an unknown transition
        // id with no targets leaves no ids to match.
        var landed = await LandedAsync(request, connection, issue, ids, anyTarget, ct).ConfigureAwait(false);

        if (landed is not null)
        {
            // A change record with an empty or missing source id leaves from as null.
            var from = landed.FromStatusId is { Length: > 0 } fromId
                ? StatusOf(fromId, landed.FromStatusName, issue, transitions)
                : null;

            var to = StatusOf(landed.ToStatusId, landed.ToStatusName, issue, transitions);

            return Output(request, issueKey, from, to, transition: null, transitioned: true, landed.Id);
        }

        // Without a matching changelog entry, an issue already in a target status still counts as
        // moved, with the latest changelog id as reference. Otherwise null reports the move as not
        // made.
        return ids.Contains(issue.Status.Id, StringComparer.Ordinal)
            ? Output(request, issueKey, null, issue.Status, transition: null, transitioned: true, issue.LatestChangelogId)
            : null;
    }

    // The changelog records each move's author and moment, so another actor walking the issue to
    // one of our targets in the same few minutes reads as ours. The window is the intent's
    // (minus what clocks differ by), candidates are the issue's own target moves not before it,
    // and of the moves by us the latest wins – by moment, then by id of the record.
    private async Task<IssueStatusChange?> LandedAsync(
        ActionRequest request, string connection, IssueDetail issue,
        IReadOnlyList<string> ids, bool anyTarget, CancellationToken ct)
    {
        var intent = EffectLedger.Find(request.Run, request.EffectKey);
        // Without a recorded intent or a changelog read there is no window to search, so nothing
        // is found.
        if (intent is null || !issue.ChangelogRead)
        {
            return null;
        }

        // An intent recorded at 12:00:00 admits changes stamped 11:58:00 or later.
        var since = intent.IntentAt - ClockSkew;

        var candidates = issue.StatusChanges
                              .Where(change => change.At >= since
                                               && (anyTarget || ids.Contains(change.ToStatusId, StringComparer.Ordinal)))
                              .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // The connection is resolved only when there are candidates. Its user id marks our own
        // moves, and an empty one lets every author's change count.
        var connectionConfig = await tracker.ResolveAsync(connection, ct).ConfigureAwait(false);
        var me = connectionConfig.UserExternalId;

        return candidates
               .Where(change => string.IsNullOrEmpty(me) || string.Equals(change.Author?.Id, me, StringComparison.Ordinal))
               .OrderBy(change => change.At)
               .ThenBy(change => long.TryParse(change.Id, System.Globalization.NumberStyles.None,
                                               System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0)
               .LastOrDefault();
    }

    /// <summary>
    /// Prefers the live status record, then a transition's destination, so the category is filled
    /// when known. A status seen only in history is built from its history name, or its id, with no
    /// category.
    /// </summary>
    private static IssueStatusInfo StatusOf(
        string id, string? historyName, IssueDetail issue, IReadOnlyList<IssueTransition> transitions)
    {
        if (string.Equals(issue.Status.Id, id, StringComparison.Ordinal))
        {
            return issue.Status;
        }

        return transitions.FirstOrDefault(candidate => string.Equals(candidate.To.Id, id, StringComparison.Ordinal))?.To
            ?? new IssueStatusInfo(id, historyName ?? id, null);
    }

    private static IReadOnlyList<string> TargetIds(
        IReadOnlyList<string> targets, string? transitionId, IssueDetail issue, IReadOnlyList<IssueTransition> transitions)
    {
        var ids = IssueStatusVocabulary.Resolve(targets, issue, transitions).ToList();

        if (transitionId is not null)
        {
            var named = transitions.FirstOrDefault(candidate => string.Equals(candidate.Id, transitionId, StringComparison.Ordinal));
            // The named transition's destination is added so a probe also matches a move made by
            // that transition.
            if (named is not null && !ids.Contains(named.To.Id, StringComparer.Ordinal))
            {
                ids.Add(named.To.Id);
            }
        }

        // With a transition id the list may stay empty; ExecuteAsync then fails on the missing
        // transition instead.
        if (ids.Count == 0 && transitionId is null)
        {
            throw new InvalidOperationException(
                issue.Key + " knows no status “" + string.Join("”, “", targets) + "”: name it by its id or as Jira shows it.");
        }

        return ids;
    }

    private async Task<RunValue> OutputAsync(
        ActionRequest request, IssueDetail before, IssueStatusInfo status, IssueTransition? transition,
        bool transitioned, string connection, CancellationToken ct)
    {
        // The changelog id of this very move has to be read after it happened: the run's own
        // output predates it, and is what the guard has to come to recognise.
        var latest = before.LatestChangelogId;
        // Without handoff, or when the re-read fails for any reason other than cancellation, the
        // id read before the move is reported.
        if (transitioned && ActionArgs.Bool(request.With, "handoff", fallback: false))
        {
            try
            {
                var after = await tracker.GetIssueAsync(connection, before.Key, WithHistory, ct).ConfigureAwait(false);
                latest = after.LatestChangelogId ?? latest;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
            }
        }

        // from is the status before the call; when nothing moved, it equals status.
        return Output(request, before.Key, before.Status, status, transition, transitioned, latest);
    }

    private static RunValue Output(
        ActionRequest request, string issue, IssueStatusInfo? from, IssueStatusInfo status,
        IssueTransition? transition, bool transitioned, string? changelogId)
    {
        var output = RunValue.Map(
            ("issue", RunValue.Of(issue)),
            ("status", Status(status)),
            ("from", from is null ? RunValue.Null : RunValue.Map(("id", RunValue.Of(from.Id)), ("name", RunValue.Of(from.Name)))),
            ("transition", transition is null
                ? RunValue.Null
                : RunValue.Map(("id", RunValue.Of(transition.Id)), ("name", RunValue.Of(transition.Name)))),
            ("transitioned", RunValue.Of(transitioned)));

        // Handoff adds a flat copy of the new status's id and name together with the changelog id.
        return ActionArgs.Bool(request.With, "handoff", fallback: false)
            ? output.With("handoff", RunValue.Map(
                ("status", RunValue.Of(status.Id)),
                ("statusName", RunValue.Of(status.Name)),
                ("changelogId", RunValue.Of(changelogId))))
            : output;
    }

    /// <summary>
    /// category is null for a status built from history alone.
    /// </summary>
    private static RunValue Status(IssueStatusInfo status) => RunValue.Map(
        ("id", RunValue.Of(status.Id)),
        ("name", RunValue.Of(status.Name)),
        ("category", RunValue.Of(status.CategoryKey)));

    private static (IReadOnlyList<string> Targets, string? TransitionId) TargetsOf(ActionRequest request)
    {
        // Targets come from to, status or statuses, and the explicit transition from transition or
        // transitionId.
        var targets = ActionArgs.Texts(request.With, "to", "status", "statuses");
        var transitionId = ActionArgs.Text(request.With, "transition", "transitionId");

        if (targets.Count == 0 && transitionId is null)
        {
            throw new ArgumentException($"“{Id}” names no status to move to: set with.to.");
        }

        return (targets, transitionId);
    }
}
