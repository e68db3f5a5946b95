namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Telegram Bot API rejected a request with an error status: carries the method, the error code, the description and, for 429, the backoff the API asked for.
/// </summary>
public class TelegramApiException : Exception
{
    /// <summary>
    /// Method names the Bot API method that failed, such as the one used to send or edit a message.
    /// </summary>
    public string Method { get; }

    /// <summary>
    /// ErrorCode drives every Is* check below, so a 400 is split further only by matching text in
    /// Description.
    /// </summary>
    public int ErrorCode { get; }

    /// <summary>
    /// Description is matched with Contains, so extra wording around a known marker still matches;
    /// the mixed-case phrases are compared ignoring case, while the upper-case markers must match
    /// exactly.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// <c>parameters.retry_after</c> from a 429 response.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// <c>parameters.migrate_to_chat_id</c>, present when a group was upgraded to a supergroup; the new id to use.
    /// </summary>
    public long? MigrateToChatId { get; }

    /// <summary>
    /// Telegram rejected the bot token. Retrying unchanged is futile.
    /// </summary>
    public bool IsTokenRejected => ErrorCode == 401
        || (ErrorCode == 404 && string.Equals(Description, "Not Found", StringComparison.Ordinal));

    /// <summary>
    /// Telegram throttled the request: it can succeed once <see cref="RetryAfter"/> elapses.
    /// </summary>
    public bool IsRateLimited => ErrorCode == 429;

    /// <summary>
    /// Telegram refused permission for the request.
    /// </summary>
    public bool IsForbidden => ErrorCode == 403;

    /// <summary>
    /// Telegram could not find the message thread: it was deleted or never existed.
    /// </summary>
    public bool IsTopicMissing => ErrorCode == 400
        && (Description.Contains("message thread not found", StringComparison.OrdinalIgnoreCase)
            || Description.Contains("TOPIC_ID_INVALID", StringComparison.Ordinal)
            || Description.Contains("TOPIC_DELETED", StringComparison.Ordinal));

    /// <summary>
    /// Telegram could not use the message thread because it has been closed.
    /// </summary>
    public bool IsTopicClosed => ErrorCode == 400
        && Description.Contains("TOPIC_CLOSED", StringComparison.Ordinal);

    /// <summary>
    /// Telegram could not find or edit the message the request targeted.
    /// </summary>
    public bool IsMessageMissing => ErrorCode == 400
        && (Description.Contains("message to edit not found", StringComparison.OrdinalIgnoreCase)
            || Description.Contains("message can't be edited", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Telegram rejected a request with a conflict, because something else is already receiving updates for the same bot token.
/// </summary>
public sealed class TelegramConflictException(string method, string description)
    : TelegramApiException(method, 409, description)
{
    /// <summary>
    /// Whether the description names a webhook as the competing receiver.
    /// </summary>
    public bool WebhookActive => Description.Contains("webhook", StringComparison.OrdinalIgnoreCase);
}
