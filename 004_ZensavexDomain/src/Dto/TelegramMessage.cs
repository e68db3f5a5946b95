namespace Zensavex.Domain.Dto;

/// <summary>
/// A normalized Telegram message — the bot-side analogue to <c>TranscriptMessage</c>.
/// Produced by <c>TelegramUpdateParser</c> from a raw API update.
/// </summary>
/// <param name="ThreadId">In supergroups, the <c>message_thread_id</c> identifying the
/// topic the message belongs to (or its General topic). <c>null</c> in plain chats.</param>
/// <param name="ReplyToMessageId">The message this one replies to, if any (Telegram's
/// native reply thread, separate from topics).</param>
public sealed record TelegramMessage(
    int MessageId,
    long ChatId,
    string ChatType,
    bool IsForum,
    string ChatTitle,
    int? ThreadId,
    long FromId,
    string FromName,
    string? FromUsername,
    bool FromIsBot,
    string? Text,
    int? ReplyToMessageId,
    TelegramVoice? Voice,
    DateTimeOffset Date);
