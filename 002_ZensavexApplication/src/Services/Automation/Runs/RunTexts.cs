using System.Linq;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
///     The words Zensavex puts around a stage's decisions and questions, in the language of the user's interface: a start and its confirmation, a finished run, a reminder.
/// </summary>
/// <remarks>These are the words the user reads, so they speak the language of whoever started the run — the same one the interface has.</remarks>
public sealed class RunTexts
{
    /// <summary>The Russian texts.</summary>
    public static RunTexts Russian { get; } = new(true);

    /// <summary>The English texts.</summary>
    public static RunTexts English { get; } = new(false);

    /// <summary>
    /// The constructor is private, so Russian and English are the only two instances there are.
    /// </summary>
    private readonly bool _russian;

    private RunTexts(bool russian)
    {
        _russian = russian;
    }

    /// <summary>The texts for a language tag, English when there are none that fit.</summary>
    public static RunTexts For(string? language)
    {
        // Leading blanks are ignored and case does not matter, so "ru-RU" and " RU" both pick
        // Russian. Null, empty and every other tag fall to English.
        return language is not null && language.Trim().StartsWith("ru", StringComparison.OrdinalIgnoreCase)
            ? Russian
            : English;
    }

    /// <summary>The language tag these texts are for, which is what gets handed to the stage's agent.</summary>
    public string Language => _russian ? "ru" : "en";

    /// <summary>
    /// The trigger name goes in as given, with no quoting.
    /// </summary>
    public string StartReason(string triggerName)
    {
        return _russian ? $"Запуск: {triggerName}" : $"Started: {triggerName}";
    }

    public string ConfirmStartQuestion(string workflowName, string? subject)
    {
        // Only a null subject drops the phrase. An empty subject still adds " for " with nothing
        // after it.
        return _russian
            ? $"Запустить «{workflowName}»{(subject is null ? "" : " для " + subject)}? Start — начать, Skip — пропустить."
            : $"Start “{workflowName}”{(subject is null ? "" : " for " + subject)}? Start to go on, Skip to leave it.";
    }

    public string LoopLimitQuestion(string loopName, int max)
    {
        // max appears twice: once as the limit reached and once as the number of iterations
        // offered next.
        return _russian
            ? $"Цикл «{loopName}» прошёл {max} итераций — это его предел. Продолжить ещё {max} или остановить запуск?"
            : $"The loop “{loopName}” has run {max} iterations, its limit. Continue for {max} more, or stop the run?";
    }

    public string FailureQuestion(string stageName, string error, bool canSkip)
    {
        // The English branch words its choices inline, so this string serves only the Russian
        // text.
        var how = canSkip ? "Повторить, пропустить его или остановить запуск?" : "Повторить или остановить запуск?";
        return _russian
            ? $"Шаг «{stageName}» не удался: {error} {how}"
            : $"“{stageName}” failed: {error} {(canSkip ? "Retry, skip it, or stop the run?" : "Retry, or stop the run?")}";
    }

    public string AgentAnswer(string question, string answer, string stageName)
    {
        // The answer sits on its own lines between the quoted question and the instruction to
        // continue.
        return _russian
            ? $"Ответ пользователя на твой вопрос «{question}»:\n{answer}\nПродолжай этап «{stageName}»."
            : $"The user's answer to your question “{question}”:\n{answer}\nContinue the stage “{stageName}”.";
    }

    public string AgentInstructions(IReadOnlyList<string> instructions, string stageName)
    {
        // A null list throws. An empty list leaves a blank line between the header and the closing
        // sentence.
        ArgumentNullException.ThrowIfNull(instructions);

        // Each instruction becomes a dashed line, so ["a", "b"] gives "— a\n— b".
        var joined = string.Join("\n", instructions.Select(i => "— " + i));
        return _russian
            ? $"Пользователь пишет по этапу «{stageName}»:\n{joined}\nУчти это и продолжай этап."
            : $"The user writes about the stage “{stageName}”:\n{joined}\nTake it into account and continue the stage.";
    }

    /// <summary>Sent when the agent gave its result, and then another prompt arrived while it worked. Tells it to give the result once more rather than quitting, which would strand the run.</summary>
    public string AgentFinishAgain => _russian
        ? "Свой результат ты уже отправил, но это сообщение пришло, пока ты работал. Когда учтёшь его, снова передай итоговый результат этапа (`zensavex run finish` или последний блок zensavex-output)."
        : "You already sent your result, but this message came while you worked. Once you have taken it into account, give the stage's final result again (`zensavex run finish` or a final zensavex-output block).";

    /// <summary>Sent when an agent ends its turn without giving a result or asking, which would otherwise leave the stage waiting forever. It lets the agent finish the work it was doing when it stopped.</summary>
    /// <remarks>This is the wording for Claude. Use <see cref="AgentNudgeFor(string?)" /> where the agent harness is known, because Codex has no <c>zensavex</c> to run.</remarks>
    public string AgentNudge => _russian
        ? "Ты завершил ход без результата и без вопроса. Если работа сделана — передай результат (`zensavex run finish` или последний блок zensavex-output). Если нужно решение пользователя — спроси (`zensavex run ask` или последний блок zensavex-question) и заверши ход."
        : "You ended your turn with neither a result nor a question. If the work is done, give the result (`zensavex run finish` or a final zensavex-output block). If you need a decision from the user, ask (`zensavex run ask` or a final zensavex-question block) and end the turn.";

    /// <summary>Sent to an agent whose step was lost when the process died, saying to check what it already did before doing it again.</summary>
    /// <remarks>This is the wording for Claude. Use <see cref="AgentRestartFor(string?)" /> where the agent harness is known, because Codex has no <c>zensavex run status</c> to run.</remarks>
    public string AgentRestart => _russian
        ? "Zensavex перезапустился, пока ты работал. Выполни git status, перечитай свои шаги через `zensavex run status` и продолжай. Не повторяй push, PR или комментарий, которые уже есть."
        : "Zensavex restarted while you were working. Run git status, re-read your last steps with `zensavex run status`, and continue. Do not repeat a push, PR or comment that already exists.";

    /// <summary>The finish-again guidance for the agent harness that will receive it.</summary>
    /// <remarks>Codex ends its turn with a final zensavex-output block rather than running <c>zensavex run finish</c>, so handing it the Claude wording would send it making a command that does not exist.</remarks>
    public string AgentFinishAgainFor(string? harness)
    {
        // Only a harness that IsCodex accepts gets the zensavex-output wording. Every other harness
        // gets AgentFinishAgain, which names `zensavex run finish`.
        return AgentHarnesses.IsCodex(harness)
            ? _russian
                ? "Свой результат ты уже отправил, но это сообщение пришло, пока ты работал. Когда учтёшь его, снова передай итоговый результат этапа последним сообщением с блоком zensavex-output."
                : "You already sent your result, but this message came while you worked. Once you have taken it into account, give the stage's final result again: a last message holding a zensavex-output block."
            : AgentFinishAgain;
    }

    /// <inheritdoc cref="AgentNudge" />
    public string AgentNudgeFor(string? harness)
    {
        // The Codex nudge names only the final zensavex-output and zensavex-question blocks, never a
        // zensavex command.
        return AgentHarnesses.IsCodex(harness)
            ? _russian
                ? "Ты завершил ход без результата и без вопроса. Если работа сделана — заверши ход последним сообщением с блоком zensavex-output. Если нужно решение пользователя — заверши ход последним сообщением с блоком zensavex-question."
                : "You ended your turn with neither a result nor a question. If the work is done, end the turn with a last message holding a zensavex-output block. If you need a decision from the user, end the turn with a last message holding a zensavex-question block."
            : AgentNudge;
    }

    /// <inheritdoc cref="AgentRestart" />
    public string AgentRestartFor(string? harness)
    {
        // The Codex wording keeps git status but leaves out `zensavex run status`.
        return AgentHarnesses.IsCodex(harness)
            ? _russian
                ? "Zensavex перезапустился, пока ты работал. Выполни git status, проверь, что уже сделано, и продолжай. Не повторяй push, PR или комментарий, которые уже есть."
                : "Zensavex restarted while you were working. Run git status, check what is already done, and continue. Do not repeat a push, PR or comment that already exists."
            : AgentRestart;
    }

    /// <summary>
    /// Sent when a retry starts the stage again after a failed attempt.
    /// </summary>
    public string AgentRetry(string error)
    {
        // A blank or whitespace error drops the colon part, giving "The previous attempt failed.
        // Continue the stage; …".
        return _russian
            ? "Предыдущая попытка не удалась" + (string.IsNullOrWhiteSpace(error) ? "" : ": " + error) +
              ". Продолжай этап; не повторяй то, что уже сделано."
            : "The previous attempt failed" + (string.IsNullOrWhiteSpace(error) ? "" : ": " + error) +
              ". Continue the stage; do not repeat what is already done.";
    }

    /// <summary>Sent when the result the agent gave does not match what its stage must output, so it gives it again rather than the run stopping.</summary>
    /// <remarks>Codex gives its output as a last message holding a zensavex-output block rather than through <c>zensavex run finish</c>, so it gets its own wording.</remarks>
    /// <param name="errors">The output errors the validation found.</param>
    /// <param name="harness">The agent harness the result will be read from.</param>
    public string AgentOutputFix(string errors, string? harness = null)
    {
        // Any harness that IsCodex does not accept is pointed to `zensavex run finish` as well as the
        // zensavex-output block.
        if (!AgentHarnesses.IsCodex(harness))
        {
            return _russian
                ? "Результат не совпадает с ожидаемым выводом этапа: " + errors +
                  ". Передай исправленный результат ещё раз (`zensavex run finish` или последний блок zensavex-output)."
                : "Your result does not match the stage's output: " + errors +
                  ". Give the corrected result again (`zensavex run finish` or a final zensavex-output block).";
        }

        return _russian
            ? "Результат не совпадает с ожидаемым выводом этапа: " + errors +
              ". Передай исправленный результат ещё раз последним сообщением с блоком zensavex-output."
            : "Your result does not match the stage's output: " + errors +
              ". Give the corrected result again: a last message holding a zensavex-output block.";
    }

    /// <summary>
    /// A denied tool tells the agent to go on without it instead of asking again.
    /// </summary>
    public string AgentPermission(string tool, bool granted, string stageName)
    {
        if (!granted)
        {
            return _russian
                ? $"Пользователь запретил `{tool}`. Продолжай этап «{stageName}» без него."
                : $"The user denied `{tool}`. Continue the stage “{stageName}” without it.";
        }

        return _russian
            ? $"Пользователь разрешил `{tool}`. Продолжай этап «{stageName}»."
            : $"The user allowed `{tool}`. Continue the stage “{stageName}”.";
    }

    /// <summary>Tells a stage's agent that the user continued its session in a terminal and gave it back, so it checks what was done there rather than assuming.</summary>
    /// <remarks>Only an agent that is not on Codex is told to check with <c>zensavex run status</c>.</remarks>
    /// <param name="harness">The agent harness this stage runs on.</param>
    public string AgentReturned(string stageName, string? harness = null)
    {
        // The two branches differ only in whether `zensavex run status` is named.
        if (!AgentHarnesses.IsCodex(harness))
        {
            return _russian
                ? "Пользователь продолжал твою сессию в терминале и вернул её. Проверь, что сделано (git status, `zensavex run status`), и продолжай этап «" + stageName + "»."
                : "The user continued your session in a terminal and gave it back. Check what was done (git status, `zensavex run status`) and continue the stage “" + stageName + "”.";
        }

        return _russian
            ? "Пользователь продолжал твою сессию в терминале и вернул её. Проверь, что сделано (git status), и продолжай этап «" + stageName + "»."
            : "The user continued your session in a terminal and gave it back. Check what was done (git status) and continue the stage “" + stageName + "”.";
    }

    /// <summary>Tells a waiting stage's agent that the event it expected happened, with its payload.</summary>
    public string AgentExpected(string eventId, string payload, string stageName)
    {
        // The payload is put in as given on the same line, ahead of the instruction to continue.
        return _russian
            ? $"Произошло ожидаемое событие {eventId}: {payload}\nПродолжай этап «{stageName}»."
            : $"The event you expected happened, {eventId}: {payload}\nContinue the stage “{stageName}”.";
    }

    /// <summary>
    /// denied is put in as given, so the caller decides how it is described.
    /// </summary>
    public string PermissionQuestion(string denied)
    {
        return _russian
            ? "Агенту запрещено: " + denied + ". Разрешить?"
            : "The agent was denied: " + denied + ". Allow it?";
    }

    /// <summary>What the user is asked once a stage's agent ended its turn without giving a result or asking a question.</summary>
    public string ImplicitQuestion(string stageName)
    {
        return _russian
            ? "Агент этапа «" + stageName + "» остановился без результата и без вопроса. Что ему сделать дальше?"
            : "The agent of “" + stageName + "” stopped with neither a result nor a question. What should it do next?";
    }

    public string ProposeQuestion(string change, string reason)
    {
        // A blank or whitespace reason drops the whole "Reason" line.
        return _russian
            ? "Агент предлагает изменить обещанный результат: " + change +
              (string.IsNullOrWhiteSpace(reason) ? "" : "\nПричина: " + reason)
            : "The agent proposes to change the promised result: " + change +
              (string.IsNullOrWhiteSpace(reason) ? "" : "\nReason: " + reason);
    }

    /// <summary>
    /// input must not be null, since its Length is read.
    /// </summary>
    public string AmbiguityQuestion(string stageName, string input)
    {
        // Empty input ends the sentence with a period and quotes nothing. Longer input is
        // shortened by Cut.
        return _russian
            ? "Не могу решить, куда направить «" + stageName + "»" +
              (input.Length == 0 ? "." : ": «" + Cut(input) + "».") + " Выбери вариант."
            : "I cannot tell where “" + stageName + "” should go" +
              (input.Length == 0 ? "." : ": “" + Cut(input) + "”.") + " Pick one.";
    }

    /// <summary>
    /// HumanReminder is for a step waiting on the user's answer. WaitReminder below is the shorter
    /// line for any wait.
    /// </summary>
    public string HumanReminder(string stageName)
    {
        return _russian
            ? "Напоминаю: шаг «" + stageName + "» ждёт ответа."
            : "A reminder: “" + stageName + "” is waiting for your answer.";
    }

    public string WaitReminder(string stageName)
    {
        return _russian ? "Всё ещё жду: «" + stageName + "»." : "Still waiting: “" + stageName + "”.";
    }

    public string RuleQuestion(string project, string described, string? changes, string actionKind)
    {
        // Only a null changes drops the "Changed" line. An empty string still prints the label.
        return _russian
            ? $"Правила этого сценария для проекта {project}:\n{described}\n" +
              (changes is null ? "" : "Изменилось: " + changes + "\n") +
              "Нужно для действия «" + actionKind + "». Подтвердить? Или напиши, что исправить."
            : $"The rules of this workflow for project {project}:\n{described}\n" +
              (changes is null ? "" : "Changed: " + changes + "\n") +
              "Needed for “" + actionKind + "”. Confirm? Or write what to change.";
    }

    /// <summary>
    /// links must not be null, since its Count is read.
    /// </summary>
    public string Summary(string title, string status, IReadOnlyList<string> links)
    {
        // Each link goes on its own line. With no links the summary is a single line.
        return _russian
            ? $"Готово: {title} — {status}." + (links.Count == 0 ? "" : "\n" + string.Join("\n", links))
            : $"Done: {title} — {status}." + (links.Count == 0 ? "" : "\n" + string.Join("\n", links));
    }

    /// <summary>
    /// Every label below needs both a Russian and an English word, chosen by the same flag.
    /// </summary>
    public string Yes => _russian ? "да" : "yes";
    public string No => _russian ? "нет" : "no";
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

    /// <summary>
    /// Used only by AmbiguityQuestion to keep quoted input short.
    /// </summary>
    private static string Cut(string text)
    {
        // Text over 200 characters keeps its first 199 plus "…", so 250 characters become exactly
        // 200. Text of 200 or fewer is left as is.
        return text.Length > 200 ? text[..199] + "…" : text;
    }
}
