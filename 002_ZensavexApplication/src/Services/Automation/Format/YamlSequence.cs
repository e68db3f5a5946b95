using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A YAML sequence (<c>- a</c>, <c>- b</c>), with the style the source wrote it
/// in and, when it is empty, its own comments.
/// </summary>
public sealed record YamlSequence : YamlNode
{
    /// <summary>
    /// Empty is a block sequence with no items and no dangling comments; the constructor turns both
    /// default arrays into empty ones.
    /// </summary>
    public static YamlSequence Empty { get; } = new YamlSequence(ImmutableArray<YamlItem>.Empty, YamlCollectionStyle.Block);

    private readonly ImmutableArray<YamlItem> _items = ImmutableArray<YamlItem>.Empty;
    private readonly ImmutableArray<string> _danglingComments = ImmutableArray<string>.Empty;

    /// <summary>
    /// A default items or comments array is stored as empty through the init accessors, so callers
    /// never see IsDefault.
    /// </summary>
    public YamlSequence(ImmutableArray<YamlItem> items, YamlCollectionStyle sourceStyle = YamlCollectionStyle.Block, ImmutableArray<string> danglingComments = default)
    {
        Items = items;
        SourceStyle = sourceStyle;
        DanglingComments = danglingComments;
    }

    /// <summary>
    /// A fresh block sequence of bare items, one for each of <paramref name="values"/>.
    /// </summary>
    public static YamlSequence Of(params IEnumerable<YamlNode> values) =>
        new(values.Select(v => new YamlItem(v)).ToImmutableArray());

    public ImmutableArray<YamlItem> Items
    {
        get => _items;
        // Normalizing here also covers `with` expressions, which set the property directly rather
        // than going through the constructor.
        init => _items = value.IsDefault ? ImmutableArray<YamlItem>.Empty : value;
    }

    /// <summary>How the source wrote this sequence.</summary>
    public YamlCollectionStyle SourceStyle { get; init; }

    /// <summary>
    /// The sequence's own comments, kept apart from its items; never a default array.
    /// </summary>
    public ImmutableArray<string> DanglingComments
    {
        get => _danglingComments;
        init => _danglingComments = value.IsDefault ? ImmutableArray<string>.Empty : value;
    }

    /// <summary>A copy with the item at <paramref name="index"/> holding <paramref name="value"/> instead.</summary>
    public YamlSequence With(int index, YamlNode value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Only the item's value changes; the item's other parts stay. A bad index throws from the
        // array itself.
        return this with { Items = _items.SetItem(index, _items[index] with { Value = value }) };
    }

    /// <summary>A copy with <paramref name="item"/> inserted before position <paramref name="index"/>.</summary>
    public YamlSequence WithInserted(int index, YamlItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Index may equal Length, which appends: with 3 items, index 3 puts the new item last.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, _items.Length);

        return this with { Items = _items.Insert(index, item) };
    }

    /// <summary>A copy without the item at <paramref name="index"/>.</summary>
    public YamlSequence Without(int index) => this with { Items = _items.RemoveAt(index) };

    // ImmutableArray compares by reference, so value equality is written out:
    // two readings of the same text are equal.
    public bool Equals(YamlSequence? other) =>
        other is not null
            && Span == other.Span
            && SourceStyle == other.SourceStyle
            && _items.SequenceEqual(other._items)
            && _danglingComments.SequenceEqual(other._danglingComments, StringComparer.Ordinal);

    /// <summary>
    /// Only lengths go into the hash, which matches Equals: equal sequences have equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Span, SourceStyle, _items.Length, _danglingComments.Length);
}
