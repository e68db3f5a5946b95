using System.Text;
using System.Text.Json;
using Zensavex.Application.Services.Automation.Model;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// The language fallback: classifies a conversation through one headless model call. It answers
/// only when nothing else has — the caller tries matchers first.
/// Any failure — timeout, refusal, no engine, unusable answer — is indistinguishable from "no
/// intent", and the caller's unknown-intent clarification covers that case.
/// </summary>
public sealed class ModelIntentClassifier(IHeadlessModel? model) : ITelegramIntentClassifier
{
    /// <summary>A Telegram group is handled by the listener, not by someone waiting at a prompt.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

    /// <summary>The newest messages in scope — enough to see who is speaking.</summary>
    private const int MaxMessages = 6;
    /// <summary>
    /// Caps on what is sent to and taken from the model; each message, ticket list and answer field
    /// is bounded independently so one long input cannot crowd out the rest.
    /// </summary>
    private const int MaxMessageLength = 2000;
    private const int MaxTickets = 30;
    private const int MaxAnswerText = 1000;

    /// <summary>
    /// Russian-language instructions; the clarify question follows the language line that Prompt
    /// writes first, so the group still gets English when its language is en.
    /// </summary>
    internal const string Instructions =
        """
        Ты разбираешь сообщение человека в общем чате Telegram-группы, через которую Zensavex ведёт его рабочие задачи.
        Определи, чего он хочет, и ответь строго JSON по схеме.

        intent:
        - "startTicket" — взять задачу в работу («возьми ABC-42», «займись задачей про логин»). ticketKey — ключ задачи.
        - "status" — узнать, что сейчас в работе и как идут дела.
        - "instruct" — дать указание по задаче, которая уже в работе. ticketKey — её ключ, instruction — само указание.
        - "none" — ничего из этого (приветствие, болтовня, непонятно).

        Правила:
        - Ключ задачи — это вида ABC-42. Не выдумывай ключи: бери только из сообщений или из списка задач в работе.
        - Если задача описана словами, а не ключом, сопоставь её с задачами в работе по названию; не уверен — ticketKey = null.
        - Если для действия не хватает данных (например, нет ключа), задай короткий уточняющий вопрос в clarify, иначе clarify = null.
        - workflow — название сценария, только если человек его явно назвал; иначе null.
        - Вопрос в clarify пиши на языке, указанном в запросе.
        """;

    /// <summary>
    /// Every field is required but nullable, so a schema-conforming answer always has all five keys
    /// and Parse only has to tell a string from anything else.
    /// </summary>
    internal const string ResponseSchema =
        """
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["intent", "ticketKey", "workflow", "instruction", "clarify"],
          "properties": {
            "intent": {"type": "string", "enum": ["startTicket", "status", "instruct", "none"]},
            "ticketKey": {"type": ["string", "null"]},
            "workflow": {"type": ["string", "null"]},
            "instruction": {"type": ["string", "null"]},
            "clarify": {"type": ["string", "null"]}
          }
        }
        """;

    /// <summary>
    /// False when no model was given or it reports no engine; ClassifyAsync makes the same null
    /// check itself, so callers may skip this.
    /// </summary>
    public bool IsAvailable => model?.AvailableEngine is not null;

    public async Task<TelegramIntent?> ClassifyAsync(TelegramIntentRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // With no messages there is no current utterance to classify, so no model call is spent.
        if (model is null || request.Messages.Count == 0) return null;
        var response = await model.AskAsync(new HeadlessModelRequest(
            Instructions, Prompt(request), ResponseSchema, Timeout, "intent"), ct).ConfigureAwait(false);
        // Any failure kind, or a missing Json payload, collapses to null, the same as "no intent".
        return response.Failure == HeadlessModelFailure.None && response.Json is { } json
            ? Parse(json)
            : null;
    }

    internal static string Prompt(TelegramIntentRequest request)
    {
        var b = new StringBuilder();
        // Anything that does not normalize to "en" falls back to Russian.
        b.Append("Язык ответа: ").Append(TelegramLanguages.Normalize(request.Language) == "en" ? "английский" : "русский").Append("\n\n");
        b.Append("Задачи в работе:\n");
        // An explicit "(нет)" tells the model the list is empty rather than omitted, so it has
        // nothing to match a described task against.
        if (request.ActiveTickets.Count == 0) b.Append("(нет)\n");
        foreach (var t in request.ActiveTickets.Take(MaxTickets))
        {
            b.Append("- ").Append(t.Key);
            if (!string.IsNullOrWhiteSpace(t.Title)) b.Append(" · ").Append(OneLine(t.Title, 200));
            b.Append(" (").Append(t.Status).Append(")\n");
        }
        b.Append("\nСообщения человека, по порядку:\n");
        // TakeLast keeps the newest six, so the current utterance is always last and numbered
        // highest; for ten messages, items 5 to 10 are sent, numbered 1 to 6.
        var messages = request.Messages.TakeLast(MaxMessages).ToList();
        for (var i = 0; i < messages.Count; i++)
            b.Append(i + 1).Append(". ").Append(OneLine(messages[i], MaxMessageLength)).Append('\n');
        return b.ToString();
    }

    /// <summary>
    /// Parses and validates the model's answer. A value the caller should not trust is cut or
    /// dropped rather than failing the whole answer: an over-long text is truncated, and a bad
    /// ticket key must not reach the action that follows.
    /// </summary>
    internal static TelegramIntent? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var kind = Text(root, "intent");
            // An unknown or missing intent becomes None rather than rejecting the whole answer, so
            // the other fields are still returned.
            if (!TelegramIntentKinds.IsKnown(kind)) kind = TelegramIntentKinds.None;
            // Upper-casing before validation accepts a lower-case key such as "abc-42" as
            // "ABC-42", since the key regex is case-sensitive.
            var ticket = Text(root, "ticketKey")?.ToUpperInvariant();
            // A key of the wrong shape is dropped, never passed on to the action.
            if (!TelegramIntentPatterns.IsTicketKey(ticket)) ticket = null;
            // kind is non-null here because IsKnown rejects null and the fallback is a constant.
            return new TelegramIntent(kind!, ticket, Text(root, "workflow"), Text(root, "instruction"), Text(root, "clarify"));
        }
        catch (JsonException) { return null; }
    }

    private static string? Text(JsonElement root, string name)
    {
        // Non-string values, including JSON null, are treated as absent.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
        var s = el.GetString()?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // Truncation is silent with no ellipsis, unlike OneLine; a 1500-character instruction
        // keeps its first 1000 characters.
        return s.Length > MaxAnswerText ? s[..MaxAnswerText] : s;
    }

    private static string OneLine(string text, int max)
    {
        // Line breaks and tabs become single spaces so one message cannot break the numbered list
        // layout; runs of spaces are kept.
        var flat = string.Join(' ', text.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // The ellipsis is added after the cut, so the result can be max + 1 characters long.
        return flat.Length <= max ? flat : flat[..max] + "…";
    }
}
