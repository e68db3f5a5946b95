namespace Zensavex.Domain.Dto;

/// <summary>A parsed inbound Telegram update; either a text message or a callback button press.</summary>
/// <param name="UpdateId">Strictly increasing id Telegram assigns to each update.</param>
/// <param name="Message">Inbound plain-text message; <see langword="null"/> when the update carries something else (edits, photos, etc.).</param>
/// <param name="Callback">Inbound callback-query press; <see langword="null"/> when the update is not a button tap.</param>
public sealed record TelegramUpdate(long UpdateId, TelegramMessage? Message, TelegramCallback? Callback);
