using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Telegram;

/* The words the conversation surface says, in Russian or English.
 *
 * Pure, and in one place, so the wording reads as Zensavex's own voice and can be checked without
 * standing up the network. */
public sealed partial class TelegramConversationTexts
{
    private readonly bool _ru;

    /* What a question says while its answer has not come */
    public const string WaitingGlyph = "⏳";

    public static TelegramConversationTexts Russian { get; } = new(true);
    public static TelegramConversationTexts English { get; } = new(false);

    private TelegramConversationTexts(bool russian) => _ru = russian;

    /// <summary>
    /// Anything that does not normalise to "en" falls back to Russian, so an unknown or missing
    /// language gets the Russian voice.
    /// </summary>
    public static TelegramConversationTexts For(string language) =>
        TelegramLanguages.Normalize(language) == "en" ? English : Russian;

    /// <summary>
    /// Every caller-supplied string goes through this before entering the HTML-formatted messages,
    /// so a stray &lt; or &amp; in a ticket title cannot break the markup.
    /// </summary>
    private static string E(string text) => TelegramTexts.Encode(text);

    /* The stage of the question, followed by the subject when there is one — "Этап «Анализ» · DEV-107" —
       which tells two open questions of one task apart when the stage alone does not. */
    public string QuestionHeader(string stage, string subjectKey) =>
        (_ru ? $"❓ <b>Этап «{E(stage)}»</b>" : $"❓ <b>Stage “{E(stage)}”</b>") +
        (string.IsNullOrWhiteSpace(subjectKey) ? "" : $" · {E(subjectKey)}");

    /* The agent's own suggestion, labelled so it cannot be misread as one of the options */
    public string Recommendation(string recommendation) =>
        (_ru ? "💡 <b>Рекомендация:</b> " : "💡 <b>Recommended:</b> ") + E(recommendation);

    /* What the agent was working on when it asked — not in bold, it is background */
    public string Context(string context) => $"<i>{E(context)}</i>";

    /* The closing line. Which things could answer it depends on what was asked — a question with
       buttons takes either, one without buttons only a reply. */
    public string Waiting(bool buttons, bool freeText) => buttons
        ? (freeText ? _ru ? "⏳ <b>Жду твоего ответа</b> — нажми кнопку или ответь на это сообщение." : "⏳ <b>Waiting for your answer</b> — press a button or reply to this message."
                    : _ru ? "⏳ <b>Жду твоего ответа</b> — нажми кнопку." : "⏳ <b>Waiting for your answer</b> — press a button.")
        : _ru ? "⏳ <b>Жду твоего ответа</b> — ответь на это сообщение."
              : "⏳ <b>Waiting for your answer</b> — reply to this message.";

    /* Said back when the answer lands — what was recorded, and where it came from when that was
       not Telegram */
    public string Answered(Zensavex.Application.Dto.Automation.Runs.RunAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        if (answer.Option is null && answer.Text is null)
            return _ru ? "➖ <i>Вопрос снят.</i>" : "➖ <i>The question was withdrawn.</i>";

        // With no option the text must be present, since both null returned above; whitespace-only
        // Option counts as absent, so an option of "  " with text "yes" records just "yes".
        string line = string.IsNullOrWhiteSpace(answer.Option) ? answer.Text!.Trim()
            : string.IsNullOrWhiteSpace(answer.Text) ? answer.Option!.Trim()
              /* The chosen option followed by the owner's own words */
            : answer.Option!.Trim() + ": " + answer.Text!.Trim();
        // Caps the echoed answer at 300 characters: a 500-character answer becomes its first 299,
        // trimmed at the end, plus the ellipsis, so the line stays 300 or shorter.
        if (line.Length > 300)
            line = line[..299].TrimEnd() + "…";
        /* Where an answer came from is marked only where it was not given on Telegram */
        string where = answer.Source switch
        {
            "telegram" => "",
            "zensavex" => _ru ? " <i>(в Zensavex)</i>" : " <i>(in Zensavex)</i>",
            _ => _ru ? " <i>(в окне агента)</i>" : " <i>(in the agent window)</i>",
        };
        // Encoding happens after the cut, so the limit counts the owner's characters, not
        // entities, and never splits an entity like &amp; in half.
        return (_ru ? "✅ <b>Ответ:</b> " : "✅ <b>Answer:</b> ") + E(line) + where;
    }

    public string Note(string text) => E(text);

    /* The closing message of a task's topic when its run finishes */
    public string Summary(string summary) => $"🏁 {E(summary)}";

    public string Reopened(string subjectKey) =>
        (_ru ? "🔄 <b>Задача снова в работе</b>" : "🔄 <b>The task is active again</b>") +
        (string.IsNullOrWhiteSpace(subjectKey) ? "." : $" · {E(subjectKey)}.");
    public string Accepted => _ru ? "✅ Принято." : "✅ Got it.";

    public string AnswerRefused(string refusal) =>
        (_ru ? "Не принял ответ: " : "Answer not taken: ") + E(Refusal(refusal));
    public string PickAnOption(IEnumerable<string> options) => _ru
        ? "Нужно выбрать вариант: " + E(string.Join(", ", options)) + " — нажми кнопку под вопросом или начни ответ с варианта."
        : "Pick one of: " + E(string.Join(", ", options)) + " — press a button under the question or start the reply with one.";
    public string AlreadyAnswered => _ru ? "На этот вопрос уже ответили." : "This question was already answered.";
    public string QuestionGone => _ru ? "Этот вопрос больше не ждёт ответа." : "This question no longer waits for an answer.";
    public string WhichQuestion => _ru ? "Ответа ждут несколько вопросов. К какому это?" : "Several questions are waiting. Which one is this for?";

    public string Instructed => _ru ? "📨 Передал в работу." : "📨 Passed on to the task.";
    public string InstructRefused(string refusal) => (_ru ? "Не получилось передать: " : "Could not pass it on: ") + E(Refusal(refusal));
    /// <summary>
    /// A blank ticket key gives the generic sentence, since the restart hint needs a key to quote.
    /// </summary>
    public string RunFinished(RunStatus status, string ticketKey)
    {
        if (string.IsNullOrWhiteSpace(ticketKey))
            return _ru ? "Этот запуск уже завершён." : "This run has already finished.";
        // Encoded once here and reused in every branch's "take" hint.
        string key = E(ticketKey.Trim());
        string how = status switch
        {
            RunStatus.Completed => _ru ? "Задача закрыта. Чтобы вернуть её в работу, переоткрой тикет — Zensavex продолжит в этой теме." : "This task is closed. Reopen the ticket to bring it back — Zensavex will continue in this topic.",
            RunStatus.Failed => _ru ? $"Работа над задачей остановилась с ошибкой — подробности в Zensavex. Чтобы начать заново, напиши «возьми {key}» в General." : $"Work on this task stopped with an error — the details are in Zensavex. To start over, write “take {key}” in General.",
            RunStatus.Cancelled => _ru ? $"Работа над задачей отменена. Чтобы начать заново, напиши «возьми {key}» в General." : $"Work on this task was cancelled. To start over, write “take {key}” in General.",
            _ => _ru ? $"Этот запуск задачи завершён. Чтобы начать заново, напиши «возьми {key}» в General." : $"This run of the task has ended. To start over, write “take {key}” in General.",
        };
        return how;
    }

    public string NoRun => _ru ? "Не нашёл запуск, к которому относится эта тема." : "I could not find the run this topic belongs to.";
    public string EngineOff => _ru ? "Сценарии Zensavex сейчас не запущены — открой Zensavex на компьютере." : "Zensavex workflows are not running — open Zensavex on your computer.";

    /* "🚀 Взял <b>ABC-42</b>." + the ticket's own topic as a link, when it has one */
    public string Started(string key, string url) =>
        (_ru ? $"🚀 Взял <b>{E(key)}</b> в работу." : $"🚀 Took <b>{E(key)}</b>.") + TopicLink(url);
    public string AlreadyActive(string key, string url) =>
        (_ru ? $"<b>{E(key)}</b> уже в работе." : $"<b>{E(key)}</b> is already in progress.") + TopicLink(url);
    public string StartRefused(string key, string refusal) =>
        (_ru ? $"Не получилось взять {E(key)}: " : $"Could not take {E(key)}: ") + E(Refusal(refusal));

    public string NotActive(string key) => _ru
        ? $"{E(key)} сейчас не в работе. Напиши «возьми {E(key)}», чтобы начать."
        : $"{E(key)} is not in progress. Write “take {E(key)}” to start it.";
    public string StatusEmpty => _ru ? "Сейчас ничего не в работе." : "Nothing is in progress right now.";
    public string StatusHeader => _ru ? "📋 <b>В работе:</b>" : "📋 <b>In progress:</b>";
    /// <summary>
    /// Without a URL the title is plain text instead of an empty link; both title and URL are
    /// encoded, so quotes in the URL cannot close the href attribute.
    /// </summary>
    public string StatusLine(string title, string url, RunStatus status) =>
        $"• {(string.IsNullOrWhiteSpace(url) ? E(title) : $"<a href=\"{E(url)}\">{E(title)}</a>")} — {StatusName(status)}";
    /// <summary>
    /// Every status not listed, including Completed, Failed and Cancelled, reads as finished.
    /// </summary>
    public string StatusName(RunStatus status) => status switch
    {
        RunStatus.NeedsAnswer => _ru ? "ждёт твоего ответа" : "waiting for your answer",
        RunStatus.Waiting => _ru ? "ждёт события" : "waiting for an event",
        RunStatus.Paused => _ru ? "на паузе" : "paused",
        RunStatus.Running => _ru ? "идёт работа" : "working",
        _ => _ru ? "завершена" : "finished",
    };

    public string Commands => _ru
        ? "Я умею:\n• «возьми ABC-42» — взять задачу в работу;\n• «статус» — что сейчас в работе.\nВ теме задачи отвечай на вопросы или пиши указания."
        : "I can:\n• “take ABC-42” — start working on a ticket;\n• “status” — what is in progress.\nIn a task's topic, answer its questions or write instructions.";
    public string Help => (_ru ? "Не понял. " : "I did not get that. ") + Commands;
    public string WhichTicket => _ru ? "Какую задачу взять? Напиши её ключ, например: «возьми ABC-42»." : "Which ticket? Write its key, for example: “take ABC-42”.";
    public string WhichTicketForInstruction => _ru
        ? "К какой задаче это относится? Напиши ключ, например ABC-42, или напиши в теме задачи."
        : "Which ticket is this about? Write its key, for example ABC-42, or write in the task's topic.";
    public string VoiceUnavailable => _ru ? "Не могу расшифровать голос на этом компьютере — пришли текстом." : "I can't transcribe voice on this computer — please send text.";
    public string VoiceHeard(string text) => (_ru ? "🎙 Распознано: «" : "🎙 Heard: “") + E(text) + (_ru ? "»" : "”");
    /* A request Zensavex did not recognise — the clarifying question is the whole message */
    public string Clarify(string question) => E(question);

    /// <summary>
    /// The option is not encoded here, unlike the other texts, since a callback toast is plain text
    /// rather than HTML.
    /// </summary>
    public string ButtonChosen(string option) => (_ru ? "Выбрано: " : "Chosen: ") + option;
    public string ButtonAlreadyAnswered => _ru ? "Уже отвечено" : "Already answered";
    public string ButtonGone => _ru ? "Этот вопрос больше не ждёт ответа" : "This question no longer waits for an answer";
    public string ButtonNotAllowed => _ru ? "Недоступно" : "Not allowed";
    public string ButtonPickAnOption => _ru ? "Нужно выбрать вариант кнопкой под вопросом" : "Pick an option with a button under the question";
    public string ButtonEngineOff => _ru ? "Сценарии Zensavex сейчас не запущены" : "Zensavex workflows are not running";

    /* A callback toast: the refusal as a sentence of its own, first letter raised */
    public string ButtonRefused(string refusal)
    {
        // An empty result is returned as is because r[0] would throw on it; in Russian Refusal
        // never returns empty, in English only its fallback sentence covers that.
        string r = Refusal(refusal);
        return r.Length == 0 ? r : char.ToUpperInvariant(r[0]) + r[1..];
    }

    public string Refusal(string refusal)
    {
        string r = (refusal ?? "").Trim();
        // English refusals pass through as they stand; only the Russian voice translates, because
        // the refusals themselves arrive in English.
        if (!_ru) return r.Length > 0 ? r : "no reason was given.";
        /* Known refusals are said in Russian by what they mean; anything else points to the log */
        foreach ((var pattern, var word) in KnownRefusals)
        {
            // Each pattern is anchored at the start and carries a one-second timeout, so a long or
            // odd refusal throws RegexMatchTimeoutException rather than hanging the reply.
            Match match = pattern.Match(r);
            if (match.Success)
                return word(match);
        }
        // A refusal that matches no known kind, including an empty one, is never shown raw in
        // Russian; it points to the log instead.
        return "причина — в журнале Zensavex на компьютере.";
    }

    /* The known kinds, in the order that decides ties */
    private static readonly (Regex Pattern, Func<Match, string> Word)[] KnownRefusals =
    [
        (AlreadyAnsweredRefusal(), _ => "на этот вопрос уже ответили."),
        (PickOneRefusal(), m => $"нужно выбрать вариант: {m.Groups["options"].Value.Trim()}."),
        (EmptyAnswerRefusal(), _ => "ответ пустой."),
        (NoQuestionRefusal(), _ => "этот вопрос больше не ждёт ответа."),
        (NoRunRefusal(), _ => "такого запуска нет."),
        (PausedRefusal(), _ => "запуск на паузе."),
        (FinishedRefusal(), _ => "запуск уже завершён."),
        (NoWorkflowRefusal(), _ => "ни один сценарий не берёт такие тикеты — назови сценарий, который запустить."),
    ];

    [GeneratedRegex(@"^this question (?:was|has been|is) already answered\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex AlreadyAnsweredRefusal();

    /* The options the refusal itself names */
    [GeneratedRegex(@"^pick one of: (?<options>.+?)(?: \(a reply may start with one\))?\.?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex PickOneRefusal();

    [GeneratedRegex(@"^the answer is empty\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex EmptyAnswerRefusal();

    [GeneratedRegex(@"^no (?:such|pending) question\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex NoQuestionRefusal();

    [GeneratedRegex(@"^no (?:such|active) run\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex NoRunRefusal();

    [GeneratedRegex(@"^the run is paused\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex PausedRefusal();

    [GeneratedRegex(@"^the run (?:has |is )?(?:already )?(?:finished|ended|completed)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex FinishedRefusal();

    [GeneratedRegex(@"^no workflow\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex NoWorkflowRefusal();

    /* Links the ticket's own topic when it has one */
    private string TopicLink(string url) => string.IsNullOrWhiteSpace(url) ? "" : _ru ? $" <a href=\"{E(url)}\">Тема задачи</a>." : $" <a href=\"{E(url)}\">Its topic</a>.";
}
