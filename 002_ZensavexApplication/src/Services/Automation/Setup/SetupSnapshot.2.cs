/*
 * SetupSnapshot is an immutable record of everything the setup pane shows. SetupTexts supplies
 * every line the pane prints, in Russian or English, picked by the snapshot's Language code. Empty
 * starts in Russian, and SetupTexts.For maps any code to one of two shared instances. CanConfirm
 * and CanSave derive the allowed actions from Phase, Proposal and IsBusy. All text is formatted
 * with the invariant culture, so numbers and joined lists read the same on every machine.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>What the setup pane shows.</summary>
public sealed record SetupSnapshot(
    SetupPhase Phase,
    SetupMode Mode,
    ImmutableArray<SetupMessage> Messages,
    SetupQuestion? Question,
    SetupProposal? Proposal,
    SetupConnectionHelp? Connection,
    SetupFailure? Failure,
    string? SavedId,
    string? Engine,
    string? DigestText,
    bool IsBusy,
    string? BusyText,
    string? EditingId,
    bool CanSaveAsCopy,
    ImmutableArray<SetupStatusCheck> Verified,
    string Language)
{
    /// <summary>
    /// The starting state: Idle phase, no mode, no messages, all optional parts null, not busy, and
    /// Russian as the language until a caller sets another.
    /// </summary>
    public static SetupSnapshot Empty { get; } = new(
        SetupPhase.Idle, SetupMode.None, ImmutableArray<SetupMessage>.Empty,
        Question: null, Proposal: null, Connection: null, Failure: null,
        SavedId: null, Engine: null, DigestText: null,
        IsBusy: false, BusyText: null, EditingId: null, CanSaveAsCopy: false,
        Verified: ImmutableArray<SetupStatusCheck>.Empty, Language: SetupTexts.Russian);

    /// <summary>Both arrays are never default: the constructor and every <c>with</c> turn a default
    /// array into an empty one.</summary>
    public ImmutableArray<SetupMessage> Messages { get; init => field = RunCollections.OrEmpty(value); }
        = RunCollections.OrEmpty(Messages);

    public ImmutableArray<SetupStatusCheck> Verified { get; init => field = RunCollections.OrEmpty(value); }
        = RunCollections.OrEmpty(Verified);

    /// <summary>
    /// Needs a proposal and no pending work, and is true only in Drafting, Critique or Repair. A
    /// snapshot in Confirming with a proposal gives false here, because that phase belongs to
    /// CanSave.
    /// </summary>
    public bool CanConfirm => Proposal is not null && !IsBusy
                              && Phase is SetupPhase.Drafting or SetupPhase.Critique or SetupPhase.Repair;

    /// <summary>
    /// True only in Confirming, while CanConfirm excludes that phase. So the two flags are never
    /// both true for one snapshot.
    /// </summary>
    public bool CanSave => Proposal is not null && !IsBusy && Phase == SetupPhase.Confirming;
}

/// <summary>Every line the pane says, in both languages.</summary>
public sealed class SetupTexts
{
    /// <summary>
    /// Russian and English are the only codes Language can hold on a SetupTexts instance, since the
    /// constructor chooses between these two constants.
    /// </summary>
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// This flag is the sole state of an instance. T reads it to pick the Russian or English half
    /// of each pair.
    /// </summary>
    private readonly bool _ru;

    /// <summary>
    /// The constructor is private, and the class creates only Ru and En below, so every caller
    /// shares one of those two instances.
    /// </summary>
    private SetupTexts(bool ru)
    {
        _ru = ru;
        // Language comes from the flag, not from the code a caller passed. For example,
        // For("EN").Language is "en", and For("de").Language is "ru".
        Language = ru ? Russian : English;
    }

    /// <summary>
    /// Only a case-insensitive match of "en" yields English, and any other value, including null,
    /// empty or "en-US", falls back to Russian. For example, For("En") returns En, and For("fr")
    /// returns Ru.
    /// </summary>
    public static SetupTexts For(string language) =>
        string.Equals(language, English, StringComparison.OrdinalIgnoreCase) ? En : Ru;

    public string Language { get; }

    /// <summary>
    /// Each text member passes both translations at once, so adding a line means writing both. The
    /// flag decides which one is returned.
    /// </summary>
    private string T(string ru, string en) => _ru ? ru : en;
    /// <summary>
    /// Members pass the format string chosen by T, so both translations must use the same
    /// placeholders in an order that fits the argument list.
    /// </summary>
    private static string F(string format, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);

    // --- notices ------------------------------------------------------------------------------

    public string ReadingHistory => T("Читаю историю…", "Reading history…");
    public string Thinking => T("Думаю…", "Thinking…");
    public string Checking => T("Проверяю проект…", "Checking the project…");

    /// <summary>
    /// Placeholder {2} sits before the final period, so the widened note joins the same sentence.
    /// Example: 12 prompts, sources ["a", "b"], widened false gives "Read 12 prompts (a, b)." With
    /// no sources, the brackets hold "no sources" instead.
    /// </summary>
    public string HistoryRead(int prompts, IReadOnlyList<string> sources, bool widened) => F(
        T("Прочитал {0} запросов ({1}){2}.", "Read {0} prompts ({1}){2}."),
        prompts, sources.Count == 0 ? T("источников нет", "no sources") : string.Join(", ", sources),
        widened ? T(" — за всё время, за полгода их мало", " — all of it: the last half year has too few") : "");

    public string SourcesMissing(IReadOnlyList<string> missing) => F(
        T("Не нашёл: {0}.", "Not found: {0}."), string.Join(", ", missing));

    public string ThinHistory => T(
        "Истории пока мало, чтобы предложить процесс. Опишите его словами или начните с шаблона.",
        "There is too little history to propose a process from. Describe it in words or start from a template.");

    public string DescribeIt => T(
        "Опишите процесс своими словами: что его запускает, какие шаги, где нужен ваш ответ, куда присылать вопросы.",
        "Describe the process in your own words: what starts it, the steps, where your answer is needed, where questions go.");

    public string PickTemplate => T("Выберите шаблон.", "Pick a template.");
    public string DescribeOption => T("Описать словами", "Describe it");
    public string StartQuestion => T("С чего начнём?", "Where do we start?");

    public string EditingStarted(string name) =>
        F(T("Открыл «{0}». Напишите, что изменить.", "Opened “{0}”. Say what to change."), name);

    public string RepairGaveUp => T(
        "Не удалось применить изменение — оставил предыдущий вариант.",
        "The change could not be applied — the previous version stays.");

    public string NoValidProposal => T(
        "Не получилось собрать корректный workflow. Начните с шаблона или опишите процесс иначе.",
        "Zensavex could not get a valid workflow. Start from a template or describe the process differently.");

    public string NothingChanged => T("Ничего не изменилось — попробуйте сформулировать иначе.", "Nothing changed — try rephrasing.");

    public string UnknownAction(string uses) => F(
        T("Действия «{0}» в Zensavex нет.", "Zensavex has no action “{0}”."), uses);

    public string UnknownEvent(string id) => F(
        T("События «{0}» Zensavex не знает.", "Zensavex does not know the event “{0}”."), id);

    public string StatusesNotVerified => T("статусы не проверены", "statuses not verified");

    // --- local elements -----------------------------------------------------------------------

    public string ElementQuestion(SetupProposedElement element) => F(
        T("Создать локальный элемент «{0}» (local.{1})? Он запускает без оболочки: {2}. Входы: {3}. Таймаут: {4} с. {5} Первый запуск в каждом проекте Zensavex всё равно подтвердит у вас.",
          "Create the local element “{0}” (local.{1})? It runs, with no shell: {2}. Inputs: {3}. Timeout: {4} s. {5} Zensavex still asks you before its first run in each project."),
        element.Title, element.Id, string.Join(" ", element.Argv.Select(Quote)),
        element.Inputs.IsEmpty ? T("нет", "none") : string.Join(", ", element.Inputs),
        element.TimeoutSeconds,
        element.ReadOnly ? T("По словам модели, ничего не меняет вне рабочей копии.", "The model says it changes nothing outside the worktree.")
                         : T("Может менять что-то вне рабочей копии.", "It may change things outside the worktree."));

    public string CreateElement => T("Создать элемент", "Create element");
    public string UseAgentInstead => T("Сделать шагом агента", "Use an agent step");

    /// <summary>
    /// Adds the same "local." prefix that ElementQuestion shows, so the id reads the same in the
    /// question and in the confirmation.
    /// </summary>
    public string ElementConfirmed(string id) => F(
        T("Элемент local.{0} будет создан при сохранении.", "local.{0} will be created when you save."), id);

    // --- connections, statuses and saving -----------------------------------------------------

    public string ConnectionNeeded(string kind) => F(
        T("Для этого процесса нужно подключение {0}.", "This process needs a {0} connection."), KindName(kind));

    /// <summary>
    /// StillNotConnected, ConnectionNeeded and Connected all pass the kind through KindName. Known
    /// kinds get their proper product name, and any other kind string is printed as given.
    /// </summary>
    public string StillNotConnected(string kind) => F(
        T("Подключения {0} всё ещё нет.", "There is still no {0} connection."), KindName(kind));

    public string Connected(string kind) => F(T("Подключение {0} есть.", "{0} is connected."), KindName(kind));

    /// <summary>
    /// Builds one status line in up to three pieces. Example: project "ABC", statuses [To Do,
    /// Done], sample "ABC-1" now "To Do", transitions [Done] gives "Checked ABC: To Do, Done ·
    /// ABC-1 is To Do, can move to Done."
    /// </summary>
    public string Verified(SetupStatusCheck check)
    {
        var line = F(T("Проверил {0}: {1}", "Checked {0}: {1}"),
            check.ProjectKey, string.Join(", ", check.Statuses));
        // The sample piece needs both SampleKey and SampleStatus. If either is null, the line
        // stops after the status list, and transitions are not shown even if present.
        if (check.SampleKey is { } sample && check.SampleStatus is { } now)
        {
            line += F(T(" · {0} сейчас «{1}»", " · {0} is {1}"), sample, now);
            if (check.Transitions.Length > 0)
            {
                line += F(T(", можно перевести в: {0}", ", can move to {0}"),
                    string.Join(", ", check.Transitions));
            }
        }
        // The closing period is added once here, whichever pieces were appended.
        return line + ".";
    }

    public string VerifyFailed(string project, string error) => F(
        T("Не удалось проверить статусы {0}: {1} Предложение осталось, статусы не проверены.",
          "Could not check the statuses of {0}: {1} The proposal stays, its statuses not verified."),
        project, error);

    /// <summary>
    /// Each missing name is wrapped in «» in both languages and joined with commas. For example,
    /// ["Done", "QA"] gives «Done», «QA».
    /// </summary>
    public string UnknownStatuses(string project, IReadOnlyList<string> names) => F(
        T("В {0} нет статусов: {1}.", "{0} has no status {1}."),
        project, string.Join(", ", names.Select(n => $"«{n}»")));

    public string Saved(string name) => F(T("Сохранил «{0}» в библиотеку.", "Saved “{0}” to the library."), name);

    public string RulesDrafted(string project) => F(
        T("Правила проекта {0} записаны черновиком: на первой задаче Zensavex спросит подтверждение.",
          "The rules of {0} are saved as a draft: Zensavex asks you to confirm them on the first ticket."),
        project);

    public string SaveRefused(string reason) => F(T("Не сохранено: {0}", "Not saved: {0}"), reason);

    public string ChangedOnDisk => T(
        "Файл изменился после открытия. Можно сохранить копию.",
        "The file changed since it was opened. You can save a copy.");

    public string Cancelled => T("Остановлено.", "Stopped.");

    public string Interrupted => T(
        "Zensavex закрылся, пока модель думала. Нажмите «Повторить».",
        "Zensavex was closed while the model was thinking. Press Retry.");

    public string NoModel => T(
        "Claude Code или Codex не установлен. Шаблоны работают и без них.",
        "Claude Code or Codex isn't installed. Templates work without them.");

    // --- asking the user ----------------------------------------------------------------------

    public string Q(string ru, string en) => T(ru, en);

    public string PickAnOption => T(
        "Не понял ответ. Без Claude Code и Codex выберите один из вариантов.",
        "Zensavex could not read that. Without Claude Code or Codex, pick one of the options.");

    // --- plumbing -----------------------------------------------------------------------------

    private string KindName(string kind) => kind switch
    {
        "jira" => "Jira",
        "github" => "GitHub",
        "gitlab" => "GitLab",
        "telegram" => "Telegram",
        _ => kind
    };

    /// <summary>
    /// An argument stays bare only if it is non-empty and has no whitespace and no single or double
    /// quote; anything else is wrapped in double quotes. So "git" stays git, "my file" becomes "my
    /// file", and an empty argument shows as "". This keeps empty and spaced arguments visible in
    /// ElementQuestion.
    /// </summary>
    private static string Quote(string argument) =>
        argument.Length > 0 && argument.All(c => !char.IsWhiteSpace(c) && c != '"' && c != '\'')
            ? argument
            : "\"" + argument + "\"";

    /// <summary>
    /// Ru and En are the two shared instances that For returns. Their constructor reads only
    /// constants, so the order in which static members initialize does not matter.
    /// </summary>
    public static SetupTexts Ru { get; } = new(ru: true);
    public static SetupTexts En { get; } = new(ru: false);
}
