/*
 * Keeps the most recent 200 log entries in memory, redacts message and exception text on append,
 * and notifies subscribers of each new entry. A lock guards the list, and the event fires after
 * the lock is released, on the appending thread.
 */
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

public record EventLogEntry(
    DateTimeOffset Timestamp,
    string Level,
    string Message,
    string? Exception = null,
    string? Category = null);

public class EventLogService : IEventLogService
{
    private const int MaxEntries = 200;
    private readonly object _lock = new();
    private readonly LinkedList<EventLogEntry> _entries = new();

    public event Action<EventLogEntry>? EntryAdded;

    /// <summary>
    /// Returns a copy of up to count newest entries, oldest first, so callers can enumerate it
    /// without holding the lock.
    /// </summary>
    public IReadOnlyList<EventLogEntry> GetRecent(int count = 100)
    {
        lock (_lock)
            return _entries.TakeLast(count).ToList();
    }

    public void Append(EventLogEntry entry)
    {
        // Callers already sanitize log bodies; this keeps exception payloads and any future caller inside
        // the same invariant as every persisted diagnostics surface.
        entry = entry with
        {
            Message = GitUrlSecurity.RedactText(entry.Message),
            Exception = entry.Exception is null ? null : GitUrlSecurity.RedactText(entry.Exception)
        };
        lock (_lock)
        {
            _entries.AddLast(entry);
            if (_entries.Count > MaxEntries)
                _entries.RemoveFirst();
        }
        EntryAdded?.Invoke(entry);
    }
}
