using System.Collections.Generic;

namespace Zensavex.Domain.Dto;

/// <summary>
/// An inline keyboard: rows of buttons, each button carrying the callback data the
/// Zensavex receives when it is tapped. Short-lived by nature — the Zensavex's long-term
/// memory is the database, not the keyboard.
/// </summary>
public sealed record TelegramKeyboard(IReadOnlyList<IReadOnlyList<TelegramButton>> Rows);
