using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// The workflow transformations that produce a new document rather than edit one in place: what
/// "Duplicate" writes, what "Make a template" writes, and what creating from a template writes.
/// They are pure functions of a document.
/// </summary>
public static class WorkflowCopies
{
    // The top-level keys these change. Named once so the spelling lives in one place.
    private const string NameKey = "name";
    private const string OriginKey = "origin";
    private const string TemplateKey = "template";
    private const string VersionKey = "version";
    private const string SummaryKey = "summary";
    private const string SourceKey = "source";

    /// <summary>Returns the document as an exact copy under another name.</summary>
    /// <param name="document">What is on screen, unsaved changes included.</param>
    /// <param name="newName">The name the copy is created with. The original is untouched.</param>
    /// <exception cref="ArgumentNullException">There is no document to copy.</exception>
    /// <exception cref="ArgumentException">The name is empty.</exception>
    public static WorkflowDocument Duplicate(WorkflowDocument document, string newName)
    {
        ArgumentNullException.ThrowIfNull(document);
        Require(newName, nameof(newName));
        return Rebind(Set(document.Tree.Root, NameKey, YamlScalar.String(newName)));
    }

    /// <summary>Drops a workflow's <c>template:</c> declaration, so the copy is no longer a template.</summary>
    /// <param name="document">What is on screen, unsaved changes included.</param>
    /// <param name="newName">Optionally a new name; a copy usually gets one, a rename usually does not.</param>
    /// <remarks>
    /// Everything else in the workflow stays as it is.
    /// </remarks>
    public static WorkflowDocument WithoutTemplate(WorkflowDocument document, string? newName)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Removing a key that is absent leaves the mapping as it was, so a document that was never
        // a template still copies.
        var root = document.Tree.Root.Without(TemplateKey);
        // A null name keeps the current one; an empty or blank name is still rejected.
        if (newName is not null)
        {
            Require(newName, nameof(newName));
            root = Set(root, NameKey, YamlScalar.String(newName));
        }

        return Rebind(root);
    }

    /// <summary>
    /// Makes a workflow a template: adds <c>template:</c> with its version and a summary, and drops
    /// <c>origin:</c>.
    /// </summary>
    /// <param name="document">The workflow to publish as a template.</param>
    /// <param name="version">The version a copy's origin pins.</param>
    /// <param name="summary">One line on what the template is for. May be empty.</param>
    public static WorkflowDocument ToTemplate(WorkflowDocument document, string version, string summary)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The key name doubles as the parameter name in the exception.
        Require(version, VersionKey);
        ArgumentNullException.ThrowIfNull(summary);
        var declaration = YamlMapping.Empty.With(VersionKey, YamlScalar.String(version));
        // An empty or blank summary is left out rather than written as an empty value.
        if (!string.IsNullOrWhiteSpace(summary))
        {
            declaration = declaration.With(SummaryKey, YamlScalar.String(summary));
        }

        // A template records no origin of its own; only copies made from it pin one.
        var root = document.Tree.Root.Without(OriginKey);
        return Rebind(Set(root, TemplateKey, declaration));
    }

    /// <summary>
    /// The workflow a template stamps out when the user picks it: under their name, remembering
    /// where it came from.
    /// </summary>
    /// <param name="template">A document carrying a <c>template:</c> declaration.</param>
    /// <param name="newName">The name the new workflow gets.</param>
    /// <param name="templateId">The built-in id, or another stable id for a user's own template.</param>
    /// <param name="source">
    /// Where the template came from on this machine, recorded in the origin.
    /// </param>
    public static WorkflowDocument FromTemplate(WorkflowDocument template, string newName, string templateId, string source)
    {
        ArgumentNullException.ThrowIfNull(template);
        Require(newName, nameof(newName));
        Require(templateId, nameof(templateId));
        Require(source, nameof(source));

        // Keys are added template, version, source, so the origin is written in that order.
        var origin = YamlMapping.Empty.With(TemplateKey, YamlScalar.String(templateId));
        // A template without a version still yields a workflow, so the pin is only written when
        // there is one to take.
        var version = template.Graph.Template?.Version;
        // An empty version string counts as no version, the same as a null one.
        if (version is { Length: > 0 } pinned)
        {
            origin = origin.With(VersionKey, YamlScalar.String(pinned));
        }

        origin = origin.With(SourceKey, YamlScalar.String(source));
        // The new workflow must not itself be a template, so the declaration is dropped before
        // renaming.
        var root = template.Tree.Root.Without(TemplateKey);
        root = Set(root, NameKey, YamlScalar.String(newName));
        return Rebind(Set(root, OriginKey, origin));
    }

    private static YamlMapping Set(YamlMapping root, string key, YamlNode value)
    {
        var path = YamlPath.Of(key);
        // The catalog rules are taken from the mapping being changed, so each step sees the keys
        // set by the one before.
        return WorkflowTree.Set(root, path, value, WorkflowCatalogRules.For(new YamlDocument(root)))
            ?? throw new InvalidOperationException("A top-level key can always be set.");
    }

    private static WorkflowDocument Rebind(YamlMapping root)
    {
        // Every copy re-binds through here, so the copy is read by the same rules a file is.
        return WorkflowDocuments.FromTree(new YamlDocument(root));
    }

    private static void Require(string value, string parameter)
    {
        ArgumentNullException.ThrowIfNull(value, parameter);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("The value cannot be empty.", parameter);
        }
    }
}
