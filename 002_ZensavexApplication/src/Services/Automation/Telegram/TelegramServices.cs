using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>One chat-visible post the bot authored, journaled under its stable <see cref="Key"/>:
/// <c>sending</c> before the send, <c>sent</c> once Telegram returned the message ids, then <c>done</c>.
/// A multi-chunk post keeps the ids of all its messages in <see cref="MessageIds"/>.</summary>
public sealed record TelegramPostRecord(
    string Key,
    string State,
    long ChatId,
    int? ThreadId,
    ImmutableArray<int> MessageIds,
    int Attempts,
    DateTimeOffset At,
    string? RunId = null,
    string? QuestionId = null,
    string? LastHtml = null)
{
    /// <summary>The reservation state before a post's send has finished assigning ids.</summary>
    public const string Sending = "sending";

    /// <summary>The state after Telegram's send returned the message ids.</summary>
    public const string SentState = "sent";

    /// <summary>The completion state of the post.</summary>
    public const string DoneState = "done";

    /// <summary>
    /// A record built with a default (uninitialized) array would throw on IsEmpty or indexing;
    /// normalizing to empty here lets MessageIds, MessageId and IsSent be read without a default
    /// check.
    /// </summary>
    private readonly ImmutableArray<int> _messageIds = MessageIds.IsDefault ? [] : MessageIds;

    /// <summary>The ordered chat messages a multi-chunk post spans: message 1 first, the tail after.</summary>
    public ImmutableArray<int> MessageIds
    {
        // Never default after construction, so callers may enumerate or index without guarding.
        get => _messageIds;
        // A `with` expression or object initializer goes through this setter, not the constructor,
        // so the default-to-empty rule has to be repeated here or a copy could carry a default
        // array again.
        init => _messageIds = value.IsDefault ? [] : value;
    }

    /// <summary>A post whose send has completed.</summary>
    public bool IsSent => State == SentState;

    /// <summary>The last message of the post, or <c>null</c> while it has none.</summary>
    public int? MessageId => MessageIds is { IsEmpty: false }
        ? MessageIds[^1]
        : null;
}

/// <summary>What <see cref="TelegramBotService.ConnectAsync"/> reports.</summary>
public sealed record TelegramConnectResult(bool Connected, string? BotUsername, string? Refusal)
{
    /// <summary>Refused with <paramref name="refusal"/>.</summary>
    public static TelegramConnectResult Refused(string refusal) => new(false, null, refusal);
}

/// <summary>What <see cref="TelegramBotService.StatusAsync"/> reads for the GUI's setup page: the
/// connection, the live poller status, and the candidate groups and users.</summary>
public sealed record TelegramSetupView(
    TelegramConfiguration Configuration,
    TelegramPollerStatus Poller,
    IReadOnlyList<TelegramGroupCandidate> Groups,
    IReadOnlyList<TelegramUserCandidate> Users);
