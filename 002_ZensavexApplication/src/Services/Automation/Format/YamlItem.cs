using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A value together with the comments that precede it and the comment that trails it on its line.
/// </summary>
public sealed record YamlItem : IEquatable<YamlItem>
{
    private readonly ImmutableArray<string> leadingComments = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="YamlItem"/> class.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="leadingComments">Any standalone comment lines immediately above the value's line, in source
    /// order, with their leading markers and indentation stripped. Defaults to empty.</param>
    /// <param name="trailingComment">An end-of-line comment on the value's first line, with the marker and the
    /// space that separates it removed, or <c>null</c> for none.</param>
    public YamlItem(YamlNode value, ImmutableArray<string> leadingComments = default, string? trailingComment = null)
    {
        ArgumentNullException.ThrowIfNull(value);

        this.Value = value;
        // This goes through the init accessor, so a default array is stored as empty.
        this.LeadingComments = leadingComments;
        this.TrailingComment = trailingComment;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public YamlNode Value { get; init; }

    /// <summary>
    /// Gets the leading standalone comment lines, themselves stripped of their comment markers and indentation.
    /// </summary>
    public ImmutableArray<string> LeadingComments
    {
        get => this.leadingComments;
        init => this.leadingComments = value.IsDefault ? [] : value;
    }

    /// <summary>
    /// Gets the end-of-line comment trailing the value on its first line, comment marker and the separating space
    /// removed, or <c>null</c> for none.
    /// </summary>
    public string? TrailingComment { get; init; }

    /// <inheritdoc/>
    public bool Equals(YamlItem? other) =>
        other is not null &&
        this.Value.Equals(other.Value) &&
        this.LeadingComments.SequenceEqual(other.LeadingComments, StringComparer.Ordinal) &&
        string.Equals(this.TrailingComment, other.TrailingComment, StringComparison.Ordinal);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(this.Value, this.LeadingComments.Length, this.TrailingComment);

    /// <inheritdoc/>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();

        builder.Append("YamlItem");
        builder.Append(" { ");
        if (this.PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// Appends the item's members: the value, the leading comments, and the trailing comment.
    /// </summary>
    /// <param name="builder">The builder to append to.</param>
    /// <returns>Whether anything was appended.</returns>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Values nest through their ToString calls, so deep trees would otherwise overflow the
        // stack. This throws InsufficientExecutionStackException first instead.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Value = ");
        builder.Append(this.Value);
        builder.Append(", LeadingComments = ");
        // ImmutableArray has no ToString override that lists its contents, so only the type name
        // is printed here.
        builder.Append(this.LeadingComments);
        builder.Append(", TrailingComment = ");
        builder.Append(this.TrailingComment);

        return true;
    }
}
