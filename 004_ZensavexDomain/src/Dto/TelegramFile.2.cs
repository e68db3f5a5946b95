/*
 * Immutable file record: a required id plus an optional path and size.
 */
namespace Zensavex.Domain.Dto;

public sealed record TelegramFile(string FileId, string? FilePath, long? FileSize);
