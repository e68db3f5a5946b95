using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One inspectable node of a parsed Zensavex workflow - a YAML mapping addressable by its synthetic
/// identifier, a dotted YAML path, and the <c>Type: Provider#Name</c> catalogue tag it instantiates.
/// </summary>
/// <remarks>
/// The record carries the synthetic id (linter-supplied on absent <c>Id:</c>), the resolved kind
/// (<see cref="WorkflowNodeType.Unknown"/> for an unrecognised tag - the catalogue-untracked path
/// :ec lsp-02 belt-and-suspenders), the type-tag string as authored, the optional human name, the raw
/// mapping (descriptive block, config block, and the rest of the node's verb-and-subject signals
/// are surfaced via helper accessors rather than typed properties; the model is intentionally
/// thin and shape-permissive), and the dotted YAML path as the stable identifier.
/// <para />
/// Helper accessors expose the typed verb-and-subject signals bypassing mapping arithmetic at every
/// call site: <see cref="Spec"/> resolves the catalogue entry; <see cref="Get(string)"/> projects
/// one scalar key; <see cref="GetText(string)"/> projects a single-string key;
/// <see cref="GetBoolean"/> / <see cref="GetInteger"/> / <see cref="GetList(string)"/> project the
/// shapes the bundled node uses. None of these mutate; they read the captured mapping.
/// </remarks>
public sealed record WorkflowNode(
    string Id,
    WorkflowNodeType Type,
    string? TypeName,
    string? Name,
    YamlMapping Mapping,
    YamlPath Path,
    YamlSpan? KeySpan)
{
    /// <summary>
    /// The catalogue spec for <see cref="Type"/>, or <see langword="null"/> when the type tag was
    /// not recognised (<see cref="WorkflowNodeType.Unknown"/>).
    /// </summary>
    public WorkflowNodeTypeSpec? Spec => Type is WorkflowNodeType.Unknown
        ? null
        : WorkflowNodeCatalog.Get(Type);

    /// <summary>Read a raw key from <see cref="Mapping"/>; null if absent.</summary>
    public YamlNode? Get(string key) => Mapping.Get(key);

    /// <summary>The scalar at <paramref name="key"/>, or <see langword="null"/> if absent or not a scalar.</summary>
    public YamlScalar? GetScalar(string key)
    {
        var node = Mapping.Get(key);
        // An absent scalar is folded into null here, so every typed reader below treats a
        // present-but-absent value the same as a missing key.
        return node is YamlScalar { IsAbsent: false } s ? s : null;
    }

    /// <summary>The scalar's value at <paramref name="key"/>, or <see langword="null"/> if absent or not a scalar.</summary>
    public string? GetText(string key) => GetScalar(key)?.Value;

    /// <summary>The boolean at <paramref name="key"/> (YAML 1.2 plain <c>true</c>/<c>false</c>), or <see langword="null"/> if the key is absent or is not a well-formed boolean scalar.</summary>
    public bool? GetBoolean(string key)
    {
        var scalar = GetScalar(key);
        // Only plain scalars count, so a quoted "true" stays a string and yields null, as do YAML
        // 1.1 spellings such as yes or on.
        return scalar is { IsPlain: true, Value: "true" } ? true
            : scalar is { IsPlain: true, Value: "false" } ? false
            : null;
    }

    /// <summary>The integer at <paramref name="key"/>, or <see langword="null"/> if the key is absent or the scalar is not a well-formed plain integer.</summary>
    public int? GetInteger(string key)
    {
        var scalar = GetScalar(key);
        // A quoted number is rejected before parsing, so "5" in quotes reads as null even though
        // its text is a valid integer.
        return scalar is not null
            && scalar.IsPlain
            && WorkflowValueGrammar.TryParseInteger(scalar.Value, out var value)
                ? value
                : null;
    }

    /// <summary>The list of scalar strings at <paramref name="key"/>, or empty if absent / not a list.</summary>
    public ImmutableArray<string> GetList(string key)
    {
        // A missing key and a non-sequence value both give an empty array, so callers cannot tell
        // an authored empty list from no list at all.
        if (Mapping.Get(key) is not YamlSequence seq)
        {
            return ImmutableArray<string>.Empty;
        }
        // Items are unwrapped and filtered silently, so a list holding a nested mapping or an
        // absent entry yields only its real scalars rather than failing; the result may be shorter
        // than the authored sequence.
        return seq.Items
            .Select(i => i.Value)
            .OfType<YamlScalar>()
            .Where(s => !s.IsAbsent)
            .Select(s => s.Value)
            .ToImmutableArray();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Falls back to a fixed label when the type tag was never authored, so the text is never
        // just the id and an empty pair of brackets.
        return $"{Id} ({TypeName ?? "no type"})";
    }
}
