/*
 * Applies a user's free-text correction to a project's confirmed rules through one headless model
 * request. ApplyAsync turns the current rules into JSON, builds a prompt from the user's language,
 * those rules and the trimmed correction, and sends it with fixed instructions, a strict response
 * schema and a two-minute limit. The model must return the whole rule set as JSON text plus a
 * one-sentence summary, which Parse turns back into a ProjectRuleBody. Model and parse failures
 * come back as a RuleEditResult with null rules and an error text, while bad arguments throw.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Model;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <see cref="IRuleEditor"/> над головной моделью: правит правила одним запросом с ответом в строгой схеме.
/// </summary>
public sealed class ModelRuleEditor : IRuleEditor
{
    /// <summary>The most time one edit may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    /// <summary>Схема ответа: правила текстом JSON (строка, не объект) и сводка.</summary>
    internal const string ResponseSchema = "{\"type\":\"object\",\"properties\":{\"rulesJson\":{\"type\":\"string\"},"
                                         + "\"summary\":{\"type\":\"string\"}},\"required\":[\"rulesJson\","
                                         + "\"summary\"],\"additionalProperties\":false}";

    /// <summary>
    /// Every member the rules may hold is listed, and the whole rule set is asked for, so the
    /// answer is a complete ProjectRuleBody by itself rather than a patch.
    /// </summary>
    private const string Instructions =
        "You edit the confirmed rules of one Zensavex workflow in one project. You get the rules as JSON and the user's\r\n"
        + "correction in their own words. Apply exactly what the user asked and nothing else; keep every other member as\r\n"
        + "it is. Answer with the WHOLE corrected rules as a JSON text in \"rulesJson\" (the same members and camelCase\r\n"
        + "names; omit nothing you were given), and one short sentence in \"summary\" saying what changed, in the user's\r\n"
        + "language. Members: statuses {inProgress, testing, returned, done: lists of status names}; transitions\r\n"
        + "{toTesting, toDone: {id, name}}; onReturn {action: rework|ask|stop, harness, commentInJira}; merge {mode:\r\n"
        + "auto|waitForHuman, strategy: merge|squash|rebase}; completion {kind: status|event, statuses, event};\r\n"
        + "mayComment; mayTransition; agent {profile, harness, effortBySize}; planApproval {sizes}; review {reply:\r\n"
        + "agent|none}; deploy {wait}; allowedActions (a list of action ids). If the correction asks for something these\r\n"
        + "rules cannot say, keep the rules unchanged and say so in \"summary\".";

    private readonly IHeadlessModel _model;

    /// <summary>Creates the editor.</summary>
    /// <param name="model">Головная модель, через которую идёт правка.</param>
    public ModelRuleEditor(IHeadlessModel model)
        => _model = model;

    /// <inheritdoc />
    public async Task<RuleEditResult> ApplyAsync(
        ProjectRuleBody current, string correction, string? language, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentException.ThrowIfNullOrWhiteSpace(correction);

        // Without a usable engine nothing is sent; the result carries only an error text.
        if (_model is null || _model.AvailableEngine is null)
            return new RuleEditResult(null, null, "No model is available to apply the correction "
                                                + "(Claude Code or Codex is needed).");

        // When the caller gives no language, "ru" is used.
        var prompt = $"Language of the user: {language ?? "ru"}\r\n\r\nCurrent rules (JSON):\r\n"
                   + $"{ProjectRulesStore.ToRunValue(current).ToJson()}\r\n\r\nThe user's correction:\r\n"
                   + $"{correction.Trim()}";
        var answer = await _model.AskAsync(new HeadlessModelRequest(
            Instructions, prompt, ResponseSchema, Timeout, "rules"), ct).ConfigureAwait(false);

        // A reported failure or an answer without JSON becomes an error result, and the model's
        // own detail is preferred over the generic text naming the failure kind.
        return answer.Failure != HeadlessModelFailure.None || answer.Json is null
            ? new RuleEditResult(null, null, answer.Detail ?? $"The model gave no answer ({answer.Failure}).")
            : Parse(answer.Json);
    }

    /// <summary>Разбирает ответ модели: изменённые правила (текст JSON Рана) и сводку.</summary>
    internal static RuleEditResult Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Сводка не зависит от того, годятся ли правила: модель может в ней объяснить, почему исправить нельзя.
            var summary = root.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;

            // The schema declares rulesJson as a string, so an object or a missing member counts
            // as no rules, while the summary read above is still passed back.
            if (!root.TryGetProperty("rulesJson", out var rules) || rules.ValueKind != JsonValueKind.String)
                return new RuleEditResult(null, summary, "The model's answer has no rules.");

            // The rules are JSON inside a JSON string, so they are parsed a second time; a
            // rulesJson of "null" gives a null record and the "empty" message.
            var record = JsonSerializer.Deserialize<ProjectRuleBody>(rules.GetString()!, RunJson.Lines);
            return record is null
                ? new RuleEditResult(null, summary, "The model's rules are empty.")
                : new RuleEditResult(record, summary, null);
        }
        catch (JsonException ex)
        {
            // Bad JSON in either the outer answer or the inner rules ends here, and any summary
            // already read is dropped.
            return new RuleEditResult(null, null, "The model's rules are not valid JSON: " + ex.Message);
        }
    }
}
