using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Everything Zensavex remembers about the Telegram integration. The bot token itself is not good to show: it lives
/// in the keychain.
/// </summary>
/// <param name="BotUsername">The bot's username, without the @. Missing when no bot is connected.</param>
/// <param name="ChatId">The Telegram group the user works in. Missing until they add the bot to a group.</param>
/// <param name="ChatTitle">The group's title as Telegram reported it.</param>
/// <param name="AllowedUserIds">The only people Zensavex answers. Empty means nobody, by design.</param>
/// <param name="Language">The language of Zensavex's replies. Commands and event names are English either way.</param>
/// <param name="BotId">The numeric id of the same bot as the username, missing until the bot has been checked.</param>
public sealed record TelegramConfiguration(
    string? BotUsername,
    long? ChatId,
    string? ChatTitle,
    ImmutableArray<long> AllowedUserIds,
    string Language,
    // last, so the configurations built before the id was known still compile
    long? BotId = null)
{
    /// <summary>
    /// The positional parameter can arrive as a default array, for example from a
    /// default(TelegramConfiguration) copy or a caller that never set it; normalising here means
    /// IsAllowed and FormatUserIds never throw on it.
    /// </summary>
    private readonly ImmutableArray<long> _allowedUserIds =
        AllowedUserIds.IsDefault ? ImmutableArray<long>.Empty : AllowedUserIds;

    /// <summary>Nothing connected: the state on the first run, and after the user disconnects.</summary>
    public static TelegramConfiguration None { get; } = new(
        BotUsername: null,
        ChatId: null,
        ChatTitle: null,
        AllowedUserIds: ImmutableArray<long>.Empty,
        Language: TelegramLanguages.Russian);

    /// <summary>Never a default array: an unset list reads as empty.</summary>
    public ImmutableArray<long> AllowedUserIds
    {
        get => _allowedUserIds;
        // A with-expression goes through this init accessor, so it needs the same guard as the
        // constructor path.
        init => _allowedUserIds = value.IsDefault ? ImmutableArray<long>.Empty : value;
    }

    /// <summary>
    /// Only the username decides whether a bot counts as connected; BotId may still be missing for
    /// a configuration that has a bot.
    /// </summary>
    public bool HasBot => !string.IsNullOrWhiteSpace(BotUsername);

    /// <summary>A bot is connected and a group is chosen: runs can talk in the chat.</summary>
    public bool IsReady => HasBot && ChatId is not null;

    /// <summary>
    /// Whether the user with this id may give Zensavex commands. Always false when nobody has been allowed: silence,
    /// not an open door.
    /// </summary>
    public bool IsAllowed(long userId) => userId != 0 && AllowedUserIds.Contains(userId);

    /// <summary>"123,456" for the settings table: how the allow-list is stored as one plain entry.</summary>
    public static string FormatUserIds(IEnumerable<long> userIds) =>
        string.Join(',', userIds.Where(id => id > 0).Distinct().Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>The reverse: tolerant of spaces and of what people put between ids by hand.</summary>
    public static ImmutableArray<long> ParseUserIds(string? text)
    {
        // Null, empty and whitespace all mean an empty list, which IsAllowed treats as nobody.
        if (string.IsNullOrWhiteSpace(text))
        {
            return ImmutableArray<long>.Empty;
        }

        // NumberStyles.None rejects signs, spaces and separators inside a part, so "-5" or "1,000"
        // parts become 0 and are dropped. For example "12; 34,,12 x" yields [12, 34].
        return text
            .Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => long.TryParse(part, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToImmutableArray();
    }
}

/// <summary>
/// The one language choice that Zensavex's own texts follow. It covers replies and help; an assistant answer has
/// its own language setting.
/// </summary>
public static class TelegramLanguages
{
    /// <summary>
    /// These codes are the stored values; Normalize maps anything else, including null, to Russian.
    /// </summary>
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>Clamps anything that is not English to Russian: it is Zensavex's own language.</summary>
    public static string Normalize(string? value) =>
        string.Equals(value?.Trim(), English, StringComparison.OrdinalIgnoreCase) ? English : Russian;
}
