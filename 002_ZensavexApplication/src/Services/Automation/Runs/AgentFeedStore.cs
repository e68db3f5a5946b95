using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The agent conversation of one step — an append-only JSONL file under
/// its execution folder, followers notified as lines are appended.
/// Registered as a singleton: appends and subscriptions lock on the
/// step's feed record.
/// </summary>
public sealed class AgentFeedStore(
    IRunStore runs,
    ILogger<AgentFeedStore>? logger = null) : IAgentFeedStore
{
    /// <summary>
    /// The feed's file name inside a step's execution folder.
    /// </summary>
    public const string FileName = "feed.jsonl";

    private readonly IRunStore _runs
        = runs ?? throw new ArgumentNullException(nameof(runs));
    private readonly ILogger<AgentFeedStore> _logger = logger ?? NullLogger<AgentFeedStore>.Instance;
    private readonly ConcurrentDictionary<StepKey, Feed> _feeds = new();

    /// <inheritdoc />
    public Task<AgentFeedItem> AppendAsync(StepKey key, AgentFeedItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The Feed record for a key is shared between appends and subscriptions, and it is never
        // removed from the dictionary.
        var feed = _feeds.GetOrAdd(key, _ => new Feed());

        AgentFeedItem stored;
        lock (feed)
        {
            // The exec folder is created if needed before the path is built. ReadAsync only
            // computes the folder and never creates it.
            string path = Path.Combine(_runs.EnsureExecFolder(key), FileName);

            // The first append of this process (one run executes a step's
            // cli at a time, so its feed has a single writer within one
            // process) reads the existing log once, so the assigned
            // numbering continues across a server restart.
            bool midLine = false;
            if (feed.LastSeq is null)
            {
                feed.LastSeq = LastSeqOnDisk(path);
                // Both probes run only on the first append in this process. Later appends trust
                // LastSeq and the trailing newline they wrote themselves.
                midLine = EndsMidLine(path);
            }

            // Numbering starts at 1 on an empty or missing log, because LastSeqOnDisk returns 0.
            stored = item with { Seq = feed.LastSeq.Value + 1 };
            // When the file was torn mid-line, a leading newline keeps the new item off the broken
            // fragment. Readers then skip the fragment as unreadable JSON.
            string line = (midLine ? "\n" : "")
                + JsonSerializer.Serialize(stored, RunJson.Lines) + "\n";
            RunFiles.AppendPrivate(path, Encoding.UTF8.GetBytes(line));
            // LastSeq is advanced only after the write returns. A failed append throws before this
            // point and leaves the number unused.
            feed.LastSeq = stored.Seq;

            // Listeners are called inside the lock and in append order, so each one sees items in
            // Seq order. They run on a snapshot, so a listener that disposes its own subscription
            // during the call does not disturb the loop. One throwing listener is logged and does
            // not stop the others.
            foreach (var listener in feed.Listeners.ToArray())
            {
                try { listener(stored); }
                catch (Exception e)
                {
                    _logger.LogWarning(e,
                        "A feed subscriber of {RunId}/{ExecId} threw",
                        key.RunId, key.ExecId);
                }
            }
        }
        return Task.FromResult(stored);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentFeedItem>> ReadAsync(StepKey key, long afterSeq, int max, CancellationToken ct)
    {
        // Reading ignores the feed lock, so it can run during an append. It rescans the whole file
        // each call and stops after max items with Seq greater than afterSeq.
        if (max <= 0) return Task.FromResult<IReadOnlyList<AgentFeedItem>>([]);

        string path = Path.Combine(_runs.ExecFolder(key), FileName);
        var result = new List<AgentFeedItem>();
        foreach (var item in ReadItems(path, ct))
        {
            if (item.Seq <= afterSeq) continue;
            result.Add(item);
            if (result.Count >= max) break;
        }
        return Task.FromResult<IReadOnlyList<AgentFeedItem>>(result);
    }

    /// <inheritdoc />
    public IDisposable Subscribe(StepKey key, Action<AgentFeedItem> onItem)
    {
        ArgumentNullException.ThrowIfNull(onItem);
        var feed = _feeds.GetOrAdd(key, _ => new Feed());
        // A subscriber receives only items appended after this point. Earlier items must be
        // fetched with ReadAsync.
        lock (feed) feed.Listeners.Add(onItem);
        return new Subscription(feed, onItem);
    }

    /// <summary>
    /// The highest sequence number in the log — the next item stored gets
    /// one more. A torn line is skipped.
    /// </summary>
    private static long LastSeqOnDisk(string path)
    {
        long last = 0;
        foreach (var item in ReadItems(path, CancellationToken.None))
            last = Math.Max(last, item.Seq);
        return last;
    }

    /// <summary>
    /// Whether the last byte on disk is not a line break — a write torn off
    /// mid-line. Probing the end, the whole file is never read just to
    /// find its final byte.
    /// </summary>
    private static bool EndsMidLine(string path)
    {
        try
        {
            using var file = RunFiles.OpenShared(path);
            if (file.Length == 0) return false;
            // Only the final byte is read, whatever the file size.
            file.Seek(-1, SeekOrigin.End);
            return file.ReadByte() != '\n';
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the log's items, yielding them in stored order; a missing log
    /// is no items, and unreadable lines are skipped.
    /// </summary>
    private static IEnumerable<AgentFeedItem> ReadItems(string path, CancellationToken ct)
    {
        FileStream stream;
        // Only a missing file or folder counts as empty. Other I/O errors propagate to the caller.
        try { stream = RunFiles.OpenShared(path); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            yield break;
        }

        using (stream)
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                ct.ThrowIfCancellationRequested();
                if (line.Length == 0) continue;
                // A line this long cannot be a feed item (every body is
                // clipped first); skipping it avoids decoding it whole.
                if (line.Length > 4 * 1024 * 1024) continue;

                AgentFeedItem? item;
                try { item = JsonSerializer.Deserialize<AgentFeedItem>(line, RunJson.Lines); }
                catch (JsonException) { continue; }
                if (item is not null) yield return item;
            }
        }
    }

    private sealed class Feed
    {
        public long? LastSeq;
        public readonly List<Action<AgentFeedItem>> Listeners = [];
    }

    private sealed class Subscription(Feed feed, Action<AgentFeedItem> onItem) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Dispose can be called more than once, or concurrently. Only the first call removes
            // the listener.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (feed) feed.Listeners.Remove(onItem);
        }
    }
}
