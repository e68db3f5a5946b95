namespace Zensavex.Application.Services.Automation.Telegram;

// The connection half of the settings. A token here is never written to preferences JSON; it is
// used through one settings seam.
public interface ITelegramSettings
{
    event EventHandler? Changed;

    // The secret store name the bot token is kept under.
    public const string TokenKey = "zensavex/telegram/bot-token";

    /// <summary>
    /// Configuration without the token; the token comes only from ReadTokenAsync.
    /// </summary>
    Task<TelegramConfiguration> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when no token is stored.
    /// </summary>
    Task<string?> ReadTokenAsync(CancellationToken cancellationToken = default);

    // Cleared by a token change; tripped when the bot's username no longer matches. Exposed so the
    // page can say "connected to a different bot".
    bool TokenBelongsToAnotherBot { get; }

    // Saving a NEW bot clears the old group — its id means nothing to a different bot — and the
    // permitted user carries across.
    Task SaveBotAsync(string token, string botUsername, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saving a group also replaces its allowed users.
    /// </summary>
    Task SaveGroupAsync(long chatId, string chatTitle,
        IReadOnlyCollection<long> allowedUserIds, CancellationToken cancellationToken = default);

    Task SaveAllowedUsersAsync(IReadOnlyCollection<long> allowedUserIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the whole connection, token included.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
