using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The service's connection path to Telegram, as far as the conversation code depends on it.
// `user.ask`: a direct message, tool buttons, the question's topic.
public interface IRunConversation
{
    // Returns the post outcome. The caller decides whether a failure waits (ask) or bends, never
    // whether the run dies. Re-asking the same question tops up the outstanding prompt rather than
    // posting another.
    Task<ConversationPost> AskAsync(AutomationRun run, RunQuestion question, string stageName,
        string dedupeKey, CancellationToken ct);

    // user.yieldToHuman: the same topic and dedupe key as the ask that opened it, and no buttons.
    Task<ConversationPost> NotifyAsync(AutomationRun run, string text, string dedupeKey,
        CancellationToken ct);

    // Retargets the outstanding prompt to the answered state: disables its keyboard without editing
    // box text and removes it from the waiting snapshot.
    Task MarkAnsweredAsync(AutomationRun run, RunQuestion question, CancellationToken ct);

    // The run finished: the topic stays and is labelled.
    Task CloseAsync(AutomationRun run, string summary, string dedupeKey, CancellationToken ct);

    // A resume reopens it.
    Task ReopenAsync(AutomationRun run, CancellationToken ct);
}
