using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
///     The converter for the server's enums: <c>status</c>, <c>op</c>, <c>type</c>, <c>kind</c>. It refuses a name this build
///     has never heard of instead of defaulting it. camelCase both ways, case-insensitive on the way in, no integer values.
/// </summary>
internal sealed class RunEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Any enum the built-in string converter accepts is taken here too, so the wrapping never
        // narrows which enums get converted.
        return _names.CanConvert(typeToConvert);
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // The inner converter is built first and handed to the wrapper, so naming, case rules and
        // the integer ban all come from it.
        return (JsonConverter)Activator.CreateInstance(typeof(RunEnumConverter<>).MakeGenericType(typeToConvert), _names.CreateConverter(typeToConvert, options))!;
    }

    /// <summary>
    /// False forbids integer values: a number token fails to read rather than mapping to an
    /// ordinal.
    /// </summary>
    private readonly JsonStringEnumConverter _names = new(JsonNamingPolicy.CamelCase, false);

    /// <summary>The converter for one enum, wrapping the string-naming converter built for it.</summary>
    private sealed class RunEnumConverter<T>(JsonConverter names) : JsonConverter<T> where T : struct, Enum
    {
        private readonly JsonConverter<T> _names = (JsonConverter<T>)names;

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The text is captured before the read, because a failed read leaves the token's
            // string no longer available for the message.
            var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;

            try
            {
                // A known name, in any casing, reads as its member; an unknown name or a number
                // throws JsonException.
                return _names.Read(ref reader, typeToConvert, options);
            }
            catch (JsonException) when (IsName(text))
            {
                // Only well-formed names that fail become this error; numbers, nulls, empty
                // strings and malformed text keep the plain JsonException.
                throw new RunJsonUnknownValueException($"“{text}” is no {typeof(T).Name} this build knows.");
            }
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            _names.Write(writer, value, options);
        }

        public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return _names.ReadAsPropertyName(ref reader, typeToConvert, options);
        }

        public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            _names.WriteAsPropertyName(writer, value, options);
        }

        /// <summary>Whether the text has the shape of a value name: up to 128 ASCII letters and digits, starting with a lower-case letter.</summary>
        private static bool IsName(string? text)
        {
            // For example "merged" and "v2" qualify, while "Merged", "in-progress" and "" do not.
            return text is { Length: > 0 and <= 128 } && char.IsAsciiLetterLower(text[0]) && text.All(char.IsAsciiLetterOrDigit);
        }
    }
}

/// <summary>
///     Helpers that turn a missing collection into an empty one, so a run built in process carries the same empty collection
///     a run read off the wire does.
/// </summary>
internal static class RunCollections
{
    /// <summary>The items as they were, or <see cref="ImmutableArray{T}.Empty" /> when none were.</summary>
    public static ImmutableArray<T> OrEmpty<T>(this ImmutableArray<T> items)
    {
        // A default ImmutableArray throws on enumeration and on Length, so it is swapped for the
        // empty one before anyone reads it.
        return items.IsDefault ? ImmutableArray<T>.Empty : items;
    }

    /// <summary>The mapping as it was, or an empty one when none was.</summary>
    public static ImmutableDictionary<TKey, TValue> OrEmpty<TKey, TValue>(this ImmutableDictionary<TKey, TValue>? items) where TKey : notnull
    {
        return items ?? ImmutableDictionary<TKey, TValue>.Empty;
    }

    /// <summary>The mapping with ordinal keys: an ordinal-keyed empty one when none was, re-keyed ordinally when it used another comparer.</summary>
    public static ImmutableSortedDictionary<string, TValue> OrEmptyOrdinal<TValue>(this ImmutableSortedDictionary<string, TValue>? items)
    {
        // A comparer is checked by reference, so an ordinal-keyed mapping comes back as the same
        // instance; any other one is re-sorted with ordinal keys.
        return items is null ? ImmutableSortedDictionary.Create<string, TValue>(StringComparer.Ordinal) :
            ReferenceEquals(items.KeyComparer, StringComparer.Ordinal) ? items : items.WithComparers(StringComparer.Ordinal);
    }
}
