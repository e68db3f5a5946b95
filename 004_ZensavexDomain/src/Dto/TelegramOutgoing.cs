namespace Zensavex.Domain.Dto;

/// <summary>
/// A message the Zensavex wants to send to Telegram. <paramref name="Html"/> is already
/// in Telegram's HTML vocabulary — formatting lives in the pure layer, the gateway only
/// transports. <paramref name="ThreadId"/> addresses the forum topic; <c>null</c> sends
/// to the chat level. <paramref name="Keyboard"/> optionally attaches inline buttons.
/// </summary>
public sealed record TelegramOutgoing(
    long ChatId,
    int? ThreadId,
    string Html,
    TelegramKeyboard? Keyboard = null,
    int? ReplyToMessageId = null);
