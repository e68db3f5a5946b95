using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zensavex.Domain.Dto;

/// <summary>
/// The shape of a Telegram bot token: a numeric bot id, a colon, a secret of 30 to 80 characters.
/// </summary>
public static partial class TelegramBotToken
{
    /// <summary>
    /// Whether <paramref name="token"/> has the shape Telegram issues.
    /// </summary>
    /// <param name="token">The candidate token; <see langword="null"/> is not one.</param>
    /// <returns><see langword="true"/> when the token can be a real one.</returns>
    public static bool IsWellFormed([NotNullWhen(true)] string? token)
        => token is not null && Shape().IsMatch(token);

    /// <summary>
    /// Reads a well-formed token's bot id, which Telegram places before the colon.
    /// </summary>
    /// <param name="token">The candidate token.</param>
    /// <param name="botId">The bot id, or <c>0</c> when the token is malformed.</param>
    /// <returns><see langword="true"/> when <paramref name="token"/> was well-formed.</returns>
    public static bool TryGetBotId(string token, out long botId)
    {
        // Set before any return so a malformed token always leaves 0.
        botId = 0;

        if (!IsWellFormed(token))
        {
            return false;
        }

        // NumberStyles.None rejects signs and spaces. Fifteen digits always fit a long, so parsing
        // cannot overflow once the shape matched; "123456:abc…" yields 123456.
        return long.TryParse(
            token.AsSpan(0, token.IndexOf(':')),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out botId);
    }

    /// <summary>
    /// The 1000 ms match timeout caps work on hostile input; a timeout throws
    /// RegexMatchTimeoutException rather than returning false. The anchored shape limits the id to
    /// 3 to 15 digits.
    /// </summary>
    [GeneratedRegex(@"^\d{3,15}:[A-Za-z0-9_\-]{30,80}$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Shape();
}
