using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Telegram;

// Forum topics in the connected group, keyed by subject. It lives beside the connection it uses;
// automation imports it, the connection layer does not know automation exists.
public interface ITelegramTopics
{
    /// <summary>
    /// Each subject key maps to at most one topic.
    /// </summary>
    Task<TelegramTopicLink> FindAsync(string subjectKey, CancellationToken cancellationToken = default);
    Task<TelegramTopicLink> FindByThreadAsync(long chatId, int threadId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the existing topic for the key or creates one.
    /// </summary>
    Task<TelegramTopicLink> EnsureAsync(string subjectKey, string name, string runId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Closes a topic without deleting it, so ReopenAsync can restore it.
    /// </summary>
    Task<TelegramTopicLink> CloseAsync(string subjectKey, CancellationToken cancellationToken = default);
    Task<TelegramTopicLink> ReopenAsync(string subjectKey, string name, string runId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces a thread that is gone with a new one under the same subject key.
    /// </summary>
    Task<TelegramTopicLink> RelinkAsync(string subjectKey, int goneThreadId, string name,
        string runId, CancellationToken cancellationToken = default);
}
