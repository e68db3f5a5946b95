/*
 * Immutable button record pairing display text with its callback data string.
 */
namespace Zensavex.Domain.Dto;

public sealed record TelegramButton(string Text, string CallbackData);
