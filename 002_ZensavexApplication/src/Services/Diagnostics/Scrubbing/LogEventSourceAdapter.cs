/*
 * Turns one NDJSON log line into a LogEventRecord, and splits a message template into literal runs
 * and named holes. TryParse needs the compact keys t (timestamp) and mt (template), and reads the
 * properties (p), exceptions (x), stack frames (f), level (l) and source context (sc) when they
 * are present. It returns null for any line that does not meet those minimums, so callers can skip
 * that line. TemplateToken.Parse works from the Template string alone, and each hole's name is the
 * key used to look up Properties.
 */
using System.Text.Json;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// A parsed NDJSON log line: the event itself, its raw properties and its
/// exception text, carried together so that redaction treats all three alike
/// and a matched value survives in none of them.
/// </summary>
internal sealed class LogEventRecord
{
    public required DateTimeOffset Time { get; init; }

    public required string Level { get; init; }

    public string? SourceContext { get; init; }

    public required string Template { get; init; }

    public required IReadOnlyDictionary<string, (string Kind, string? Value)> Properties { get; init; }

    public required IReadOnlyList<(string Type, string Message)> Exceptions { get; init; }

    public required IReadOnlyList<string> Frames { get; init; }

    public string ShapeKey =>
        Template + "\u0001" + string.Join(">", Exceptions.Select(x => x.Type)) + "\u0001" + (Frames.Count > 0 ? Frames[0] : string.Empty);

    /// <summary>
    /// Null comes back for malformed JSON, a non-object root, a missing or unparseable t, or a
    /// missing or non-string mt. Every other field falls back to a default instead of failing.
    /// </summary>
    public static LogEventRecord? TryParse(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // AssumeUniversal reads a timestamp that has no offset as UTC, not local time.
            if (!root.TryGetProperty("t", out var t)
                || t.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(t.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var time))
            {
                return null;
            }

            if (!root.TryGetProperty("mt", out var mt) || mt.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var properties = new Dictionary<string, (string Kind, string? Value)>(StringComparer.Ordinal);
            if (root.TryGetProperty("p", out var p) && p.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in p.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // A property whose k is missing or is not a string gets the kind "o".
                    var kind = property.Value.TryGetProperty("k", out var k) && k.ValueKind == JsonValueKind.String
                        ? k.GetString()!
                        : "o";

                    string? value = null;
                    if (property.Value.TryGetProperty("v", out var v))
                    {
                        // A string value is kept as its text. A number keeps its raw JSON text,
                        // and booleans become lowercase words. JSON null and a missing v both
                        // become null. Objects and arrays are kept as raw JSON.
                        value = v.ValueKind switch
                        {
                            JsonValueKind.String => v.GetString(),
                            JsonValueKind.Number => v.GetRawText(),
                            JsonValueKind.True => "true",
                            JsonValueKind.False => "false",
                            JsonValueKind.Null => null,
                            _ => v.GetRawText(),
                        };
                    }

                    // If a property name appears twice, the later entry overwrites the earlier
                    // one.
                    properties[property.Name] = (kind, value);
                }
            }

            var exceptions = new List<(string, string)>();
            if (root.TryGetProperty("x", out var x) && x.ValueKind == JsonValueKind.Array)
            {
                foreach (var exception in x.EnumerateArray())
                {
                    if (exception.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // An exception entry missing either field still counts, with the type
                    // "Exception" or an empty message.
                    var type = exception.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String ? ty.GetString()! : "Exception";
                    var message = exception.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString()! : string.Empty;
                    exceptions.Add((type, message));
                }
            }

            var frames = new List<string>();
            if (root.TryGetProperty("f", out var f) && f.ValueKind == JsonValueKind.Array)
            {
                foreach (var frame in f.EnumerateArray())
                {
                    // Frames that are not strings are dropped, so Frames[0] is the first string
                    // frame.
                    if (frame.ValueKind == JsonValueKind.String)
                    {
                        frames.Add(frame.GetString()!);
                    }
                }
            }

            return new LogEventRecord
            {
                Time = time,
                Level = root.TryGetProperty("l", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString()! : "INF",
                SourceContext = root.TryGetProperty("sc", out var sc) && sc.ValueKind == JsonValueKind.String ? sc.GetString() : null,
                Template = mt.GetString()!,
                Properties = properties,
                Exceptions = exceptions,
                Frames = frames,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// One piece of a message template: either a run of literal text or a hole
/// together with the property name it binds. <c>{{</c> and <c>}}</c> are
/// escaped braces rather than the start or end of a hole.
/// </summary>
internal readonly record struct TemplateToken(string Text, string? Name)
{
    /// <summary>One token per hole and one per run of literal text.</summary>
    public static IEnumerable<TemplateToken> Parse(string template)
    {
        // This buffer collects literal text, including unescaped braces. It is emitted before each
        // hole and once at the end, so two literal tokens never come one after the other.
        var literal = new System.Text.StringBuilder();

        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];

            // {{ and }} are a literal brace.
            if (c == '{' && i + 1 < template.Length && template[i + 1] == '{')
            {
                literal.Append('{');
                i++;
                continue;
            }

            if (c == '}' && i + 1 < template.Length && template[i + 1] == '}')
            {
                literal.Append('}');
                i++;
                continue;
            }

            if (c == '{')
            {
                // A hole ends at the first '}' after it. If there is no '}' at all, or the braces
                // are empty as in "{}", close is not greater than i + 1, so the '{' is appended as
                // literal text.
                var close = template.IndexOf('}', i + 1);
                if (close > i + 1 && TryName(template[(i + 1)..close], out var name))
                {
                    if (literal.Length > 0)
                    {
                        yield return new TemplateToken(literal.ToString(), null);
                        literal.Clear();
                    }

                    // The hole token keeps its original text with braces, prefix and format. For
                    // example, "Open {@Path,5:x}" gives the literal "Open " and then "{@Path,5:x}"
                    // named "Path".
                    yield return new TemplateToken(template[i..(close + 1)], name);
                    // Setting i to close lets the loop's increment step past the '}'.
                    i = close;
                    continue;
                }
            }

            literal.Append(c);
        }

        if (literal.Length > 0)
        {
            yield return new TemplateToken(literal.ToString(), null);
        }
    }

    /// <summary>
    /// The property a hole binds: the name after any leading <c>@</c> or
    /// <c>$</c> and before any <c>,alignment</c> or <c>:format</c>. False when
    /// that is not a plain name, in which case the hole stays literal text.
    /// </summary>
    private static bool TryName(string content, out string? name)
    {
        // Every leading '@' and '$' is removed, and the name stops at the first ',' or ':'. For
        // example, "$Count:N0" gives "Count", while "a b" fails because of the space.
        var core = content.TrimStart('@', '$');
        var end = core.IndexOfAny([',', ':']);
        name = end < 0 ? core : core[..end];
        return name.Length > 0 && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
    }
}
