using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// A run's conversation behind the external-effect gate: every post a delivery run makes is authorized first
/// (<see cref="ExternalEffect.Conversation"/>); a refused post is not made and comes back unsent with the reason.
/// </summary>
internal sealed class ExternalEffectConversation(IRunConversation inner, IExternalEffectGate gate) : IRunConversation
{
    /// <summary>The conversation behind the gate; null stays null (no conversation).</summary>
    public static IRunConversation? Wrap(IRunConversation? conversation, IExternalEffectGate gate) =>
        conversation is null or ExternalEffectConversation ? conversation : new ExternalEffectConversation(conversation, gate);

    public async Task<ConversationPost> AskAsync(AutomationRun run, RunQuestion question, string stageName,
        string dedupeKey, CancellationToken ct) =>
        await RefusalAsync(run, ct).ConfigureAwait(false) is { } refused
            ? refused
            : await inner.AskAsync(run, question, stageName, dedupeKey, ct).ConfigureAwait(false);

    public async Task<ConversationPost> NotifyAsync(AutomationRun run, string text, string dedupeKey, CancellationToken ct) =>
        await RefusalAsync(run, ct).ConfigureAwait(false) is { } refused
            ? refused
            : await inner.NotifyAsync(run, text, dedupeKey, ct).ConfigureAwait(false);

    public async Task MarkAnsweredAsync(AutomationRun run, RunQuestion question, CancellationToken ct)
    {
        if (await RefusalAsync(run, ct).ConfigureAwait(false) is null)
        {
            await inner.MarkAnsweredAsync(run, question, ct).ConfigureAwait(false);
        }
    }

    public async Task CloseAsync(AutomationRun run, string summary, string dedupeKey, CancellationToken ct)
    {
        if (await RefusalAsync(run, ct).ConfigureAwait(false) is null)
        {
            await inner.CloseAsync(run, summary, dedupeKey, ct).ConfigureAwait(false);
        }
    }

    public async Task ReopenAsync(AutomationRun run, CancellationToken ct)
    {
        if (await RefusalAsync(run, ct).ConfigureAwait(false) is null)
        {
            await inner.ReopenAsync(run, ct).ConfigureAwait(false);
        }
    }

    private async Task<ConversationPost?> RefusalAsync(AutomationRun run, CancellationToken ct)
    {
        // Only deliveries ask the server; every other run talks without a call.
        if (!ExternalRunPolicy.IsDelivery(run))
        {
            return null;
        }

        var decision = await gate.AuthorizeAsync(run, ExternalEffect.Conversation, ct).ConfigureAwait(false);
        return decision.Allowed ? null : new ConversationPost(false, null, null, decision.Reason ?? "refused");
    }
}
