using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// An action that closes the run's Telegram topic — the run's conversation is over, but its
/// messages stay readable under General. Optional <c>text</c> is posted into the topic first
/// (as General, so it survives) — typically a run report.
/// </summary>
public sealed class TelegramCloseTopicAction : IRunAction
{
    /// <summary>The action's <c>uses</c> name.</summary>
    public const string Id = "telegram.closeTopic";

    private readonly TelegramRunConversation _conversation;

    /// <summary>Initializes a new instance of the <see cref="TelegramCloseTopicAction"/> class.</summary>
    public TelegramCloseTopicAction(TelegramRunConversation conversation)
    {
        _conversation = conversation;
        Info = new RunActionInfo(Id, "Telegram: Close the task's topic", ["summary"]);
    }

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; }

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // Checked before the summary is posted, so an unconfigured bot fails the step before
        // anything is sent.
        if (!await _conversation.IsReadyAsync(ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException(TelegramActions.NotSetUp);
        }

        // "summary" is read before "text", so it wins when both are set.
        string? text = ActionArgs.Text(request.With, ["summary", "text"]);
        if (text is not null)
        {
            // The ":summary" suffix keeps this post's record apart from other posts keyed by the
            // same effect key. Posting to General lets the report outlive the closed topic.
            ConversationPost posted = await _conversation
                .PostAsync(request.Run, TelegramTexts.Encode(text), request.EffectKey + ":summary", general: true, ct: ct)
                .ConfigureAwait(false);
            // An unsent post that carries no error does not fail the step; closing still goes
            // ahead.
            if (!posted.Sent && posted.Error is { } error)
            {
                throw new InvalidOperationException(error);
            }
        }

        // A null link is reported as closed = false rather than as a failure.
        TelegramTopicLink? link = await _conversation.CloseTopicAsync(request.Run, ct).ConfigureAwait(false);
        return link is not null
            ? TelegramActions.TopicOutput(link)
            : RunValue.Map(("closed", RunValue.False));
    }

    /// <inheritdoc />
    public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct) =>
        Task.FromResult<RunValue?>(null);
}
