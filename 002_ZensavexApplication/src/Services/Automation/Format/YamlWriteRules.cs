using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>What a writer needs to know about a document it has never seen.</summary>
/// <remarks>
/// These rules decide what a new value's shape is, where it goes and how long
/// its lines may be.
/// </remarks>
public abstract class YamlWriteRules
{
    /// <summary>The order a mapping's entries are written in.</summary>
    public abstract ImmutableArray<YamlEntry> OrderEntries(YamlPath path, YamlMapping mapping);

    /// <summary>The kind of a freshly written scalar.</summary>
    public abstract YamlFieldKind KindOf(YamlPath path, YamlScalar scalar);

    /// <summary>Whether a freshly written node is written inline in <c>{...}</c> or <c>[...]</c>.</summary>
    public abstract bool WantsFlow(YamlPath path, YamlNode node);

    /// <summary>Whether a freshly written child is set off by one empty line.</summary>
    public abstract bool BlankLineBefore(YamlPath path);

    /// <summary>The longest line a written node is asked to occupy.</summary>
    public abstract int MaxLineLength { get; }
}
