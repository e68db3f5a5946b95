using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Shape rules for a BotFather-issued Telegram bot token: "{bot_id}:{secret}" — the numeric id before the
/// colon, a url-safe secret after it (letters, digits, '_', '-').
/// </summary>
public static partial class TelegramBotToken
{
    /// <summary>Whether <paramref name="token"/> has the BotFather shape ("{digits}:{secret}").</summary>
    public static bool IsWellFormed([NotNullWhen(true)] string? token) => token is not null && Shape().IsMatch(token);

    /// <summary>
    /// Extracts the numeric bot id (the part before the ':').
    /// False when <paramref name="token"/> isn't well-formed or the prefix isn't an integer.
    /// </summary>
    public static bool TryGetBotId(string token, out long botId)
    {
        // Callers get zero whenever false is returned, including on malformed tokens.
        botId = 0;
        if (!IsWellFormed(token))
            return false;

        // The regex guarantees a colon and 3 to 15 leading digits, so long parsing fits;
        // NumberStyles.None rejects signs and whitespace.
        return long.TryParse(token.AsSpan(0, token.IndexOf(':')), NumberStyles.None, CultureInfo.InvariantCulture, out botId);
    }

    /// <summary>
    /// The one-second timeout caps matching time on untrusted input.
    /// </summary>
    [GeneratedRegex(@"^\d{3,15}:[A-Za-z0-9_\-]{30,80}$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Shape();
}
