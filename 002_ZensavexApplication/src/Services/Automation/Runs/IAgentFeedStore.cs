using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The persisted step feed, keyed by run. Appended, read back after a sequence, never destroyed by
// retry: every execution keeps its numbers. run/ owns the folders and the file safety.
public interface IAgentFeedStore
{
    // Appends and returns the stored item with its own sequence assigned by the store.
    Task<AgentFeedItem> AppendAsync(StepKey key, AgentFeedItem item);

    /// <summary>
    /// Returns at most max items with a sequence above afterSeq; passing the last sequence seen
    /// continues from there.
    /// </summary>
    Task<IReadOnlyList<AgentFeedItem>> ReadAsync(StepKey key, long afterSeq, int max, CancellationToken ct);

    // Fires on every appended item, live. The returned handle stops delivery; an unwatched feed
    // does nothing, which the store decides rather than its callers.
    IDisposable Subscribe(StepKey key, Action<AgentFeedItem> onItem);
}
