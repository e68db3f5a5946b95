/*
 * Immutable record of a message id, chat id, optional thread id and timestamp.
 */
namespace Zensavex.Domain.Dto;

public sealed record TelegramSent(int MessageId, long ChatId, int? ThreadId, DateTimeOffset Date);
