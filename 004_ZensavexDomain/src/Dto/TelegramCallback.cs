namespace Zensavex.Domain.Dto;

/// <summary>
/// A normalized callback query — a tap on one of the Zensavex's inline keyboard buttons.
/// Produced by <c>TelegramUpdateParser</c>. Acknowledging the callback and editing the
/// source message are side effects performed by the dispatcher, out of the pure path.
/// </summary>
public sealed record TelegramCallback(
    string Id,
    long FromId,
    string FromName,
    long? ChatId,
    int? MessageId,
    int? ThreadId,
    string Data);
