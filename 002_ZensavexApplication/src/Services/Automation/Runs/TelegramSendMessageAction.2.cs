using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <c>telegram.sendMessage</c>: one message in a run's Telegram topic — the outbox entry's note
/// carries the topic-routed body the same way a slack.postMessage row's does, so the ordinary
/// river service interpolates the final wording before this action ever sees it.
/// </summary>
/// <remarks>
/// IP13.P16: the conversation channel ⇒ the Telegram bot is THE adapter.
/// </remarks>
public sealed class TelegramSendMessageAction : IRunAction
{
    public const string Id = "telegram.sendMessage";

    private readonly TelegramRunConversation _conversation;
    private readonly ITelegramChannel _channel;

    public TelegramSendMessageAction(TelegramRunConversation conversation, ITelegramChannel channel)
    {
        _conversation = conversation;
        _channel = channel;
        Info = new("telegram.sendMessage", "Telegram: Send message", ["text", "topic"]);
    }

    public string Uses => Id;
    public RunActionInfo Info { get; }

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // The body is taken from "text", then "message", then "body"; if none is set the step
        // fails before anything is posted.
        var body = ActionArgs.Text(request.With, "text", "message", "body")
                   ?? throw new ArgumentException("“telegram.sendMessage” has nothing to send: set with.text.");

        // The effect key is the post's idempotency key, so a retried step finds its earlier post
        // instead of sending twice.
        var post = await _conversation.PostAsync(
                request.Run, TelegramTexts.Encode(body), request.EffectKey, General(request), ct)
            .ConfigureAwait(false);

        if (post == ConversationPost.NotConfigured)
            throw new InvalidOperationException(TelegramActions.NotSetUp);

        // The delivery record is looked up by the same run and effect key that PostAsync was
        // given.
        var record = _channel.Find(TelegramRunConversation.PostKey(request.Run, request.EffectKey));
        // Two failed sends are not worth a third: the next tick escalates the run into an inbox
        // reviewItem, exactly as for every adapter (IP17.P3.R2).
        var exhausted = record is { IsSent: false } && record.Attempts >= 2;

        // A send that was refused and has no message id throws so the step is retried, unless two
        // attempts are already used up; then it returns null ids.
        if (!post.Sent && post.MessageId is null && !exhausted)
            throw new InvalidOperationException(post.Error ?? "Telegram did not take the message.");

        return Output(post.MessageId, post.Topic?.ChatId, post.Topic?.TopicId, post.Topic?.TopicUrl);
    }

    public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // Only a record marked sent counts as done; a failed or missing record leaves the step to
        // run.
        var record = _channel.Find(TelegramRunConversation.PostKey(request.Run, request.EffectKey));
        return Task.FromResult<RunValue?>(
            record is not { IsSent: true }
                ? null
                : Output(record.MessageId, record.ChatId, record.ThreadId,
                    record.ThreadId is { } threadId
                        ? TelegramTopics.TopicUrl(record.ChatId, threadId)
                        : null));
    }

    /// <summary>
    /// True when the post is for the channel's home chat ("general"): left at its default a run
    /// with a subject posts into its topic; a run without one ⇒ the home.
    /// </summary>
    private static bool General(ActionRequest request)
        => ActionArgs.Text(request.With, "topic")?.ToLowerInvariant() switch
        {
            "general" => true,
            "run" or "ticket" or "task" => false,
            _ => request.Run.Subject is null,
        };

    /// <summary>
    /// Missing ids become explicit nulls, so the output keeps all four keys even when nothing was
    /// sent.
    /// </summary>
    private static RunValue Output(int? messageId, long? chatId, int? topicId, string? url)
        => RunValue.Map(
            ("messageId", messageId is { } id ? RunValue.Of(id) : RunValue.Null),
            ("chatId", chatId is { } chat ? RunValue.Of(chat) : RunValue.Null),
            ("topicId", topicId is { } topic ? RunValue.Of(topic) : RunValue.Null),
            ("url", RunValue.Of(url)));
}
