using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Mutable scratch form a YAML parser fills in one pass, frozen into the immutable tree at the
/// end (docs §10.8). Internal: the parser reads and writes the draft members directly.
/// </summary>
internal abstract class YamlDraftNode
{
    public int Start { get; set; }

    /// <summary>Exclusive end.</summary>
    public int End { get; set; }

    /// <summary>
    /// A draft whose end was never moved past its start freezes to a zero-length span instead of a
    /// negative one.
    /// </summary>
    protected YamlSpan FrozenSpan => new(Start, Math.Max(0, End - Start));

    public abstract YamlNode Freeze();
}

internal sealed class YamlDraftScalar(string value, YamlScalarStyle style, string? sourceText = null)
    : YamlDraftNode
{
    public string Value { get; } = value;
    public YamlScalarStyle Style { get; } = style;

    /// <summary>The scalar's raw text — its quotes included.</summary>
    public string SourceText { get; } = sourceText;

    public override YamlNode Freeze() => FreezeScalar();

    /// <summary>
    /// Every scalar frozen from a draft is marked as coming from the source, so ClassifyLiteral
    /// judges it by shape unless it is quoted.
    /// </summary>
    public YamlScalar FreezeScalar() => new(Value, Style, SourceText, YamlScalarOrigin.Source)
    {
        Span = FrozenSpan,
    };
}

internal sealed class YamlDraftCollection(bool isMapping, bool isFlow) : YamlDraftNode
{
    public bool IsMapping { get; } = isMapping;
    public bool IsFlow { get; } = isFlow;
    public List<YamlDraftEntry> Entries { get; } = [];
    public List<string> Dangling { get; } = [];

    /// <summary>The entry this collection is the value of; null for the document root
    /// (docs §10.3).</summary>
    public YamlDraftEntry? Owner { get; set; }

    /// <summary>
    /// An empty collection reports column 0, so it always qualifies as a dangling home for any
    /// comment column.
    /// </summary>
    public int Column => Entries.Count == 0 ? 0 : Entries[0].Column;

    public override YamlNode Freeze()
    {
        var collectionStyle = IsFlow ? YamlCollectionStyle.Flow : YamlCollectionStyle.Block;
        if (IsMapping)
        {
            return new YamlMapping(
                [.. Entries.Select(e => new YamlEntry(
                    e.Key.FreezeScalar(), e.Value.Freeze(), [.. e.Leading], e.Trailing))],
                collectionStyle,
                [.. Dangling]) { Span = FrozenSpan };
        }

        return new YamlSequence(
            [.. Entries.Select(e => new YamlItem(e.Value.Freeze(), [.. e.Leading], e.Trailing))],
            collectionStyle,
            [.. Dangling]) { Span = FrozenSpan };
    }
}

internal sealed class YamlDraftEntry(YamlDraftCollection parent, YamlDraftScalar key, int start)
{
    public YamlDraftCollection Parent { get; } = parent;
    public YamlDraftScalar Key { get; } = key;
    public YamlDraftNode Value { get; set; } = null!; // always set before the entry is used

    public int Start { get; } = start;
    /// <summary>
    /// An entry with an empty value still ends no earlier than its own start.
    /// </summary>
    public int End => Math.Max(Value.End, Start);
    public int Column { get; set; }
    public int FirstLine { get; set; }
    public int LastLine { get; set; }
    public List<string> Leading { get; } = [];
    public string? Trailing { get; set; }

    /// <summary>
    /// Entries of a flow collection are not block entries, whatever the style of their own value.
    /// </summary>
    public bool IsBlock => !Parent.IsFlow;
}
