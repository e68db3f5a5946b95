namespace Zensavex.Application.Services;

/// <summary>
/// Reads and records the session event log. The implementation is the single sink the app's production logging
/// writes into; <see cref="Append"/> is safe to call from any thread and never throws.
/// </summary>
public interface IEventLogService
{
	/// <summary>
	/// The newest entries in the in-memory ring, oldest first, capped at <paramref name="count"/>.
	/// </summary>
	IReadOnlyList<EventLogEntry> GetRecent(int count = 100);

	/// <summary>
	/// Records an entry into the ring and queues its lines for the disk log and the console sink.
	/// </summary>
	void Append(EventLogEntry entry);

	/// <summary>
	/// Raised after every entry lands, on the thread that appended it. The handler owns any marshalling to a UI thread.
	/// </summary>
	event Action<EventLogEntry>? EntryAdded;
}
