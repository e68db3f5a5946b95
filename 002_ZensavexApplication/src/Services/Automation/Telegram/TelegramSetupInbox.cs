using System.Collections.Immutable;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Where /start messages go until somebody approves them: group candidates while no chat
/// is saved, and users of the saved chat who are not yet allowed. Kept in memory only.
/// </summary>
public sealed class TelegramSetupInbox
{
    /// <summary>
    /// Caps keep the inbox bounded; the oldest entries fall off the end because new ones go in at
    /// the front.
    /// </summary>
    private const int MaxGroups = 10;
    private const int MaxUsers = 20;

    private readonly Lock _gate = new();
    private ImmutableList<TelegramGroupCandidate> _groups = [];
    private ImmutableList<TelegramUserCandidate> _users = [];

    /// <summary>Raised after something changed.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<TelegramGroupCandidate> Groups
    {
        // The lists are immutable, so handing out the reference under the lock gives callers a
        // snapshot that later changes never alter.
        get { lock (_gate) return _groups; }
    }

    public IReadOnlyList<TelegramUserCandidate> Users
    {
        get { lock (_gate) return _users; }
    }

    /// <summary>
    /// Records a /start from a group: its chat as a candidate while no chat is saved, or —
    /// once one is saved — a pending approval for a user of that chat who is not yet
    /// allowed. Anything else is ignored. Returns whether anything changed.
    /// </summary>
    public bool Observe(TelegramUpdate update, TelegramConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(configuration);

        var message = update.Message;
        if (message is null
            || message.FromIsBot
            || message.FromId is 0
            || !IsStart(message.Text, configuration.BotUsername))
        {
            return false;
        }

        // Private chats and channels never yield candidates, even with a valid /start.
        if (message.ChatType is not ("group" or "supergroup"))
            return false;

        lock (_gate)
        {
            if (configuration.ChatId is null)
            {
                // No saved chat: collecting candidates, newest first.
                var candidate = new TelegramGroupCandidate(
                    message.ChatId, message.ChatTitle,
                    message.ChatType is "supergroup" && message.IsForum,
                    message.FromId, message.FromName, message.FromUsername, message.Date);
                // A repeat /start from the same chat replaces its entry and moves it to the front,
                // so a chat appears once.
                _groups = _groups
                    .RemoveAll(group => group.ChatId == message.ChatId)
                    .Insert(0, candidate);
                if (_groups.Count > MaxGroups)
                    _groups = _groups.RemoveRange(MaxGroups, _groups.Count - MaxGroups);
            }
            else if (message.ChatId == configuration.ChatId
                     && !configuration.IsAllowed(message.FromId))
            {
                var candidate = new TelegramUserCandidate(
                    message.FromId, message.FromName, message.FromUsername, message.Date);
                _users = _users
                    .RemoveAll(user => user.UserId == message.FromId)
                    .Insert(0, candidate);
                if (_users.Count > MaxUsers)
                    _users = _users.RemoveRange(MaxUsers, _users.Count - MaxUsers);
            }
            else
            {
                return false;
            }
        }

        // Raised outside the lock, so handlers may read Groups or Users without contending for it.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>The candidate for a chat, or <c>null</c>.</summary>
    public TelegramGroupCandidate? FindGroup(long chatId)
    {
        lock (_gate)
            return _groups.FirstOrDefault(group => group.ChatId == chatId);
    }

    /// <summary>
    /// A group's id changed (supergroup migration). Its candidate follows to the new id; an
    /// unknown chat leaves nothing behind. Returns the moved candidate, or <c>null</c> when
    /// there was none.
    /// </summary>
    public TelegramGroupCandidate? Move(long fromChatId, long toChatId)
    {
        TelegramGroupCandidate moved;
        lock (_gate)
        {
            var candidate = _groups.FirstOrDefault(group => group.ChatId == fromChatId);
            if (candidate is null)
                return null;

            moved = candidate with { ChatId = toChatId };
            // Any existing entry under the new id is dropped too, so the moved candidate stays the
            // only one for that chat.
            _groups = _groups
                .RemoveAll(group => group.ChatId == fromChatId || group.ChatId == toChatId)
                .Insert(0, moved);
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return moved;
    }

    /// <summary>The chat was just saved — its candidate has nothing left to say.</summary>
    public void Forget(long chatId)
    {
        lock (_gate)
        {
            var remaining = _groups.RemoveAll(group => group.ChatId == chatId);
            // RemoveAll returns a list of the same size when nothing matched; comparing counts
            // avoids a spurious Changed.
            if (remaining.Count == _groups.Count)
                return;

            _groups = remaining;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The configuration changed (saved, or cleared). With no chat saved the user
    /// candidates go; with one saved the group candidates go, and so do the users it now
    /// allows.
    /// </summary>
    public void Settle(TelegramConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        bool changed;
        lock (_gate)
        {
            // A saved chat drops all group candidates; with none saved they stay untouched.
            var groups = configuration.ChatId is null ? _groups : [];
            var users = configuration.ChatId is null
                ? (ImmutableList<TelegramUserCandidate>)[]
                : _users.RemoveAll(user => configuration.IsAllowed(user.UserId));

            // Count comparison suffices because each branch only keeps or removes entries, never
            // adds.
            changed = groups.Count != _groups.Count || users.Count != _users.Count;
            _groups = groups;
            _users = users;
        }

        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops every candidate.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (_groups.IsEmpty && _users.IsEmpty)
                return;

            _groups = [];
            _users = [];
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Whether the text is a /start command. One addressed to a <em>different</em> bot
    /// (<c>/start@otherbot</c>) does not count.
    /// </summary>
    internal static bool IsStart(string? text, string? botUsername)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Only the first word: "/startup" is not a start.
        var command = text.TrimStart().Split([' ', '\n', '\t'], 2)[0];

        var at = command.IndexOf('@');
        if (!string.Equals(
                at < 0 ? command : command[..at], "/start", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (at < 0)
            return true;

        // With no known username any "/start@name" is accepted; otherwise the suffix must name
        // this bot, ignoring case and a leading '@'.
        return string.IsNullOrWhiteSpace(botUsername)
            || string.Equals(command[(at + 1)..], botUsername.TrimStart('@'),
                StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>A chat that has been asking to be found, and the member who did the asking.</summary>
public sealed record TelegramGroupCandidate(
    long ChatId,
    string? Title,
    bool IsForumSupergroup,
    long FromId,
    string FromName,
    string? FromUsername,
    DateTimeOffset SeenAt);

/// <summary>A member who has written in the saved chat and is not yet allowed.</summary>
public sealed record TelegramUserCandidate(
    long UserId,
    string? Name,
    string? Username,
    DateTimeOffset SeenAt);
