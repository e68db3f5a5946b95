using System.Globalization;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One selectable person in the Telegram config dialog's list: someone who has
/// sent the bot <c>/start</c> and could therefore receive a direct message
/// (<see cref="TelegramUserCandidate"/>).
/// </summary>
public sealed record TelegramUserRow(long UserId, string Name, string Label)
{
    /// <summary>
    /// Maps a poll candidate into its dialog row: the bot's only feedback that a pasted token
    /// really belongs to it, so a nameless account must not sound like a failure.
    /// </summary>
    internal static TelegramUserRow From(TelegramUserCandidate candidate)
    {
        // Falls back from name to @username to the numeric id, so Name is never null or
        // blank-looking.
        var name = candidate.Name
            ?? (candidate.Username is { } username ? $"@{username}" : candidate.UserId.ToString(CultureInfo.InvariantCulture));
        // The id is always in the label with invariant digits, so two people with the same name
        // stay distinguishable.
        return new TelegramUserRow(candidate.UserId, name, $"{name} ({candidate.UserId.ToString(CultureInfo.InvariantCulture)}) sent /start");
    }
}
