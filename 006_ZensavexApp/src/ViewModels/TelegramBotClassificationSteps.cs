using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One numbered instruction on the group-choice page.
/// </summary>
public sealed record TelegramSetupStep(string Number, string Text);

/// <summary>
/// One group offered on the group-choice setup page, projected from a <see cref="TelegramGroupCandidate"/>.
/// </summary>
public sealed record TelegramGroupRow
{
    /// <param name="Title">The group's title, or a generic label when Telegram sent none.</param>
    /// <param name="Hint">The human hint line: who sent /start, and the topics state of the group.</param>
    /// <param name="IsForum">Whether the group has Topics turned on (forum supergroup).</param>
    /// <param name="Sender">Who to ask to send <c>/start</c>, in display form.</param>
    public TelegramGroupRow(long ChatId, string Title, string Hint, bool IsForum, string Sender)
    {
        this.ChatId = ChatId;
        this.Title = Title;
        this.Hint = Hint;
        this.IsForum = IsForum;
        this.Sender = Sender;
    }

    /// <summary>Projects a candidate into a row, naming who sent <c>/start</c> and whether the group has Topics on.</summary>
    internal static TelegramGroupRow From(TelegramGroupCandidate candidate)
    {
        // Blank or whitespace-only titles fall back too, so a title of "  " shows as "Untitled
        // group".
        var title = string.IsNullOrWhiteSpace(candidate.Title) ? "Untitled group" : candidate.Title;
        // The display name wins over the username, and the username over "someone". This same
        // string also appears in Hint and WhoCanControl.
        var sender = candidate.FromName ?? (candidate.FromUsername is { } user ? "@" + user : "someone");
        // Groups without Topics still get a row, but their hint asks for Topics to be turned on
        // and /start to be sent again. IsForum carries the same flag for the view.
        var topicsHint = candidate.IsForumSupergroup
            ? "/start from " + sender + " · Topics on"
            : "/start from " + sender + " · Topics are off in this group: turn them on, then send /start in it again";
        return new TelegramGroupRow(candidate.ChatId, title, topicsHint, candidate.IsForumSupergroup, sender);
    }

    /// <summary>The group's chat id.</summary>
    public long ChatId { get; init; }

    /// <summary>The group's title, or a generic label when Telegram sent none.</summary>
    public string Title { get; init; }

    /// <summary>The human hint line: who sent /start, and the topics state of the group.</summary>
    public string Hint { get; init; }

    /// <summary>Whether the group has Topics turned on (forum supergroup).</summary>
    public bool IsForum { get; init; }

    /// <summary>Who to ask to send <c>/start</c>, in display form.</summary>
    public string Sender { get; init; }

    /// <summary>Where the bot posts: one topic per ticket in the group.</summary>
    public string WhereZensavexPosts => "A topic per ticket in this group, shared by all of its runs. A run without a ticket gets its own topic.";

    /// <summary>Who owns control here.</summary>
    public string WhoCanControl => "Only " + Sender + ", who sent /start. You can add others once the group is chosen.";

    /// <summary>Who can read what the bot posts in the group.</summary>
    public string WhoCanRead => "Everyone in " + Title + ".";

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction lines up
    /// with construction.
    /// </summary>
    public void Deconstruct(out long ChatId, out string Title, out string Hint, out bool IsForum, out string Sender)
    {
        ChatId = this.ChatId;
        Title = this.Title;
        Hint = this.Hint;
        IsForum = this.IsForum;
        Sender = this.Sender;
    }
}

/// <summary>
/// One Telegram user offered in the allowlist picker, projected from a <see cref="TelegramUserCandidate"/>.
/// </summary>
public sealed record TelegramUserRow
{
    /// <param name="Name">The user's name or @username, or the bare id when Telegram sent neither.</param>
    /// <param name="Label">The checkbox label: name, id, and the fact they sent <c>/start</c>.</param>
    public TelegramUserRow(long UserId, string Name, string Label)
    {
        this.UserId = UserId;
        this.Name = Name;
        this.Label = Label;
    }

    /// <summary>Projects a candidate into a row, preferring a name or @username over the bare id.</summary>
    internal static TelegramUserRow From(TelegramUserCandidate candidate)
    {
        // Falls back from name to "@username" to the bare id. The id is formatted with the
        // invariant culture so its digits never depend on the user's locale.
        string name = candidate.Name ?? (candidate.Username is { } username ? "@" + username : candidate.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A user 42 with no name or username gets Name "42" and Label "42 (42) sent /start".
        return new TelegramUserRow(candidate.UserId, name, name + " (" + candidate.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") sent /start");
    }

    /// <summary>The user's Telegram id.</summary>
    public long UserId { get; init; }

    /// <summary>The user's name or @username, or the bare id when Telegram sent neither.</summary>
    public string Name { get; init; }

    /// <summary>The checkbox label: name, id, and the fact they sent <c>/start</c>.</summary>
    public string Label { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction lines up
    /// with construction.
    /// </summary>
    public void Deconstruct(out long UserId, out string Name, out string Label)
    {
        UserId = this.UserId;
        Name = this.Name;
        Label = this.Label;
    }
}
