namespace Zensavex.Domain.Dto;

/// <summary>
/// A file a chat holds, resolved to a download path the platform can fetch (ADR-0002).
/// </summary>
/// <param name="FileId">The platform's opaque, durable id for the bytes.</param>
/// <param name="FilePath">The path under the Bot API file host, fetched with the bot token.</param>
/// <param name="FileSize">The size in bytes, when the platform reports it.</param>
public sealed record TelegramFile(
    string FileId,
    string FilePath,
    long? FileSize);
