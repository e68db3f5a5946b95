using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A YAML scalar resolves to more than a string (a number, a boolean,
/// null, a timestamp…). The model — and Tidy — never type scalars, so
/// this one narrow inspection exists only so Tidy declines to reformat
/// such a value: re-emitting '[1, on]' as a sequence would change its
/// meaning.
/// </summary>
internal static partial class YamlImplicitTypes
{
    /// <summary>
    /// Matched ignoring case, so "True", "OFF" and "NULL" also count.
    /// </summary>
    private static readonly HashSet<string> sWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "~", "null", "true", "false",
        "yes", "no", "on", "off", "y", "n",
        "<<", "=",
    };

    /// <summary>
    /// Whether this is a plain scalar YAML would type rather than string.
    /// The numeric patterns deliberately include underscore and comma
    /// digit separators: YAML 1.1 accepts '1,000' as 1000.
    /// </summary>
    public static bool ResolvesToNonString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // An empty plain value is read as null, so it counts as non-string.
        return value.Length == 0
            || sWords.Contains(value)
            || (value[0] is '-' or '+' or '.' or (>= '0' and <= '9')
                && (Number().IsMatch(value)
                    || Sexagesimal().IsMatch(value)
                    || Timestamp().IsMatch(value)
                    || SpecialFloat().IsMatch(value)));
    }

    /// <summary>
    /// Hex, octal and binary forms and decimals with an optional exponent, all allowing '_' and ','
    /// separators; ".5", "1," and "0x1_F" all match.
    /// </summary>
    [GeneratedRegex(@"^[-+]?(?:0[xX][0-9a-fA-F_,]+|0[oO][0-7_,]+|0[bB][01_,]+|(?:[0-9][0-9_,]*(?:\.[0-9_,]*)?|\.[0-9][0-9_,]*)(?:[eE][-+]?[0-9]+)?)$", RegexOptions.CultureInvariant)]
    private static partial Regex Number();

    /// <summary>
    /// Base-60 values such as "1:30" or "190:20:30.15" need at least one colon group.
    /// </summary>
    [GeneratedRegex(@"^[-+]?[0-9][0-9_]*(?::[0-9][0-9_]*)+(?:\.[0-9_]*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Sexagesimal();

    /// <summary>
    /// A date alone, or a date with a time after 'T' or whitespace and an optional zone;
    /// "2001-12-14t21:59:43.10-05:00" matches.
    /// </summary>
    [GeneratedRegex(@"^-?[0-9]{4}-[0-9]{1,2}-[0-9]{1,2}(?:(?:[Tt]|[ \t]+)[0-9]{1,2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]*)?(?:[ \t]*(?:Z|[-+][0-9]{1,2}(?::?[0-9]{2})?))?)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Timestamp();

    /// <summary>
    /// ".inf", "-.Inf" and ".NaN" in any letter case.
    /// </summary>
    [GeneratedRegex(@"^[-+]?\.(?:inf|nan)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SpecialFloat();
}

/// <summary>
/// A source position. Both fields are 1-based. Column counts UTF-16 code
/// units, not grapheme clusters: "🙂a" is at column 3.
/// </summary>
public readonly record struct YamlPosition(int Line, int Column);

/// <summary>
/// Maps offsets in an immutable text snapshot to 1-based line/column
/// positions. Columns count UTF-16 code units — "\uD83D\uDE42a" is at
/// column 3. CR, LF and CRLF all end a line. The map holds no
/// text beyond a reference to its snapshot.
/// </summary>
public sealed class YamlLineMap
{
    private readonly string _text;
    private readonly int[] _lineStarts;

    public YamlLineMap(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        _text = text;

        var starts = new List<int> { 0 };

        for (var i = 0; i < text.Length; i++)
        {
            // A CRLF pair is one line break: skip the CR so only the LF records the next line
            // start, and "a\r\nb" gets starts 0 and 3 rather than 0, 2 and 3.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
                i++;
            }

            if (text[i] is '\n' or '\r')
            {
                starts.Add(i + 1);
            }
        }

        // The list always begins with 0, so every text, even an empty one, has at least one line
        // and LineCount is never zero.
        _lineStarts = [.. starts];
    }

    public int Length => _text.Length;

    public int LineCount => _lineStarts.Length;

    /// <summary>Accepts Length — the position just beyond the final byte.</summary>
    public YamlPosition GetPosition(int offset)
    {
        // Out-of-range offsets are clamped rather than rejected; Length itself maps to the
        // position just past the last character.
        offset = Math.Clamp(offset, 0, Length);

        var line = LineIndexOf(offset);

        return new YamlPosition(line + 1, offset - _lineStarts[line] + 1);
    }

    public int GetLine(int offset) => LineIndexOf(Math.Clamp(offset, 0, Length)) + 1;

    public int GetLineStart(int line) => _lineStarts[Math.Clamp(line, 1, LineCount) - 1];

    /// <summary>Offset of the line ending (just past the line's text); Length on the last line.</summary>
    public int GetLineEnd(int line)
    {
        line = Math.Clamp(line, 1, LineCount);

        if (line == LineCount)
        {
            return Length;
        }

        var next = _lineStarts[line];

        // The line end sits before its terminator: two code units back for CRLF, one for a lone CR
        // or LF. With starts 0 and 3 in "a\r\nb", line 1 ends at 1.
        return next >= 2 && _text[next - 2] == '\r' && _text[next - 1] == '\n'
            ? next - 2
            : next - 1;
    }

    /// <summary>
    /// Offset of a 1-based line/column, clamped to the line's text: a
    /// column past the end yields the line end, and line 0 is line 1.
    /// </summary>
    public int GetOffset(int line, int column)
    {
        line = Math.Clamp(line, 1, LineCount);

        var start = _lineStarts[line - 1];

        // The column is clamped into the line's text, so a column of 0 or less gives the line
        // start and a column beyond the text gives the line end, never an offset on the next line.
        return Math.Clamp(start + column - 1, start, GetLineEnd(line));
    }

    private int LineIndexOf(int offset)
    {
        var index = Array.BinarySearch(_lineStarts, offset);

        // A miss returns the complement of the first larger start, so the line holding the offset
        // is one before it; offset 5 with starts 0 and 3 gives ~index 2, line index 1.
        return index >= 0 ? index : ~index - 1;
    }
}

/// <summary>
/// One "key: value" member of a mapping. Leading comments are the '#'
/// lines directly above it; the single trailing comment, if any, is on
/// its value line. Both are preserved verbatim for a later Tidy writer.
/// </summary>
public sealed record YamlEntry
{
    public YamlEntry(
        YamlScalar key,
        YamlNode value,
        ImmutableArray<string> leadingComments = default,
        string? trailingComment = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        Key = key;
        Value = value;
        LeadingComments = leadingComments;
        TrailingComment = trailingComment;
    }

    /// <summary>For building documents rather than parsing them.</summary>
    public YamlEntry(string key, YamlNode value)
        : this(YamlScalar.String(key), value)
    {
    }

    private readonly ImmutableArray<string> _leadingComments = ImmutableArray<string>.Empty;

    public YamlScalar Key { get; init; }

    public YamlNode Value { get; init; }

    public ImmutableArray<string> LeadingComments
    {
        get => _leadingComments;
        // A default array becomes empty, so readers never see a default ImmutableArray and can
        // enumerate it without a check.
        init => _leadingComments = value.IsDefault ? ImmutableArray<string>.Empty : value;
    }

    public string? TrailingComment { get; init; }

    /// <summary>Presentation and resolution are both part of equality.</summary>
    public bool Equals(YamlEntry? other) =>
        other is not null
        && Key.Equals(other.Key)
        && Value.Equals(other.Value)
        && LeadingComments.SequenceEqual(other.LeadingComments, StringComparer.Ordinal)
        && string.Equals(TrailingComment, other.TrailingComment, StringComparison.Ordinal);

    public override int GetHashCode() =>
        HashCode.Combine(Key, Value, LeadingComments.Length, TrailingComment);
}

/// <summary>
/// Block ("k: v" per line) or flow ("{k: v, ...}") mapping. Keys are
/// unique within a mapping and kept in document order.
/// </summary>
public sealed record YamlMapping : YamlNode
{
    public YamlMapping(
        ImmutableArray<YamlEntry> entries,
        YamlCollectionStyle sourceStyle = YamlCollectionStyle.Block,
        ImmutableArray<string> danglingComments = default)
    {
        Entries = entries;
        SourceStyle = sourceStyle;
        DanglingComments = danglingComments;
    }

    public static YamlMapping Empty { get; } = new(ImmutableArray<YamlEntry>.Empty);

    private readonly ImmutableArray<YamlEntry> _entries = ImmutableArray<YamlEntry>.Empty;
    private readonly ImmutableArray<string> _danglingComments = ImmutableArray<string>.Empty;

    public ImmutableArray<YamlEntry> Entries
    {
        get => _entries;
        init => _entries = value.IsDefault ? ImmutableArray<YamlEntry>.Empty : value;
    }

    /// <summary>Block when every entry is on its own line; inline mappings are flow.</summary>
    public YamlCollectionStyle SourceStyle { get; init; }

    public ImmutableArray<string> DanglingComments
    {
        get => _danglingComments;
        init => _danglingComments = value.IsDefault ? ImmutableArray<string>.Empty : value;
    }

    public int IndexOf(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        for (var i = 0; i < _entries.Length; i++)
        {
            // Keys are compared ordinally by their scalar Value alone, so keys differing only in
            // case or style are distinct.
            if (string.Equals(_entries[i].Key.Value, key, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    public bool ContainsKey(string key) => IndexOf(key) >= 0;

    public YamlEntry? GetEntry(string key)
    {
        var index = IndexOf(key);

        return index < 0 ? null : _entries[index];
    }

    public YamlNode? Get(string key) => GetEntry(key)?.Value;

    public bool TryGet(string key, [NotNullWhen(true)] out YamlNode? value)
    {
        value = Get(key);

        return value is not null;
    }

    /// <summary>
    /// Replace an existing key's value in place, or append a new plain
    /// entry when the key is absent. Keys added this way carry no comments.
    /// </summary>
    public YamlMapping With(string key, YamlNode value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var index = IndexOf(key);

        // An existing entry keeps its position, key and comments; only its value changes.
        return index >= 0
            ? this with { Entries = _entries.SetItem(index, _entries[index] with { Value = value }) }
            : this with { Entries = _entries.Add(new YamlEntry(key, value)) };
    }

    /// <summary>
    /// Replace a same-key entry with the given one, or append it when the
    /// key is absent.
    /// </summary>
    public YamlMapping WithEntry(YamlEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The whole entry is swapped, comments included, at the old key's position.
        var index = IndexOf(entry.Key.Value);

        return index >= 0
            ? this with { Entries = _entries.SetItem(index, entry) }
            : this with { Entries = _entries.Add(entry) };
    }

    /// <summary>
    /// Insert, preserving the insertion entry's own comments; a key already
    /// in the mapping is rejected. Boundaries are allowed, other indices
    /// are not.
    /// </summary>
    public YamlMapping WithInserted(int index, YamlEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Index may equal the count, which appends.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, _entries.Length);

        // Rejects duplicates so keys stay unique within the mapping.
        if (ContainsKey(entry.Key.Value))
        {
            throw new ArgumentException($"The mapping already has the key '{entry.Key.Value}'.", nameof(entry));
        }

        return this with { Entries = _entries.Insert(index, entry) };
    }

    /// <summary>No-op when the key is absent.</summary>
    public YamlMapping Without(string key)
    {
        var index = IndexOf(key);

        // Returns this same instance when nothing is removed.
        return index < 0 ? this : this with { Entries = _entries.RemoveAt(index) };
    }

    /// <summary>Source presentation and comment ownership are part of equality.</summary>
    public bool Equals(YamlMapping? other) =>
        other is not null
        && Span == other.Span
        && SourceStyle == other.SourceStyle
        && _entries.SequenceEqual(other._entries)
        && _danglingComments.SequenceEqual(other._danglingComments, StringComparer.Ordinal);

    public override int GetHashCode() =>
        HashCode.Combine(Span, SourceStyle, _entries.Length, _danglingComments.Length);
}

/// <summary>
/// A source-text region: an offset and a length, never a copy of the
/// document.
/// </summary>
public readonly record struct YamlSpan(int Offset, int Length)
{
    public int End => Offset + Length;
}

/// <summary>
/// A node in a parsed YAML document. Span is the node's source range when
/// it came from source text. Presentation is part of record equality;
/// ContentEquals compares values only.
/// </summary>
public abstract record YamlNode
{
    public YamlSpan? Span { get; init; }

    /// <summary>
    /// Content equality, ignoring presentation, comments and spans. The
    /// other operand may be any node type.
    /// </summary>
    public bool ContentEquals(YamlNode? other) => YamlContent.Equal(this, other, null);

    /// <summary>Content equality with a caller-supplied scalar comparison.</summary>
    public bool ContentEquals(YamlNode? other, Func<YamlScalar, YamlScalar, bool> scalarsEqual) =>
        YamlContent.Equal(this, other, scalarsEqual ?? throw new ArgumentNullException(nameof(scalarsEqual)));
}

/// <summary>
/// A parsed YAML document: a mapping at the root, which is what the Config
/// dialects' documents are. Sequence-rooted documents are out of scope.
/// </summary>
public sealed record YamlDocument(YamlMapping Root)
{
    /// <summary>
    /// Content comparison of the roots, as in <see cref="YamlNode.ContentEquals(YamlNode?)"/>.
    /// </summary>
    public bool ContentEquals(YamlDocument other) => Root.ContentEquals(other.Root);
}

/// <summary>One step of a YAML path: a mapping key or a sequence index.</summary>
public readonly record struct YamlPathSegment
{
    private YamlPathSegment(string? key, int index)
    {
        Key = key;
        Index = index;
    }

    public static YamlPathSegment ForKey(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // -1 marks a key segment, matching the Index contract.
        return new YamlPathSegment(key, -1);
    }

    public static YamlPathSegment ForIndex(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        return new YamlPathSegment(null, index);
    }

    /// <summary>The map key for a key segment, else null.</summary>
    public string? Key { get; }

    /// <summary>The index for an index segment, else -1.</summary>
    public int Index { get; }

    public bool IsKey => Key is not null;

    /// <summary>
    /// Key segments print as the bare key and index segments as "[n]".
    /// </summary>
    public override string ToString() => Key ?? $"[{Index}]";
}
