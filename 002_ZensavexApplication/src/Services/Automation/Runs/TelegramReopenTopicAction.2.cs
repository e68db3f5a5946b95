using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <c>telegram.reopenTopic</c>: undoes <see cref="TelegramCloseTopicAction"/> — drops the ✅
/// and reopens a closed topic, so a closed task that resumes comes back to life instead of
/// posting into a dead room.
/// </summary>
/// <remarks>
/// IP13.P16: the conversation channel ⇒ the Telegram bot is THE adapter.
/// </remarks>
public sealed class TelegramReopenTopicAction : IRunAction
{
    public const string Id = "telegram.reopenTopic";

    private readonly TelegramRunConversation _conversation;

    public TelegramReopenTopicAction(TelegramRunConversation conversation)
    {
        _conversation = conversation;
        Info = new("telegram.reopenTopic", "Telegram: Reopen the task's topic", []);
    }

    public string Uses => Id;
    public RunActionInfo Info { get; }

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // A null topic is read as "no bot set up", the same as in ensureTopic.
        var topic = await _conversation.ReopenTopicAsync(request.Run, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(TelegramActions.NotSetUp);
        return TelegramActions.TopicOutput(topic);
    }

    /// <summary>
    /// No probe, so a reopen is always performed and never treated as already done.
    /// </summary>
    public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
        => Task.FromResult<RunValue?>(null);
}
