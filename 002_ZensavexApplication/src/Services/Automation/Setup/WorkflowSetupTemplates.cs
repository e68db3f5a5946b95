using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The questions each built-in workflow setup asks, and how the answers fill
/// the template. What is true for this account is offered as an option.
/// </summary>
public static partial class WorkflowSetupTemplates
{
    public const string Sources = "sources";
    public const string Period = "period";
    public const string Days = "days";
    public const string Time = "time";
    public const string Channel = "channel";
    public const string Repository = "repository";
    public const string Project = "project";
    public const string Merge = "merge";
    public const string Rework = "rework";
    public const string Testing = "testing";
    public const string Returned = "returned";
    public const string Done = "done";
    public const string FillMethod = "fill-method";
    public const string Tracker = "tracker";
    public const string Lifecycle = "lifecycle";
    public const string JiraHost = "jira-host";

    internal const string StandupExample =
        "Example using demonstration data\r\n" +
        "Yesterday — Fixed the retry limit (commit a1b2c3, 2 Dec).\r\n" +
        "Today — Test the retry on staging (manual plan).\r\n" +
        "Blockers — Waiting for a staging account (manual note).";

    const int MaxChips = 6;
    static readonly string[] Weekdays = ["mon", "tue", "wed", "thu", "fri"];
    static readonly string[] Week = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    /// <summary>
    /// The question still owed, given what is already answered. Null when every
    /// question has an answer and the YAML is ready.
    /// </summary>
    public static SetupTemplateQuestion? Next(
        string templateId,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context,
        SetupTexts texts)
    {
        ArgumentNullException.ThrowIfNull(answers);

        // The script is rebuilt from the current answers on every call, because earlier answers
        // add or drop later questions. The first question in that order with no recorded answer is
        // the one owed.
        return Script(templateId, context, texts, answers).FirstOrDefault(question => !answers.ContainsKey(question.Id));
    }

    /// <summary>
    /// The whole script in order, answered or not. The script depends on what
    /// was chosen (asking for a repository only when a chosen source reads
    /// one), so the answers decide which known questions are still owed.
    /// </summary>
    public static ImmutableArray<SetupTemplateQuestion> Script(
        string templateId,
        SetupTemplateContext context,
        SetupTexts texts,
        IReadOnlyDictionary<string, ImmutableArray<string>>? answers = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(texts);

        // A null dictionary means nothing is answered yet, which gives the script before any
        // choice narrows it.
        answers ??= ImmutableDictionary<string, ImmutableArray<string>>.Empty;

        // An unknown template id asks nothing, so Next returns null for it straight away.
        return templateId switch
        {
            "standup-digest" => StandupScript(context, texts, answers),
            "task-implementation" => TaskScript(context, texts, answers),
            "jira-full-cycle" => JiraScript(context, texts),
            _ => ImmutableArray<SetupTemplateQuestion>.Empty
        };
    }

    /// <summary>
    /// A typed answer. Every option's id and label are understood whatever the
    /// caller's language, so a question is usable from Telegram without a
    /// catalogue. A free-text question
    /// takes anything shaped like one; a question with a closed reply accepts no
    /// other text at all, whatever its Parse says.
    /// </summary>
    public static string? ReadTyped(SetupTemplateQuestion question, string text)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(text);

        // Options are matched before free text is parsed, so typing a label such as "Team standup"
        // records its id "team" rather than the raw words.
        var trimmed = text.Trim();

        var named = question.Options.FirstOrDefault(option =>
            string.Equals(option.Label, trimmed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Id, trimmed, StringComparison.OrdinalIgnoreCase));
        if (named is not null)
        {
            return named.Id;
        }

        // A closed question (AllowFreeText false) gives null for any text that names no option,
        // even when it carries a Parse. A free-text question with no Parse also gives null.
        return question.AllowFreeText ? question.Parse?.Invoke(trimmed) : null;
    }

    /// <summary>
    /// The answer a caller records: one reply, or the replies to a Multi
    /// question (sources, statuses) split on the comma a free
    /// reply uses, each taken the same way a single answer is.
    /// </summary>
    public static ImmutableArray<string> ReadAnswer(SetupTemplateQuestion question, string text)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(text);

        // A single-choice question stays a single answer.
        if (!question.Multi)
        {
            // An unreadable reply becomes an empty answer rather than a null.
            var single = ReadTyped(question, text);
            return single is null ? [] : [single];
        }

        var builder = ImmutableArray.CreateBuilder<string>();
        // Both comma and semicolon separate replies, and blank pieces are dropped. "git; pr, git"
        // reads as [git, pr].
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var answer = ReadTyped(question, part);
            // One unreadable piece rejects the whole reply, so a half-understood list is never
            // recorded as if it were complete.
            if (answer is null)
            {
                return [];
            }

            // Duplicates are dropped but first-seen order is kept, so the first piece is the one
            // that One later reads.
            if (!builder.Contains(answer))
            {
                builder.Add(answer);
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// The built-in example filled in with the answers and rendered as YAML.
    /// </summary>
    public static string Fill(
        string templateId,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        ArgumentNullException.ThrowIfNull(answers);
        ArgumentNullException.ThrowIfNull(context);

        // Each call parses the built-in template fresh, and the fill steps only ever replace parts
        // of it.
        var document = WorkflowDocuments.Parse(WorkflowBuiltInTemplates.Text(templateId));
        var root = document.Document?.Tree.Root;
        if (root is null)
        {
            throw new InvalidOperationException("A built-in template does not open.");
        }

        // An unknown template id renders the template as it stands, with no answers applied.
        root = templateId switch
        {
            "standup-digest" => FillStandup(root, answers, context),
            "task-implementation" => FillTask(root, answers, context),
            "jira-full-cycle" => FillJira(root, answers, context),
            _ => root
        };

        return WorkflowDocuments.Render(WorkflowDocuments.FromTree(new YamlDocument(root)));
    }

    /// <summary>
    /// What the answers say about turning the finished run into a rule, once the
    /// workflow is chosen. Null when nothing was chosen or there is nothing to
    /// write down.
    /// </summary>
    public static SetupRulesDraft? RulesOf(
        string templateId,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        ArgumentNullException.ThrowIfNull(answers);

        // Only the Jira cycle produces rules, and only once a project key has been answered.
        if (templateId is not "jira-full-cycle" || One(answers, Project) is not { } project)
        {
            return null;
        }

        var rework = One(answers, Rework);
        var testing = Many(answers, Testing);
        var returned = Many(answers, Returned);
        var done = Many(answers, Done);

        // The first status set is left default, and only the QA, returned and accepted statuses
        // come from the answers. Unanswered status questions give empty arrays here, not default
        // ones.
        var statuses = new RuleStatuses(default, testing, returned, done);

        // Send the ticket back to the agent that is reworking it, or have the
        // rejection stop there so a person sees it first.
        var onReturn = rework switch
        {
            null => null,
            "ask" => new RuleOnReturn("ask", null, false),
            _ => new RuleOnReturn(Rework, rework, false)
        };

        // Only "auto" merging names a merge method ("squash"). Waiting for a person leaves it
        // null.
        var merge = One(answers, Merge) switch
        {
            null => null,
            var who => new RuleMerge(who, who is "auto" ? "squash" : null)
        };

        // Nothing is set for what these answers do not cover.
        var body = new ProjectRuleBody(
            statuses,
            null,
            onReturn,
            merge,
            null,
            true,
            true,
            null,
            null,
            null,
            null,
            default);
        // The connection is taken from the context, not from the answers, and it may be null.
        return new SetupRulesDraft(project, context.JiraConnection, body);
    }

    static ImmutableArray<SetupTemplateQuestion> JiraScript(SetupTemplateContext context, SetupTexts t)
    {
        var builder = ImmutableArray.CreateBuilder<SetupTemplateQuestion>();
        builder.Add(new SetupTemplateQuestion(
            Project,
            t.Q("Какой проект Jira?", "Which Jira project?"),
            context.IssuePrefixes.Take(4).Select(prefix => new SetupOption(prefix, prefix)).ToImmutableArray(),
            false,
            true)
        { Parse = ParseProjectKey });

        // The Jira cycle always asks for a repository. The question's shape depends only on
        // whether any repositories are known.
        builder.AddRange(RepositoryQuestion(context, t));

        builder.Add(new SetupTemplateQuestion(
            Merge,
            t.Q("Кто мержит PR?", "Who merges the PR?"),
            [
                new SetupOption("waitForHuman", t.Q("Я сам", "I do")),
                new SetupOption("auto", t.Q("Zensavex, когда всё зелёное", "Zensavex, once it is green"))
            ],
            false,
            false));

        builder.Add(new SetupTemplateQuestion(
            Rework,
            t.Q("Что делать, когда QA вернул задачу?", "What happens when QA returns the ticket?"),
            [
                new SetupOption("claude", t.Q("Дорабатывает Claude", "Claude reworks it")),
                new SetupOption("codex", t.Q("Дорабатывает Codex", "Codex reworks it")),
                new SetupOption("ask", t.Q("Сначала спросить меня", "Ask me first"))
            ],
            false,
            false));

        // Offered only when the tracker already named its columns.
        if (context.Statuses.Count > 0)
        {
            // One option list is shared by all three status questions. At most six columns are
            // offered, but a status outside those six can still be typed.
            ImmutableArray<SetupOption> columns = [.. context.Statuses.Take(MaxChips).Select(s => new SetupOption(s, s))];
            builder.Add(new SetupTemplateQuestion(
                Testing,
                t.Q("Какой статус значит «у QA»?", "Which status means “with QA”?"),
                columns,
                true,
                true)
            { Parse = name => ParseChoice(name, context.Statuses) });

            builder.Add(new SetupTemplateQuestion(
                Returned,
                t.Q("А какой — «вернули на доработку»?", "And which one means “returned”?"),
                columns,
                true,
                true)
            { Parse = name => ParseChoice(name, context.Statuses) });

            builder.Add(new SetupTemplateQuestion(
                Done,
                t.Q("И какой — «принято»?", "And which one means “accepted”?"),
                columns,
                true,
                true)
            { Parse = name => ParseChoice(name, context.Statuses) });
        }

        return builder.ToImmutable();
    }

    static YamlMapping FillJira(
        YamlMapping root,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        // The JQL narrows the trigger to this project.
        if (One(answers, Project) is { } project)
        {
            // The key has already passed ParseProjectKey (letters and digits, upper-cased), so it
            // can be placed into the JQL without quoting.
            root = SetWith(root, "T1", "jql", YamlScalar.String("project = " + project));
        }

        // Every agent works in the repository it was told it had.
        if (One(answers, Repository) is { } repository)
        {
            // The node ids come from the tree as it was when the loop began. SetField never adds
            // or removes nodes, so that is the same set of ids.
            foreach (var node in NodesOf(root).Where(node => node.Type == "agent").Select(node => node.Id))
            {
                root = SetField(root, node, Repository, YamlScalar.String(repository));
            }

            // X2 takes the repository in its with inputs, not as a node field.
            root = SetWith(root, "X2", Repository, YamlScalar.String(repository));
        }

        // Every Jira node uses the chosen connection.
        if (context.JiraConnection is { } connection)
        {
            // Only nodes whose template connection is literally "jira" are redirected to the
            // owner's connection.
            foreach (var node in NodesOf(root).Where(node => node.Connection == "jira").Select(node => node.Id))
            {
                root = SetField(root, node, "connection", YamlScalar.String(connection));
            }
        }

        switch (One(answers, Rework))
        {
            // A3, A4 and A5 are the agents switched to Codex. "claude" changes nothing, so the
            // template's own harness stays in place.
            case "codex":
                foreach (var node in new[] { "A3", "A4", "A5" })
                {
                    root = SetField(root, node, "harness", YamlScalar.Literal("codex"));
                }

                break;

            case "ask":
                // Asking first changes the graph itself, not just a field.
                root = AskBeforeRework(root);
                break;
        }

        return root;
    }

    /// <summary>
    /// "Ask me first" as nodes the workflow can actually take: a person chooses
    /// whether the reworking agent runs again, and a refusal ends the run where
    /// a person is waiting rather than after it.
    /// </summary>
    static YamlMapping AskBeforeRework(YamlMapping root)
    {
        // If the template has no Q1, the graph is left as it is, and the rework route stays the
        // template's own.
        if (root.Get("nodes") is not YamlMapping nodes
            || nodes.Get("Q1") is not YamlMapping wait
            || YamlEventReader.Read(AskBeforeReworkNodes).Document?.Root is not { } added)
        {
            return root;
        }

        // Q1 now leads to the human question. Choosing rework returns to A3 through H3's route,
        // and stopping ends at E2 with status skipped.
        nodes = nodes.With("Q1", wait.With("next", YamlScalar.Literal("H3")));

        // Spliced in place, right after the wait the agent hands back to.
        var index = nodes.IndexOf("Q1") + 1;
        foreach (var entry in added.Entries)
        {
            nodes = nodes.WithInserted(index++, entry);
        }

        return root.With("nodes", nodes);
    }

    /// <summary>
    /// This is kept flush-left because it is read as a standalone document whose top-level keys
    /// become node ids.
    /// </summary>
    const string AskBeforeReworkNodes =
        """
        H3:
          type: human
          name: Rework?
          mode: choice
          channels: [zensavex, telegram]
          message: "QA returned {{trigger.issue.key}}. Notes: {{nodes.Q1.output.events}}. Rework it?"
          choices:
            decision: [rework, stop]
          routeBy: decision
          routes:
            - {option: rework, to: A3, label: Rework, back: true}
            - {option: stop, to: E2, label: Stop}
        E2:
          type: end
          name: Rework declined
          status: skipped
        """;

    static IEnumerable<SetupTemplateQuestion> RepositoryQuestion(SetupTemplateContext context, SetupTexts t)
    {
        // With no known repositories the question has no chips, and only typed names are accepted.
        if (context.Repositories.Count is 0)
        {
            yield return new SetupTemplateQuestion(
                Repository,
                t.Q("В каком репозитории работать?", "Which repository?"),
                [],
                false,
                true)
            { Parse = AnyName };

            yield break;
        }

        // At most six repositories are offered. Any other name up to 120 characters can still be
        // typed.
        yield return new SetupTemplateQuestion(
            Repository,
            t.Q("В каком репозитории работать?", "Which repository?"),
            [.. context.Repositories.Take(MaxChips).Select(repository => new SetupOption(repository, repository))],
            false,
            true)
        { Parse = AnyName };
    }

    /// <summary>
    /// New nodes spliced into nodes: flow. They arrive with no leading spaces,
    /// as a reader writes top-level keys.
    /// </summary>
    static YamlMapping AddNodes(YamlMapping root, string yaml)
    {
        // Unlike SetField, a template without nodes is an error here, because the added nodes
        // would have nowhere to go.
        if (root.Get("nodes") is not YamlMapping nodes
            || YamlEventReader.Read(yaml).Document?.Root is not { } added)
        {
            throw new InvalidOperationException("The template nodes could not be read.");
        }

        foreach (var entry in added.Entries)
        {
            // With replaces a node of the same id, so an added node overrides any template node
            // with that name.
            nodes = nodes.With(entry.Key.Value, entry.Value);
        }

        return root.With("nodes", nodes);
    }

    /// <summary>A question with a closed set of named options and no others.</summary>
    static SetupTemplateQuestion Pick(string id, string text, params SetupOption[] options)
        => new(id, text, [.. options], false, false);

    /// <summary>
    /// A question with suggested replies that still accepts the owner's own
    /// value: a time, a language, a harness, or whatever reply fits theirs.
    /// </summary>
    static SetupTemplateQuestion Input(string id, string text, params SetupOption[] options)
        => new(id, text, [.. options], false, true) { Parse = AnyName };

    /// <summary>A scalar field of a node, or null where the node or field is missing.</summary>
    static string? NodeText(YamlMapping root, string id, string key)
        => (root.Get("nodes") as YamlMapping)?.Get(id) is YamlMapping node
            && node.Get(key) is YamlScalar text
                ? text.Value
                : null;

    /// <summary>
    /// This returns the first recorded value. A missing, default or empty answer all read as "not
    /// answered".
    /// </summary>
    static string? One(IReadOnlyDictionary<string, ImmutableArray<string>> answers, string key)
    {
        if (!answers.TryGetValue(key, out var value) || value.IsDefaultOrEmpty)
        {
            return null;
        }

        return value[0];
    }

    /// <summary>
    /// A default array is turned into an empty one, so callers can call IsEmpty and Any without a
    /// check.
    /// </summary>
    static ImmutableArray<string> Many(IReadOnlyDictionary<string, ImmutableArray<string>> answers, string key)
    {
        if (!answers.TryGetValue(key, out var value) || value.IsDefault)
        {
            return [];
        }

        return value;
    }

    /// <summary>"9:30" → "09:30"; anything outside a day is rejected.</summary>
    static string? ParseTime(string text)
    {
        // The pattern already limits hours to 0–23 and minutes to 00–59. "9:30" becomes "09:30",
        // and "24:00" or "9:5" are rejected.
        var match = TimePattern().Match(text);
        if (match is not { Success: true } || int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) >= 24)
        {
            return null;
        }

        return string.Create(CultureInfo.InvariantCulture, $"{int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture):00}:{match.Groups[2].Value}");
    }

    /// <summary>
    /// A project key shape (letter, then letters and digits) upper-cased, so a JQL
    /// never carries the owner's lower case into the query; anything else is not
    /// a key at all and the question asks again.
    /// </summary>
    static string? ParseProjectKey(string text)
    {
        // A key is 2 to 10 characters long and starts with a letter. "abc1" becomes "ABC1", while
        // "1AB" and "A" are rejected.
        if (!ProjectKeyPattern().IsMatch(text))
        {
            return null;
        }

        return text.ToUpperInvariant();
    }

    /// <summary>A schedule accepts only days and spellings it can match back.</summary>
    static string? ParseDays(string text)
    {
        // Each word is cut to three letters, so "Monday, tue" and "monday tuesday" both read as
        // mon and tue. Any word that does not reduce to a weekday rejects the whole answer.
        List<string> days = [.. text.ToLowerInvariant()
            .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(day => day.Length >= 3 ? day[..3] : day)];

        return days.Count > 0 && days.All(day => Week.Contains(day))
            ? string.Join(",", days.Distinct())
            : null;
    }

    /// <summary>
    /// A name or key the external system must accept: any bounded string that
    /// is not an expression Zensavex would have to evaluate itself.
    /// </summary>
    static string? AnyName(string text)
        => text.Length is > 0 and <= 120 && !text.Contains("{{", StringComparison.Ordinal)
            ? text
            : null;

    /// <summary>(id, type, connection) for each node; connection is null where there is none.</summary>
    static IEnumerable<(string Id, string? Type, string? Connection)> NodesOf(YamlMapping root)
    {
        if (root.Get("nodes") is not YamlMapping nodes)
        {
            return [];
        }

        // This is evaluated lazily, so it reads the tree the caller passed in when the enumeration
        // started.
        return nodes.Entries.Select(entry =>
        {
            var type = (entry.Value as YamlMapping)?.Get("type") is YamlScalar kind ? kind.Value : null;
            var connection = (entry.Value as YamlMapping)?.Get("connection") is YamlScalar name ? name.Value : null;
            return (entry.Key.Value, type, connection);
        });
    }

    static YamlMapping SetField(YamlMapping root, string nodeId, string key, YamlNode value)
    {
        if (root.Get("nodes") is not YamlMapping nodes
            || nodes.Get(nodeId) is not YamlMapping node)
        {
            // A missing node leaves the tree unchanged without any error, so a template without
            // the node simply ignores the answer.
            return root;
        }

        return root.With("nodes", nodes.With(nodeId, node.With(key, value)));
    }

    static YamlMapping SetWith(YamlMapping root, string nodeId, string key, YamlNode value)
    {
        if (root.Get("nodes") is not YamlMapping nodes
            || nodes.Get(nodeId) is not YamlMapping node)
        {
            return root;
        }

        // A node without a with mapping gets a new one holding just this key.
        var with = node.Get("with") as YamlMapping ?? YamlMapping.Empty;
        return root.With("nodes", nodes.With(nodeId, node.With("with", with.With(key, value))));
    }

    static YamlMapping RemoveNode(YamlMapping root, string nodeId)
    {
        if (root.Get("nodes") is not YamlMapping nodes)
        {
            return root;
        }

        return root.With("nodes", nodes.Without(nodeId));
    }

    [GeneratedRegex(@"^([01]?\d|2[0-3]):([0-5]\d)$", RegexOptions.CultureInvariant)]
    private static partial Regex TimePattern();

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]{1,9}$", RegexOptions.CultureInvariant)]
    private static partial Regex ProjectKeyPattern();

    static ImmutableArray<SetupTemplateQuestion> StandupScript(
        SetupTemplateContext context,
        SetupTexts texts,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers)
    {
        // The audience changes the author wording and whether a delivery channel is asked for.
        var team = One(answers, "audience") is "team";
        var sources = Many(answers, Sources);
        var jira = context.JiraAccounts.Count > 0;

        List<SetupTemplateQuestion> questions =
        [
            Pick("audience", "Who is the digest for?",
                new SetupOption("personal", "Personal report"),
                new SetupOption("team", "Team standup")),
            new(
                Sources,
                "Which sources should Zensavex read? You can add missing activity, plans and blockers manually.",
                [
                    new SetupOption("git", "Git commits"),
                    new SetupOption("jira", jira ? "Jira activity" : "Jira activity · add manually without a connection"),
                    new SetupOption("pr", "Pull and merge request activity"),
                    new SetupOption("sessions", "Zensavex session creation dates, IDs and agents"),
                    new SetupOption("manual", "Manual notes")
                ],
                true,
                false)
        ];

        // Before sources are answered, the repository question stays in the script. It falls
        // behind the sources question, so Next never reaches it first.
        if (sources.IsEmpty || sources.Any(UsesRepository))
        {
            questions.AddRange(RepositoryQuestion(context, texts));
        }

        // A manual-only digest has no activity to attribute, so no author is asked for.
        if (sources.Any(source => source is not "manual"))
        {
            // For a team the owner says whose activity belongs in it.
            questions.Add(Input("author",
                team
                    ? "Whose activity goes into the team standup? Enter an author or include the team."
                    : "Whose activity goes into your report? Enter your Git author name, email or provider identity.",
                team
                    ? [new SetupOption("*", "All contributors"), new SetupOption("me", "My connected identity")]
                    : [new SetupOption("me", "My connected identity or configured Git author")]));
        }

        // Jira questions appear only when Jira is chosen and an account exists. Without an
        // account, Jira activity is collected through the manual notes form instead.
        if (sources.Contains("jira") && jira)
        {
            // With a single account there is nothing to choose, and FillStandup falls back to the
            // context connection.
            if (context.JiraAccounts.Count > 1)
            {
                questions.Add(Pick(JiraHost, "Which Jira account should Zensavex read?", [.. context.JiraAccounts]));
            }

            questions.Add(Input(Project,
                "Which Jira project should Zensavex read? Enter the project key.")
                with
            { Parse = ParseProjectKey });
        }

        questions.AddRange(
        [
            Pick(Period, "Which period?",
                new SetupOption("since", "Since the last digest"),
                new SetupOption("yesterday", "Yesterday"),
                new SetupOption("day", "Last 24 hours")),

            Input(Days, "Which days?",
                new SetupOption("weekdays", "Weekdays"),
                new SetupOption("daily", "Every day"))
                with
            { Parse = ParseDays },

            // The owner's clock, as hours and minutes.
            Input(Time, "At what local time is the report due?",
                new SetupOption("09:00", "09:00"),
                new SetupOption("09:30", "09:30"),
                new SetupOption("10:00", "10:00"))
                with
            { Parse = ParseTime },

            // The owner's own zone even when it is not the server's: a nine
            // o'clock digest is nine on their desk, not wherever Zensavex runs.
            Input("zone", "Which time zone?",
                new SetupOption(context.TimeZone, context.TimeZone))
                with
            { Parse = text => TimeZoneInfo.TryFindSystemTimeZoneById(text, out var zone) ? zone.Id : null },

            // How far ahead Zensavex starts preparing, so the report is waiting
            // rather than assembled while it is read.
            Pick("lead", "How far in advance should preparation start?",
                new SetupOption("10m", "10 minutes"),
                new SetupOption("30m", "30 minutes"),
                new SetupOption("1h", "1 hour")),

            Input("language", "Which language should the digest use?",
                new SetupOption("English", "English"),
                new SetupOption("Russian", "Russian")),

            Input("format", "Which format should the digest use?",
                new SetupOption("Yesterday / Today / Blockers", "Yesterday / Today / Blockers"),
                new SetupOption("Short bullet list", "Short bullet list")),

            Pick("harness", "Which agent should prepare the digest at run time?",
                new SetupOption("claude", "Claude Code"),
                new SetupOption("codex", "Codex"))
        ]);

        // Only a team standup is asked where it goes.
        if (team)
        {
            questions.Add(Pick(Channel, "Where should the report go?",
                context.TelegramConnected
                    ? [new SetupOption("zensavex", "Keep in Zensavex"), new SetupOption("telegram", "Connected Telegram group · General")]
                    : [new SetupOption("zensavex", "Keep in Zensavex")]));
        }

        questions.Add(Pick("review", "Should someone read the digest before it is delivered?",
            new SetupOption("review", "Review in Zensavex first"),
            new SetupOption("auto", "Deliver automatically when every source was available")));

        // The list becomes immutable only once every conditional question has been added.
        return questions.ToArray().ToImmutableArray();
    }

    /// <summary>
    /// The provider names and "agents" are accepted here as well as the offered ids, since
    /// FillStandup maps them to readers.
    /// </summary>
    static bool UsesRepository(string source)
        => source is "git" or "pr" or "sessions" or "github" or "gitlab" or "agents";

    static YamlMapping FillStandup(
        YamlMapping root,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        // A custom answer is the comma-joined output of ParseDays, for example "mon,wed".
        string[] days = One(answers, Days) switch
        {
            null or "weekdays" => Weekdays,
            "daily" => Week,
            var value => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        };
        root = SetWith(root, "T1", Days, YamlSequence.Of(days.Select(YamlScalar.Literal)));
        // Each trigger setting falls back to the same default its question suggests when it is
        // unanswered.
        root = SetWith(root, "T1", "at", YamlScalar.String(One(answers, Time) ?? "09:30"));
        root = SetWith(root, "T1", "timeZone", YamlScalar.String(One(answers, "zone") ?? context.TimeZone));
        root = SetWith(root, "T1", "lead", YamlScalar.Literal(One(answers, "lead") ?? "30m"));
        root = SetWith(root, "T1", Period, YamlScalar.Literal(One(answers, Period) ?? "since"));

        // The repository question is asked only when a selected source reads a
        // checkout. Manual and Jira-only digests have no repository to invent.
        var repository = One(answers, Repository) ?? "example/repository";
        var sources = Many(answers, Sources);
        // No sources answered means the digest reads Git commits, matching the repository question
        // being asked.
        if (sources.IsEmpty)
        {
            sources = ["git"];
        }

        // A placeholder repository is written only when a source needs one and none was answered.
        if (sources.Any(UsesRepository))
        {
            root = SetWith(root, "collect", Repository, YamlScalar.String(repository));
        }
        else if (root.Get("nodes") is YamlMapping usageNodes
            && usageNodes.Get("collect") is YamlMapping usageSource
            && usageSource.Get("with") is YamlMapping usageInputs)
        {
            // Without a repository reader, the template's repository input is removed rather than
            // left filled with a placeholder.
            root = SetField(root, "collect", "with", usageInputs.Without(Repository));
        }

        // Manual notes have no reader; provider names map to the reader that
        // covers them.
        var readers = new List<string>(
            sources
                .Where(source => source is not "manual")
                .Select(source => source switch
                {
                    "github" or "gitlab" => "pr",
                    "agents" => "sessions",
                    _ => source
                })
                .Distinct());
        root = SetWith(root, "collect", Sources, YamlSequence.Of(readers.Select(YamlScalar.Literal)));
        // An unanswered author means everyone, written as "*".
        root = SetWith(root, "collect", "author", YamlScalar.String(One(answers, "author") ?? "*"));

        if (One(answers, Project) is { } project)
        {
            root = SetWith(root, "collect", Project, YamlScalar.String(project));
        }

        // The chosen account wins over the context connection. With neither one, no account is
        // written at all.
        if ((One(answers, JiraHost) ?? context.JiraConnection) is { } account)
        {
            // Naming one account scopes the Jira reads to it.
            root = SetWith(root, "collect", "account", YamlScalar.String(account));
        }

        // The template is expected to give A1 instructions. The text is read before any additions
        // so that the notes line and the language line are appended once each.
        var instructions = NodeText(root, "A1", "instructions")!;

        // Manual notes have no reader: the owner types today's plan and anything
        // else the tools cannot see, and the digest reads that typed text instead.
        if (sources.Contains("manual") || (sources.Contains("jira") && context.JiraAccounts.Count is 0))
        {
            root = AddNodes(root, """
                notes:
                  type: human
                  name: Add plans and blockers
                  mode: form
                  channels: [zensavex]
                  message: Enter completed work, plans or blockers with an ID or link if available. Type Skip to leave them out.
                  fields:
                    notes: string
                  ifNoAnswer:
                    after: 5m
                    then: continue
                    default: skip
                  next: activity
                """);
            // The form sits between collect and activity, and activity now also runs on any typed
            // notes that are not "Skip".
            root = SetField(root, "collect", "next", YamlScalar.Literal("notes"));
            root = SetField(root, "activity", "if", YamlScalar.String("nodes.collect.output.hasActivity or nodes.collect.output.needsReview or (nodes.notes.output.text != null and nodes.notes.output.text != 'Skip' and nodes.notes.output.text != 'skip')"));
            instructions += "\nHuman-entered notes: {{nodes.notes.output.text}}";
        }

        root = SetField(root, "H1", "message", YamlScalar.String("Check the draft and correct missing activity before accepting. Source coverage: {{nodes.collect.output.sources}}"));

        var harness = One(answers, "harness") ?? "claude";
        var language = One(answers, "language") ?? "English";
        var format = One(answers, "format") ?? "Yesterday / Today / Blockers";
        root = SetField(root, "A1", "harness", YamlScalar.Literal(harness));
        root = SetField(root, "A1", "instructions", YamlScalar.String($"{instructions}\nLanguage: {language}. Format: {format}."));

        // A stored "telegram" answer counts only while Telegram is still connected.
        var telegram = context.TelegramConnected && One(answers, Channel) is "telegram";
        if (telegram)
        {
            root = AddNodes(root, """
                X1:
                  type: action
                  name: Send digest to the connected Telegram group
                  uses: telegram.sendMessage
                  connection: telegram
                  with:
                    topic: general
                    text: "{{nodes.H1.output.text ?? nodes.A1.output.digest}}"
                  next: E1
                """);
            // The reviewed digest goes to the group before the run ends.
            root = SetField(root, "H1", "next", YamlScalar.Literal("X1"));
        }

        // Missing-source review is a branch only when people choose to deliver
        // automatically. The default review path remains explicit above.
        if (One(answers, "review") is "auto")
        {
            root = AddNodes(root, """
                coverage:
                  type: condition
                  name: Does a missing source need review?
                  if: nodes.collect.output.needsReview
                  then: H1
                  else: E1
                """);
            // Automatic delivery routes A1 through the coverage check, so review happens only when
            // a source was missing.
            root = SetField(root, "A1", "next", YamlScalar.Literal("coverage"));
            // This overrides the template's "else: E1" when Telegram delivery was added, so
            // unreviewed digests still get sent.
            root = SetField(root, "coverage", "else", YamlScalar.Literal(telegram ? "X1" : "E1"));
        }

        var audience = One(answers, "audience") is "team" ? "team" : "personal";
        var destination = telegram ? "the connected Telegram group (General)" : "Zensavex";
        var review = One(answers, "review") is "auto"
            ? "Deliver automatically when every source is available."
            : "Review the draft before delivery.";

        return root.With("description", YamlScalar.String($"Prepare a {audience} digest with {(harness == "claude" ? "Claude Code" : "Codex")} for {destination}. {review}"));
    }

    static ImmutableArray<SetupTemplateQuestion> TaskScript(
        SetupTemplateContext context,
        SetupTexts texts,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers)
    {
        // A tracker we hold a connection for is marked as connected. Typing
        // another name is still accepted.
        SetupOption TrackerOption(string id, string name) => new(
            id,
            context.ConnectedTrackers.Contains(id) ? name + " (connected)" : name);

        var builder = ImmutableArray.CreateBuilder<SetupTemplateQuestion>();
        builder.Add(Input(Tracker, "Where does the task come from? Choose a tracker, type another name, or work without one.",
            TrackerOption("jira", "Jira"),
            TrackerOption("github", "GitHub Issues"),
            TrackerOption("linear", "Linear"),
            TrackerOption("gitlab", "GitLab"),
            TrackerOption("azuredevops", "Azure DevOps"),
            TrackerOption("youtrack", "YouTrack"),
            new SetupOption("none", "No tracker")));

        builder.AddRange(RepositoryQuestion(context, texts));

        var repository = One(answers, Repository);
        // The lifecycle question needs a Jira tracker, an account, and a repository the code host
        // knows. A typed repository outside that list never gets it.
        if (One(answers, Tracker) is "jira"
            && context.JiraAccounts.Count > 0
            && context.CodeHostRepositories.Contains(repository ?? ""))
        {
            builder.Add(Pick(Lifecycle, "How far should Zensavex take this Jira ticket?",
                new SetupOption("manual", "Prepare tested changes for review"),
                new SetupOption("full", "Assignment through PR, merge and QA acceptance")));
            if (One(answers, Lifecycle) is "full")
            {
                if (context.JiraAccounts.Count > 1)
                {
                    // The account question is asked only when there is a real choice, as in the
                    // standup.
                    builder.Add(Pick(JiraHost, "Which Jira account owns the project?", [.. context.JiraAccounts]));
                }

                // The repository has already been asked above, so the Jira questions follow
                // without repeating it. The early return skips the review and handoff questions.
                builder.AddRange(JiraScript(context, texts).Where(question => question.Id is not Repository));
                return builder.ToImmutable();
            }
        }

        builder.Add(Input("criteria", "When are the changes ready to review?",
            new SetupOption("Relevant tests pass", "Relevant tests pass")));

        builder.Add(Input("reviewer", "Who checks the result?",
            new SetupOption("Me", "I review it"),
            new SetupOption("Project maintainers", "Project maintainers")));

        builder.Add(Pick("pr", "Does the handoff require a pull or merge request?",
            new SetupOption("no", "Changes in the worktree are enough"),
            new SetupOption("yes", context.CodeHostRepositories.Contains(repository ?? "") ? "Open a draft PR/MR" : "I will open the PR/MR manually")));

        if (One(answers, "pr") is "yes")
        {
            builder.Add(Input(Merge, "Who is allowed to merge after review?",
                new SetupOption("Project maintainers", "Project maintainers"),
                new SetupOption("Me", "Only me")));
        }

        return builder.ToImmutable();
    }

    static YamlMapping FillTask(
        YamlMapping root,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        var repository = One(answers, Repository);
        var reviewer = One(answers, "reviewer") ?? "Me";
        var criteria = One(answers, "criteria") ?? "Relevant tests pass";
        var pullRequest = One(answers, "pr") is "yes";
        // A draft PR is opened only for a repository on a connected code host. Otherwise a "yes"
        // just tells the owner to open it by hand.
        var codeHostPullRequest = pullRequest && context.CodeHostRepositories.Contains(repository ?? "");
        var finalStep = !pullRequest
            ? "The changes stay in the worktree."
            : codeHostPullRequest
                ? "After you approve the local changes, Zensavex pushes the task commit and opens a draft pull or merge request."
                : "Open the pull or merge request manually.";
        // Without a merge answer, the reviewer is named as the one allowed to merge.
        var mergeNote = pullRequest ? " Merge manually after approval. Authorized to merge: " + (One(answers, Merge) ?? reviewer) + "." : "";
        var description = $"Supply the task at launch. Ready when: {criteria}. Reviewer: {reviewer}. {finalStep}{mergeNote}";
        root = root.With("description", YamlScalar.String(description));

        if (repository is not null)
        {
            root = SetField(root, "A1", Repository, YamlScalar.String(repository));
        }

        // The template is expected to carry A1 instructions. The criteria are always appended to
        // them.
        var instructions = NodeText(root, "A1", "instructions")! + "\nAcceptance criteria: " + criteria;
        if (codeHostPullRequest)
        {
            instructions += """

                When the acceptance criteria pass, inspect the diff, stage only changes for this task, and commit them locally on the current worktree branch.
                Set hasCommit to true only after verifying the task commit on this branch. If the task requires no changes, explain why and return hasCommit=false.
                Leave the branch local. Zensavex pushes and opens the draft PR after human approval.
                """;
        }

        root = SetField(root, "A1", "instructions", YamlScalar.String(instructions));
        root = SetField(root, "review", "message", YamlScalar.String($"Reviewer: {reviewer}. {finalStep}{mergeNote}"));

        // The commit, check and PR nodes are added only when Zensavex opens the PR itself.
        if (!codeHostPullRequest)
        {
            return root;
        }

        // A structured output lets checkCommit branch on hasCommit and lets noChanges report the
        // summary.
        root = SetField(root, "A1", "output", YamlMapping.Empty
            .With("summary", YamlScalar.Literal("markdown"))
            .With("hasCommit", YamlScalar.Literal("boolean")));
        // After approval, a run with no task commit ends as completed instead of opening an empty
        // PR.
        root = SetField(root, "review", "next", YamlScalar.Literal("checkCommit"));
        root = SetField(root, "E1", "name", YamlScalar.String("Draft pull or merge request opened"));
        root = SetField(root, "E1", "result", YamlScalar.Literal("nodes.openPr.output.url"));
        root = AddNodes(root, """
            checkCommit:
              type: condition
              name: Has a reviewed task commit?
              if: nodes.A1.output.hasCommit
              then: openPr
              else: noChanges
            noChanges:
              type: end
              name: Finished without a task commit
              status: completed
              result: nodes.A1.output.summary
            openPr:
              type: action
              name: Open draft PR or MR
              uses: pr.open
              with:
                draft: "true"
              next: E1
            """);
        // This is reached only when the repository matched a code-host repository.
        return SetWith(root, "openPr", Repository, YamlScalar.String(repository!));
    }

    /// <summary>
    /// A status name matched to the tracker's own spelling of it; a name the
    /// tracker does not list is kept as typed.
    /// </summary>
    static string? ParseChoice(string text, IEnumerable<string> known)
    {
        if (AnyName(text) is not { } name)
        {
            return null;
        }

        // "done" becomes "Done" when the tracker lists it that way. An unknown name is kept
        // exactly as typed.
        return known.FirstOrDefault(status => string.Equals(status, name, StringComparison.OrdinalIgnoreCase)) ?? name;
    }

}
