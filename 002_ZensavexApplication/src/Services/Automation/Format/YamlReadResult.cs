using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The outcome of reading a YAML document: the tree and the diagnostics together, because a tree carrying errors
/// is not the same thing as one meaning the document.
/// </summary>
public sealed class YamlReadResult
{
    /// <summary>
    /// The line map and text are kept alongside the tree so that later offset lookups and quote
    /// hints work against exactly what was parsed.
    /// </summary>
    internal YamlReadResult(
        YamlDocument document,
        ImmutableArray<YamlDiagnostic> diagnostics,
        YamlLineMap lines,
        string text)
    {
        this.Document = document;
        this.Diagnostics = diagnostics;
        this.Lines = lines;
        this.Text = text;
    }

    /// <summary>
    /// Gets the document tree.
    /// </summary>
    public YamlDocument Document { get; }

    /// <summary>
    /// Gets every problem found, in reading order. Anything past the first may be a cascade of the first.
    /// </summary>
    public ImmutableArray<YamlDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Gets a value indicating whether any diagnostic is an error.
    /// </summary>
    public bool HasErrors => this.Diagnostics.Any(d => d.Severity == YamlDiagnosticSeverity.Error);

    /// <summary>
    /// Gets the line map over the text that was read: one scan per document, shared by every later lookup.
    /// </summary>
    public YamlLineMap Lines { get; }

    /// <summary>
    /// Gets the text that was read, exactly as given.
    /// </summary>
    public string Text { get; }
}
