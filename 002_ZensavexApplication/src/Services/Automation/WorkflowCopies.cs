using System;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation
{
    /// <summary>
    /// The rewrites behind the file menu's copy commands, each planned over the ordinary YAML tree.
    /// </summary>
    public static class WorkflowCopies
    {
        private const string NameKey = "name";
        private const string OriginKey = "origin";
        private const string TemplateKey = "template";
        private const string VersionKey = "version";
        private const string SummaryKey = "summary";
        private const string SourceKey = "source";

        // -------------------------------------------------------------------------
        // Duplicate, as-is copy, save as template and new from template.
        //
        // Every one plans its rewrite over the ordinary YAML tree: renaming rewrites the scalar, marking or unmarking a
        // template rewrites one mapping. The returned document is rebound from the rewritten tree.
        // -------------------------------------------------------------------------

        /// <summary>Another copy of the document, its name replaced. Keeps any template marker, so duplicating a template
        /// yields another copy that stays in the catalog.</summary>
        public static WorkflowDocument Duplicate(WorkflowDocument document, string newName)
        {
            ArgumentNullException.ThrowIfNull(document);
            // A null name throws ArgumentNullException; an empty or whitespace name throws
            // ArgumentException.
            Require(newName, nameof(newName));

            // Only the name changes; the template and origin markers both survive.
            return Rebind(Set(document.Tree.Root, NameKey, YamlScalar.String(newName)));
        }

        /// <summary>As-is copy: drops the template marker, optionally under a new name.</summary>
        public static WorkflowDocument WithoutTemplate(WorkflowDocument document, string? newName)
        {
            ArgumentNullException.ThrowIfNull(document);

            // Only the template marker goes; any origin mapping is kept.
            var root = document.Tree.Root.Without(TemplateKey);
            // Null keeps the current name. An empty or whitespace name throws instead of counting
            // as no rename.
            if (newName is not null)
            {
                Require(newName, nameof(newName));
                root = Set(root, NameKey, YamlScalar.String(newName));
            }

            return Rebind(root);
        }

        /// <summary>Publish into the catalog: the current graph under a versioned template marker, with any provenance
        /// removed.</summary>
        public static WorkflowDocument ToTemplate(WorkflowDocument document, string version, string summary)
        {
            ArgumentNullException.ThrowIfNull(document);
            Require(version, VersionKey);
            // The summary may be empty but not null.
            ArgumentNullException.ThrowIfNull(summary);

            var marker = YamlMapping.Empty.With(VersionKey, YamlScalar.String(version));
            // A blank or whitespace summary is left out, so the marker then holds only the
            // version.
            if (!string.IsNullOrWhiteSpace(summary))
            {
                marker = marker.With(SummaryKey, YamlScalar.String(summary));
            }

            // The origin is dropped, so a published template does not claim descent from the
            // template it was made from.
            var root = document.Tree.Root.Without(OriginKey);
            return Rebind(Set(root, TemplateKey, marker));
        }

        /// <summary>A new working file from a template: its graph, named afresh, carrying provenance rather than the
        /// catalog marker. A user template whose marker carries no version yields a working file with none either.</summary>
        public static WorkflowDocument FromTemplate(WorkflowDocument template, string newName, string templateId, string source)
        {
            ArgumentNullException.ThrowIfNull(template);
            Require(newName, nameof(newName));
            Require(templateId, nameof(templateId));
            Require(source, nameof(source));

            var origin = YamlMapping.Empty.With(TemplateKey, YamlScalar.String(templateId));
            // The version is read from the bound graph, not the tree. A template with no marker or
            // no version yields null here.
            var version = template.Graph.Template?.Version;
            // An empty version counts as absent, so no empty version key is written.
            if (version is { Length: > 0 })
            {
                origin = origin.With(VersionKey, YamlScalar.String(version));
            }

            origin = origin.With(SourceKey, YamlScalar.String(source));

            // The catalog marker is removed before the name is set, so the result is never both a
            // template and a derived file.
            var root = template.Tree.Root.Without(TemplateKey);
            root = Set(root, NameKey, YamlScalar.String(newName));

            // The provenance marker is set last, after the template marker is gone.
            return Rebind(Set(root, OriginKey, origin));
        }

        // -------------------------------------------------------------------------
        // One writer.
        //
        // Every plan is a rewrite of a top-level key of the ordinary tree, and the document is rebound from that tree.
        // -------------------------------------------------------------------------

        private static YamlMapping Set(YamlMapping root, string key, YamlNode value)
        {
            // The catalog rules are derived from the root as it stands at each call, so chained
            // Sets see earlier rewrites.
            var path = YamlPath.Of(key);
            return WorkflowTree.Set(root, path, value, WorkflowCatalogRules.For(new YamlDocument(root)))
                ?? throw new InvalidOperationException("A top-level key can always be set.");
        }

        /// <summary>
        /// Rebinding re-runs binding and validation, so a copy's diagnostics reflect the rewritten
        /// tree. The copy carries no source text or lines.
        /// </summary>
        private static WorkflowDocument Rebind(YamlMapping root) => WorkflowDocuments.FromTree(new YamlDocument(root));

        private static void Require(string value, string parameter)
        {
            ArgumentNullException.ThrowIfNull(value, parameter);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("The value cannot be empty.", parameter);
            }
        }
    }
}
