/*
 * Builds Jira automation events (assigned, status changed, comment created) as AutomationEvent
 * records, each keyed by RunKeys.Jira(connection, issue key) so it can be matched to runs. Issue,
 * Person and Time build the issue snapshot that every event payload embeds. For status events,
 * NamedStatuses collects the status names a run refers to, and AliasesOf keeps those that resolve
 * to the issue's current status id. TicketOf and CommentsSince work in the other direction,
 * recovering a run's connection and issue key and the time from which its comments count.
 */
using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>Maps provider-scoped Jira observations into automation events and run correlation metadata.</summary>
public static class JiraEvents
{
    public const string Assigned = "jira.issue.assigned";
    public const string StatusChanged = "jira.issue.statusChanged";
    public const string CommentCreated = "jira.comment.created";

    /// <summary>
    /// Uses an ordinal prefix match, so "Jira.x" and null both give false.
    /// </summary>
    public static bool IsJira(string? eventId) => eventId is not null && eventId.StartsWith("jira.", StringComparison.Ordinal);

    public static RunValue Issue(IssueDetail issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // The project falls back to the key's prefix, so key "ABC-12" with no ProjectKey gives
        // "ABC".
        return RunValue.Map(("key", RunValue.Of(issue.Key)), ("id", RunValue.Of(issue.Id)), ("summary", RunValue.Of(issue.Summary)), ("description", RunValue.Of(issue.Description)),
            ("status", RunValue.Of(issue.Status.Name)), ("statusId", RunValue.Of(issue.Status.Id)), ("statusCategory", RunValue.Of(issue.Status.CategoryKey)),
            ("project", RunValue.Of(issue.ProjectKey ?? ProjectOf(issue.Key))), ("issueType", RunValue.Of(issue.IssueType)), ("labels", RunValue.Texts(issue.Labels)),
            ("assignee", Person(issue.Assignee)), ("reporter", Person(issue.Reporter)), ("url", RunValue.Of(issue.Url)),
            ("updated", Time(issue.Updated)));
    }

    public static AutomationEvent AssignedEvent(string connection, IssueDetail issue, string source, string? dedupeKey = null)
    {
        ArgumentNullException.ThrowIfNull(issue);
        var key = RunKeys.Jira(connection, issue.Key);
        // Falls back from Updated to Created to the Unix epoch, so the event always has a
        // timestamp.
        var at = issue.Updated ?? issue.Created ?? DateTimeOffset.UnixEpoch;
        // The default dedupe key embeds the UtcTicks of that timestamp. Repeat observations of an
        // unchanged issue share one key, while a later Updated value yields a new one.
        var dedupe = dedupeKey ?? string.Create(CultureInfo.InvariantCulture, $"{key}:assigned:{at.UtcTicks}");
        return new AutomationEvent(Assigned, connection, dedupe, key, at, RunValue.Map(("issue", Issue(issue))), source);
    }

    public static AutomationEvent StatusChangedEvent(string connection, IssueDetail issue, IssueStatusChange change, IReadOnlyList<string> named, string source)
    {
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(named);
        var key = RunKeys.Jira(connection, issue.Key);
        var aliases = AliasesOf(issue, named);
        // The status value prefers the run's own name for the status (the first alias) over Jira's
        // status name.
        var values = RunValue.Map(("issue", Issue(issue)), ("status", RunValue.Of(aliases.Count > 0 ? aliases[0] : issue.Status.Name)),
            ("statusId", RunValue.Of(issue.Status.Id)), ("statusName", RunValue.Of(issue.Status.Name)), ("statusCategory", RunValue.Of(issue.Status.CategoryKey)),
            ("statusAliases", RunValue.Texts(aliases)), ("fromStatus", RunValue.Of(change.FromStatusName)), ("fromStatusId", RunValue.Of(change.FromStatusId)),
            ("changelogId", RunValue.Of(change.Id)), ("by", Person(change.Author)), ("at", Time(change.At)));
        // Dedupes on the changelog id, so each history entry produces at most one event.
        return new AutomationEvent(StatusChanged, connection, ChangeKey(key, change.Id), key, change.At, values, source);
    }

    public static AutomationEvent CommentEvent(string connection, IssueDetail issue, IssueComment comment, string source)
    {
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(comment);
        var key = RunKeys.Jira(connection, issue.Key);
        // Picks the display name, then the login, then the id. It is null when the comment has no
        // author.
        var author = comment.Author?.DisplayName ?? comment.Author?.Login ?? comment.Author?.Id;
        // The comment's body, author and authorIsMe appear both nested under "comment" and at the
        // top level.
        var values = RunValue.Map(("issue", Issue(issue)), ("comment", RunValue.Map(("id", RunValue.Of(comment.Id)), ("author", RunValue.Of(author)),
            ("authorIsMe", RunValue.Of(comment.AuthorIsMe)), ("body", RunValue.Of(comment.Body)), ("created", Time(comment.Created)))),
            ("body", RunValue.Of(comment.Body)), ("author", RunValue.Of(author)), ("authorIsMe", RunValue.Of(comment.AuthorIsMe)));
        return new AutomationEvent(CommentCreated, connection, $"{key}:comment:{comment.Id}", key, comment.Created ?? comment.Updated ?? DateTimeOffset.UnixEpoch, values, source);
    }

    public static (string Connection, string Key)? TicketOf(AutomationRun run, RunExpectation? expectation = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Takes the issue key from the expectation's correlation first. Otherwise it uses the run
        // subject's key, but only if that key is an issue key, trimmed and upper-cased.
        var key = RunKeys.IssueKeyOf(expectation?.Correlation) ?? (run.Subject is { } subject && RunKeys.IsIssueKey(subject.Key) ? subject.Key.Trim().ToUpperInvariant() : null);
        if (key is null) return null;
        // The subject's connection counts only when the subject key matches the chosen key,
        // ignoring case.
        string? connection = run.Subject is { } s && string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase) ? s.Connection : null;
        // Otherwise it takes the first correlation key shaped like "jira:…:KEY" from which a
        // connection can be parsed.
        connection ??= run.CorrelationKeys.Where(k => k.StartsWith("jira:", StringComparison.OrdinalIgnoreCase) && k.EndsWith(":" + key, StringComparison.OrdinalIgnoreCase)).Select(RunKeys.JiraConnectionOf).FirstOrDefault(c => c is not null);
        // Falls back to the expectation's connection, then to one parsed from its correlation. The
        // connection may still be null while the key is set.
        return (connection ?? expectation?.Connection ?? RunKeys.JiraConnectionOf(expectation?.Correlation), key);
    }

    public static DateTimeOffset CommentsSince(RunExpectation expectation)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        var at = expectation.Baseline?.At;
        // Returns the later of the baseline time and the registration time; a missing or earlier
        // baseline yields RegisteredAt.
        return at is null || at <= expectation.RegisteredAt ? expectation.RegisteredAt : at.Value;
    }

    public static string ChangeKey(string ticketKey, string historyId) => ticketKey + ":changelog:" + historyId;

    public static bool IsZensavexComment(IssueComment comment)
    {
        ArgumentNullException.ThrowIfNull(comment);
        var text = comment.Body ?? "";
        // A null body counts as empty. The "[zensavex:" marker is matched case-sensitively, while
        // the anchor form ignores case.
        return text.Contains("[zensavex:", StringComparison.Ordinal) || text.Contains("{anchor:zensavex-", StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<string> NamedStatuses(AutomationRun run, ProjectRuleBody? rules = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        var named = new List<string>();
        foreach (var expectation in run.Expectations.Where(x => string.Equals(x.Event, StatusChanged, StringComparison.Ordinal)))
        {
            // Only status-change expectations contribute, through both their "statuses" and
            // "orStatuses" lists.
            foreach (var text in TextsOf(expectation.With["statuses"]).Concat(TextsOf(expectation.With["orStatuses"]))) Add(text);
        }

        // A rules object takes precedence. The run target's rules map is read only when no rules
        // are passed, in the order returned, done, testing, inProgress.
        if (rules?.Statuses is { } statuses) foreach (var text in statuses.Returned.Concat(statuses.Done).Concat(statuses.Testing).Concat(statuses.InProgress)) Add(text);
        else if (rules is null && run.Target["rules"]["statuses"] is RunMap map) foreach (var key in new[] { "returned", "done", "testing", "inProgress" }) foreach (var text in TextsOf(map[key])) Add(text);
        return named;

        void Add(string? text)
        {
            // Trims each name and skips blanks and case-insensitive duplicates, so the first
            // spelling wins.
            if (!string.IsNullOrWhiteSpace(text) && !named.Contains(text.Trim(), StringComparer.OrdinalIgnoreCase)) named.Add(text.Trim());
        }
    }

    public static IReadOnlyList<string> AliasesOf(IssueDetail issue, IReadOnlyList<string> named)
    {
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(named);
        var aliases = new List<string>();
        // Keeps the order of named, and keeps a name when resolving it against this issue yields
        // the issue's current status id.
        aliases.AddRange(named.Where(n => IssueStatusVocabulary.Resolve([n], issue, []).Contains(issue.Status.Id, StringComparer.Ordinal)));
        return aliases.AsReadOnly();
    }

    /// <summary>
    /// Renders list items to text and drops empty ones. A text or number yields one item, and any
    /// other value yields none.
    /// </summary>
    public static IEnumerable<string> TextsOf(RunValue value) => value switch
    {
        RunList list => list.Items.Select(RunTemplateRenderer.TextOf).Where(t => t.Length > 0),
        RunText or RunNumber => RunTemplateRenderer.TextOf(value) is { Length: > 0 } text ? [text] : [],
        _ => [],
    };

    /// <summary>
    /// NumberStyles.None accepts digits only, so " 12" or "-5" gives null.
    /// </summary>
    public static long? HistoryNumber(string id) => long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static string? ProjectOf(string key)
    {
        // Splits on the last dash, so "MY-PROJ-7" gives "MY-PROJ", while "ABC" or "-7" gives null.
        var index = key.LastIndexOf('-');
        return index > 0 ? key[..index] : null;
    }

    private static RunValue Person(IssuePerson? person) => person is null ? RunValue.Null : RunValue.Map(("id", RunValue.Of(person.Id)), ("login", RunValue.Of(person.Login)), ("name", RunValue.Of(person.DisplayName)));
    private static RunValue Time(DateTimeOffset? at) => at is null ? RunValue.Null : RunValue.Of(at.Value.ToString("O", CultureInfo.InvariantCulture));
}
