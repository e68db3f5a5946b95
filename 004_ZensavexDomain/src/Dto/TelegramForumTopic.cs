/*
 * Immutable, value-compared pairing of an integer thread id with a topic name.
 */
namespace Zensavex.Domain.Dto;

public sealed record TelegramForumTopic(int ThreadId, string Name);
