using System.Collections.Immutable;
using System.Globalization;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Layout;

namespace Zensavex.Application.Services.Automation;

/// <summary>The layer every workflow entry point goes through: parse text into a document, wrap an edited tree, and render a document back to text.</summary>
/// <remarks>Pure: no IO, no randomness. A document is its YAML tree plus the graph bound from it.</remarks>
public static class WorkflowDocuments
{
    /// <summary>The name the trigger of a <see cref="Blank"/> document carries, a placeholder meant to be renamed.</summary>
    public const string BlankTriggerName = "Choose a trigger";

    /// <summary>The document a new workflow's file starts as: a schema version with a schema pointer comment, the given name, one trigger, and a layout holding that trigger's auto-laid-out position.</summary>
    public static WorkflowDocument Blank(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A workflow needs a name.", nameof(name));

        var trigger = WorkflowNodeCatalog.Get(WorkflowNodeType.Trigger);
        // The first node of this type takes the catalog's id prefix with 1 appended to it.
        string triggerId = trigger.IdPrefix + 1;
        // The schema pointer comment is attached to the schemaVersion entry so an editor's YAML
        // language server can find the schema.
        var tree = new YamlMapping([
            new(YamlScalar.String("schemaVersion"), YamlScalar.Literal(1.ToString(CultureInfo.InvariantCulture)), [" yaml-language-server: $schema=./.schema/workflow-1.schema.json"], null),
            new("name", YamlScalar.String(name)),
            new("nodes", new YamlMapping([
                new(triggerId, new YamlMapping([new("type", YamlScalar.String(trigger.TypeName)), new("name", YamlScalar.String(BlankTriggerName))])),
            ])),
        ]);

        // The position comes from laying out the document without a layout section, so it matches
        // what auto-layout would place for this one trigger.
        var position = WorkflowAutoLayout.Compute(FromTree(new YamlDocument(tree)).Graph)[triggerId];
        var layout = new YamlMapping([
            new("nodes", new YamlMapping([
                new(triggerId, YamlSequence.Of(YamlScalar.Literal(position.X.ToString(CultureInfo.InvariantCulture)), YamlScalar.Literal(position.Y.ToString(CultureInfo.InvariantCulture)))),
            ])),
        ]);
        // The tree is bound again with the layout added, so the returned document's graph and
        // diagnostics describe the final tree.
        return FromTree(new YamlDocument(tree.With("layout", layout)));
    }

    /// <summary>Tolerant parse: hands back the read result and its diagnostics even when no document can be built.</summary>
    /// <remarks>When the YAML itself is unreadable there is no tree to bind, so the document is <see langword="null"/>. Schema-version diagnostics also leave the document <see langword="null"/>, flagging whether the version is newer than 1; structural diagnostics do the same without the flag.</remarks>
    public static WorkflowParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var fileRead = YamlEventReader.Read(text);
        // Unreadable YAML leaves no tree, so only the reader's own result goes back, with no
        // binder diagnostics.
        if (fileRead.Document is null)
            return new WorkflowParseResult(null, fileRead, [], false);

        var binding = WorkflowBinder.Bind(fileRead.Document);
        var schemaVersion = binding.Diagnostics.Where(d => d.Code == "workflow.schema-version").ToImmutableArray();
        // A schema-version problem is reported alone, ahead of structure, since the rest of the
        // file may not follow this schema; the flag is set only when the version is above 1.
        if (!schemaVersion.IsEmpty)
            return new WorkflowParseResult(null, fileRead, schemaVersion, binding.Graph.SchemaVersion > 1);

        var structural = binding.Diagnostics.Where(d => d.Code == "workflow.structure").ToImmutableArray();
        // Structural diagnostics stop the parse before validation, which expects a graph that
        // bound cleanly.
        if (!structural.IsEmpty)
            return new WorkflowParseResult(null, fileRead, structural, false);

        // Binder and validator diagnostics are merged and put in reading order, with the source
        // text passed along.
        var full = Check(fileRead.Document, binding, fileRead.Text);
        return new WorkflowParseResult(new WorkflowDocument(fileRead.Document, binding.Graph, full, fileRead.Text, fileRead.Lines), fileRead, full, false);
    }

    /// <summary>Wraps an already-built tree for writing-side callers.</summary>
    public static WorkflowDocument FromTree(YamlDocument tree)
    {
        ArgumentNullException.ThrowIfNull(tree);
        var binding = WorkflowBinder.Bind(tree);
        // No source text here, so the validator gets null text and the document keeps no text or
        // lines.
        return new WorkflowDocument(tree, binding.Graph, Check(tree, binding, null), null, null);
    }

    private static ImmutableArray<WorkflowDiagnostic> Check(YamlDocument tree, WorkflowBinding binding, string? text)
        => WorkflowBinder.InReadingOrder([.. binding.Diagnostics, .. WorkflowValidator.Validate(tree, binding.Graph, text)]);

    /// <summary>Writes a document's tree back as canonical YAML, using the catalog rules for that tree.</summary>
    public static string Render(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return CanonicalYamlWriter.Write(document.Tree, WorkflowCatalogRules.For(document.Tree));
    }
}
