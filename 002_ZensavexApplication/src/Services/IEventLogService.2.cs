namespace Zensavex.Application.Services;

/// <summary>
/// App-wide application event log (see <see cref="EventLogEntry"/>): a bounded in-memory
/// console-style log shared by every surface. Singleton; append is thread-safe.
/// </summary>
public interface IEventLogService
{
    /// <summary>Most recent entries, oldest first, capped to <paramref name="count"/>.</summary>
    IReadOnlyList<EventLogEntry> GetRecent(int count = 100);

    /// <summary>Append an entry; raises <see cref="EntryAdded"/> on the calling thread.</summary>
    void Append(EventLogEntry entry);

    /// <summary>Raised on the appending thread after an entry is stored.</summary>
    event Action<EventLogEntry>? EntryAdded;
}
