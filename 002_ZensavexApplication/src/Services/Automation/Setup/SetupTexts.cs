/*
 * Builds every message the setup shows, in Russian or English, from one class. The two shared
 * instances, Ru and En, each hold a flag that T uses to pick between the paired literals written
 * at each call site. Messages that carry data are filled through F with the invariant culture.
 * Counts go through Number, and in Russian also through Plural so the noun agrees with the count.
 * HistoryRead, HistoryCollected and ProgressCollected share ReadPrompts, Range and Profiles to say
 * how many prompts were read, over which dates and from which engines. Instances hold no mutable
 * state, so the two singletons are shared freely.
 */
using System.Globalization;
using System.Text;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Every phrase the setup says to you, in Russian and English.</summary>
public sealed class SetupTexts
{
    /// <summary>
    /// These are the only codes Language reports, and For matches only Russian.
    /// </summary>
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// The constructor is private, so these two are the only instances and callers reach them
    /// directly or through For.
    /// </summary>
    public static SetupTexts Ru { get; } = new(ru: true);
    public static SetupTexts En { get; } = new(ru: false);

    /// <summary>
    /// Set once in the constructor. T and every branch on _ru read it to choose the language.
    /// </summary>
    private readonly bool _ru;

    private SetupTexts(bool ru)
    {
        _ru = ru;
        Language = ru ? Russian : English;
    }

    /// <summary>
    /// Trims and compares case-insensitively, so " RU " picks Ru. Null, empty or any other code,
    /// such as "de", falls back to En.
    /// </summary>
    public static SetupTexts For(string language)
        => string.Equals(language?.Trim(), Russian, StringComparison.OrdinalIgnoreCase) ? Ru : En;

    public string Language { get; }

    /// <summary>
    /// Both literals are built by the caller either way; only the selected one is returned.
    /// </summary>
    private string T(string ru, string en) => _ru ? ru : en;

    /// <summary>
    /// The invariant culture keeps digits the same whatever the thread culture is. F adds no
    /// grouping, so messages that want grouped counts pass a string from Number instead.
    /// </summary>
    private static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    // ---- history reading ------------------------------------------------

    public string ReadingHistory => T("Читаю историю…", "Reading history…");
    public string Thinking => T("Думаю…", "Thinking…");
    public string Checking => T("Проверяю проект…", "Checking the project…");
    public string Busy => T("Проверяю…", "Checking…");
    public string Building => T("Собираю процесс…", "Building the workflow…");
    /// <summary>
    /// The fact count reaches {0} through F, so it is not grouped the way Number groups counts
    /// elsewhere.
    /// </summary>
    public string HistoryReady(int facts, Version? version) => F(T("История прочитана: фактов {0}.", "History read: {0} facts."), facts);
    public string UnusableRetryModel => T("Эту модель не передать запуску; повтор идёт на текущей.", "That model cannot be handed to the run; the retry stays on the current one.");
    public string UnusableRetryModelOpenCode => T("Модель OpenCode не передать запуску; повтор идёт на текущей.", "An OpenCode model cannot be handed to the run; the retry stays on the current one.");
    public string EditingOnAgent => T("Правка затем идёт на агенте.", "The edit then runs on the agent.");
    public string NoAnswers(string label) => F(T("{0}: без ответа", "{0}: no answer"), label);

    /// <summary>The digest is ready: what it read, what it found, what was masked.</summary>
    public string HistoryRead(HistoryDigestFacts facts, bool widened)
    {
        // A null digest throws here, before any text is built.
        ArgumentNullException.ThrowIfNull(facts);
        var read = ReadPrompts(facts);
        // Claude Code is listed before Codex, and an engine with a zero count is left out. Example
        // in English, with 1200 Claude prompts, profile "work" and no Codex: "Read 1,200 prompts
        // <range>: Claude Code — 1,200 (profile work)."
        var found = new List<string>(2);
        if (facts.Claude > 0)
        {
            found.Add(EngineName("claude") + " — " + Number(facts.Claude) + Profiles(facts.ClaudeProfiles));
        }
        if (facts.Codex > 0)
        {
            found.Add(EngineName("codex") + " — " + Number(facts.Codex));
        }
        var line = read;
        // With no engine counts there is no colon, and the sentence ends right after the count and
        // range.
        if (found.Count > 0)
        {
            line += ": " + string.Join(", ", found);
        }
        line += ".";
        // Masked brings its own period, so the mask sentence follows after a single space.
        if (facts.Masks.Detected > 0)
        {
            line += " " + Masked(facts.Masks.Detected);
        }

        return line + Widened(widened);
    }

    /// <summary>How the local areas read, once — a progress line, not a question.</summary>
    public string HistoryCollected(HistoryDigestFacts facts, bool widened)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Shares the opening with HistoryRead but has no per-engine counts and no mask report.
        return ReadPrompts(facts) + T(" и собрал сводку.", " and built the summary.") + Widened(widened);
    }

    private string ReadPrompts(HistoryDigestFacts facts)
    {
        // English uses the singular only for exactly 1. Russian goes through Plural, giving
        // "запрос" for 21, "запроса" for 3 and "запросов" for 12.
        var read = _ru
            ? "Прочитал " + Number(facts.Prompts) + " " + Plural(facts.Prompts, "запрос", "запроса", "запросов")
            : "Read " + Number(facts.Prompts) + " " + (facts.Prompts == 1 ? "prompt" : "prompts");
        // Range is null unless both dates are present, in which case only the count is said.
        var range = Range(facts.From, facts.To);
        return range is null ? read : read + " " + range;
    }

    /// <summary>
    /// Yields an empty string when false, so callers can append it unconditionally; the true text
    /// starts with its own space.
    /// </summary>
    private string Widened(bool widened)
        => widened
            ? T(" Взял всю историю: за полгода запросов мало.", " The whole history: the last half year has too few.")
            : "";

    public string Shortened(int characters, int? before, bool previewed)
    {
        var line = _ru
            ? "Повторяю с сокращённой сводкой истории: " + Number(characters) + " " + Plural(characters, "знак", "знака", "знаков")
            : "Retrying with a shorter history summary: " + Number(characters) + " " + (characters == 1 ? "character" : "characters");
        // "instead of" is added only when the earlier size is known and strictly larger. With 8000
        // and 12000 the English line reads "Retrying with a shorter history summary: 8,000
        // characters instead of 12,000."
        if (before is { } b && b > characters)
        {
            line += T(" вместо ", " instead of ") + Number(b);
        }
        line += ".";
        if (previewed)
        {
            line += T(" Это уже не та сводка, которую вы смотрели.", " It is not the summary you previewed.");
        }

        return line;
    }

    /// <summary>Reading takes a while; the window should not sit dead.</summary>
    public string ProgressCollected(HistoryDigestFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A positive ReadingPass takes priority and returns at once. It reports pass n of a fixed
        // 2 plus the row count, skipping the range, sources and partial flag.
        if (facts.ReadingPass > 0)
        {
            return T("Локальный проход ", "Local pass ") + facts.ReadingPass + T(" из 2 · строк: ", " of 2 · rows read ") + Number(facts.Prompts);
        }

        var read = _ru
            ? "Собрал " + Number(facts.Prompts) + " " + Plural(facts.Prompts, "запрос", "запроса", "запросов")
            : "Collected " + Number(facts.Prompts) + " " + (facts.Prompts == 1 ? "prompt" : "prompts");
        var range = Range(facts.From, facts.To);
        if (range is not null)
        {
            read += " " + range;
        }

        var sources = new List<string>(2);
        if (facts.Claude > 0)
        {
            // Profile names are joined plainly inside parentheses here, without the
            // "profile"/"and" wording that Profiles gives HistoryRead.
            sources.Add(EngineName("claude") + (facts.ClaudeProfiles.IsEmpty ? "" : " (" + string.Join(", ", facts.ClaudeProfiles) + ")"));
        }
        if (facts.Codex > 0)
        {
            sources.Add(EngineName("codex"));
        }

        if (sources.Count > 0)
        {
            // The sources are joined with a localized "and" rather than a comma.
            read += " — " + string.Join(T(" и ", " and "), sources);
        }

        // The partial-history marker always comes last, after the range and the sources.
        if (facts.PartialCoverage)
        {
            read += T(" · неполная история", " · partial history");
        }

        return read;
    }

    /// <summary>What the masking pass found — a concrete count, or nothing at all.</summary>
    public string? ProgressMasked(HistoryMaskCounts masks)
    {
        // Null, not an empty string, means there is no masking line to show.
        if (masks.Detected == 0)
        {
            return null;
        }

        // Only keys or tokens and e-mail addresses are itemized. If Detected is positive but both
        // of these are zero, the list is empty and the line ends after the colon.
        var report = new List<string>(2);
        if (masks.SecretsAndKeys > 0)
        {
            report.Add(
                Number(masks.SecretsAndKeys) + " " + (_ru
                    ? Plural(masks.SecretsAndKeys, "ключ или токен", "ключа или токена", "ключей и токенов")
                    : masks.SecretsAndKeys == 1 ? "key or token" : "keys and tokens"));
        }
        if (masks.Emails > 0)
        {
            report.Add(
                Number(masks.Emails) + " " + (_ru
                    ? Plural(masks.Emails, "адрес почты", "адреса почты", "адресов почты")
                    : masks.Emails == 1 ? "e-mail address" : "e-mail addresses"));
        }

        return T("Скрыл найденные секреты: ", "Masked what it found: ") + string.Join(", ", report);
    }

    /// <summary>The prompts are leaving the machine — said, not bundled into reading.</summary>
    public string ProgressSent(int characters, string engine)
    {
        // The engine goes through EngineName, so "claude" and "codex" read as product names and
        // any other value appears as given.
        return _ru
            ? "Подготовил сводку — " + Number(characters) + " " + Plural(characters, "знак", "знака", "знаков") + " — и передал её " + EngineName(engine)
            : "Prepared the summary — " + Number(characters) + " " + (characters == 1 ? "character" : "characters") + " — and handed it to " + EngineName(engine);
    }

    public string ProgressSearching => T("Ищет, что вы повторяете…", "Looking for what you repeat…");
    public string ProgressUsually => T("Обычно это занимает до трёх минут.", "This usually takes up to three minutes.");

    /// <summary>
    /// Who is thinking — by name. "A model" hides the thing the writer asked you to trust.
    /// </summary>
    public static string EngineName(string engine) => engine switch
    {
        "claude" or "" or null => "Claude Code",
        "codex" => "Codex",
        _ => engine,
    };

    /// <summary>
    /// Names are joined with commas; an empty list gives "Not found: ."
    /// </summary>
    public string SourcesMissing(IReadOnlyList<string> missing)
        => F(T("Не нашёл: {0}.", "Not found: {0}."), string.Join(", ", missing));

    public string ThinHistory => T("Истории пока мало, чтобы предложить процесс. Опишите его словами или начните с шаблона.", "There is too little history to propose a process from. Describe it in words or start from a template.");

    public string DescribeIt => T("Опишите процесс своими словами: что его запускает, какие шаги, где нужен ваш ответ, куда присылать вопросы.", "Describe the process in your own words: what starts it, the steps, where your answer is needed, where questions go.");
    public string PickTemplate => T("Выберите шаблон.", "Pick a template.");
    public string DescribeOption => T("Описать словами", "Describe it");
    public string StartQuestion => T("С чего начнём?", "Where do we start?");

    public string EditingStarted(string name) => F(T("Открыл «{0}». Напишите, что изменить.", "Opened “{0}”. Say what to change."), name);
    public string StepChanged(string name) => F(T("Изменил шаг «{0}».", "Changed the step “{0}”."), name);
    public string StepAdded(string name) => F(T("Добавил шаг «{0}».", "Added the step “{0}”."), name);
    public string StepRemoved(string name) => F(T("Убрал шаг «{0}».", "Removed the step “{0}”."), name);

    /// <summary>Named fields only — never "the process changed somewhere".</summary>
    public string WorkflowChanged(IReadOnlyList<string> fields)
        => F(T("Изменил в процессе: {0}.", "Changed the workflow's {0}."),
            string.Join(", ", fields.Select(f => f switch { "name" => T("название", "name"), "description" => T("описание", "description"), "loops" => T("циклы", "loops"), _ => f })));

    public string RepairGaveUp => T("Не удалось применить изменение — оставил предыдущий вариант.", "The change could not be applied — the previous version stays.");
    public string NoValidProposal => T("Не получилось собрать корректный workflow. Начните с шаблона или опишите процесс иначе.", "Zensavex could not get a valid workflow. Start from a template or describe the process differently.");
    public string NothingChanged => T("Ничего не изменилось — попробуйте сформулировать иначе.", "Nothing changed — try rephrasing.");
    public string UnknownAction(string uses) => F(T("Действия «{0}» в Zensavex нет.", "Zensavex has no action “{0}”."), uses);
    public string UnknownEvent(string id) => F(T("События «{0}» Zensavex не знает.", "Zensavex does not know the event “{0}”."), id);
    /// <summary>
    /// This is a lowercase fragment with no final period, unlike the full sentences around it.
    /// </summary>
    public string StatusesNotVerified => T("статусы не проверены", "statuses not verified");

    // ---- element_draft --------------------------------------------------

    /// <summary>The scope says exactly what runs and what it reaches.</summary>
    public string ElementQuestion(SetupProposedElement element)
    {
        // Each argument passes through Quote. An argument with whitespace or quotes is wrapped, so
        // ["git","log","--format=%h %s"] shows as git log "--format=%h %s".
        var argv = string.Join(" ", element.Argv.Select(Quote));
        // The text credits the model with the read-only claim rather than stating it as a fact.
        var reach = element.ReadOnly
            ? T("По словам модели, ничего не меняет вне рабочей копии.", "The model says it changes nothing outside the worktree.")
            : T("Может менять что-то вне рабочей копии.", "It may change things outside the worktree.");
        // {4} is the raw timeout in seconds, formatted invariantly. An empty input list shows as
        // "none" or "нет".
        return F(
            T("Создать локальный элемент «{0}» (local.{1})? Он запускает без оболочки: {2}. Входы: {3}. Таймаут: {4} с. {5} Первый запуск в каждом проекте Zensavex всё равно подтвердит у вас.",
              "Create the local element “{0}” (local.{1})? It runs, with no shell: {2}. Inputs: {3}. Timeout: {4} s. {5} Zensavex still asks you before its first run in each project."),
            element.Title,
            element.Id,
            argv,
            element.Inputs.IsEmpty ? T("нет", "none") : string.Join(", ", element.Inputs),
            element.TimeoutSeconds,
            reach);
    }
    public string CreateElement => T("Создать элемент", "Create element");
    public string UseAgentInstead => T("Сделать шагом агента", "Use an agent step");
    public string ElementConfirmed(string id) => F(T("Элемент local.{0} будет создан при сохранении.", "local.{0} will be created when you save."), id);

    // ---- connect_as_needed ---------------------------------------------

    public string ConnectionNeeded(string kind) => F(T("Для этого процесса нужно подключение {0}.", "This process needs a {0} connection."), KindName(kind));
    /// <summary>
    /// KindName gives known kinds their product spelling and passes any other kind through
    /// unchanged.
    /// </summary>
    public string StillNotConnected(string kind) => F(T("Подключения {0} всё ещё нет.", "There is still no {0} connection."), KindName(kind));
    public string Connected(string kind) => F(T("Подключение {0} есть.", "{0} is connected."), KindName(kind));

    /// <summary>Only statuses that really came back from Jira. Never "configured".</summary>
    public string Verified(SetupStatusCheck check, bool allKnown = false)
        => F(T("Проверил проект {0} в Jira: {1}{2}.", "Checked project {0} in Jira: {1}{2}."),
            check.ProjectKey,
            string.Join(", ", check.Statuses),
            allKnown ? T(" — все статусы на месте", " — every status is there") : "");

    /// <summary>Unchecked is said plainly and the proposal stays.</summary>
    public string VerifyFailed(string project, string error)
        => F(T("Не удалось проверить статусы {0}: {1} Предложение осталось, статусы не проверены.", "Could not check the statuses of {0}: {1} The proposal stays, its statuses not verified."), project, error);

    /// <summary>
    /// Each missing status is wrapped in «» in both languages.
    /// </summary>
    public string UnknownStatuses(string project, IReadOnlyList<string> names)
        => F(T("В {0} нет статусов: {1}.", "{0} has no status {1}."), project, string.Join(", ", names.Select(n => "«" + n + "»")));

    // ---- save / review --------------------------------------------------

    public string Saved(string name) => F(T("Сохранил «{0}» в библиотеку.", "Saved “{0}” to the library."), name);
    public string RulesDrafted(string project) => F(T("Правила проекта {0} записаны черновиком: на первой задаче Zensavex спросит подтверждение.", "The rules of {0} are saved as a draft: Zensavex asks you to confirm them on the first ticket."), project);
    /// <summary>
    /// No period is added after the reason, so the reason supplies its own end punctuation.
    /// </summary>
    public string SaveRefused(string reason) => F(T("Не сохранено: {0}", "Not saved: {0}"), reason);

    // ---- connectivity ---------------------------------------------------

    public string Cancelled => T("Остановлено.", "Stopped.");
    public string Interrupted => T("Zensavex закрылся, пока модель думала. Нажмите «Повторить».", "Zensavex was closed while the model was thinking. Press Retry.");
    public string NoModel => T("Claude Code или Codex не установлен. Шаблоны работают и без них.", "Claude Code or Codex isn't installed. Templates work without them.");

    /// <summary>
    /// Text the agent composed — a question, a description, a proposal. Offered whole in whichever
    /// language the writer works in; the interface around it stays the writer's own.
    /// </summary>
    public string Q(string ru, string en) => T(ru, en);

    public string PickAnOption => T("Не понял ответ. Без Claude Code и Codex выберите один из вариантов.", "Zensavex could not read that. Without Claude Code or Codex, pick one of the options.");

    // ---- formatting -----------------------------------------------------

    private string? Range(DateOnly? from, DateOnly? to)
    {
        // Both dates are required; a single known end yields no range at all.
        if (from is not { } a || to is not { } b)
        {
            return null;
        }
        // The year appears on both ends only when they fall in different years. A span that
        // crosses New Year prints the year twice, and a span within one year prints it on neither
        // end.
        var otherYear = a.Year != b.Year;
        return _ru
            ? "с " + Day(a, otherYear) + " по " + Day(b, otherYear)
            : "from " + Day(a, otherYear) + " to " + Day(b, otherYear);
    }

    /// <summary>
    /// The month number minus one indexes the twelve-entry arrays. The Russian names are genitive
    /// forms, so they read correctly after a day number.
    /// </summary>
    private string Day(DateOnly day, bool year)
        => day.Day.ToString(CultureInfo.InvariantCulture) + " " + (_ru ? RuMonths[day.Month - 1] : EnMonths[day.Month - 1]) + (year ? " " + day.Year.ToString(CultureInfo.InvariantCulture) : "");

    private string Profiles(System.Collections.Immutable.ImmutableArray<string> names)
    {
        // IsDefaultOrEmpty also covers an uninitialized array, which yields no suffix.
        if (names.IsDefaultOrEmpty)
        {
            return "";
        }
        // The last two names are joined by "and" and any earlier ones by commas, so [a, b, c]
        // becomes "a, b and c". A single name becomes "profile a".
        var list = names.Length == 1 ? names[0] : string.Join(", ", names.Take(names.Length - 1)) + T(" и ", " and ") + names[names.Length - 1];
        return _ru ? " (" + (names.Length == 1 ? "профиль " : "профили ") + list + ")" : " (" + (names.Length == 1 ? "profile " : "profiles ") + list + ")";
    }

    /// <summary>
    /// The sentence carries its own trailing period, which HistoryRead relies on.
    /// </summary>
    private string Masked(int detected)
        => _ru
            ? "Скрыл " + Number(detected) + " " + Plural(detected, "найденный секрет или адрес", "найденных секрета или адреса", "найденных секретов и адресов") + "."
            : "Masked " + Number(detected) + " detected " + (detected == 1 ? "secret or address" : "secrets and addresses") + ".";

    /// <summary>Counts are grouped, so a number scanned by eye is one word.</summary>
    private string Number(int value)
    {
        // The value is widened to long before Abs so that int.MinValue does not overflow. The sign
        // is put back at the end.
        var text = Math.Abs((long)value).ToString(CultureInfo.InvariantCulture);
        // Russian uses a no-break space so a grouped number cannot wrap across lines; English uses
        // a comma.
        var separator = _ru ? '\u00A0' : ',';
        // The capacity allows one separator for every three digits.
        var builder = new StringBuilder(text.Length + text.Length / 3);
        for (var i = 0; i < text.Length; i++)
        {
            // A separator goes before position i when the digits left from i are a multiple of
            // three. So "1234567" becomes "1,234,567", and 999 gets none.
            if (i > 0 && (text.Length - i) % 3 == 0)
            {
                builder.Append(separator);
            }
            builder.Append(text[i]);
        }
        return value < 0 ? "-" + builder : builder.ToString();
    }

    /// <summary>
    /// Applies the Russian three-form plural to the absolute value. English callers choose singular
    /// or plural themselves.
    /// </summary>
    private static string Plural(int value, string one, string few, string many)
    {
        // The last two digits decide first: 11 to 14, as in 12 or 113, always take the "many"
        // form.
        var n = Math.Abs(value) % 100;
        if (n is >= 11 and <= 14)
        {
            return many;
        }
        // Otherwise the last digit decides: 1 gives "one" (21, 101), 2 to 4 give "few" (22, 34),
        // and 0 or 5 to 9 give "many".
        return (n % 10) switch
        {
            1 => one,
            2 or 3 or 4 => few,
            _ => many,
        };
    }

    /// <summary>
    /// Unknown kinds pass through unchanged, as in EngineName.
    /// </summary>
    private string KindName(string kind) => kind switch { "jira" => "Jira", "github" => "GitHub", "gitlab" => "GitLab", "telegram" => "Telegram", _ => kind };

    private static string[] RuMonths { get; } = ["января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"];
    private static string[] EnMonths { get; } = ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];

    private static string Quote(string argument)
    {
        // An argument counts as plain only if it is non-empty and has no whitespace, double quote
        // or single quote. An empty argument is shown as "" so it stays visible.
        var plain = argument.Length > 0 && argument.All(c => !char.IsWhiteSpace(c) && c is not '"' and not '\'');
        return plain ? argument : "\"" + argument + "\"";
    }
}
