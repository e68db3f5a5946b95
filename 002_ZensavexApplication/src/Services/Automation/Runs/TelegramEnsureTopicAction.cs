using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// An action that gives the run a Telegram topic: found by the run's conversation tag, else
/// created (named <c>with.title</c>) and bound. Idempotent — the topic is found again rather
/// than created twice.
/// </summary>
public sealed class TelegramEnsureTopicAction : IRunAction
{
    /// <summary>The action's <c>uses</c> name.</summary>
    public const string Id = "telegram.ensureTopic";

    private readonly TelegramRunConversation _conversation;

    /// <summary>Initializes a new instance of the <see cref="TelegramEnsureTopicAction"/> class.</summary>
    public TelegramEnsureTopicAction(TelegramRunConversation conversation)
    {
        _conversation = conversation;
        Info = new RunActionInfo(Id, "Telegram: Open the task's topic", ["title"]);
    }

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; }

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // "title" is tried before "name"; a null title is still passed on. A null link means no
        // bot is set up.
        TelegramTopicLink link = await _conversation
            .EnsureTopicAsync(request.Run, ActionArgs.Text(request.With, ["title", "name"]), ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(TelegramActions.NotSetUp);
        return TelegramActions.TopicOutput(link);
    }

    /// <inheritdoc />
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // The probe only looks the topic up and never creates one, so a rerun reports the existing
        // topic. Null tells the caller to execute.
        TelegramTopicLink? link = await _conversation.FindTopicAsync(request.Run, ct).ConfigureAwait(false);
        return link is not null ? TelegramActions.TopicOutput(link) : null;
    }
}
