using System.Buffers;
using System.Collections.Immutable;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>A JSON-shaped run value — the vocabulary of the automation substrate.</summary>
/// <remarks>
/// Run data is a tagged union over the JSON value model: objects and arrays are the structured
/// cases and scalars are the leaves. The union is CLOSED — the private protected constructor admits
/// only the cases this assembly declares, so switches over a <see cref="RunValue"/> can be exhaustive.
/// The six kinds mirror <c>RunValueKind</c> one to one.
///
/// <para>
/// Values are immutable, validated at construction, and compare and hash by VALUE — the
/// initialiser order of a binding map does not change the value. They are the one shape that
/// crosses every seam: an operation reads and returns them; IPC, the persisted run document, and
/// a Pack binding declaration all carry them as their canonical JSON rendering.
/// </para>
///
/// <para>
/// Numbers are finite doubles and carry their exact decimal text — the one pair the word
/// renderer and the expression language read alike (<c>{{count}}</c> speaks the same text that
/// <c>count == 3</c> compares). Run data is data, not arithmetic: a number is not arbitrary
/// precision, and precision loss is stated where it acts (GTUI.18 §21.2).
/// </para>
///
/// <para>
/// A non-finite or integer-unsafe JSON number is re-recognised as <see cref="RunText"/> by
/// <see cref="FromJson"/>: the exact decimal text survives, the native rendering (NaN,
/// Infinity, exponent notation) never does. The forged wire's number variant is therefore
/// always finite — the property GTUI.20 §9 takes from <see cref="RunNumber"/>.
/// </para>
/// </remarks>
[JsonConverter(typeof(RunValueJsonConverter))]
public abstract record RunValue
{
    /// <summary>The largest integer a double holds exactly — the run value number fidelity.</summary>
    internal const double MaxExactInteger = 9_007_199_254_740_992d;

    /// <summary>Closes the union — only the cases this assembly declares derive from it.</summary>
    private protected RunValue()
    {
    }

    /// <summary>The shared <c>true</c> (GTUI.20 §8.1 — one instance per constant).</summary>
    public static RunBool True { get; } = new(true);

    /// <summary>The shared <c>false</c> (GTUI.20 §8.1 — one instance per constant).</summary>
    public static RunBool False { get; } = new(false);

    /// <summary>The shared empty list (GTUI.20 §8.1 — one instance per constant).</summary>
    public static RunList EmptyList { get; } = new(ImmutableArray<RunValue>.Empty);

    /// <summary>The shared empty map (GTUI.20 §8.1 — one instance per constant).</summary>
    public static RunMap EmptyMap { get; } = new(ImmutableSortedDictionary.Create<string, RunValue>(StringComparer.Ordinal));

    /// <summary>Which kind of value this is.</summary>
    public abstract RunValueKind Kind { get; }

    /// <summary>
    /// The JSON <c>null</c>, rendered without the missing value (GTUI.18 §39.4): a renderer with
    /// no value OMITS its span rather than printing a placeholder.
    /// </summary>
    public static RunNull Null => RunNull.Instance;

    /// <summary>The boolean — the one shared <see cref="True"/> or <see cref="False"/> instance.</summary>
    public static RunValue Of(bool value)
    {
        // Returning the shared instances keeps one object per boolean constant, so a reference
        // check against True or False agrees with value equality.
        return value ? True : False;
    }

    /// <summary>A number. Rejects a non-finite value — the substrate holds finite numbers only.</summary>
    public static RunValue Of(double value)
    {
        // The RunNumber constructor throws ArgumentOutOfRangeException for NaN or an infinity, and
        // it turns negative zero into zero.
        return new RunNumber(value);
    }

    /// <summary>A number. Every integer an <c>int</c> holds is exact in a double.</summary>
    public static RunValue Of(long value)
    {
        // The long widens to a double, so magnitudes above 2^53 round to the nearest double. For
        // example, 9007199254740993 is stored as 9007199254740992.
        return new RunNumber(value);
    }

    /// <summary>A string. A <see langword="null"/> string is the JSON null, not text.</summary>
    public static RunValue Of(string? value)
    {
        return value is null ? Null : new RunText(value);
    }

    /// <summary>A list over the given items — no items is the shared empty list.</summary>
    public static RunList List(params ReadOnlySpan<RunValue> items)
    {
        // The span is copied into an array so the IEnumerable overload can apply the same
        // null-to-Null substitution and the same empty-list sharing.
        return List((IEnumerable<RunValue>)items.ToArray());
    }

    /// <summary>A list over the given items — no items is the shared empty list.</summary>
    public static RunList List(IEnumerable<RunValue> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // A null element becomes the JSON null instead of throwing, so a list never holds a C#
        // null.
        var array = items.Select(i => i ?? Null).ToImmutableArray();
        return array.IsEmpty ? EmptyList : new RunList(array);
    }

    /// <summary>A list of text values — the shape of every run key path and flag reference (GTUI.18 §40.4).</summary>
    public static RunList Texts(IEnumerable<string> items)
    {
        // A null string becomes Null through Of(string?), not text.
        return List(items.Select(Of));
    }

    /// <summary>A map over the given entries — no entries is the shared empty map.</summary>
    public static RunMap Map(IEnumerable<KeyValuePair<string, RunValue>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The ordinal comparer gives every map the same key order, which ToJson and equality both
        // depend on.
        var builder = ImmutableSortedDictionary.CreateBuilder<string, RunValue>(StringComparer.Ordinal);
        foreach (var (key, value) in entries)
        {
            // A null key throws; only a null value is allowed, and it becomes Null.
            ArgumentNullException.ThrowIfNull(key);
            // A duplicate key overwrites the earlier entry, so the last one wins.
            builder[key] = value ?? Null;
        }
        return builder.Count == 0 ? EmptyMap : new RunMap(builder.ToImmutable());
    }

    /// <summary>A map over the given entries — no entries is the shared empty map.</summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static RunMap Map(params ReadOnlySpan<(string key, RunValue value)> entries)
    {
        var array = new List<KeyValuePair<string, RunValue>>(entries.Length);
        foreach (var (key, value) in entries)
        {
            array.Add(new KeyValuePair<string, RunValue>(key, value));
        }
        return Map(array);
    }

    /// <summary>
    /// The named entry, or <see cref="RunNull"/> when this value is not a map or does not carry
    /// the key — "unset is data" (GTUI.20 §3.2). An operation's declared inputs are injected,
    /// spelled exactly how the declaration named them; this reads one back.
    /// </summary>
    public RunValue this[string key] => (this as RunMap)?.Entries.TryGetValue(key, out var value) == true ? value : Null;

    /// <summary>
    /// The element at the position, or <see cref="RunNull"/> when this value is not a list or
    /// the position is out of range.
    /// </summary>
    public RunValue this[int index] => (this as RunList) is { } list && index >= 0 && index < list.Items.Length
        ? list.Items[index]
        : Null;

    /// <summary>Whether this value is the JSON null.</summary>
    public bool IsNull => Kind == RunValueKind.Null;

    /// <summary>The wrapped string, or <see langword="null"/> when this value is not text.</summary>
    public string? AsText()
    {
        return (this as RunText)?.Value;
    }

    /// <summary>
    /// The wrapped elements — empty when this value is not a list, so an each source may name a
    /// scalar and walk it as a one-element sequence (GTUI.20 §11.9).
    /// </summary>
    public ImmutableArray<RunValue> AsList()
    {
        return (this as RunList)?.Items ?? ImmutableArray<RunValue>.Empty;
    }

    /// <summary>Reads one JSON value — objects map to maps, arrays to lists, and scalars to the union's leaves.</summary>
    public static RunValue FromJson(JsonElement element)
    {
        // Undefined also reads as Null, so a default JsonElement becomes null instead of throwing.
        return element.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => Null,
            JsonValueKind.True => True,
            JsonValueKind.False => False,
            JsonValueKind.String => new RunText(element.GetString()!),
            JsonValueKind.Number => FromNumber(element),
            JsonValueKind.Array => List(element.EnumerateArray().Select(FromJson)),
            JsonValueKind.Object => Map(element.EnumerateObject().Select(p => new KeyValuePair<string, RunValue>(p.Name, FromJson(p.Value)))),
            _ => throw new JsonException("Not a JSON value.")
        };
    }

    /// <summary>Reads one JSON document — a malformed document throws <see cref="JsonException"/>.</summary>
    public static RunValue ParseJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        // The depth is capped at 256 on parse, while writing allows up to 1024.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 256 });
        return FromJson(document.RootElement);
    }

    /// <summary>Attempts to read a JSON document — a malformed document is <see langword="false"/>.</summary>
    public static bool TryParseJson(string? json, out RunValue value)
    {
        value = Null;
        // A null, empty or whitespace-only input returns false with value set to Null. It is never
        // handed to the parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        // Only JsonException is caught. Other exceptions still propagate to the caller.
        try
        {
            value = ParseJson(json);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>This value as its canonical compact JSON rendering.</summary>
    public string ToJson()
    {
        var buffer = new ArrayBufferWriter<byte>();
        // UnsafeRelaxedJsonEscaping leaves characters such as <, > and non-ASCII text unescaped,
        // so the output is smaller and easier to read.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, MaxDepth = 1024 }))
        {
            WriteTo(writer);
        }
        // The writer is disposed above, which flushes it, so WrittenSpan holds the whole document
        // before it is decoded.
        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>This value as a clone of its JSON element — a handler's RawInput (GTUI.20 §11.7).</summary>
    public JsonElement ToJsonElement()
    {
        // A RunValue whose text could not round-trip the write is impossible: FromJson reads the
        // exact double the element carries, and WriteTo writes it back at round-trip precision.
        using var document = JsonDocument.Parse(ToJson(), new JsonDocumentOptions { MaxDepth = 1024 });
        // The clone has to outlive the document that the using statement disposes.
        return document.RootElement.Clone();
    }

    /// <summary>Writes this value as one JSON value — the canonical rendering every seam shares.</summary>
    public void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // There is no default branch because the closed union lists every case here.
        switch (this)
        {
            case RunNull:
                writer.WriteNullValue();
                break;
            case RunBool b:
                writer.WriteBooleanValue(b.Value);
                break;
            case RunNumber n:
                // Finite, by construction: the exact round-trip representation.
                writer.WriteNumberValue(n.Value);
                break;
            case RunText t:
                writer.WriteStringValue(t.Value);
                break;
            case RunList list:
                writer.WriteStartArray();
                foreach (var item in list.Items)
                {
                    item.WriteTo(writer);
                }
                writer.WriteEndArray();
                break;
            case RunMap map:
                writer.WriteStartObject();
                // Entries are enumerated in ordinal key order, so equal maps always produce the
                // same bytes.
                foreach (var (key, value) in map.Entries)
                {
                    writer.WritePropertyName(key);
                    value.WriteTo(writer);
                }
                writer.WriteEndObject();
                break;
        }
    }

    /// <inheritdoc />
    public sealed override string ToString()
    {
        // ToString is sealed so that no case's generated record ToString can replace the JSON
        // rendering.
        return ToJson();
    }

    /// <summary>Reads a JSON number — the finite external doubles become numbers; everything else becomes the exact decimal text.</summary>
    private static RunValue FromNumber(JsonElement element)
    {
        var raw = element.GetRawText();
        // A number that is too large for a double, such as 1e400, keeps its raw text and is never
        // turned into an infinity.
        if (!element.TryGetDouble(out var number) || !double.IsFinite(number))
        {
            return new RunText(raw);
        }

        // An integer beyond the exact range is re-recognised as text (GTUI.20 §8.2) — the digits
        // survive unrounded, where a double would print its own round trip in native syntax.
        var isInteger = raw.AsSpan().IndexOfAny('.', 'e', 'E') < 0;
        // The check uses the range of ±2^53. For example, 9007199254740993 fails it and is kept as
        // text, while 9007199254740992 stays a number.
        if (isInteger && (!element.TryGetInt64(out var exact) || exact is > (long)MaxExactInteger or < -(long)MaxExactInteger))
        {
            return new RunText(raw);
        }

        return new RunNumber(number);
    }
}
