using System.Collections.Immutable;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
///     A message ready for the outbox: an evaluated <c>onComplete.notify</c>, a connection message, or an
///     outbound question prompt. DedupeKey is how the queue tells one run item, one outcome and one
///     (run, question) prompt apart (and so re-delivers, never duplicates).
/// </summary>
public sealed record TelegramPost(string DedupeKey, int? ThreadId, string Html, TelegramKeyboard? Keyboard = null, int? ReplyToMessageId = null, string? RunId = null, string? QuestionId = null);

/// <summary>
///     The outcome of delivering one post: whether it must be re-tried, the chat and thread it went to, and
///     the message ids Telegram answered it with (one per delivered part, in the order sent; MessageId is the last).
/// </summary>
public sealed record TelegramDelivery(TelegramDeliveryState State, long ChatId, int? ThreadId, ImmutableArray<int> MessageIds)
{
    /// <summary>
    /// A default ImmutableArray throws on IsEmpty and indexing, so it is normalised to empty here
    /// for the positional constructor and in the init accessor for with-expressions.
    /// </summary>
    private readonly ImmutableArray<int> messageIds = MessageIds.IsDefault ? [] : MessageIds;

    /// <summary>
    ///     A post with no chat yet, kept for the later edits rather than sent on the spot.
    /// </summary>
    public static TelegramDelivery NotConfigured { get; } = new(TelegramDeliveryState.NotConfigured, 0, null, []);

    public ImmutableArray<int> MessageIds
    {
        get => messageIds;
        init => messageIds = value.IsDefault ? [] : value;
    }

    /// <summary>
    ///     Has the post been sent at least once (no re-try needed)?
    /// </summary>
    public bool Delivered => State is TelegramDeliveryState.Sent or TelegramDeliveryState.AlreadySent;

    /// <summary>
    ///     The last message Telegram answered the post with, for the item's record.
    /// </summary>
    public int? MessageId => MessageIds.IsEmpty ? null : MessageIds[^1];
}
