namespace Zensavex.Application.Dto.Automation.Runs;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Serialization settings for run files.
/// </summary>
public static class RunJson
{
    /// <summary>
    /// The maximum JSON nesting depth accepted for complete run documents.
    /// </summary>
    public const int MaxDepth = 1024;

    /// <summary>
    /// The maximum depth of one arbitrary external payload inside a JSON-compatible run value.
    /// </summary>
    public const int MaxValueDepth = 256;

    /// <summary>
    /// Both File and Lines come from here, so every setting except indentation is shared and the
    /// two formats read each other's documents.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented)
    {
        // DictionaryKeyPolicy is null so dictionary keys are written as stored rather than
        // camel-cased. NewLine is fixed to "\n" so indented output does not depend on the host
        // platform. Relaxed escaping writes non-ASCII and HTML-sensitive characters unescaped.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = indented,
            NewLine = "\n",
            RespectNullableAnnotations = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            MaxDepth = MaxDepth,
            Converters = { new RunEnumConverterFactory(), new RunValueJsonConverter() },
        };
        // Freezing the options lets them be shared as static instances; any attempt to change them
        // afterwards throws.
        options.MakeReadOnly(true);

        return options;
    }

    /// <summary>
    /// Canonical pretty-printed settings for durable run form files.
    /// </summary>
    public static JsonSerializerOptions File { get; } = Create(indented: true);

    /// <summary>
    /// Canonical JSON-Lines settings for append-only structured lifecycle/resource events.
    /// </summary>
    public static JsonSerializerOptions Lines { get; } = Create(indented: false);

    /// <summary>Property names the run files share.</summary>
    public static class Field
    {
        public const string Schema = "schema";
        public const string Habits = "habits";
    }
}

sealed class RunJsonUnknownValueException(string message) : JsonException(message);
