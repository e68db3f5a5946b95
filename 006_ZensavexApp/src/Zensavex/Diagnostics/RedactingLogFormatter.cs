using Zensavex.Domain.ValueObjects;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Zensavex.Diagnostics;

/// <summary>
/// Plain-text log line format whose whole rendered output is scrubbed with
/// <see cref="GitUrlSecurity.RedactText"/> before it is written.
/// </summary>
public sealed class RedactingLogFormatter : ITextFormatter
{
    /// <summary>
    /// The null format provider gives current-culture rendering of the message and timestamp.
    /// </summary>
    private readonly MessageTemplateTextFormatter _inner = new(
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
        null);

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // The whole line is rendered first and redacted as one string, so a secret split across
        // the message and the exception text is still matched.
        using var buffer = new StringWriter();
        _inner.Format(logEvent, buffer);
        output.Write(GitUrlSecurity.RedactText(buffer.ToString()));
    }
}
