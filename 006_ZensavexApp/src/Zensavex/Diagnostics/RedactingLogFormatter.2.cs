/*
 * Renders each event with Serilog's plain-text template into a string buffer. The whole rendered
 * text, message and exception included, then passes through GitUrlSecurity.RedactText before being
 * written.
 */
using System.IO;
using Zensavex.Domain.ValueObjects;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Zensavex.Diagnostics;

/// <summary>
/// Plain-text log format scrubbed of credentials.
/// </summary>
public sealed class RedactingLogFormatter : ITextFormatter
{
    /// <summary>
    /// The template produces a timestamp with offset, the three-letter level, the literal message,
    /// a newline, then any exception.
    /// </summary>
    private readonly MessageTemplateTextFormatter _inner = new(
        outputTemplate:
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
        formatProvider: null);

    public void Format(LogEvent logEvent, TextWriter output)
    {
        using var buffer = new StringWriter();
        _inner.Format(logEvent, buffer);
        output.Write(GitUrlSecurity.RedactText(buffer.ToString()));
    }
}
