using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs.Ext;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Extensions;

namespace Zensavex.Application.Services.Automation.Runs {

    /// <summary>
    /// Jira's source language (spec §2.15): the event vocabulary, the RunSubject/event key and the
    /// raw context a Jira run's templates bind to. Read-side only — Jira still owns all writes.
    /// The event envelope records PRIME: what HAPPENED on the ticket, not Zensavex's rendering of it;
    /// the processor's StatusVocabulary rows decide *named* statuses, exactly as the poller did.
    /// </summary>
    public static class JiraEvents {
        public const string Assigned = "jira.issue.assigned";
        public const string StatusChanged = "jira.issue.statusChanged";
        public const string CommentCreated = "jira.comment.created";

        /// <summary>True for any Jira-minted event id — the "jira.*" family of spec §2.1.</summary>
        public static bool IsJira(string eventId) =>
            eventId is not null && eventId.StartsWith("jira.", StringComparison.Ordinal);

        /// <summary>The raw issue context; status also carries the well-known category so
        /// templates and rules can dispatch on it (href.done, href.inProgress, metric.issueMix).</summary>
        public static RunValue Issue(IssueDetail issue) {
            ArgumentNullException.ThrowIfNull(issue);
            return RunValue.Map([
                ("key", RunValue.Of(issue.Key)),
                ("id", RunValue.Of(issue.Id)),
                ("summary", RunValue.Of(issue.Summary)),
                ("description", RunValue.Of(issue.Description)),
                ("status", RunValue.Of(issue.Status.Name)),
                ("statusId", RunValue.Of(issue.Status.Id)),
                ("statusCategory", RunValue.Of(issue.Status.CategoryKey)),
                ("project", RunValue.Of(issue.ProjectKey ?? ProjectOf(issue.Key))),
                ("issueType", RunValue.Of(issue.IssueType)),
                ("labels", RunValue.Texts(issue.Labels)),
                ("assignee", Person(issue.Assignee)),
                ("reporter", Person(issue.Reporter)),
                ("url", RunValue.Of(issue.Url)),
                ("updated", Time(issue.Updated))]);
        }

        /// <summary>assignedToMe's envelope (§5.1.3): "assigned to you" is an envelope fact,
        /// resolved by Jira itself. Identity defaults to the issue's updated stamp; the template
        /// supplies its own dedupeKey when it wants assign-flapping to count as one event.</summary>
        public static AutomationEvent AssignedEvent(string connection, IssueDetail issue, string source, string? dedupeKey = null) {
            ArgumentNullException.ThrowIfNull(issue);
            string key = RunKeys.Jira(connection, issue.Key);
            // Missing stamps fall back first to Created, then to the Unix epoch, so the dedupe key
            // is always produced; two undated assignments of one ticket share a key and count as
            // one event.
            var at = issue.Updated ?? issue.Created ?? DateTimeOffset.UnixEpoch;
            return new AutomationEvent(
                Assigned, connection, dedupeKey ?? string.Create(CultureInfo.InvariantCulture, $"{key}:assigned:{at.UtcTicks}"), key, at,
                RunValue.Map([("issue", Issue(issue))]), source);
        }

        /// <summary>statusChanged's envelope: the CURRENT status as the value, resolved from the
        /// named presets (preset name first, then any alias path — first match wins), or the
        /// issue's own status name; the change record accompanies it.</summary>
        public static AutomationEvent StatusChangedEvent(string connection, IssueDetail issue, IssueStatusChange change,
            IReadOnlyList<string> named, string source) {
            ArgumentNullException.ThrowIfNull(issue);
            ArgumentNullException.ThrowIfNull(change);
            ArgumentNullException.ThrowIfNull(named);
            string key = RunKeys.Jira(connection, issue.Key);
            // Aliases keep the order of named, so the first matching preset becomes the event's
            // status value; with no match the raw status name is used instead.
            IReadOnlyList<string> aliases = AliasesOf(issue, named);
            return new AutomationEvent(
                StatusChanged, connection, ChangeKey(key, change.Id), key, change.At,
                RunValue.Map([
                    ("issue", Issue(issue)),
                    ("status", RunValue.Of(aliases.Count > 0 ? aliases[0] : issue.Status.Name)),
                    ("statusId", RunValue.Of(issue.Status.Id)),
                    ("statusName", RunValue.Of(issue.Status.Name)),
                    ("statusCategory", RunValue.Of(issue.Status.CategoryKey)),
                    ("statusAliases", RunValue.Texts(aliases)),
                    ("fromStatus", RunValue.Of(change.FromStatusName)),
                    ("fromStatusId", RunValue.Of(change.FromStatusId)),
                    ("changelogId", RunValue.Of(change.Id)),
                    ("by", Person(change.Author)),
                    ("at", Time(change.At))]),
                source);
        }

        /// <summary>commentAdded's envelope. Author and body ride in the value because Zensavex's
        /// OWN reference-back comments are listed too (spec F) and a template's self-suppression
        /// ({{when authorIsMe}}) must see them — dropping them here would defeat that.</summary>
        public static AutomationEvent CommentEvent(string connection, IssueDetail issue, IssueComment comment, string source) {
            ArgumentNullException.ThrowIfNull(issue);
            ArgumentNullException.ThrowIfNull(comment);
            string key = RunKeys.Jira(connection, issue.Key);
            // Author text prefers display name, then login, then id; all three absent leaves it
            // null.
            string? author = comment.Author?.DisplayName ?? comment.Author?.Login ?? comment.Author?.Id;
            return new AutomationEvent(
                CommentCreated, connection, $"{key}:comment:{comment.Id}", key, comment.Created ?? comment.Updated ?? DateTimeOffset.UnixEpoch,
                RunValue.Map([
                    ("issue", Issue(issue)),
                    ("comment", RunValue.Map([
                        ("id", RunValue.Of(comment.Id)),
                        ("author", RunValue.Of(author)),
                        ("authorIsMe", RunValue.Of(comment.AuthorIsMe)),
                        ("body", RunValue.Of(comment.Body)),
                        ("created", Time(comment.Created))])),
                    ("body", RunValue.Of(comment.Body)),
                    ("author", RunValue.Of(author)),
                    ("authorIsMe", RunValue.Of(comment.AuthorIsMe))]),
                source);
        }

        /// <summary>The ticket a Jira run correlates to (spec §2.6 subject.key / §2.7 keyword
        /// correlation) as (connection, KEY), or null for a non-ticket run. Connection ordering:
        /// the subject's → any jira:{conn}:{KEY} correlation key → the expectation's/correlation's
        /// connection token (the synthetic time-window match, whose correlation IS the ticket key).
        /// Case-insensitive ticket comparison: tokens and Jira keys always agree on case.</summary>
        public static (string Connection, string Key)? TicketOf(AutomationRun run, RunExpectation? expectation = null) {
            ArgumentNullException.ThrowIfNull(run);
            // The expectation's correlation wins over the subject; a subject key is trimmed and
            // upper-cased so it compares with the key derived from the correlation.
            string? key = RunKeys.IssueKeyOf(expectation?.Correlation) ??
                          (run.Subject is { } subject0 && RunKeys.IsIssueKey(subject0.Key) ? subject0.Key.Trim().ToUpperInvariant() : null);
            if (key is null) {
                return null;
            }

            // The subject's connection is used only when the subject names this very ticket; a
            // subject for another ticket must not lend its connection to a key found through the
            // expectation.
            string? connection = run.Subject is { } subject && string.Equals(subject.Key, key, StringComparison.OrdinalIgnoreCase)
                ? subject.Connection
                : null;
            // Fallback connection: the first jira: correlation key ending in ":KEY" whose
            // connection token parses, compared case-insensitively like the ticket itself.
            connection ??= run.CorrelationKeys
                .Where(k => k.StartsWith("jira:", StringComparison.OrdinalIgnoreCase) && k.EndsWith(":" + key, StringComparison.OrdinalIgnoreCase))
                .Select(RunKeys.JiraConnectionOf)
                .FirstOrDefault(c => c is not null);
            connection ??= expectation?.Connection ?? RunKeys.JiraConnectionOf(expectation?.Correlation);
            // Connection can still be null here, since no source supplied one; callers receive the
            // key alone in that case.
            return (connection, key);
        }

        /// <summary>An expectation's comment cursor (spec §6.2): the baseline — itself captured at
        /// registration time, §5.3.1 — the comments at or before it are not candidates.</summary>
        public static DateTimeOffset CommentsSince(RunExpectation expectation) {
            ArgumentNullException.ThrowIfNull(expectation);
            // The cursor never precedes registration: a baseline stamp later than RegisteredAt
            // moves it forward, while an earlier or missing one leaves RegisteredAt in force.
            return expectation.Baseline?.At is { } at && at > expectation.RegisteredAt ? at : expectation.RegisteredAt;
        }

        /// <summary>The status CHANGE's event key (spec §13 dedup + reopen gate): ticket-qualified
        /// so another ticket's identical changelog record can never collide with ours.</summary>
        public static string ChangeKey(string ticketKey, string historyId) => $"{ticketKey}:changelog:{historyId}";

        /// <summary>Is a comment one of Zensavex's own reference-back comments? Both the current
        /// visible footer ([zensavex:run_…]) and the older hidden marker (spec G: {anchor:zensavex-*})
        /// count — Zensavex never processes its own comments as ticket signal (spec F).</summary>
        public static bool IsZensavexComment(IssueComment comment) {
            ArgumentNullException.ThrowIfNull(comment);
            string body = comment.Body ?? string.Empty;
            // The footer marker is matched case-sensitively, while the older anchor marker is
            // matched in any case; a null body counts as not Zensavex's.
            return body.Contains("[zensavex:", StringComparison.Ordinal) ||
                   body.Contains("{anchor:zensavex-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The status NAMES a processor's and rule set's statuses configuration means
        /// (spec D: "these three preset statuses" is meaning, not tokens) — the processor's
        /// explicit presets (orStatuses included) plus the workflow config's named buckets, or,
        /// failing both, the run's template-bound statuses. Deduplicated case-insensitively,
        /// order preserved.</summary>
        public static IReadOnlyList<string> NamedStatuses(AutomationRun run, ProjectRuleBody? rules = null) {
            ArgumentNullException.ThrowIfNull(run);
            var named = new List<string>();
            void Add(string? text) {
                // Comparison uses the trimmed text, so " Done" and "done" collapse to the first
                // spelling seen.
                if (!string.IsNullOrWhiteSpace(text) && !named.Contains(text.Trim(), StringComparer.OrdinalIgnoreCase)) {
                    named.Add(text.Trim());
                }
            }
            foreach (RunExpectation processor in run.Expectations.Where(x => string.Equals(x.Event, StatusChanged, StringComparison.Ordinal))) {
                foreach (string text in TextsOf(processor.With["statuses"]).Concat(TextsOf(processor.With["orStatuses"]))) {
                    Add(text);
                }
            }
            // An explicit workflow config replaces the run's bound statuses; only when no rules
            // are passed at all does the run's Target snapshot supply them. Rules present without
            // Statuses add neither.
            if (rules?.Statuses is { } workflow) {
                foreach (string text in workflow.Returned.Concat(workflow.Done).Concat(workflow.Testing).Concat(workflow.InProgress)) {
                    Add(text);
                }
            } else if (rules is null) {
                RunMap? bound = run.Target["rules"]["statuses"] as RunMap;
                if (bound is not null) {
                    // Slots are read in a fixed order matching the workflow branch: returned,
                    // done, testing, inProgress.
                    foreach (string slot in new[] { "returned", "done", "testing", "inProgress" }) {
                        foreach (string text in TextsOf(bound[slot])) {
                            Add(text);
                        }
                    }
                }
            }
            return named;
        }

        /// <summary>The issue's NAMED statuses — every named status whose StatusVocabulary
        /// resolution includes the issue's current statusId, in the given order. Host-side
        /// recomputation for run.statusAlias when the run's bound snapshot is gone (spec §6.7).</summary>
        public static IReadOnlyList<string> AliasesOf(IssueDetail issue, IReadOnlyList<string> named) {
            ArgumentNullException.ThrowIfNull(issue);
            ArgumentNullException.ThrowIfNull(named);
            var aliases = new List<string>();
            // Each name is resolved on its own, and it counts only when its resolution contains
            // the issue's current statusId under ordinal comparison.
            aliases.AddRange(named.Where(n => IssueStatusVocabulary.Resolve([n], issue, []).Contains(issue.Status.Id, StringComparer.Ordinal)));
            return aliases;
        }

        /// <summary>Text elements of a RunValue: a scalar's own form, a list's non-empty items.</summary>
        public static IEnumerable<string> TextsOf(RunValue value) => value switch {
            RunList list => list.Items.Select(RunTemplateRenderer.TextOf).Where(t => t.Length > 0),
            RunText or RunNumber => RunTemplateRenderer.TextOf(value) is { Length: > 0 } one ? [one] : [],
            _ => []
        };

        /// <summary>An opaque history id as a comparable number (spec C: numeric ids compare;
        /// Cloud's may be opaque strings of any shape — those fall back to strict id equality).</summary>
        public static long? HistoryNumber(string id) =>
            long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long number) ? number : null;

        private static string? ProjectOf(string key) {
            // Splitting at the last dash keeps dashed project keys intact, so "AB-CD-12" yields
            // "AB-CD"; a key without a dash or starting with one yields null.
            int dash = key.LastIndexOf('-');
            return dash > 0 ? key[..dash] : null;
        }

        private static RunValue Person(IssuePerson? person) => person is null
            ? RunValue.Null
            : RunValue.Map([
                ("id", RunValue.Of(person.Id)),
                ("login", RunValue.Of(person.Login)),
                ("name", RunValue.Of(person.DisplayName))]);

        /// <summary>
        /// Round-trip "O" format keeps the offset and full precision for templates that compare
        /// times.
        /// </summary>
        private static RunValue Time(DateTimeOffset? at) => at is { } stamp
            ? RunValue.Of(stamp.ToString("O", CultureInfo.InvariantCulture))
            : RunValue.Null;
    }
}
