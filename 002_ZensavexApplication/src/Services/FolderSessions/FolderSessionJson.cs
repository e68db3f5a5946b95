using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>The closed folder-session JSON contract: camelCase, enums by name, no i18n strings.</summary>
///
/// <remarks>
/// The manifest is written formatted, so it is atomic-written and hand-readable; the journal's
/// turn records are compact so each one fits on a single line. Instants round-trip UTC to seven
/// fractional digits, so serialize-read-serialize reproduces the exact bytes a commit wrote.
/// </remarks>
internal static class FolderSessionJson
{
    /// <summary>Formats the shared contract, with or without indentation for the immutable options.</summary>
    private static JsonSerializerOptions Create(bool indented)
    {
        // RespectNullableAnnotations makes a null read into a non-nullable member fail, and
        // WhenWritingNull drops null members, so an absent optional field and a null one serialize
        // the same.
        JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = indented,
            RespectNullableAnnotations = true,
            Converters =
            {
                new JsonStringEnumConverter(namingPolicy: null, allowIntegerValues: false),
                new UtcDateTimeConverter()
            }
        };
        // Freezing the options lets both shared instances be reused across threads; the missing
        // resolver is filled in first so the frozen options can still serialize.
        options.MakeReadOnly(populateMissingResolver: true);

        return options;
    }

    /// <summary>The manifest's options, indented for atomic-write legibility.</summary>
    public static readonly JsonSerializerOptions Manifest = Create(indented: true);

    /// <summary>The journal's options, compact for one-line-at-a-time turn records.</summary>
    public static readonly JsonSerializerOptions Lines = Create(indented: false);

    /// <summary>Round-trips instants as UTC to seven fractional digits.</summary>
    internal sealed class UtcDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>Reads an instant back as UTC; an unmarked (Unspecified) instant is taken as UTC.</summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetDateTime honours an offset in the text, so a value written elsewhere with
            // "+02:00" comes back Local and is converted below rather than relabelled.
            DateTime value = reader.GetDateTime();

            // Only a Local value is shifted; Utc and Unspecified keep their clock reading and just
            // gain the Utc kind.
            return value.Kind is not DateTimeKind.Local ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }

        /// <summary>Writes an instant in the UTC seven-digit shape.</summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // The fixed seven-digit pattern matches DateTime's 100 ns tick, so 12:00:00.5 writes
            // as "12:00:00.5000000Z" and reads back to the same ticks.
            writer.WriteStringValue(ToUtc(value).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
        }

        /// <summary>Returns the instant as UTC, taking an unmarked (Unspecified) instant as UTC.</summary>
        public static DateTime ToUtc(DateTime value) =>
            value.Kind is not DateTimeKind.Local ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
    }
}
