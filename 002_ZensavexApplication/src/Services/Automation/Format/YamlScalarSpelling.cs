using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The text chosen to write a scalar: a single token, or a block header followed by its content lines.
/// </summary>
public sealed class YamlScalarSpelling
{
    /// <summary>
    /// Initializes a new instance of the <see cref="YamlScalarSpelling"/> class.
    /// </summary>
    /// <param name="text">The token, or the block header when there are block lines.</param>
    /// <param name="blockLines">The block's content lines, already indented, or none.</param>
    internal YamlScalarSpelling(string text, ImmutableArray<string> blockLines = default)
    {
        this.Text = text;
        // A default array is normalized to empty, so IsBlock and the join in ToString never see a
        // default ImmutableArray.
        this.BlockLines = blockLines.IsDefault ? ImmutableArray<string>.Empty : blockLines;
    }

    /// <summary>
    /// Gets the token, or the block header for a block spelling.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Gets the block's content lines, empty for a one-line spelling.
    /// </summary>
    public ImmutableArray<string> BlockLines { get; }

    /// <summary>
    /// Gets a value indicating whether the spelling is a block with content lines below its header.
    /// </summary>
    public bool IsBlock => this.BlockLines.Length > 0;

    /// <summary>
    /// Renders the spelling: the token, or the header and the content lines joined by line breaks.
    /// </summary>
    /// <returns>The written text.</returns>
    public override string ToString()
    {
        if (!this.IsBlock)
        {
            return this.Text;
        }

        // The lines are cast to IEnumerable so the string overload of Join is chosen. The output
        // always uses LF breaks, whatever the source used.
        return this.Text + "\n" + string.Join("\n", (IEnumerable<string>)this.BlockLines);
    }
}
