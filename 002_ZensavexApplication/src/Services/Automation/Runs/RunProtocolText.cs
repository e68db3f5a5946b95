/*
 * Builds the standing instruction text a stage agent receives, choosing between two protocols by
 * harness. ForRequest decides whether a Codex agent may be offered the optional commands and then
 * hands off to Build. Build normalises the stage name and schema, picks Russian or English
 * wording, and lets Claude or Codex append their rules to one shared StringBuilder. Both helpers
 * call OutputExample and QuestionExample, whose fence names come from the public constants. Build
 * then appends the language line and, last of all, the result schema.
 */
using System;
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>The standing instructions a stage agent follows on every run.
/// <para>Claude agents talk to Zensavex through its commands and fall back to marked text blocks. Codex agents answer with the marked blocks
/// (see <see cref="OutputFence"/> and <see cref="QuestionFence"/>) and get the optional commands only when <see cref="ForRequest"/> allows them.</para></summary>
public static class RunProtocolText
{
    /// <summary>A single-line JSON object holding the result of a task that has finished.</summary>
    public const string OutputFence = "zensavex-output";

    /// <summary>A single-line JSON object holding a question that waits for the person's answer.</summary>
    public const string QuestionFence = "zensavex-question";

    /// <summary>How a Codex agent addresses Zensavex's command line: through the environment variable that names it.</summary>
    public const string CodexCli = "\"$ZENSAVEX_CLI\"";

    /// <summary>Renders the instructions for one request. A Codex agent is told about the Zensavex commands only when the bundled command line
    /// is known (<paramref name="bundledCliKnown"/>) and its permissions are development or full access.</summary>
    public static string ForRequest(AgentStepRequest request, bool bundledCliKnown)
    {
        // A null request throws here, before any of its properties are read.
        ArgumentNullException.ThrowIfNull(request);
        // The pattern `is "development" or "fullAccess"` matches either value. For a non-Codex
        // harness the flag is always true, and the Claude path never reads it. For a Codex harness
        // both conditions must hold: with bundledCliKnown true and Permissions "fullAccess" it is
        // true, but with bundledCliKnown false it is false whatever the permissions are.
        var codexVerbs = !AgentHarnesses.IsCodex(request.Harness)
            || (bundledCliKnown
                && request.Permissions is "development" or "fullAccess");
        // The harness is passed on as well, so Build repeats the IsCodex check to pick the
        // protocol itself.
        return Build(request.StageName, request.OutputSchemaJson, request.Language, request.Harness, codexVerbs);
    }

    /// <summary>Renders them; the harness decides which protocol an agent of this kind can actually follow.</summary>
    public static string Build(string stageName, string outputSchemaJson, string language, string? harness = null, bool codexVerbs = true)
    {
        // Any language whose resolved RunTexts language is not exactly "en" gets the Russian
        // wording, so this is a two-way choice and not a lookup per language.
        var russian = RunTexts.For(language).Language != "en";
        // A null, empty or whitespace stage name becomes the generic word for stage in the chosen
        // language. Any other name is trimmed and inserted into the header as given.
        var stage = string.IsNullOrWhiteSpace(stageName) ? (russian ? "этап" : "stage") : stageName.Trim();
        // A blank schema falls back to a bare object schema so the closing line always shows some
        // schema. A non-blank schema is only trimmed and is not checked to be valid JSON.
        var schema = string.IsNullOrWhiteSpace(outputSchemaJson) ? "{\"type\":\"object\"}" : outputSchemaJson.Trim();

        // The protocol helpers append into this builder in sequence, so the order of the calls
        // below is the order of the final text.
        var text = new StringBuilder();
        // The harness picks the protocol: Codex answers through marked blocks in its last message,
        // everything else through the zensavex commands.
        if (AgentHarnesses.IsCodex(harness))
            Codex(text, stage, russian, codexVerbs);
        else
            Claude(text, stage, russian);
        // This line comes after the protocol rules on both paths, so it is the second-to-last line
        // of every result.
        text.Append(russian ? "- Пиши пользователю по-русски.\n" : "- Write to the user in English.\n");
        // The schema is appended last with no trailing newline, so the returned text always ends
        // with the schema JSON.
        text.Append(russian ? "Схема результата (JSON Schema): " : "Result schema (JSON Schema): ").Append(schema);

        return text.ToString();
    }

    /// <summary>
    /// The Claude protocol makes the zensavex commands the main channel: steps, waits, questions,
    /// proposals, links and finish. The fenced blocks appear only as a fallback for when the
    /// command is missing or fails. Both language branches give the same rules in the same order.
    /// </summary>
    private static void Claude(StringBuilder text, string stage, bool russian)
    {
        if (russian)
        {
            // The stage name goes inside guillemets in the Russian header, while the English
            // header below uses curly quotes.
            text.Append("Ты работаешь внутри сценария Zensavex: этап «").Append(stage).Append("» одной задачи. Zensavex ведёт задачу, пользователь отвечает тебе через Zensavex или Telegram.\n");
            text.Append("Правила этапа:\n");
            text.Append("- Записывай реальную работу шагами: `zensavex run step add --title \"<что делаешь>\" [--kind work|check|action|note] [--status running|done|failed|skipped]`. Команда печатает id шага; потом `zensavex run step update <id> --status done [--result \"<итог>\"] [--link <url>]`.\n");
            // The agent must end its turn rather than block, because a wait is resumed by Zensavex
            // when the registered event arrives.
            text.Append("- Никогда не жди внутри хода человека, CI или ревью: зарегистрируй ожидание `zensavex run expect --event <событие> [--on <ссылка>] [--note \"<зачем>\"]` и заверши ход.\n");
            // The agent must end its turn right after asking, because the answer comes back as the
            // next message of the same session rather than within the turn.
            text.Append("- Любой вопрос пользователю задавай только так: `zensavex run ask --question \"<вопрос>\" [--option \"<вариант>\"]… [--recommend \"<твой совет>\"]`, и сразу после этого заверши ход. Ответ придёт следующим сообщением в этой же сессии.\n");
            text.Append("- Изменить обещанный результат этапа можно только через `zensavex run propose --change \"<что>\" [--reason \"<почему>\"]`, затем заверши ход.\n");
            text.Append("- Каждый PR/MR, задачу или документ, которые ты создал или нашёл для этой задачи, регистрируй: `zensavex run link --kind pr|mr|issue|doc --url <url> [--title \"<название>\"]`.\n");
            text.Append("- Push и создание PR/MR делает Zensavex, а не ты, если инструкции этапа прямо не просят иного.\n");
            // The finish command is where the result is matched against the schema that Build
            // appends after everything else.
            text.Append("- Закончив этап, вызови `zensavex run finish --output '<json>'` (или `--output-file <файл>`) с результатом по схеме ниже. Если этап не удался — `zensavex run finish --status failed --summary \"<почему>\"`.\n");
            // The fallback text is followed by the output example and then the question example,
            // both taken from the shared helpers.
            text.Append("- Если команда `zensavex` недоступна или вернула ошибку, закончи ход последним сообщением с блоком — с результатом:\n");
            OutputExample(text);
            // This tells the agent that a pending question rules out an output block until the
            // user has answered.
            text.Append("  или, если тебе нужен ответ пользователя, с вопросом (тогда никакого zensavex-output, пока нет ответа):\n");
            // The language flag is passed on so the placeholders inside the JSON example match the
            // language of the surrounding text.
            QuestionExample(text, russian);
        }
        else
        {
            text.Append("You work inside a Zensavex workflow: the stage “").Append(stage).Append("” of one task. Zensavex runs the task; the user answers you through Zensavex or Telegram.\n");
            text.Append("Rules of the stage:\n");
            text.Append("- Record real work as steps: `zensavex run step add --title \"<what you do>\" [--kind work|check|action|note] [--status running|done|failed|skipped]`. It prints the step id; later `zensavex run step update <id> --status done [--result \"<outcome>\"] [--link <url>]`.\n");
            text.Append("- Never wait for a person, CI or a review inside a turn: register the wait with `zensavex run expect --event <event> [--on <ref>] [--note \"<why>\"]` and end the turn.\n");
            text.Append("- Ask the user anything only with `zensavex run ask --question \"<question>\" [--option \"<choice>\"]… [--recommend \"<your advice>\"]`, then end the turn at once. The answer comes as the next message of this same session.\n");
            text.Append("- Change the stage's promised result only with `zensavex run propose --change \"<what>\" [--reason \"<why>\"]`, then end the turn.\n");
            text.Append("- Register every PR/MR, issue or document you create or find for this task: `zensavex run link --kind pr|mr|issue|doc --url <url> [--title \"<title>\"]`.\n");
            text.Append("- Zensavex pushes and opens PRs/MRs, not you, unless the stage's instructions say otherwise.\n");
            text.Append("- When the stage is done, call `zensavex run finish --output '<json>'` (or `--output-file <file>`) with a result matching the schema below. If the stage failed: `zensavex run finish --status failed --summary \"<why>\"`.\n");
            // This is the same fallback as in the Russian branch: the blocks matter only when the
            // command cannot be used.
            text.Append("- If the `zensavex` command is not available or fails, end the turn with a last message holding a block — the result:\n");
            OutputExample(text);
            text.Append("  or, when you need the user's answer, the question (then no zensavex-output until it is answered):\n");
            QuestionExample(text, russian);
        }
    }

    /// <summary>
    /// In the Codex protocol the fenced blocks in the last message are the required channel, and
    /// the commands are optional extras. When verbs is false the command lines are left out
    /// entirely, and every other rule stays the same.
    /// </summary>
    private static void Codex(StringBuilder text, string stage, bool russian, bool verbs)
    {
        // Codex reaches the command line through the ZENSAVEX_CLI variable rather than a bare name,
        // which is why every command below is built from this value.
        var cli = CodexCli;
        if (russian)
        {
            text.Append("Ты работаешь внутри сценария Zensavex: этап «").Append(stage).Append("» одной задачи. Zensavex ведёт задачу, пользователь отвечает тебе через Zensavex или Telegram.\n");
            // Codex agents are told that commands from their sandbox usually do not reach Zensavex,
            // so the question and the result must go only in the blocks.
            text.Append("С Zensavex ты говоришь последним сообщением хода: Zensavex читает его, когда ход закончился. Из твоей песочницы команды до Zensavex обычно не доходят, поэтому вопрос и результат передавай только блоками ниже.\n");
            text.Append("Правила этапа:\n");
            text.Append("- Никогда не жди внутри хода человека, CI или ревью.\n");
            text.Append("- Нужен ответ или решение пользователя — сразу заверши ход последним сообщением с блоком:\n");
            QuestionExample(text, russian);
            // This explains the keys shown in the question example just above. If QuestionExample
            // changes its keys, this text and its English twin must change with it.
            text.Append("  options — короткие варианты ответа (можно пустой список), recommendation — что ты советуешь и почему (или null), allowFreeText — можно ли ответить своими словами. Ответ придёт следующим сообщением в этой же сессии. Пока ответа нет, блок zensavex-output не пиши.\n");
            text.Append("- Изменить обещанный результат этапа можно только с согласия пользователя: спроси блоком zensavex-question и заверши ход.\n");
            text.Append("- Этап сделан — заверши ход последним сообщением с блоком (результат по схеме ниже):\n");
            OutputExample(text);
            // A failure reuses the output fence with status "failed" and a summary, so a Codex
            // agent has only two block kinds to produce.
            text.Append("  Этап не удался — тот же блок с {\"status\":\"failed\",\"summary\":\"<почему>\"}.\n");
            // Exactly one block holding one JSON object is required, so the last message has a
            // single unambiguous result or question.
            text.Append("- В последнем сообщении ровно один такой блок, внутри него — один JSON-объект.\n");
            text.Append("- Push и создание PR/MR делает Zensavex, а не ты, если инструкции этапа прямо не просят иного.\n");
            // Only this section depends on verbs. A Codex agent without a known CLI, or without
            // development or full-access permissions, never sees the commands.
            if (verbs)
            {
                // The quoted environment-variable form is put into every command in place of a
                // bare zensavex.
                text.Append("- По желанию отмечай ход работы шагами: `").Append(cli).Append(" run step add --title \"<что делаешь>\" [--kind work|check|action|note] [--status running|done|failed|skipped]` (печатает id шага; потом `").Append(cli).Append(" run step update <id> --status done [--result \"<итог>\"] [--link <url>]`), ожидание события регистрируй `").Append(cli).Append(" run expect --event <событие> [--on <ссылка>] [--note \"<зачем>\"]` (затем заверши ход), а каждый PR/MR, задачу или документ — `").Append(cli).Append(" run link --kind pr|mr|issue|doc --url <url> [--title \"<название>\"]`.\n");
                // A failed command must not be retried or stop the stage, because the blocks alone
                // still carry the question and the result.
                text.Append("- Эти команды вызывай только как ").Append(cli).Append(" (переменная окружения ZENSAVEX_CLI), не просто `zensavex`. Если такая команда вернула ошибку, не повторяй её и не останавливайся: продолжай этап — вопрос и результат всё равно идут блоками.\n");
            }
        }
        else
        {
            text.Append("You work inside a Zensavex workflow: the stage “").Append(stage).Append("” of one task. Zensavex runs the task; the user answers you through Zensavex or Telegram.\n");
            text.Append("You talk to Zensavex with the last message of your turn: Zensavex reads it when the turn is over. Commands from your sandbox usually do not reach Zensavex, so give the question and the result only as the blocks below.\n");
            text.Append("Rules of the stage:\n");
            text.Append("- Never wait for a person, CI or a review inside a turn.\n");
            text.Append("- When you need the user's answer or decision, end the turn at once with a last message holding the block:\n");
            QuestionExample(text, russian);
            text.Append("  options are short answers to pick from (the list may be empty), recommendation is what you advise and why (or null), allowFreeText says whether a reply in words answers it too. The answer comes as the next message of this same session. Until it does, write no zensavex-output block.\n");
            text.Append("- Change the stage's promised result only with the user's consent: ask with a zensavex-question block and end the turn.\n");
            text.Append("- When the stage is done, end the turn with a last message holding the block (a result matching the schema below):\n");
            OutputExample(text);
            text.Append("  If the stage failed: the same block with {\"status\":\"failed\",\"summary\":\"<why>\"}.\n");
            text.Append("- Exactly one such block in the last message, holding one JSON object.\n");
            text.Append("- Zensavex pushes and opens PRs/MRs, not you, unless the stage's instructions say otherwise.\n");
            if (verbs)
            {
                text.Append("- If you like, record your work as steps: `").Append(cli).Append(" run step add --title \"<what you do>\" [--kind work|check|action|note] [--status running|done|failed|skipped]` (it prints the step id; later `").Append(cli).Append(" run step update <id> --status done [--result \"<outcome>\"] [--link <url>]`), register a wait with `").Append(cli).Append(" run expect --event <event> [--on <ref>] [--note \"<why>\"]` (then end the turn), and every PR/MR, issue or document with `").Append(cli).Append(" run link --kind pr|mr|issue|doc --url <url> [--title \"<title>\"]`.\n");
                text.Append("- Call these only as ").Append(cli).Append(" (the ZENSAVEX_CLI environment variable), never a bare `zensavex`. If one fails, do not retry it and do not stop: carry on with the stage — the question and the result still go in the blocks.\n");
            }
        }
    }

    /// <summary>
    /// The example uses a literal placeholder object. It is written without a language flag because
    /// it holds no words for the user.
    /// </summary>
    private static void OutputExample(StringBuilder text)
    {
        // The block opens with three backticks followed by the fence name and closes with bare
        // backticks, the same layout as the question example.
        text.Append("```").Append(OutputFence).Append('\n');
        text.Append("{\"status\":\"ok\",\"output\":{…}}\n");
        text.Append("```\n");
    }

    /// <summary>
    /// The example always shows allowFreeText as true and a non-null recommendation. The Codex text
    /// notes that recommendation may be null and that options may be empty.
    /// </summary>
    private static void QuestionExample(StringBuilder text, bool russian)
    {
        text.Append("```").Append(QuestionFence).Append('\n');
        // The keys are identical in both languages; only the placeholder words are translated.
        text.Append(russian
            ? "{\"question\":\"<вопрос>\",\"options\":[\"<вариант>\",…],\"recommendation\":\"<твой совет>\",\"allowFreeText\":true}\n"
            : "{\"question\":\"<question>\",\"options\":[\"<choice>\",…],\"recommendation\":\"<your advice>\",\"allowFreeText\":true}\n");
        text.Append("```\n");
    }
}
