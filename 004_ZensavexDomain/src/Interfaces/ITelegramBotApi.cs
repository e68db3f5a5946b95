using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The small Bot API surface Zensavex uses, token passed per call (the token is resolved
/// per call from the store; nothing long-lived). Implemented in Infrastructure
/// (HttpClient → api.telegram.org). Lives in Domain per ADR-003.
/// </summary>
public interface ITelegramBotApi
{
    /// <summary>
    /// Every call takes the bot token as an argument, so one implementation can serve any token the
    /// store returns.
    /// </summary>
    Task<TelegramBot> GetMeAsync(string token, CancellationToken cancellationToken = default);
    Task<TelegramWebhookInfo> GetWebhookInfoAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Long polling: offset is the first update id still wanted, and timeoutSeconds is how long the
    /// server may hold the request open when nothing is queued.
    /// </summary>
    Task<IReadOnlyList<TelegramUpdate>> GetUpdatesAsync(string token, long offset, int timeoutSeconds, CancellationToken cancellationToken = default);

    Task<TelegramChat> GetChatAsync(string token, long chatId, CancellationToken cancellationToken = default);
    Task<TelegramChatMember> GetChatMemberAsync(string token, long chatId, long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the sent message, whose id EditMessageTextAsync needs later.
    /// </summary>
    Task<TelegramSent> SendMessageAsync(string token, TelegramOutgoing message, CancellationToken cancellationToken = default);
    /// <summary>
    /// The html text replaces the whole message body; a null keyboard sends no reply markup.
    /// </summary>
    Task EditMessageTextAsync(string token, long chatId, int messageId, string html, TelegramKeyboard? keyboard, CancellationToken cancellationToken = default);
    /// <summary>
    /// Acknowledges a button press; text is optional and may be null.
    /// </summary>
    Task AnswerCallbackQueryAsync(string token, string callbackId, string? text, CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned topic carries the thread id the Edit, Close and Reopen calls take.
    /// </summary>
    Task<TelegramForumTopic> CreateForumTopicAsync(string token, long chatId, string name, CancellationToken cancellationToken = default);
    Task EditForumTopicAsync(string token, long chatId, int threadId, string name, CancellationToken cancellationToken = default);
    Task CloseForumTopicAsync(string token, long chatId, int threadId, CancellationToken cancellationToken = default);
    Task ReopenForumTopicAsync(string token, long chatId, int threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a file id to a file path, which DownloadFileAsync then takes.
    /// </summary>
    Task<TelegramFile> GetFileAsync(string token, string fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams a resolved file's bytes (from GetFile) into <paramref name="destination"/>. Throws when the
    /// download would exceed <paramref name="maxBytes"/>.
    /// </summary>
    Task DownloadFileAsync(string token, string filePath, Stream destination, long maxBytes, CancellationToken cancellationToken = default);
}
