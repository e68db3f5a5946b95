using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Layout;

namespace Zensavex.Application.Services.Automation
{
    /// <summary>
    /// Builds the document body: the bound graph plus every diagnostic from reading, binding and validation, and the
    /// text the editor tab displays.
    /// </summary>
    public static class WorkflowDocuments
    {
        /// <summary>The name the trigger node of a blank document starts with.</summary>
        public const string BlankTriggerName = "Choose a trigger";

        /// <summary>A minimal valid document: a Start trigger with no outgoing edge (a fresh canvas is not "complete yet").</summary>
        public static WorkflowDocument Blank(string name)
        {
            // Null throws ArgumentNullException; an empty or whitespace name throws
            // ArgumentException.
            if (name is null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A workflow needs a name.", nameof(name));
            }

            // The single node is the catalog's trigger type, its id the type's prefix numbered 1.
            var trigger = WorkflowNodeCatalog.Get(WorkflowNodeType.Trigger);
            // The id is the trigger type's prefix followed by 1, and it is reused as the key of
            // the layout entry.
            var id = trigger.IdPrefix + "1";

            // One trigger and no edges.
            var root = new YamlMapping(
            [
                new YamlEntry(YamlScalar.String("schemaVersion"), YamlScalar.Literal(1.ToString(CultureInfo.InvariantCulture)), [" yaml-language-server: $schema=./.schema/workflow-1.schema.json"], null),
                new YamlEntry("name", YamlScalar.String(name)),
                new YamlEntry("nodes", new YamlMapping([new YamlEntry(id, new YamlMapping([new YamlEntry("type", YamlScalar.String(trigger.TypeName)), new YamlEntry("name", YamlScalar.String(BlankTriggerName))]))])),
            ]);

            // A blank document is not empty: the canvas shows the Start node at its layout position, so the layout block
            // is written from the start.
            var position = WorkflowAutoLayout.Compute(FromTree(new YamlDocument(root)).Graph)[id];
            // The position is written as an [X, Y] sequence using the invariant culture, so a
            // locale with a decimal comma cannot change the text.
            var layout = new YamlMapping([new YamlEntry("nodes", new YamlMapping([new YamlEntry(id, YamlSequence.Of(YamlScalar.Literal(position.X.ToString(CultureInfo.InvariantCulture)), YamlScalar.Literal(position.Y.ToString(CultureInfo.InvariantCulture))))]))]);
            // The tree is bound once without layout, to compute the position, and again here with
            // it; the returned graph comes from this second binding.
            return FromTree(new YamlDocument(root.With("layout", layout)));
        }

        /// <summary>Reads, binds and validates a workflow document supplied as YAML text.</summary>
        public static WorkflowParseResult Parse(string text)
        {
            if (text is null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            var read = YamlEventReader.Read(text);

            // Any read errors travel inside read; the diagnostics list here stays empty.
            if (read.Document is null)
            {
                // No tree was read, so nothing is bound; the read result carries the errors.
                return new WorkflowParseResult(null, read, ImmutableArray<WorkflowDiagnostic>.Empty, false);
            }

            // A schemaVersion error yields no document; the flag tells whether the version is newer than this app reads.
            var binding = WorkflowBinder.Bind(read.Document);
            // Schema version errors come first, and only they are returned, even when other binder
            // diagnostics exist.
            var versionErrors = binding.Diagnostics.Where(d => d.Code == "workflow.schema-version").ToImmutableArray();
            if (!versionErrors.IsEmpty)
            {
                // Only a version above 2 sets the flag: 3 sets it, and 2 does not.
                return new WorkflowParseResult(null, read, versionErrors, binding.Graph.SchemaVersion is > 2);
            }

            // A value that does not fit the model becomes a diagnostic on the parse rather than an escaping exception.
            var shapeErrors = binding.Diagnostics.Where(d => d.Code == "workflow.structure").ToImmutableArray();
            // Structure errors are checked only when the version is acceptable. Again only they
            // are returned, with no validation run.
            if (!shapeErrors.IsEmpty)
            {
                return new WorkflowParseResult(null, read, shapeErrors, false);
            }

            // Validation gets the source text here; FromTree passes null.
            var diagnostics = Check(read.Document, binding, read.Text);
            // The document keeps the read text and lines; a document built from a tree has
            // neither.
            return new WorkflowParseResult(new WorkflowDocument(read.Document, binding.Graph, diagnostics, read.Text, read.Lines), read, diagnostics, false);
        }

        /// <summary>Binds and checks a tree the caller assembled rather than opened from a file.</summary>
        /// <remarks>
        /// A binding failure is reported as a diagnostic rather than thrown, as the binder reports rather than throws.
        /// </remarks>
        public static WorkflowDocument FromTree(YamlDocument tree)
        {
            if (tree is null)
            {
                throw new ArgumentNullException(nameof(tree));
            }

            var binding = WorkflowBinder.Bind(tree);
            return new WorkflowDocument(tree, binding.Graph, Check(tree, binding, null), null, null);
        }

        /// <summary>
        /// Binder and validator diagnostics are merged into one list, then sorted into reading
        /// order.
        /// </summary>
        private static ImmutableArray<WorkflowDiagnostic> Check(YamlDocument tree, WorkflowBinding binding, string? text)
            => WorkflowBinder.InReadingOrder(binding.Diagnostics.Concat(WorkflowValidator.Validate(tree, binding.Graph, text)));

        // --- Writing -------------------------------------------------------------

        /// <summary>Renders a document to canonical YAML as planned edits left it.</summary>
        public static string Render(WorkflowDocument document)
        {
            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // The catalog rules come from the document's own tree, so the output depends on what
            // that tree holds.
            return CanonicalYamlWriter.Write(document.Tree, WorkflowCatalogRules.For(document.Tree));
        }
    }
}
