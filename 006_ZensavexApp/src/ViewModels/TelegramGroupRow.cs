using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in the Telegram config dialog's "Choose group" list: a group/channel a
/// <c>/start</c> has been seen in, addressed by its chat id
/// (<see cref="TelegramGroupCandidate.ChatId"/>).
/// </summary>
/// <param name="IsForum">True for forum-supergroup rows.</param>
public sealed record TelegramGroupRow(
    long ChatId,
    string Title,
    string Hint,
    bool IsForum)
{
    /// <summary>
    /// Maps a poll candidate into its dialog row: the bot's only feedback that a pasted token
    /// really belongs to it, so empty titles and missing senders must not sound like failures.
    /// </summary>
    internal static TelegramGroupRow From(TelegramGroupCandidate candidate)
    {
        // Naming the sender back confirms whose /start the bot saw.
        var title = string.IsNullOrWhiteSpace(candidate.Title) ? "Untitled group" : candidate.Title;
        // A display name wins over the username; with neither, the hint still reads as a sender
        // was seen.
        var sender = candidate.FromName ?? (candidate.FromUsername is { } username ? $"@{username}" : "someone");
        // The hint for a non-forum group explains what to change, because the row can be listed
        // but still needs Topics turned on and a new /start.
        var hint = candidate.IsForumSupergroup
            ? $"/start from {sender}"
            : $"/start from {sender} · Topics are off in this group: turn them on, then send /start in it again";
        // IsForum goes through unchanged so the dialog can tell ready groups from those needing
        // Topics.
        return new TelegramGroupRow(candidate.ChatId, title, hint, candidate.IsForumSupergroup);
    }
}
