namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Thrown by the Telegram transport when the Bot API responds
/// <c>{"ok":false,...}</c>. Carries the provider's own error strings (the
/// <c>description</c> field) rather than a translated user message —
/// <c>description</c> is what Telegram itself surfaces to users, so it is
/// quotable without an i18n layer.
/// </summary>
/// <remarks>
/// There is deliberately no equivalent of <see cref="ProviderReadException"/>'s
/// <c>IsNotFound</c>: a 404 here is bot-level, never the repository-missing
/// signal that distinguishes a deleted Jira ticket from a transient outage.
/// </remarks>
public class TelegramApiException : Exception
{
    public TelegramApiException(
        string method, int errorCode, string description, TimeSpan? retryAfter = null, long? migrateToChatId = null)
        : base($"Telegram {method} failed ({errorCode}): {description}")
    {
        Method = method;
        ErrorCode = errorCode;
        Description = description;
        RetryAfter = retryAfter;
        MigrateToChatId = migrateToChatId;
    }

    /// <summary>The Bot API method that failed, e.g. <c>sendMessage</c>.</summary>
    public string Method { get; }

    /// <summary>Telegram's <c>error_code</c>, mirroring the HTTP status of the response.</summary>
    public int ErrorCode { get; }

    /// <summary>Telegram's human-readable <c>description</c>.</summary>
    public string Description { get; }

    /// <summary>
    /// <c>parameters.retry_after</c> as advertised for a 429, or <c>null</c>
    /// when the provider sent none (Telegram always serialises the field it
    /// considers <i>non-empty</i>, so its absence means no throttle hint).
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// <c>parameters.migrate_to_chat_id</c> for a 400 group→supergroup
    /// migration, or <c>null</c>.
    /// </summary>
    public long? MigrateToChatId { get; }

    /// <summary>
    /// A 401, or a 404 whose description is exactly "Not Found" (ordinal, case-sensitive), means
    /// the token itself was refused; any other 404 text is left as an ordinary failure.
    /// </summary>
    public bool IsTokenRejected => ErrorCode == 401
        || (ErrorCode == 404 && string.Equals(Description, "Not Found", StringComparison.Ordinal));

    /// <summary>
    /// Pair with RetryAfter, which may be null even on a 429.
    /// </summary>
    public bool IsRateLimited => ErrorCode == 429;
    /// <summary>
    /// A 403 is its own case, kept apart from token rejection and from the 400 topic and message
    /// checks below.
    /// </summary>
    public bool IsForbidden => ErrorCode == 403;

    /// <summary>
    /// The destination topic was deleted after binding. The sender downgrades
    /// to the General topic on this and rebinds there instead of failing the
    /// send — the classifier relies on it: a fresh message or task verdict
    /// that threw would be re-classified and re-notified on every cycle.
    /// </summary>
    public bool IsTopicMissing =>
        ErrorCode == 400 && (
            Description.Contains("message thread not found", StringComparison.OrdinalIgnoreCase) ||
            Description.Contains("TOPIC_ID_INVALID", StringComparison.Ordinal) ||
            Description.Contains("TOPIC_DELETED", StringComparison.Ordinal));

    /// <summary>
    /// The topic is closed: posting is impossible until it is reopened.
    /// Distinct from <see cref="IsTopicMissing"/> — a closed topic still
    /// exists, so the sender reopens and retries here rather than rebinding
    /// to General and orphaning the backlog onto a topic the user can't see.
    /// </summary>
    public bool IsTopicClosed => ErrorCode == 400
                                 && Description.Contains("TOPIC_CLOSED", StringComparison.Ordinal);

    /// <summary>
    /// The message to edit or delete no longer exists. The sender downgrades
    /// to a send — silently swallowing this would strand the backlog entry
    /// with a status the chat no longer shows.
    /// </summary>
    public bool IsMessageMissing =>
        ErrorCode == 400 && (
            Description.Contains("message to edit not found", StringComparison.OrdinalIgnoreCase) ||
            Description.Contains("message can't be edited", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Thrown by <c>deleteWebhook</c> when the Telegram provider reports that
/// another webhook is still active for the token.
/// </summary>
public sealed class TelegramConflictException : TelegramApiException
{
    /// <summary>
    /// Fixes the code to 409 and leaves the retry and migrate hints null, since a webhook conflict
    /// carries neither.
    /// </summary>
    public TelegramConflictException(string method, string description)
        : base(method, 409, description, retryAfter: null, migrateToChatId: null)
    {
    }

    /// <summary>
    /// Matched case-insensitively on the description text, so a 409 whose wording does not mention
    /// a webhook reports false.
    /// </summary>
    public bool WebhookActive => Description.Contains("webhook", StringComparison.OrdinalIgnoreCase);
}
