using Zensavex.Application.Services;
using Serilog.Core;
using Serilog.Events;

namespace Zensavex.App.Services;

/// <summary>
/// Serilog sink that appends log events to the in-memory <see cref="IEventLogService"/> ring
/// buffer. Installed alongside the console and file sinks in <see cref="Program"/>.
/// </summary>
public class EventLogSink : ILogEventSink
{
    private readonly IEventLogService _service;

    public EventLogSink(IEventLogService service)
    {
        _service = service;
    }

    public void Emit(LogEvent logEvent)
    {
        // Only level, rendered message and exception text are kept; Scope is always null from this
        // sink, and structured properties are dropped.
        EventLogEntry entry = new(
            Timestamp: logEvent.Timestamp,
            Level: logEvent.Level.ToString(),
            Message: logEvent.RenderMessage(),
            Exception: logEvent.Exception?.ToString(),
            Category: null);

        _service.Append(entry);
    }
}
