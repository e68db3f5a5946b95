/*
 * Holds the bot's fixed connection-test message, in English when the normalized language is "en"
 * and in Russian otherwise, and escapes text for HTML-formatted messages.
 */
using System.Text;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Фиксированные реплики бота и экранирование текста под HTML-разметку
/// сообщений.
/// </summary>
public static class TelegramTexts
{
    public static string TestMessage(string language)
        => TelegramLanguages.Normalize(language) == "en"
            ? "✅ <b>Zensavex is connected to this group.</b>\nEach task gets its own topic here: questions, the plan and the summary."
            : "✅ <b>Zensavex подключён к этой группе.</b>\nУ каждой задачи здесь будет своя тема: вопросы, план и итог.";

    /// <summary>Заменяет <c>&amp;</c>, <c>&lt;</c>, <c>&gt;</c> и кавычки на HTML-сущности.</summary>
    public static string Encode(string text)
    {
        // Null input yields an empty string, not null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // When nothing needs escaping, the same string instance is returned without allocating.
        if (text.AsSpan().IndexOfAny("&<>\"") < 0)
        {
            return text;
        }

        // There is room for a few entities: for example "a<b" becomes "a&lt;b", while apostrophes
        // pass through unchanged.
        var builder = new StringBuilder(text.Length + 16);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '&': builder.Append("&amp;"); break;
                case '<': builder.Append("&lt;"); break;
                case '>': builder.Append("&gt;"); break;
                case '"': builder.Append("&quot;"); break;
                default: builder.Append(ch); break;
            }
        }
        return builder.ToString();
    }
}
