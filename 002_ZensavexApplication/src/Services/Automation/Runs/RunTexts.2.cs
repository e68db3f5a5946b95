using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The words Zensavex itself says during a run, to an agent and to the user. The <b>text</b> a run
/// carries — the reason, the question, the answer — is passed on as written; these words are Zensavex's
/// own frame, so they follow the user's language.
/// </summary>
public sealed class RunTexts
{
    /// <summary>The texts for a language. Russian unless the language is English.</summary>
    public static RunTexts For(string? language) =>
        language is not null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Russian;

    /// <summary>
    /// One flag picks the language for every text; only the two static instances exist, as the
    /// constructor is private.
    /// </summary>
    private readonly bool _russian;

    /// <summary>The Russian texts — the default.</summary>
    public static RunTexts Russian { get; } = new(true);

    /// <summary>The English texts.</summary>
    public static RunTexts English { get; } = new(false);

    private RunTexts(bool russian) => _russian = russian;

    public string Language => _russian ? "ru" : "en";

    /// <summary>The reason a run records for being started.</summary>
    public string StartReason(string triggerName) =>
        _russian ? $"Запуск: {triggerName}" : $"Started: {triggerName}";

    /// <summary>The question that asks the user whether to start a workflow, naming what it is started
    /// for where that is known.</summary>
    public string ConfirmStartQuestion(string workflowName, string? subject) =>
        _russian
            ? $"Запустить «{workflowName}»{(subject is null ? "" : $" для {subject}")}? Start — начать, Skip — пропустить."
            : $"Start “{workflowName}”{(subject is null ? "" : $" for {subject}")}? Start to go on, Skip to leave it.";

    /// <summary>The words a loop's repetition limit is asked in: what the loop is, that it has run its
    /// <paramref name="max"/>, and what each answer does.</summary>
    public string LoopLimitQuestion(string loopName, int max) =>
        _russian
            ? $"Цикл «{loopName}» прошёл {max} итераций — это его предел. Продолжить ещё {max} или остановить запуск?"
            : $"The loop “{loopName}” has run {max} iterations, its limit. Continue for {max} more, or stop the run?";

    /// <summary>The words a failed stage is asked about in: what broke and, where the stage can be
    /// skipped, the offer to skip it.</summary>
    public string FailureQuestion(string stageName, string error, bool canSkip) =>
        _russian
            ? $"Шаг «{stageName}» не удался: {error} " + (canSkip ? "Повторить, пропустить его или остановить запуск?" : "Повторить или остановить запуск?")
            : $"“{stageName}” failed: {error} " + (canSkip ? "Retry, skip it, or stop the run?" : "Retry, or stop the run?");

    /// <summary>The question that asks the user to confirm a project's rules before an action needs
    /// them, with what changed where that is known.</summary>
    public string RuleQuestion(string project, string described, string? changes, string actionKind) =>
        _russian
            ? $"Правила этого сценария для проекта {project}:\n{described}\n" +
              (changes is null ? "" : $"Изменилось: {changes}\n") +
              $"Нужно для действия «{actionKind}». Подтвердить? Или напиши, что исправить."
            : $"The rules of this workflow for project {project}:\n{described}\n" +
              (changes is null ? "" : $"Changed: {changes}\n") +
              $"Needed for “{actionKind}”. Confirm? Or write what to change.";

    /// <summary>What an agent is told when the user has answered its question.</summary>
    public string AgentAnswer(string question, string answer, string stageName) =>
        _russian
            ? $"Ответ пользователя на твой вопрос «{question}»:\n{answer}\nПродолжай этап «{stageName}»."
            : $"The user's answer to your question “{question}”:\n{answer}\nContinue the stage “{stageName}”.";

    public string AgentInstructions(IReadOnlyList<string> instructions, string stageName)
    {
        ArgumentNullException.ThrowIfNull(instructions);
        // Each instruction becomes its own dash-led line, in the order given; an empty list gives
        // an empty middle line.
        var joined = string.Join("\n", instructions.Select(i => "— " + i));
        return _russian
            ? $"Пользователь пишет по этапу «{stageName}»:\n{joined}\nУчти это и продолжай этап."
            : $"The user writes about the stage “{stageName}”:\n{joined}\nTake it into account and continue the stage.";
    }

    /// <summary>
    /// This is the wording for sessions that can call the CLI; Codex sessions get
    /// AgentFinishAgainFor's block-only wording.
    /// </summary>
    public string AgentFinishAgain => _russian
        ? "Свой результат ты уже отправил, но это сообщение пришло, пока ты работал. Когда учтёшь его, снова передай итоговый результат этапа (`zensavex run finish` или последний блок zensavex-output)."
        : "You already sent your result, but this message came while you worked. Once you have taken it into account, give the stage's final result again (`zensavex run finish` or a final zensavex-output block).";

    /// <summary>
    /// The nudge names both ways to end a turn, so the agent can give either a result or a
    /// question.
    /// </summary>
    public string AgentNudge => _russian
        ? "Ты завершил ход без результата и без вопроса. Если работа сделана — передай результат (`zensavex run finish` или последний блок zensavex-output). Если нужно решение пользователя — спроси (`zensavex run ask` или последний блок zensavex-question) и заверши ход."
        : "You ended your turn with neither a result nor a question. If the work is done, give the result (`zensavex run finish` or a final zensavex-output block). If you need a decision from the user, ask (`zensavex run ask` or a final zensavex-question block) and end the turn.";

    /// <summary>
    /// The agent is told not to repeat pushes, PRs or comments, since a restart can come after such
    /// a step has already run.
    /// </summary>
    public string AgentRestart => _russian
        ? "Zensavex перезапустился, пока ты работал. Выполни git status, перечитай свои шаги через `zensavex run status` и продолжай. Не повторяй push, PR или комментарий, которые уже есть."
        : "Zensavex restarted while you were working. Run git status, re-read your last steps with `zensavex run status`, and continue. Do not repeat a push, PR or comment that already exists.";

    /// <summary>
    /// A Codex harness is told only about the final zensavex-output block, without the zensavex run
    /// verbs; any other harness gets the shared text.
    /// </summary>
    public string AgentFinishAgainFor(string? harness)
    {
        if (AgentHarnesses.IsCodex(harness))
            return _russian
                ? "Свой результат ты уже отправил, но это сообщение пришло, пока ты работал. Когда учтёшь его, снова передай итоговый результат этапа последним сообщением с блоком zensavex-output."
                : "You already sent your result, but this message came while you worked. Once you have taken it into account, give the stage's final result again: a last message holding a zensavex-output block.";
        return AgentFinishAgain;
    }

    /// <summary>
    /// The same split as AgentFinishAgainFor: Codex is told to end the turn with a block, others
    /// may also use the CLI verbs.
    /// </summary>
    public string AgentNudgeFor(string? harness)
    {
        if (AgentHarnesses.IsCodex(harness))
            return _russian
                ? "Ты завершил ход без результата и без вопроса. Если работа сделана — заверши ход последним сообщением с блоком zensavex-output. Если нужно решение пользователя — заверши ход последним сообщением с блоком zensavex-question."
                : "You ended your turn with neither a result nor a question. If the work is done, end the turn with a last message holding a zensavex-output block. If you need a decision from the user, end the turn with a last message holding a zensavex-question block.";
        return AgentNudge;
    }

    /// <summary>
    /// The Codex wording leaves out `zensavex run status`; the rest matches AgentRestart.
    /// </summary>
    public string AgentRestartFor(string? harness)
    {
        if (AgentHarnesses.IsCodex(harness))
            return _russian
                ? "Zensavex перезапустился, пока ты работал. Выполни git status, проверь, что уже сделано, и продолжай. Не повторяй push, PR или комментарий, которые уже есть."
                : "Zensavex restarted while you were working. Run git status, check what is already done, and continue. Do not repeat a push, PR or comment that already exists.";
        return AgentRestart;
    }

    /// <summary>
    /// A blank or whitespace error is left out, so the text reads "The previous attempt failed.
    /// Continue…" with no dangling colon.
    /// </summary>
    public string AgentRetry(string error) => _russian
        ? "Предыдущая попытка не удалась" + (string.IsNullOrWhiteSpace(error) ? "" : ": " + error) + ". Продолжай этап; не повторяй то, что уже сделано."
        : "The previous attempt failed" + (string.IsNullOrWhiteSpace(error) ? "" : ": " + error) + ". Continue the stage; do not repeat what is already done.";

    /// <summary>The correction an answer that does not match the stage's output is owed: a Codex session
    /// is told to end with a last message holding the output block, any other session may also use
    /// <c>zensavex run finish</c>.</summary>
    public string AgentOutputFix(string errors, string? harness = null)
    {
        // The default harness is null, which takes this branch unless IsCodex says otherwise.
        if (!AgentHarnesses.IsCodex(harness))
            return _russian
                ? "Результат не совпадает с ожидаемым выводом этапа: " + errors + ". Передай исправленный результат ещё раз (`zensavex run finish` или последний блок zensavex-output)."
                : "Your result does not match the stage's output: " + errors + ". Give the corrected result again (`zensavex run finish` or a final zensavex-output block).";

        return _russian
            ? "Результат не совпадает с ожидаемым выводом этапа: " + errors + ". Передай исправленный результат ещё раз последним сообщением с блоком zensavex-output."
            : "Your result does not match the stage's output: " + errors + ". Give the corrected result again: a last message holding a zensavex-output block.";
    }

    /// <summary>
    /// The stage name is repeated in both answers so the agent knows which stage to go on with.
    /// </summary>
    public string AgentPermission(string tool, bool granted, string stageName) =>
        granted
            ? (_russian ? $"Пользователь разрешил `{tool}`. Продолжай этап «{stageName}»." : $"The user allowed `{tool}`. Continue the stage “{stageName}”.")
            : (_russian ? $"Пользователь запретил `{tool}`. Продолжай этап «{stageName}» без него." : $"The user denied `{tool}`. Continue the stage “{stageName}” without it.");

    /// <summary>
    /// Only the non-Codex wording points to `zensavex run status`.
    /// </summary>
    public string AgentReturned(string stageName, string? harness = null)
    {
        if (AgentHarnesses.IsCodex(harness))
            return _russian
                ? "Пользователь продолжал твою сессию в терминале и вернул её. Проверь, что сделано (git status), и продолжай этап «" + stageName + "»."
                : "The user continued your session in a terminal and gave it back. Check what was done (git status) and continue the stage “" + stageName + "”.";
        return _russian
            ? "Пользователь продолжал твою сессию в терминале и вернул её. Проверь, что сделано (git status, `zensavex run status`), и продолжай этап «" + stageName + "»."
            : "The user continued your session in a terminal and gave it back. Check what was done (git status, `zensavex run status`) and continue the stage “" + stageName + "”.";
    }

    public string AgentExpected(string eventId, string payload, string stageName)
        => _russian
            ? $"Произошло ожидаемое событие {eventId}: {payload}\nПродолжай этап «{stageName}»."
            : $"The event you expected happened, {eventId}: {payload}\nContinue the stage “{stageName}”.";

    public string PermissionQuestion(string denied) =>
        _russian ? "Агенту запрещено: " + denied + ". Разрешить?" : "The agent was denied: " + denied + ". Allow it?";

    /// <summary>The question asked of the user when a stage's agent stopped with neither a result nor a
    /// question.</summary>
    public string ImplicitQuestion(string stageName) =>
        _russian
            ? $"Агент этапа «{stageName}» остановился без результата и без вопроса. Что ему сделать дальше?"
            : $"The agent of “{stageName}” stopped with neither a result nor a question. What should it do next?";

    /// <summary>A change to the promised result the agent proposes, asked of the user with its reason
    /// where one was given.</summary>
    public string ProposeQuestion(string change, string reason) =>
        _russian
            ? "Агент предлагает изменить обещанный результат: " + change +
              (string.IsNullOrWhiteSpace(reason) ? "" : "\nПричина: " + reason)
            : "The agent proposes to change the promised result: " + change +
              (string.IsNullOrWhiteSpace(reason) ? "" : "\nReason: " + reason);

    /// <summary>
    /// An empty input leaves out the quoted part; a long one is shortened by Cut.
    /// </summary>
    public string AmbiguityQuestion(string stageName, string input) =>
        _russian
            ? $"Не могу решить, куда направить «{stageName}»" + (input.Length == 0 ? "." : ": «" + Cut(input) + "».") + " Выбери вариант."
            : $"I cannot tell where “{stageName}” should go" + (input.Length == 0 ? "." : ": “" + Cut(input) + "”.") + " Pick one.";

    /// <summary>The reminder that a stage is still waiting for the user's answer.</summary>
    public string HumanReminder(string stageName) =>
        _russian ? $"Напоминаю: шаг «{stageName}» ждёт ответа." : $"A reminder: “{stageName}” is waiting for your answer.";

    /// <summary>The reminder that a stage is still waiting.</summary>
    public string WaitReminder(string stageName) =>
        _russian ? $"Всё ещё жду: «{stageName}»." : $"Still waiting: “{stageName}”.";

    // The words a project's rules are described in.
    public string RuleStatuses => _russian ? "статусы" : "statuses";
    public string RuleTesting => _russian ? "проверка" : "testing";
    public string RuleReturned => _russian ? "возврат" : "returned";
    public string RuleDone => _russian ? "готово" : "done";
    public string RuleInProgress => _russian ? "в работе" : "in progress";
    public string RuleOnReturn => _russian ? "при возврате" : "on return";
    public string RuleMerge => _russian ? "слияние" : "merge";
    public string RuleMayComment => _russian ? "комментировать в трекере" : "comment in the tracker";
    public string RuleMayTransition => _russian ? "менять статус задачи" : "move the ticket";
    public string RuleAllowed => _russian ? "разрешено" : "allowed";
    public string RuleNothing => _russian ? "(пока ничего не задано)" : "(nothing set yet)";

    /// <summary>The final report of a finished run, with its links.</summary>
    public string Summary(string title, string status, IReadOnlyList<string> links) =>
        $"{(_russian ? $"Готово: {title} — {status}." : $"Done: {title} — {status}.")}" +
        (links.Count == 0 ? "" : "\n" + string.Join("\n", links));

    public string Yes => _russian ? "да" : "yes";
    public string No => _russian ? "нет" : "no";

    /// <summary>
    /// Longer text is cut to 199 characters plus an ellipsis, 200 in all; text of exactly 200 is
    /// kept whole.
    /// </summary>
    private static string Cut(string text) => text.Length > 200 ? text[..199] + "…" : text;
}
