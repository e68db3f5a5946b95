using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <c>telegram.closeTopic</c>: renames the task's topic with a ✅ prefix so the board reads at
/// a glance. Optionally posts a final summary into the topic first (the river step's own
/// <c>telegram.sendMessage</c> covers that case, so <c>summary</c> is just a convenience).
/// </summary>
/// <remarks>
/// IP13.P16: the conversation channel ⇒ the Telegram bot is THE adapter.
/// </remarks>
public sealed class TelegramCloseTopicAction : IRunAction
{
    public const string Id = "telegram.closeTopic";

    private readonly TelegramRunConversation _conversation;

    public TelegramCloseTopicAction(TelegramRunConversation conversation)
    {
        _conversation = conversation;
        Info = new("telegram.closeTopic", "Telegram: Close the task's topic", ["summary"]);
    }

    public string Uses => Id;
    public RunActionInfo Info { get; }

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // Every step needs a configured bot; failing here keeps a summary from being queued when
        // no channel exists.
        if (!await _conversation.IsReadyAsync(ct).ConfigureAwait(false))
            throw new InvalidOperationException(TelegramActions.NotSetUp);

        if (ActionArgs.Text(request.With, "summary", "text") is { } summary)
        {
            // The summary gets its own effect key with a ":summary" suffix, so a retried close
            // reposts nothing and never collides with the step's own post key.
            var post = await _conversation.PostAsync(request.Run, TelegramTexts.Encode(summary),
                request.EffectKey + ":summary", ct).ConfigureAwait(false);

            // A failed summary post stops the close only when it carries an error, so the topic
            // stays open and the retry can post it again.
            if (!post.Sent && post.Error is { } error) throw new InvalidOperationException(error);
        }

        var topic = await _conversation.CloseTopicAsync(request.Run, ct).ConfigureAwait(false);
        // A null topic means nothing was closed; the step reports closed=false instead of failing.
        return topic is null
            ? RunValue.Map(("closed", RunValue.False))
            : TelegramActions.TopicOutput(topic);
    }

    /// <summary>
    /// No probe: closing is always re-run rather than recognised as already done.
    /// </summary>
    public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
        => Task.FromResult<RunValue?>(null);
}
