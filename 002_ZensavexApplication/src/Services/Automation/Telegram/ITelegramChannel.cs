using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Telegram;

// The membrane over the Telegram bot connection. Tests substitute a fake to prove the
// orchestration above this seam. The library's retried sendMessage is NEVER used.
public interface ITelegramChannel
{
    // The caller owns persistence and retries for durable posts and decides what a no-post delivery
    // means. The channel remains best-effort only for transient not-posted transport failures.
    Task<TelegramDelivery> SendAsync(TelegramPost post, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lookups return the stored record for a post.
    /// </summary>
    TelegramPostRecord Find(string dedupeKey);
    /// <summary>
    /// By chat and message id, to map a button press back to its post.
    /// </summary>
    TelegramPostRecord FindByMessage(long chatId, int messageId);
    TelegramPostRecord FindQuestion(string runId, string questionId);
    /// <summary>
    /// Marks the record done; false when the key is not known.
    /// </summary>
    bool MarkDone(string key);

    // Any later bubble replaces an unanswered question's keyboard; the answered form has none.
    // Returns whether the chat changed — a failed edit leaves the old state in place.
    Task<bool> EditAsync(long chatId, int messageId, string html, TelegramKeyboard keyboard,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Acknowledges a button press with a short text; call once per callback id.
    /// </summary>
    Task AnswerButtonAsync(string callbackId, string text, CancellationToken cancellationToken = default);

    // Returns whether the local file now contains its complete content. A transport failure returns
    // false. Success leaves a not-yet-consumed local payload for the voice-answer bridge.
    Task<bool> DownloadAsync(string fileId, string destinationPath, long maxBytes,
        CancellationToken cancellationToken = default);
}
