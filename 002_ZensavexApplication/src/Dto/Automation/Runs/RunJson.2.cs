using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs
{
    /// <summary>
    /// The run-state wire format: run.json and runs.jsonl lines. camelCase names,
    /// null fields omitted, UTF-8 unescaped.
    /// </summary>
    public static class RunJson
    {
        /// <summary>
        /// Raised from the default of 64. Deeper nesting throws JsonException on both read and
        /// write.
        /// </summary>
        public const int MaxDepth = 1024;

        public const int MaxValueDepth = 256;

        private static JsonSerializerOptions Create(bool indented)
        {
            // Relaxed escaping writes non-ASCII and HTML-sensitive characters literally, so the
            // output is not safe to embed in HTML as is.
            var o = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DictionaryKeyPolicy = null,                   // event-field maps keep their case
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = indented,
                NewLine = "\n",
                RespectNullableAnnotations = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                MaxDepth = MaxDepth,
                Converters = { new RunEnumConverterFactory(), new RunValueJsonConverter() },
            };
            // Freezing lets both static instances be shared across threads. Passing true first
            // fills in the default reflection resolver, since none is set.
            o.MakeReadOnly(true);
            return o;
        }

        /// <summary>run.json: indented with \n.</summary>
        public static JsonSerializerOptions File { get; } = Create(true);

        /// <summary>runs.jsonl lines: one JSON value per line, written compact.</summary>
        public static JsonSerializerOptions Lines { get; } = Create(false);
    }

    /// <summary>A stored value the format cannot accept.</summary>
    internal sealed class RunJsonUnknownValueException : JsonException
    {
        public RunJsonUnknownValueException(string message) : base(message) { }
    }
}
