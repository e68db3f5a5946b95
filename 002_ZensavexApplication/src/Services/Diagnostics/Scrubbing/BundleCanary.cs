using System.Text.Json;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Finds a known-to-be-sensitive path in a bundle file's raw text, as the last step before a
/// bundle is released. It cannot be part of <see cref="BundleScrubber"/>: that works a line at a
/// time and a JSONL entry is already scrubbed once per line by the scrubber the user confirmed.
///
/// The canary is the same <see cref="ScrubContext"/> that scrubbed the bundle, so it names exactly
/// the set of paths the scrubber claimed to have replaced, including differently spelled forms of
/// the same directory. It only ever reports that such a literal is present; it is not a general
/// personal-information scanner and deliberately does no regex scan of its own, so it cannot be
/// widened into one by accident.
///
/// The reason this walks JSON rather than searching the text: a crash report's terminal thread
/// begins with the section that names every loaded image, and on a .NET build every loaded
/// assembly is a NuGet path under the home directory. A plain substring search on the raw
/// text therefore rejects the bundle the crash path exists to produce, on the most reliable
/// trigger available. A JSON string cannot contain a raw line break or an unescaped quote, so a
/// scan over decoded string values sees a value rather than a multi-line blob, and context is
/// structural.
/// </summary>
public sealed class BundleCanary
{
    private readonly ScrubContext context;

    public BundleCanary(ScrubContext context) => this.context = context;

    /// <summary>The kind of surviving sensitive path found in <paramref name="text"/>, if any.</summary>
    public string? FindInText(string text)
    {
        // Protected spans are passed along so text that the report scrubber treats as protected
        // does not count as a surviving literal.
        if (this.context.Matcher.FindCanary(text, ReportScrubber.ProtectedSpans(text)) is { } kind)
        {
            return Label(kind);
        }

        return null;
    }

    /// <summary>
    /// Check a bundle entry by its raw text. JSON and JSONL entries are inspected one JSON value at
    /// a time, because those <i>are</i> where line structure is real: the values are string-escaped
    /// and JSONL is one value per line. A value that does not parse as JSON falls back to the text
    /// scan, so a corrupt file's sensitive content is still caught rather than skipped.
    /// </summary>
    public string? CheckEntry(string entryName, string content)
    {
        // The extension test ignores case, and ".jsonl" is checked on its own because ".json" is
        // not a suffix of it.
        bool jsonl = entryName.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase);
        bool single = entryName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        if (!jsonl && !single)
        {
            return this.FindInText(content);
        }

        // Splitting on '\n' leaves any '\r' on the line; JSON parsing accepts it as trailing
        // whitespace.
        IEnumerable<string> values = jsonl
            ? content.Split('\n').Where(l => l.Trim().Length > 0)
            : [content];
        foreach (string value in values)
        {
            string? hit;
            try
            {
                using JsonDocument document = JsonDocument.Parse(value);
                hit = Walk(document.RootElement);
            }
            catch (JsonException)
            {
                hit = this.FindInText(value);
            }

            if (hit is not null)
            {
                // Scanning stops at the first hit, so only one kind is reported even if several
                // literals survive.
                return hit;
            }
        }

        return null;
    }

    /// <summary>A file name plus the kind of sensitive content found, for a neutral failure message.</summary>
    public static string HitLabel(string item, string kind) => $"{item}:{kind}";

    /// <summary>
    /// Recursive on purpose, not an iterator: on a C# iterator an exception thrown while the
    /// enumerator is being disposed is suppressed, so a malformed nesting that hit the depth limit
    /// part-way through could return as though nothing were wrong instead of failing the bundle.
    /// </summary>
    private string? Walk(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return this.FindInText(element.GetString() ?? string.Empty);

            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // Property names are scanned as well as values, since a path can appear as a
                    // dictionary key.
                    if (this.FindInText(property.Name) is { } nameHit)
                    {
                        return nameHit;
                    }

                    if (Walk(property.Value) is { } valueHit)
                    {
                        return valueHit;
                    }
                }

                return null;

            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (Walk(item) is { } hit)
                    {
                        return hit;
                    }
                }

                return null;

            default:
                // Numbers, booleans and null cannot carry a path literal and are passed over.
                return null;
        }
    }

    private static string Label(LiteralKind kind) => kind switch
    {
        LiteralKind.Home => "home-path",
        LiteralKind.Data => "data-path",
        LiteralKind.Temp => "temp-path",
        LiteralKind.Repo => "repo-path",
        LiteralKind.Worktree => "worktree-path",
        LiteralKind.Path => "path",
        LiteralKind.RepoName => "repo-name",
        _ => PlaceholderMap.WordOf(kind) switch
        {
            "wt" => "worktree",
            "cmd" => "command",
            "tmp" => "temp",
            "name" => "repo-name",
            var other => other,
        },
    };
}
