using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// An action that reopens the run's Telegram topic.
/// </summary>
public sealed class TelegramReopenTopicAction : IRunAction
{
    /// <summary>The action's <c>uses</c> name.</summary>
    public const string Id = "telegram.reopenTopic";

    private readonly TelegramRunConversation _conversation;

    /// <summary>Initializes a new instance of the <see cref="TelegramReopenTopicAction"/> class.</summary>
    public TelegramReopenTopicAction(TelegramRunConversation conversation)
    {
        _conversation = conversation;
        // Takes no arguments; the run alone identifies the topic.
        Info = new RunActionInfo(Id, "Telegram: Reopen the task's topic", []);
    }

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; }

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // A null link is reported as no bot being set up, the same as in the other topic actions.
        TelegramTopicLink link = await _conversation.ReopenTopicAsync(request.Run, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(TelegramActions.NotSetUp);
        return TelegramActions.TopicOutput(link);
    }

    /// <inheritdoc />
    public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct) =>
        Task.FromResult<RunValue?>(null);
}
