namespace Zensavex.Domain.Dto;

/// <summary>
/// A voice-note attachment exactly as Telegram reports it. The file size is
/// <c>long?</c> because the API may omit it; downstream guards and processors must
/// handle an absent value explicitly rather than treating zero as real.
/// </summary>
public sealed record TelegramVoice(
    string FileId,
    int DurationSeconds,
    string? MimeType,
    long? FileSize);
