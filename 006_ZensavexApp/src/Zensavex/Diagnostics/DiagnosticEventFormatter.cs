using System.Buffers;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zensavex.Domain.ValueObjects;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Parsing;

namespace Zensavex.Diagnostics;

/// <summary>
/// Structured line format for the local support log. One JSON object per line, <em>never</em> multiline:
///
/// <code>
/// t  UTC timestamp (yyyy-MM-dd'T'HH:mm:ss.fff'Z')
/// l  level code — VRB DBG INF WRN ERR FTL
/// sc SourceContext — elided when absent
/// mt the raw message template, NOT rendered
/// p  bound properties, keyed by template hole, each as kind + value — elided when empty
/// x  exception chain ("type"+"msg", outermost first), depth-capped — elided when absent
/// f  stack frame lines, innermost exception first, with a marker between exceptions;
///    capped at 256 — elided without an exception.
/// </code>
///
/// Every string property value, <see cref="Uri"/> value and exception message is run through
/// <see cref="GitUrlSecurity.RedactText"/> before it is written. Numbers are written as numbers
/// and booleans as booleans.
///
/// Thread safety: <see cref="Format"/> may be called concurrently. Each call renders into its
/// own output buffer; no shared mutable state exists here.
/// </summary>
public sealed class DiagnosticEventFormatter : ITextFormatter
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // Keep slashes and non-ASCII as-is: smaller lines, trivially greppable.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Hard ceilings: a degenerate exception (many wrapped rethrows, or one enormous frame
    // list) must not turn a single log line into a megabyte.
    private const int MaxChain = 16;
    private const int MaxFrames = 256;

    /// <summary>Inner-exception boundary marker written between exceptions' frames.</summary>
    private const string EndOfInnerTrace = "--- End of inner exception stack trace ---";

    public void Format(LogEvent logEvent, TextWriter output)
    {
        string? line;
        try
        {
            line = Render(logEvent);
        }
        catch
        {
            // A failure of the full renderer still leaves a trace of the event: a minimal
            // document built without the caller-supplied properties or exception.
            line = RenderFallback(logEvent);
        }

        // A null line means even the fallback failed; nothing is written, not even the newline.
        if (line is null)
        {
            return;
        }

        // Whatever cannot be written (disk full, closed stream) is dropped rather than
        // escaping into the sink.
        try
        {
            output.Write(line);
            // Each event is exactly one physical line, because the JSON writer escapes any newline
            // inside string values.
            output.Write('\n');
        }
        catch
        {
            // Nowhere left to report to.
        }
    }

    /// <summary>Renders one event in full: header, properties and exception.</summary>
    private static string? Render(LogEvent logEvent)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var w = new Utf8JsonWriter(buffer, WriterOptions))
        {
            w.WriteStartObject();
            WriteHeader(w, logEvent);
            WriteProperties(w, logEvent);
            var ex = logEvent.Exception;
            if (ex is not null)
            {
                WriteException(w, ex);
            }
            w.WriteEndObject();
        }

        // The writer is disposed, and so flushed, before WrittenSpan is read; reading inside the
        // using block could miss buffered bytes.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Last-resort renderer: the event's header plus an <c>err</c> marker, so that when
    /// <see cref="Render"/> throws the log still records that the event existed.
    /// </summary>
    private static string? RenderFallback(LogEvent logEvent)
    {
        try
        {
            // The capacity is only an initial buffer size; the header document is small, and the
            // writer grows the buffer as needed.
            var buffer = new ArrayBufferWriter<byte>(MaxFrames);
            using (var w = new Utf8JsonWriter(buffer, WriterOptions))
            {
                w.WriteStartObject();
                WriteHeader(w, logEvent);
                w.WriteString("err", "formatter");
                w.WriteEndObject();
            }

            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }
        catch
        {
            // Not even the minimal document could be built — drop the line.
            return null;
        }
    }

    private static void WriteHeader(Utf8JsonWriter w, LogEvent logEvent)
    {
        w.WriteString("t", logEvent.Timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        w.WriteString("l", LevelCode(logEvent.Level));

        // Only a string SourceContext is written; a non-string value drops the "sc" key rather
        // than failing.
        if (logEvent.Properties.TryGetValue("SourceContext", out var context) &&
            context is ScalarValue { Value: string contextName })
        {
            w.WriteString("sc", contextName);
        }

        // The template itself, never rendered, so events group by template.
        w.WriteString("mt", logEvent.MessageTemplate.Text);
    }

    private static void WriteProperties(Utf8JsonWriter w, LogEvent logEvent)
    {
        // Allocated only when the first bound property turns up, so an event with no matching
        // holes never opens an empty "p" object.
        List<string>? seen = null;

        foreach (var token in logEvent.MessageTemplate.Tokens)
        {
            if (token is not PropertyToken property)
            {
                continue;
            }

            var name = property.PropertyName;
            // A template hole with no bound property, for example a bad call site, is skipped
            // rather than written as null.
            if (!logEvent.Properties.TryGetValue(name, out var value))
            {
                continue;
            }

            if (seen is null)
            {
                seen = [];
                w.WritePropertyName("p");
                w.WriteStartObject();
            }
            else if (seen.Contains(name))
            {
                continue;
            }

            seen.Add(name);
            w.WritePropertyName(name);
            WriteValue(w, value);
        }

        if (seen is not null)
        {
            w.WriteEndObject();
        }
    }

    /// <summary>
    /// Writes one template hole as a kinded scalar: <c>z</c> null, <c>s</c> string (redacted),
    /// <c>n</c> number, <c>b</c> boolean, <c>d</c> UTC instant, <c>ts</c> elapsed span,
    /// <c>e</c> enum, <c>g</c> guid, <c>o</c> anything else — recorded only by its type name or tag.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter w, LogEventPropertyValue value)
    {
        w.WriteStartObject();

        switch (value)
        {
            // This must stay the first case: a null value matches no typed pattern, and the final
            // catch-all case would dereference it.
            case ScalarValue { Value: var number } when number is null:
                w.WriteString("k", "z");
                w.WriteNull("v");
                break;
            case ScalarValue { Value: string text }:
                w.WriteString("k", "s");
                w.WriteString("v", Redact(text));
                break;
            case ScalarValue { Value: bool flag }:
                w.WriteString("k", "b");
                w.WriteBoolean("v", flag);
                break;
            case ScalarValue { Value: Guid guid }:
                w.WriteString("k", "g");
                w.WriteString("v", guid.ToString("D"));
                break;
            case ScalarValue { Value: Enum symbol }:
                w.WriteString("k", "e");
                w.WriteString("v", symbol.ToString());
                break;
            case ScalarValue { Value: DateTimeOffset instant }:
                w.WriteString("k", "d");
                w.WriteString("v", Utc(instant.UtcDateTime));
                break;
            case ScalarValue { Value: DateTime instant }:
                w.WriteString("k", "d");

                // A non-UTC DateTime is converted to UTC before writing.
                w.WriteString("v", Utc(instant.Kind == DateTimeKind.Utc ? instant : instant.ToUniversalTime()));
                break;
            case ScalarValue { Value: TimeSpan span }:
                w.WriteString("k", "ts");
                w.WriteString("v", span.ToString("c", CultureInfo.InvariantCulture));
                break;
            case ScalarValue { Value: char glyph }:
                w.WriteString("k", "s");
                // A char is not passed through redaction, since a single character cannot carry a
                // credential.
                w.WriteString("v", glyph.ToString());
                break;
            case ScalarValue { Value: Uri uri }:
                // A Uri can carry userinfo — scrub it.
                w.WriteString("k", "s");
                w.WriteString("v", Redact(uri.ToString()));
                break;
            // Whatever reaches this case is non-null, because the first case already took null
            // values, so the GetType call below is safe.
            case ScalarValue { Value: var unknown }:
                if (TryWriteNumber(w, unknown))
                {
                    break;
                }

                w.WriteString("k", "o");
                w.WriteString("v", unknown!.GetType().Name);
                break;
            case StructureValue structure:
                // Not enumerated into the line; only the type tag is recorded.
                w.WriteString("k", "o");
                // Only the tag is recorded, so nested strings are never written and never need
                // redaction.
                w.WriteString("v", structure.TypeTag ?? "structure");
                break;
            case SequenceValue:
                w.WriteString("k", "o");
                w.WriteString("v", "sequence");
                break;
            case DictionaryValue:
                w.WriteString("k", "o");
                w.WriteString("v", "dictionary");
                break;
            default:
                w.WriteString("k", "o");

                // Unknown value shape: record its type.
                w.WriteString("v", value.GetType().Name);
                break;
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// Writes the common numeric CLR types as JSON numbers (<c>k: n</c>) so byte sizes and sample
    /// counts are aggregatable — returns <c>false</c> for anything that is not one of them.
    /// </summary>
    private static bool TryWriteNumber(Utf8JsonWriter w, object? number)
    {
        switch (number)
        {
            case int:
            case long:
            case short:
            case sbyte:
                w.WriteString("k", "n");
                // Every signed width fits in Int64, and every unsigned width below fits in UInt64,
                // so widening loses no value.
                w.WriteNumber("v", Convert.ToInt64(number, CultureInfo.InvariantCulture));
                return true;
            case uint:
            case ulong:
            case ushort:
            case byte:
                w.WriteString("k", "n");
                w.WriteNumber("v", Convert.ToUInt64(number, CultureInfo.InvariantCulture));
                return true;
            case decimal:
                w.WriteString("k", "n");
                w.WriteNumber("v", (decimal)number);
                return true;
            case double or float:
                // A float is widened to double, so a value like 0.1f is written as
                // 0.10000000149011612.
                var real = Convert.ToDouble(number, CultureInfo.InvariantCulture);
                w.WriteString("k", "n");

                // JSON has no representation for NaN or the infinities — write them as text.
                if (double.IsFinite(real))
                {
                    w.WriteNumber("v", real);
                }
                else
                {
                    // NaN and the infinities are still tagged "n", so readers must accept a string
                    // "v" under a numeric kind.
                    w.WriteString("v", real.ToString(CultureInfo.InvariantCulture));
                }

                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Writes the exception chain as <c>x</c> (type and message per exception) and its stack
    /// frames as <c>f</c>.
    /// </summary>
    private static void WriteException(Utf8JsonWriter w, Exception root)
    {
        w.WritePropertyName("x");
        w.WriteStartArray();
        foreach (var e in Chain(root))
        {
            w.WriteStartObject();
            // FullName can be null for some generic or dynamic types; the short Name is the
            // fallback.
            w.WriteString("type", e.GetType().FullName ?? e.GetType().Name);

            // Messages can carry URLs with credentials, so they are scrubbed like every other string.
            w.WriteString("msg", Redact(MessageOf(e)));
            w.WriteEndObject();
        }

        w.WriteEndArray();

        // "f" is written even when no frames exist, so an exception with no stack trace yields an
        // empty array.
        w.WritePropertyName("f");
        w.WriteStartArray();
        var frames = 0;
        var chains = 0;
        WriteFrames(w, root, ref frames, ref chains);
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes the stack frames of the inner-exception chain, innermost exception first, one
    /// trimmed non-empty line per element, with <see cref="EndOfInnerTrace"/> between exceptions.
    /// Further members of any aggregate exception in the chain follow, each preceded by the
    /// marker. Capped at <see cref="MaxFrames"/> lines and <see cref="MaxChain"/> extra members.
    /// </summary>
    private static void WriteFrames(Utf8JsonWriter w, Exception root, ref int frames, ref int chains)
    {
        // The inner-exception chain, depth-capped, outermost first.
        var graph = new List<Exception>();
        for (var e = root; e is not null && graph.Count < MaxChain; e = e.InnerException)
        {
            graph.Add(e);
        }

        // Walks from the innermost exception outward, so the deepest frames come first and the
        // outermost exception's frames are cut first when the cap is reached.
        for (var depth = graph.Count - 1; depth >= 0 && frames < MaxFrames; depth--)
        {
            var trace = graph[depth].StackTrace;
            if (!string.IsNullOrEmpty(trace))
            {
                var lines = trace.Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    var clean = lines[i].Trim();
                    if (clean.Length == 0)
                    {
                        continue;
                    }

                    // The counter is bumped before the check, so once the cap is reached it reads
                    // one past MaxFrames; the outer loop then stops because it tests frames <
                    // MaxFrames.
                    if (++frames > MaxFrames)
                    {
                        break;
                    }

                    w.WriteStringValue(clean);
                }
            }

            // A marker separates this exception's frames from the next outer one's.
            if (depth > 0 && frames < MaxFrames)
            {
                w.WriteStringValue(EndOfInnerTrace);
                frames++;
            }
        }

        // Members after the first of each aggregate in the chain; the first is already its
        // InnerException and was written above.
        foreach (var aggregate in graph.OfType<AggregateException>())
        {
            // Starts at index 1 because member 0 is the aggregate's InnerException, whose frames
            // the loop above already wrote.
            for (var i = 1; i < aggregate.InnerExceptions.Count && frames < MaxFrames; i++)
            {
                // The count is shared across recursion through the ref, so nested aggregates
                // together add at most MaxChain - 1 extra members, not MaxChain per aggregate.
                if (++chains >= MaxChain)
                {
                    break;
                }

                w.WriteStringValue(EndOfInnerTrace);
                frames++;
                // Recursion restarts the inner-chain walk for this member, and it shares the same
                // frame and member counters.
                WriteFrames(w, aggregate.InnerExceptions[i], ref frames, ref chains);
            }
        }
    }

    /// <summary>
    /// The exception chain the line records — the root and its inner chain, depth first,
    /// with all members of aggregate exceptions, capped at <see cref="MaxChain"/> entries.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception root)
    {
        var pending = new Stack<Exception>();
        pending.Push(root);
        var count = 0;
        // The cap counts yielded entries, so a wide aggregate or a deep chain still yields at most
        // 16 entries in "x".
        while (pending.Count > 0 && count < MaxChain)
        {
            var exception = pending.Pop();
            count++;
            yield return exception;

            // An aggregate's InnerException is its first member, so only the members are pushed
            // here; pushing both would record that member twice.
            if (exception is AggregateException aggregate)
            {
                // Pushed in reverse so members come out in their own order.
                for (var i = aggregate.InnerExceptions.Count - 1; i >= 0; i--)
                {
                    pending.Push(aggregate.InnerExceptions[i]);
                }
            }
            else if (exception.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }
    }

    /// <summary>
    /// An exception's own message, read defensively: a throwing override must not escape the
    /// formatter or cost the event its whole line.
    /// </summary>
    private static string MessageOf(Exception e)
    {
        try
        {
            return e.Message;
        }
        catch
        {
            return "[message unavailable]";
        }
    }

    /// <summary>
    /// The shared masker, guarded: a formatter that throws would bounce the whole event into
    /// the fallback path.
    /// </summary>
    private static string Redact(string value)
    {
        try
        {
            return GitUrlSecurity.RedactText(value);
        }
        catch
        {
            return "[redaction failed]";
        }
    }

    private static string Utc(DateTime utc) =>
        utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// A level value outside the known set becomes "UNK" instead of throwing and losing the event.
    /// </summary>
    private static string LevelCode(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        LogEventLevel.Fatal => "FTL",
        _ => "UNK",
    };
}
