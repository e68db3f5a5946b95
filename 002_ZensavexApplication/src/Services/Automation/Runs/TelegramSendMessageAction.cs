using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// An action that posts a Telegram message — a note in the run's topic (or, with
/// <c>with.topic</c> <c>"general"</c> or a General-tagged run, in General).
/// </summary>
public sealed class TelegramSendMessageAction : IRunAction
{
    /// <summary>The action's <c>uses</c> name.</summary>
    public const string Id = "telegram.sendMessage";

    private readonly TelegramRunConversation _conversation;
    private readonly ITelegramChannel _channel;

    /// <summary>Initializes a new instance of the <see cref="TelegramSendMessageAction"/> class.</summary>
    public TelegramSendMessageAction(TelegramRunConversation conversation, ITelegramChannel channel)
    {
        _conversation = conversation;
        _channel = channel;
        Info = new RunActionInfo(Id, "Telegram: Send message", ["text", "topic"]);
    }

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; }

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // Keys are tried in order: text, message, body. With none of them set, the step fails as a
        // bad argument.
        string text = ActionArgs.Text(request.With, ["text", "message", "body"])
            ?? throw new ArgumentException($"“{Id}” has nothing to send: set with.text.");

        ConversationPost post = await _conversation.PostAsync(
                request.Run,
                TelegramTexts.Encode(text),
                request.EffectKey,
                general: General(request),
                ct: ct)
            .ConfigureAwait(false);

        // Compared by equality against the NotConfigured value, which marks a missing bot.
        if (post == ConversationPost.NotConfigured)
        {
            throw new InvalidOperationException(TelegramActions.NotSetUp);
        }

        // Net first: a transient failure that has used its retries is settled failed-as-
        // given, so the redelivery re-runs and re-posts. Delivery is at-least-once; a
        // duplicate is the honest price of a crash.
        TelegramPostRecord? record = _channel.Find(TelegramRunConversation.PostKey(request.Run, request.EffectKey));
        // Same key as the probe. With 2 or more unsent attempts the post counts as given up: the
        // step returns output with null ids instead of throwing.
        bool givenUp = record is not null && !record.IsSent && record.Attempts >= 2;
        // A message id counts as delivered even when Sent is false.
        if (!post.Sent && post.MessageId is null && !givenUp)
        {
            throw new InvalidOperationException(post.Error ?? "Telegram did not take the message.");
        }

        return Output(post.MessageId, post.Topic?.ChatId, post.Topic?.TopicId, post.Topic?.TopicUrl);
    }

    /// <inheritdoc />
    public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // Uses the same key as the execute path, so a post already sent is reported instead of
        // being posted again. An unsent or missing record returns null.
        TelegramPostRecord? post = _channel.Find(TelegramRunConversation.PostKey(request.Run, request.EffectKey));
        return Task.FromResult<RunValue?>(post is { IsSent: true }
            ? Output(
                post.MessageId,
                post.ChatId,
                post.ThreadId,
                post.ThreadId is int thread ? TelegramTopics.TopicUrl(post.ChatId, thread) : null)
            : null);
    }

    /// <summary>
    /// "topic" is matched case-insensitively. A missing or unknown value posts to General only when
    /// the run has no Subject.
    /// </summary>
    private static bool General(ActionRequest request) =>
        ActionArgs.Text(request.With, ["topic"])?.ToLowerInvariant() switch
        {
            "general" => true,
            "run" or "ticket" or "task" => false,
            _ => request.Run.Subject is null,
        };

    /// <summary>
    /// Missing ids become RunValue.Null, so every key is always present in the output.
    /// </summary>
    private static RunValue Output(int? messageId, long? chatId, int? topicId, string? url) =>
        RunValue.Map(
            ("messageId", messageId is int message ? RunValue.Of(message) : RunValue.Null),
            ("chatId", chatId is long forum ? RunValue.Of(forum) : RunValue.Null),
            ("topicId", topicId is int thread ? RunValue.Of(thread) : RunValue.Null),
            ("url", RunValue.Of(url)));
}
