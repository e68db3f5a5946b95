using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The conversation built-in templates are set up by, and the way they are filled.
/// <para>
/// Built-in templates are not shown to the admin as workflow YAML: they have named inputs with
/// defaults that already make the document complete. So the Setup Agent asks what those are, one
/// question per message, and applies the answers by editing the document through <see cref="WorkflowDocuments"/>
/// — never by rendering a second copy of a document that already exists.
/// </para>
/// <para>
/// One entry per input, in the order the answers are asked. A question is a typed choice most of the
/// time: what gets filled in is the option's <c>id</c>, never its label, because the label is for the
/// admin and the id is for the document. An input that is genuinely free text (a time of day, a
/// project key, a path) gives up to <see cref="MaxChips"/> suggestions as chips and still
/// takes whatever is typed, as long as it is the right kind of thing.
/// </para>
/// </summary>
public static partial class WorkflowSetupTemplates
{
    // The ids of the questions, and the storage keys for the same answers how a rule records them
    // (Repository, Project, Merge, Rework, Testing, Returned, Done). The answer keeps its own key
    // because the document uses it too: a rule and the node it belongs to read the same value.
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

    // The most chips one question shows: an inline keyboard has room for only so many buttons.
    private const int MaxChips = 6;

    // The human question and the end node a returned ticket goes through when the admin wants to be asked first.
    private const string AskBeforeReworkNodes =
        "H3:\r\n" +
        "  type: human\r\n" +
        "  name: Rework?\r\n" +
        "  mode: choice\r\n" +
        "  channels: [zensavex, telegram]\r\n" +
        "  message: \"QA вернул {{trigger.issue.key}}. Замечания: {{nodes.Q1.output.events}}. Дорабатывать?\"\r\n" +
        "  choices:\r\n" +
        "    decision: [rework, stop]\r\n" +
        "  routeBy: decision\r\n" +
        "  routes:\r\n" +
        "    - {option: rework, to: A3, label: Rework, back: true}\r\n" +
        "    - {option: stop, to: E2, label: Stop}\r\n" +
        "E2:\r\n" +
        "  type: end\r\n" +
        "  name: Rework declined\r\n" +
        "  status: skipped";

    /// <summary>The next question the conversation has not asked yet, or <c>null</c> when every input has an answer.</summary>
    public static SetupTemplateQuestion? Next(
        string templateId,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context,
        SetupTexts texts)
    {
        ArgumentNullException.ThrowIfNull(answers);
        // Questions are asked strictly in Script order: the first one whose id has no key in
        // answers wins. A key stored with an empty value still counts as answered, so that
        // question is never asked again.
        return Script(templateId, context, texts).FirstOrDefault(question => !answers.ContainsKey(question.Id));
    }

    /// <summary>The questions of a template, in the order they are asked; empty for an unknown one.</summary>
    public static ImmutableArray<SetupTemplateQuestion> Script(string templateId, SetupTemplateContext context, SetupTexts texts)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(texts);
        // An unknown template id gives an empty script, so Next returns null straight away and the
        // conversation treats it as finished.
        return templateId switch
        {
            "standup-digest" => StandupScript(context, texts),
            "jira-full-cycle" => JiraScript(context, texts),
            _ => [],
        };
    }

    /// <summary>
    /// The stored value one admin answer stands for: the option the chip names, or — for a free-text
    /// input — what was typed, once the input's own rule accepts it. <c>null</c> when neither holds,
    /// so the conversation can ask again instead of writing nonsense into the document.
    /// </summary>
    public static string? ReadTyped(SetupTemplateQuestion question, string text)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(text);

        // An answer matches an option by its label or by its id, ignoring case. Either way the id
        // is what gets stored, so tapping the "Weekdays" chip and typing "weekdays" give the same
        // value.
        var trimmed = text.Trim();
        var option = question.Options.FirstOrDefault(o =>
            string.Equals(o.Label, trimmed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(o.Id, trimmed, StringComparison.OrdinalIgnoreCase));
        if (option is not null)
        {
            return option.Id;
        }

        // A typed answer that matches no option gets through only if the question takes free text
        // and has a Parse rule. Without a Parse rule the result is null even when AllowFreeText is
        // set.
        return question.AllowFreeText ? question.Parse?.Invoke(trimmed) : null;
    }

    /// <summary>The stored value of one answer to a (possibly multi-choice) question; empty when it is not one.</summary>
    public static ImmutableArray<string> ReadAnswer(SetupTemplateQuestion question, string text)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(text);

        if (!question.Multi)
        {
            return ReadTyped(question, text) is { } one ? [one] : [];
        }

        var values = ImmutableArray.CreateBuilder<string>();
        // A multi-choice answer is split on commas and semicolons, never on spaces. That keeps
        // status names such as "In Review" in one piece.
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (ReadTyped(question, part) is not { } value)
            {
                // One unreadable part rejects the whole answer rather than keeping the parts that
                // did read, so the question gets asked again. Repeated values are stored once, in
                // the order they were first given.
                return [];
            }

            if (!values.Contains(value))
            {
                values.Add(value);
            }
        }

        return values.ToImmutable();
    }

    /// <summary>
    /// The template's own document with the answered inputs filled in. The document is the source the
    /// template form is rendered from, so it is lint-clean by construction: there is nothing left for
    /// the code to complete, tidy or reject once the answers are in.
    /// </summary>
    public static string Fill(
        string templateId,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        ArgumentNullException.ThrowIfNull(answers);
        ArgumentNullException.ThrowIfNull(context);

        // The built-in text is parsed afresh on every call, and the answers are edited into that
        // tree. An unknown template id leaves the parsed tree as it is.
        var root = WorkflowDocuments.Parse(WorkflowBuiltInTemplates.Text(templateId)).Document?.Tree.Root
            ?? throw new InvalidOperationException("A built-in template does not open.");

        root = templateId switch
        {
            "standup-digest" => FillStandup(root, answers, context),
            "jira-full-cycle" => FillJira(root, answers, context),
            _ => root,
        };

        return WorkflowDocuments.Render(WorkflowDocuments.FromTree(new YamlDocument(root)));
    }

    /// <summary>
    /// The project a quality loop was set up for, as the stored rules draft it is saved with. A
    /// document is a step list and does not say which repository it works in; a rule
    /// (<see cref="SetupRulesDraft"/>) is the rest, and the Zensavex project it needs does not exist until
    /// the admin confirms the setup — so the draft carries the Jira connection and the path, not an id.
    /// The statuses are field ids, which is exactly what the stored rules keep them as.
    /// </summary>
    public static SetupRulesDraft? RulesOf(
        string templateId,
        IReadOnlyDictionary<string, ImmutableArray<string>> answers,
        SetupTemplateContext context)
    {
        ArgumentNullException.ThrowIfNull(answers);

        // Only the Jira template has stored rules, and only once a project key has been answered.
        // Without one, no draft is made at all.
        if (templateId is not "jira-full-cycle" || One(answers, Project) is not { } project)
        {
            return null;
        }

        var rework = One(answers, Rework);
        return new SetupRulesDraft(
            project,
            context.JiraConnection,
            new ProjectRuleBody(
                new RuleStatuses(
                    DevelopmentList: default,
                    Testing: Many(answers, Testing),
                    OnReturn: Many(answers, Returned),
                    Done: Many(answers, Done)),
                null,
                rework is null ? null : rework == "ask" ? new RuleOnReturn("ask") : new RuleOnReturn("rework", rework),
                One(answers, Merge) is { } merge ? new RuleMerge(merge, merge == "auto" ? "squash" : null) : null,
                AlwaysCreateTestTask: true,
                AbortOnNoProgress: true));
    }

    private static ImmutableArray<SetupTemplateQuestion> StandupScript(SetupTemplateContext context, SetupTexts t)
    {
        List<SetupTemplateQuestion> questions =
        [
            new(Sources, t.Q("Откуда собирать?", "What should it collect from?"),
                [
                    new SetupOption("jira", "Jira"),
                    new SetupOption("github", "GitHub"),
                    new SetupOption("gitlab", "GitLab"),
                    new SetupOption("git", t.Q("Коммиты git", "Git commits")),
                    new SetupOption("agents", t.Q("Сессии агентов", "Agent sessions")),
                ],
                Multi: true, AllowFreeText: false),
            new(Period, t.Q("За какой период?", "Which period?"),
                [
                    new SetupOption("since", t.Q("С прошлого стендапа", "Since the last digest")),
                    new SetupOption("yesterday", t.Q("Вчерашний день", "Yesterday")),
                    new SetupOption("day", t.Q("Последние 24 часа", "Last 24 hours")),
                ],
                Multi: false, AllowFreeText: false),
            new(Days, t.Q("В какие дни?", "Which days?"),
                [
                    new SetupOption("weekdays", t.Q("По будням", "Weekdays")),
                    new SetupOption("daily", t.Q("Каждый день", "Every day")),
                ],
                false, AllowFreeText: true) { Parse = ParseDays },
            new(Time, t.Q("Во сколько стендап?", "When is the standup?"),
                [
                    new SetupOption("09:00", "09:00"),
                    new SetupOption("09:30", "09:30"),
                    new SetupOption("10:00", "10:00"),
                ],
                false, AllowFreeText: true) { Parse = ParseTime },
        ];

        questions.AddRange(RepositoryQuestion(context, t));
        questions.Add(new SetupTemplateQuestion(Channel, t.Q("Куда присылать?", "Where should it go?"),
            [new SetupOption("telegram", "Telegram"), new SetupOption("zensavex", "Zensavex")],
            false, AllowFreeText: false));
        return [.. questions];
    }

    private static YamlMapping FillStandup(YamlMapping root, IReadOnlyDictionary<string, ImmutableArray<string>> answers, SetupTemplateContext context)
    {
        // An unanswered days question falls back to weekdays. A typed answer comes from ParseDays,
        // so it is already a comma list of three-letter day names, for example "mon,wed,fri".
        var days = One(answers, Days) switch
        {
            "weekdays" => Weekdays,
            "daily" => Week,
            { } chosen => chosen.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            null => Weekdays,
        };
        root = SetWith(root, "T1", Days, YamlSequence.Of(days.Select(YamlScalar.Literal)));
        // These fallbacks must agree with the defaults offered in the questions: 09:30 is the
        // middle time chip.
        root = SetWith(root, "T1", "at", YamlScalar.String(One(answers, Time) ?? "09:30"));
        root = SetWith(root, "T1", "timeZone", YamlScalar.String(context.TimeZone));

        // With no sources chosen, the instructions still name git commits, so the text never reads
        // "Sources: ." Unknown ids pass through as they are.
        var sources = string.Join(", ", Many(answers, Sources).Select(s => s switch
        {
            "git" => "коммиты git",
            "agents" => "сессии агентов в Zensavex",
            "jira" => "Jira",
            "github" => "GitHub",
            "gitlab" => "GitLab",
            _ => s,
        }).DefaultIfEmpty("коммиты git"));

        // Anything other than "yesterday" or "day", including no answer at all, means "since the
        // previous trigger", which matches the first period option.
        var window = One(answers, Period) switch
        {
            "yesterday" => "за вчерашний рабочий день",
            "day" => "за последние 24 часа до {{run.startedAt}}",
            _ => "с {{trigger.previous}} до {{run.startedAt}}",
        };

        root = SetField(root, "A1", "instructions", YamlScalar.String(
            $"Собери, что я сделал {window}. Источники: {sources}.\n" +
            "Напиши Done / Next / Blockers / Questions — не больше шести пунктов, коротко и по делу."));

        // The repository is a field of the agent node; an empty answer leaves its placeholder.
        if (One(answers, Repository) is { } repository)
        {
            root = SetField(root, "A1", Repository, YamlScalar.String(repository));
        }

        // The human node goes wherever the digest goes. Removing the unused one keeps the document the
        // sort of thing you would write by hand, with no node nothing reaches.
        if (One(answers, Channel) == "zensavex")
        {
            // Choosing Zensavex removes X1 and routes H1 straight to E1. Telegram, or no answer,
            // keeps the template's own route through X1.
            root = RemoveNode(root, "X1");
            root = SetField(root, "H1", "channels", YamlSequence.Of([YamlScalar.Literal("zensavex")]));
            root = SetField(root, "H1", "next", YamlScalar.Literal("E1"));
            root = SetField(root, "E1", "name", YamlScalar.String("Reviewed"));
        }

        return root;
    }

    private static ImmutableArray<SetupTemplateQuestion> JiraScript(SetupTemplateContext context, SetupTexts t)
    {
        var questions = ImmutableArray.CreateBuilder<SetupTemplateQuestion>();
        questions.Add(new SetupTemplateQuestion(Project, t.Q("Какой проект Jira?", "Which Jira project?"),
            [.. context.IssuePrefixes.Take(4).Select(p => new SetupOption(p, p))],
            false, AllowFreeText: true) { Parse = ParseProjectKey });

        questions.AddRange(RepositoryQuestion(context, t));
        questions.Add(new SetupTemplateQuestion(Merge, t.Q("Кто мержит PR?", "Who merges the PR?"),
            [new SetupOption("waitForHuman", t.Q("Я сам", "I do")), new SetupOption("auto", t.Q("Zensavex, когда всё зелёное", "Zensavex, once it is green"))],
            false, AllowFreeText: false));
        questions.Add(new SetupTemplateQuestion(Rework, t.Q("Что делать, когда QA вернул задачу?", "What happens when QA returns the ticket?"),
            [
                new SetupOption("claude", t.Q("Дорабатывает Claude", "Claude reworks it")),
                new SetupOption("codex", t.Q("Дорабатывает Codex", "Codex reworks it")),
                new SetupOption("ask", t.Q("Сначала спросить меня", "Ask me first")),
            ],
            false, AllowFreeText: false));

        // The statuses are the project's own, fetched with its connection. Offering them as the
        // flow's options is what removes the question the old form had to ask.
        if (context.Statuses.Count > 0)
        {
            // The same status chips serve all three questions, and each question allows several
            // statuses.
            var statuses = context.Statuses.Take(MaxChips).Select(s => new SetupOption(s, s)).ToImmutableArray();
            // A typed status takes the project's own spelling when it matches one
            // case-insensitively. Otherwise it is stored exactly as typed, so a status that was
            // not fetched is still accepted. Example: "in review" is stored as "In Review" if that
            // was fetched.
            string? ParseStatus(string t) => AnyName(t) is not { } name ? null
                : context.Statuses.FirstOrDefault(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) ?? name;

            questions.Add(new SetupTemplateQuestion(Testing, t.Q("Какой статус значит «у QA»?", "Which status means “with QA”?"),
                statuses, true, AllowFreeText: true) { Parse = ParseStatus });
            questions.Add(new SetupTemplateQuestion(Returned, t.Q("А какой — «вернули на доработку»?", "And which one means “returned”?"),
                statuses, true, AllowFreeText: true) { Parse = ParseStatus });
            questions.Add(new SetupTemplateQuestion(Done, t.Q("И какой — «принято»?", "And which one means “accepted”?"),
                statuses, true, AllowFreeText: true) { Parse = ParseStatus });
        }

        return questions.ToImmutable();
    }

    private static YamlMapping FillJira(YamlMapping root, IReadOnlyDictionary<string, ImmutableArray<string>> answers, SetupTemplateContext context)
    {
        // A project is matched by its key: the same jql the edit form composes from one.
        if (One(answers, Project) is { } project)
        {
            // The key goes into the jql without quoting. This relies on ParseProjectKey having
            // allowed only letters and digits, or on the key being one of the offered prefixes.
            root = SetWith(root, "T1", "jql", YamlScalar.String($"project = {project}"));
        }

        if (One(answers, Repository) is { } repository)
        {
            // The path each agent node reads your code from, and the one the end reset returns to.
            foreach (var node in NodesOf(root).Where(n => n.Type == "agent").Select(n => n.Id))
            {
                root = SetField(root, node, Repository, YamlScalar.String(repository));
            }

            // X2 gets the path as a with input rather than as a field, because it is not an agent
            // node.
            root = SetWith(root, "X2", Repository, YamlScalar.String(repository));
        }

        // A connection is matched by its name: every node that still names the "jira" placeholder
        // gets the connection the project was set up with.
        if (context.JiraConnection is { } connection)
        {
            foreach (var node in NodesOf(root).Where(n => n.Connection == "jira").Select(n => n.Id))
            {
                root = SetField(root, node, "connection", YamlScalar.String(connection));
            }
        }

        // Only a Codex rework swaps the harness; asking first puts a human question before the rework loop.
        switch (One(answers, Rework))
        {
            case "codex":
                // A Codex rework changes the harness only on A3, A4 and A5. Any other agent node
                // keeps the template's harness.
                foreach (var node in new[] { "A3", "A4", "A5" })
                {
                    root = SetField(root, node, "harness", YamlScalar.Literal("codex"));
                }

                break;
            case "ask":
                root = AskBeforeRework(root);
                break;
        }

        return root;
    }

    /// <summary>Inserts a human question before the rework loop and sends QA's return to it.</summary>
    private static YamlMapping AskBeforeRework(YamlMapping root)
    {
        if (root.Get("nodes") is not YamlMapping nodes
            || nodes.Get("Q1") is not YamlMapping qa
            || YamlEventReader.Read(AskBeforeReworkNodes).Document?.Root is not { } inserted)
        {
            return root;
        }

        // Q1 now goes to H3. H3's rework route leads to A3, and its stop route to E2.
        nodes = nodes.With("Q1", qa.With("next", YamlScalar.Literal("H3")));
        // The new nodes are placed straight after Q1, in their own order. That keeps the written
        // document in the order the steps run.
        var position = nodes.IndexOf("Q1") + 1;
        foreach (var entry in inserted.Entries)
        {
            nodes = nodes.WithInserted(position++, entry);
        }

        return root.With("nodes", nodes);
    }

    private static IEnumerable<SetupTemplateQuestion> RepositoryQuestion(SetupTemplateContext context, SetupTexts t)
    {
        if (context.Repositories.Count == 0)
        {
            // No configured checkout to offer, so the input is the typed path and nothing else.
            yield return new SetupTemplateQuestion(Repository, t.Q("В каком репозитории работать?", "Which repository?"),
                [], false, AllowFreeText: true) { Parse = AnyName };
            yield break;
        }

        yield return new SetupTemplateQuestion(Repository, t.Q("В каком репозитории работать?", "Which repository?"),
            [.. context.Repositories.Take(MaxChips).Select(r => new SetupOption(r, r))],
            false, AllowFreeText: true) { Parse = AnyName };
    }

    /// <summary>
    /// This takes the first value only, and gives null both for a missing key and for an empty
    /// answer, so callers fall back to their defaults.
    /// </summary>
    private static string? One(IReadOnlyDictionary<string, ImmutableArray<string>> answers, string key)
        => answers.TryGetValue(key, out var values) && !values.IsDefaultOrEmpty ? values[0] : null;

    private static ImmutableArray<string> Many(IReadOnlyDictionary<string, ImmutableArray<string>> answers, string key)
        => answers.TryGetValue(key, out var values) && !values.IsDefault ? values : [];

    /// <summary>24-hour <c>HH:mm</c>, normalised to two digits.</summary>
    private static string? ParseTime(string text)
    {
        var match = TimePattern().Match(text);
        // The pattern already caps the hour at 23, so the second check can only confirm it. A
        // single-digit hour is padded: "9:05" becomes "09:05".
        return match.Success && int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 24
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture):00}:{match.Groups[2].Value}")
            : null;
    }

    /// <summary>Day names — spelled out or as <c>mon</c>…<c>sun</c> — as their three-letter abbreviations.</summary>
    private static string? ParseDays(string text)
    {
        var days = text.ToLowerInvariant().Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Length >= 3 ? d[..3] : d)
            .ToList();
        // Every word has to be a day. Mixing in anything else, such as "every", rejects the whole
        // answer rather than dropping that word.
        return days.Count > 0 && days.All(d => Week.Contains(d)) ? string.Join(",", days.Distinct()) : null;
    }

    /// <summary>Jira project keys are a letter followed by one to nine letters or digits, upper-cased.</summary>
    private static string? ParseProjectKey(string text)
        => ProjectKeyPattern().IsMatch(text) ? text.ToUpperInvariant() : null;

    /// <summary>Any non-empty name of up to 120 characters, taken as typed.</summary>
    private static string? AnyName(string text)
    {
        var length = text.Length;
        // This checks only the length: the name is not trimmed further and its characters are not
        // restricted. A path over 120 characters is rejected.
        return length is > 0 and <= 120 ? text : null;
    }

    private static IEnumerable<(string Id, string? Type, string? Connection)> NodesOf(YamlMapping root)
    {
        if (root.Get("nodes") is not YamlMapping nodes)
        {
            return [];
        }

        // A node that is not a mapping still appears in the list, with a null type and connection,
        // so no type filter ever selects it.
        return nodes.Entries.Select(e => (e.Key.Value,
            (e.Value as YamlMapping)?.Get("type") is YamlScalar type ? type.Value : null,
            (e.Value as YamlMapping)?.Get("connection") is YamlScalar connection ? connection.Value : null));
    }

    /// <summary>Writes one field of one node, leaving every other key of the document as it is.</summary>
    private static YamlMapping SetField(YamlMapping root, string nodeId, string key, YamlNode value)
    {
        // A missing node is skipped without complaint, so an answer for a node the template lacks
        // simply has no effect.
        if (root.Get("nodes") is not YamlMapping nodes || nodes.Get(nodeId) is not YamlMapping node)
        {
            return root;
        }

        return root.With("nodes", nodes.With(nodeId, node.With(key, value)));
    }

    /// <summary>Writes one <c>with</c> input of one node, starting the <c>with</c> map when it does not exist yet.</summary>
    private static YamlMapping SetWith(YamlMapping root, string nodeId, string key, YamlNode value)
    {
        if (root.Get("nodes") is not YamlMapping nodes || nodes.Get(nodeId) is not YamlMapping node)
        {
            return root;
        }

        // A with value that exists but is not a mapping is replaced by a new map holding only this
        // key.
        var with = node.Get("with") as YamlMapping ?? YamlMapping.Empty;
        return root.With("nodes", nodes.With(nodeId, node.With("with", with.With(key, value))));
    }

    private static YamlMapping RemoveNode(YamlMapping root, string nodeId)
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

    private static readonly string[] Weekdays = ["mon", "tue", "wed", "thu", "fri"];
    private static readonly string[] Week = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];
}
