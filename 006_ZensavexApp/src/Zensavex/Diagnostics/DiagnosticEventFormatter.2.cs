/*
 * Serializes each Serilog event as one JSON object per line. The header holds the timestamp, level
 * code, source context and message template; then come the template's properties as typed {k, v}
 * pairs. For an exception, an "x" array of types and messages and an "f" array of stack frames
 * follow. Strings, URIs and exception messages pass through GitUrlSecurity.RedactText, while
 * structures, sequences and dictionaries are reduced to a label, never their contents. If
 * rendering throws, Format falls back to a header-only line with "err":"formatter", and it drops
 * the event if that also fails.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zensavex.Domain.ValueObjects;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Parsing;

namespace Zensavex.Diagnostics;

/// <summary>
/// Writes every diagnostic event as one self-contained, redacted NDJSON
/// object. Never throws: a malformed event degrades to a minimal valid line.
/// </summary>
public sealed class DiagnosticEventFormatter : ITextFormatter
{
    /// <summary>
    /// Caps the entries Chain yields for "x" and the InnerException depth walked per WriteFrames
    /// call. It also caps the aggregate siblings expanded across the whole event.
    /// </summary>
    private const int MaxChain = 16;
    /// <summary>
    /// Caps the total entries in "f", counting separators as well as frames. It is also reused as
    /// the fallback buffer's initial byte capacity.
    /// </summary>
    private const int MaxFrames = 256;
    /// <summary>
    /// Written as its own entry in "f" between the frames of successive exceptions.
    /// </summary>
    private const string EndOfInnerTrace = "--- End of inner exception stack trace ---";

    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped. Quotes and
    /// control characters are still escaped, so each line stays valid JSON.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public void Format(LogEvent logEvent, TextWriter output)
    {
        string line;
        try
        {
            // The whole line is built in memory first, so an exception partway through never
            // leaves a partial object in the output.
            line = Render(logEvent);
        }
        catch
        {
            line = RenderFallback(logEvent);
        }

        // Null only when the fallback itself failed; the event is then dropped silently.
        if (line is null)
        {
            return;
        }

        try
        {
            // The newline is written explicitly rather than with WriteLine, so lines always end in
            // '\n' whatever the platform's NewLine is.
            output.Write(line);
            output.Write('\n');
        }
        catch
        {
            // Best effort inside a logging pipeline.
        }
    }

    private static string Render(LogEvent logEvent)
    {
        // The initial capacity is 512 bytes; the buffer grows as the writer needs.
        var buffer = new ArrayBufferWriter<byte>(512);
        // Disposing the writer flushes its pending bytes into the buffer, which must happen before
        // WrittenSpan is read.
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();

            WriteHeader(writer, logEvent);
            WriteProperties(writer, logEvent);

            if (logEvent.Exception is { } exception)
            {
                WriteException(writer, exception);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static string? RenderFallback(LogEvent logEvent)
    {
        try
        {
            // Only fixed header fields are written, so 256 bytes usually suffices; the buffer
            // still grows if a long template needs more.
            var buffer = new ArrayBufferWriter<byte>(MaxFrames);
            using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
            {
                writer.WriteStartObject();
                WriteHeader(writer, logEvent);
                writer.WriteString("err", "formatter");
                writer.WriteEndObject();
            }

            // Bounded by fixed fields.
            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }
        catch
        {
            return null;
        }
    }

    private static void WriteHeader(Utf8JsonWriter w, LogEvent logEvent)
    {
        // The timestamp is converted to UTC. For example, 10:00:00.5 at +02:00 becomes
        // "…T08:00:00.500Z".
        w.WriteString("t", Utc(logEvent.Timestamp.UtcDateTime));
        w.WriteString("l", LevelCode(logEvent.Level));
        // Written only when the source context is a plain string scalar; otherwise "sc" is
        // omitted.
        if (logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out var source)
            && source is ScalarValue { Value: string sourceName })
        {
            w.WriteString("sc", sourceName);
        }

        // This is the raw template text, not the rendered message. Values appear only under "p".
        w.WriteString("mt", logEvent.MessageTemplate.Text);
    }

    private static void WriteProperties(Utf8JsonWriter w, LogEvent logEvent)
    {
        // Created lazily, so "p" is omitted when no template property has a value. It also records
        // the keys written, so a name repeated in the template, such as "{Id} then {Id}", appears
        // once.
        List<string>? written = null;
        foreach (MessageTemplateToken token in logEvent.MessageTemplate.Tokens)
        {
            if (token is not PropertyToken property)
            {
                continue;
            }

            string key = property.PropertyName;
            // A template name with no matching event property is skipped. Properties absent from
            // the template, apart from the source context in the header, are never written.
            if (!logEvent.Properties.TryGetValue(key, out LogEventPropertyValue? value))
            {
                continue;
            }

            if (written is null)
            {
                written = new List<string>();
                w.WritePropertyName("p");
                w.WriteStartObject();
            }
            else if (written.Contains(key))
            {
                continue;
            }

            written.Add(key);
            w.WritePropertyName(key);
            WriteValue(w, value);
        }

        if (written is not null)
        {
            w.WriteEndObject();
        }
    }

    private static void WriteValue(Utf8JsonWriter w, LogEventPropertyValue value)
    {
        // Every value becomes {k, v}. The k codes are: z null, s string or char or URI, b bool, g
        // guid, e enum, d date, ts time span, n number, o other.
        w.WriteStartObject();
        switch (value)
        {
            case ScalarValue { Value: null }:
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
            case ScalarValue { Value: Guid id }:
                w.WriteString("k", "g");
                w.WriteString("v", id.ToString("D"));
                break;
            // The enum's name is written, or its numeric text for a value that has no name.
            case ScalarValue { Value: Enum enumerated }:
                w.WriteString("k", "e");
                w.WriteString("v", enumerated.ToString());
                break;
            case ScalarValue { Value: DateTimeOffset offset }:
                w.WriteString("k", "d");
                w.WriteString("v", Utc(offset.UtcDateTime));
                break;
            // A Utc value is used as is; Local or Unspecified values go through ToUniversalTime,
            // which treats Unspecified as local time.
            case ScalarValue { Value: DateTime dateTime }:
                w.WriteString(
                    "k",
                    "d");
                w.WriteString(
                    "v",
                    Utc(dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime()));
                break;
            case ScalarValue { Value: TimeSpan span }:
                w.WriteString("k", "ts");
                // The invariant "c" format turns 1 day 2 hours into "1.02:00:00".
                w.WriteString("v", span.ToString("c", CultureInfo.InvariantCulture));
                break;
            case ScalarValue { Value: char ch }:
                w.WriteString("k", "s");
                w.WriteString("v", ch.ToString());
                break;
            case ScalarValue { Value: Uri uri }:
                w.WriteString("k", "s");
                w.WriteString("v", Redact(uri.ToString()));
                break;
            // The guard writes k and v itself when it returns true. When it returns false nothing
            // has been written, and matching moves to the next case.
            case ScalarValue { Value: var number } when TryWriteNumber(w, number):
                break;
            // Other scalar types record only their type name, never their value.
            case ScalarValue { Value: { } other }:
                w.WriteString("k", "o");
                w.WriteString("v", other.GetType().Name);
                break;
            // The contents of composite values are dropped; only a tag or label is kept.
            case StructureValue structure:
                w.WriteString("k", "o");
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
                w.WriteString("v", value.GetType().Name);
                break;
        }

        w.WriteEndObject();
    }

    private static bool TryWriteNumber(Utf8JsonWriter w, object number)
    {
        // JSON has no NaN or Infinity: those are written as text.
        switch (number)
        {
            // Signed integers widen to long and unsigned ones to ulong, so no integer value is
            // lost.
            case int or long or short or sbyte:
                w.WriteString("k", "n");
                w.WriteNumber("v", Convert.ToInt64(number, CultureInfo.InvariantCulture));
                return true;
            case uint or ulong or ushort or byte:
                w.WriteString("k", "n");
                w.WriteNumber("v", Convert.ToUInt64(number, CultureInfo.InvariantCulture));
                return true;
            case decimal dec:
                w.WriteString("k", "n");
                w.WriteNumber("v", dec);
                return true;
            // A float is widened to double first. NaN is written as "NaN" and infinities as their
            // invariant text, with k still "n".
            case double or float:
                double converted = Convert.ToDouble(number, CultureInfo.InvariantCulture);
                w.WriteString("k", "n");
                if (double.IsFinite(converted))
                {
                    w.WriteNumber("v", converted);
                }
                else
                {
                    w.WriteString("v", converted.ToString(CultureInfo.InvariantCulture));
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// "x" lists exceptions in Chain's order. "f" holds frames and separators, under caps counted
    /// across the whole event.
    /// </summary>
    private static void WriteException(Utf8JsonWriter w, Exception root)
    {
        w.WritePropertyName("x");
        w.WriteStartArray();
        foreach (Exception exception in Chain(root))
        {
            w.WriteStartObject();
            w.WriteString("type", exception.GetType().FullName ?? exception.GetType().Name);
            w.WriteString(
                "msg",
                Redact(MessageOf(exception)));
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WritePropertyName("f");
        w.WriteStartArray();
        // Both counters are passed by reference into the recursive calls, so the caps apply to the
        // event as a whole.
        int frames = 0;
        int chains = 0;
        WriteFrames(w, root, ref frames, ref chains);
        w.WriteEndArray();
    }

    private static void WriteFrames(Utf8JsonWriter w, Exception root, ref int frames, ref int chains)
    {
        // Follows only InnerException, at most MaxChain levels deep.
        List<Exception> chain = new();
        for (Exception? next = root; next is not null && chain.Count < MaxChain; next = next.InnerException)
        {
            chain.Add(next);
        }

        // Walks innermost first. If A wraps B, the output is B's frames, a separator, then A's
        // frames.
        for (int depth = chain.Count - 1; depth >= 0 && frames < MaxFrames; depth--)
        {
            string? trace = chain[depth].StackTrace;
            if (!string.IsNullOrEmpty(trace))
            {
                string[] lines = trace.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string frame = lines[i].Trim();
                    if (frame.Length > 0)
                    {
                        // Frames are counted before writing. The 257th frame is not written, and
                        // the outer loop then stops because the count has reached the cap.
                        if (++frames > MaxFrames)
                        {
                            break;
                        }

                        w.WriteStringValue(frame);
                    }
                }
            }

            // A separator is added only between levels, and only while there is room under the
            // cap.
            if (depth > 0 && frames < MaxFrames)
            {
                w.WriteStringValue(EndOfInnerTrace);
                frames++;
            }
        }

        // An aggregate's first inner exception is already covered through InnerException. Siblings
        // from index 1 on are expanded recursively, each preceded by a separator.
        foreach (AggregateException aggregate in chain.OfType<AggregateException>())
        {
            for (int i = 1; i < aggregate.InnerExceptions.Count && frames < MaxFrames; i++)
            {
                // Because the check uses >=, at most 15 sibling expansions occur per event when
                // MaxChain is 16.
                if (++chains >= MaxChain)
                {
                    break;
                }

                w.WriteStringValue(EndOfInnerTrace);
                frames++;
                WriteFrames(w, aggregate.InnerExceptions[i], ref frames, ref chains);
            }
        }
    }

    /// <summary>
    /// Traverses depth-first in pre-order. An aggregate pushes its inner exceptions in reverse, so
    /// the first one is yielded next; other exceptions follow InnerException. Stops after MaxChain
    /// items.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception root)
    {
        var pending = new Stack<Exception>();
        pending.Push(root);
        int count = 0;
        while (pending.Count > 0 && count < MaxChain)
        {
            Exception next = pending.Pop();
            count++;
            yield return next;
            if (next is AggregateException aggregate)
            {
                for (int i = aggregate.InnerExceptions.Count - 1; i >= 0; i--)
                {
                    pending.Push(aggregate.InnerExceptions[i]);
                }
            }
            else if (next.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }
    }

    /// <summary>
    /// A Message getter can be overridden to throw, so a throw yields a placeholder instead of
    /// failing the whole line.
    /// </summary>
    private static string? MessageOf(Exception e)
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
    /// If redaction throws, the text is replaced by a placeholder, so the unredacted value is never
    /// written.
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

    /// <summary>
    /// Produces millisecond precision with a literal 'Z' and does not convert; callers must pass a
    /// UTC value.
    /// </summary>
    private static string Utc(DateTime utc) =>
        utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps levels to three-letter codes; any undefined level becomes "UNK".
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
