using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <c>telegram.ensureTopic</c>: opens (or reopens) the forum topic that mirrors the run. The
/// river step runs first so a later <c>telegram.sendMessage topic=run</c> lands in it.
/// </summary>
/// <remarks>
/// IP13.P16: the conversation channel ⇒ the Telegram bot is THE adapter. The operator picks
/// the bot in Settings and the coupling is fixed — no port, no picker.
/// </remarks>
public sealed class TelegramEnsureTopicAction : IRunAction
{
    public const string Id = "telegram.ensureTopic";

    private readonly TelegramRunConversation _conversation;

    public TelegramEnsureTopicAction(TelegramRunConversation conversation)
    {
        _conversation = conversation;
        Info = new("telegram.ensureTopic", "Telegram: Open the task's topic", ["title"]);
    }

    public string Uses => Id;
    public RunActionInfo Info { get; }

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // Title may come as "title" or "name"; a null result means no bot is set up, so the step
        // fails instead of returning an empty topic.
        var topic = await _conversation.EnsureTopicAsync(
                request.Run, ActionArgs.Text(request.With, "title", "name"), ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(TelegramActions.NotSetUp);

        return TelegramActions.TopicOutput(topic);
    }

    /// <summary>
    /// The probe only finds an existing topic for the run; a non-null result lets the step count as
    /// done without opening another topic.
    /// </summary>
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        var topic = await _conversation.FindTopicAsync(request.Run, ct).ConfigureAwait(false);
        return topic is null ? null : TelegramActions.TopicOutput(topic);
    }
}
