using System.ComponentModel;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A scalar as the reader understood it: the value, how it was written, and what it was written as.
/// </summary>
/// <remarks>
/// The value is what the scalar means, never how it happened to be quoted: the reader returns
/// <c>"John"</c> for <c>name: 'John'</c>. The authored spelling is carried alongside, so a scalar the user did
/// not retype can keep its exact text while one the user did retype is spelt by the caller's rules. The authored
/// spelling is <c>null</c> for scalars built by editing rather than read, where there are no original bytes to
/// keep.
/// </remarks>
public sealed record YamlScalar : YamlNode
{
    private readonly string value;
    private readonly YamlScalarStyle style;
    private readonly string? sourceText;
    private readonly YamlScalarOrigin origin;

    /// <summary>
    /// Initializes a new instance of the <see cref="YamlScalar"/> class.
    /// </summary>
    /// <param name="value">The resolved value, already unescaped and with tags resolved.</param>
    /// <param name="style">How the scalar was written.</param>
    /// <param name="sourceText">The authored text to preserve verbatim, or <c>null</c>.</param>
    /// <param name="origin">Where the scalar it carries came from.</param>
    internal YamlScalar(string value, YamlScalarStyle style, string? sourceText, YamlScalarOrigin origin)
    {
        // Value is never null. An absent scalar is the empty string, which is what IsAbsent tests
        // for.
        ArgumentNullException.ThrowIfNull(value);

        this.value = value;
        this.style = style;
        this.sourceText = sourceText;
        this.origin = origin;
    }

    /// <summary>
    /// Gets the resolved value, already unescaped, with implicit-scalar tags resolved: what the scalar means,
    /// never how it was quoted.
    /// </summary>
    public string Value => this.value;

    /// <summary>
    /// Gets how the scalar was written.
    /// </summary>
    public YamlScalarStyle Style => this.style;

    /// <summary>
    /// Gets the authored text preserved verbatim, or <c>null</c> when the scalar was built by editing.
    /// </summary>
    public string? SourceText => this.sourceText;

    /// <summary>
    /// Gets where the scalar this node carries came from. See <see cref="YamlScalarOrigin"/>: the distinction
    /// decides between the author's own spelling and one chosen for the value.
    /// </summary>
    public YamlScalarOrigin Origin => this.origin;

    /// <summary>
    /// Gets a value indicating whether the authored spelling was the plain style, the one a re-spelling
    /// most often has to choose differently.
    /// </summary>
    public bool IsPlain => (this.Style == YamlScalarStyle.Plain);

    /// <summary>
    /// Gets a value indicating whether the scalar was empty in the document rather than authored: a mapping key
    /// with no text after it, or a value likewise, which YAML reads as an empty scalar.
    /// </summary>
    /// <remarks>
    /// An empty <em>quoted</em> scalar is authored, <c>""</c> or <c>''</c>, while an empty plain scalar was not
    /// written at all: the only way a plain scalar in value position reads back empty is nothing after its colon.
    /// </remarks>
    public bool IsAbsent => this.Style == YamlScalarStyle.Plain && this.Value.Length == 0 && this.Origin != YamlScalarOrigin.String;

    /// <summary>
    /// Builds a scalar wrapping an arbitrary string, to be spelled by the caller's serializer.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>A node carrying it.</returns>
    public static YamlScalar String(string value) => new(value, YamlScalarStyle.Plain, null, YamlScalarOrigin.String);

    /// <summary>
    /// Builds a scalar wrapping exact yaml token text. The value is the same bytes. Used by callers when round-
    /// tripping an existing scalar verbatim.
    /// </summary>
    /// <param name="text">The exact yaml token text for the scalar.</param>
    /// <returns>A node carrying it.</returns>
    public static YamlScalar Literal(string text) => new(text, YamlScalarStyle.Plain, null, YamlScalarOrigin.Token);

    /// <summary>
    /// Builds a scalar that matches the empty text a document author leaves when a key holds one.
    /// </summary>
    /// <returns>An absent scalar, whose spelling is the empty text.</returns>
    public static YamlScalar Absent() => Literal(string.Empty);

    /// <summary>
    /// Decides whether this scalar holds the same content as another, allowing for it that one was read from a
    /// document while the other was built by editing.
    /// </summary>
    /// <param name="other">The scalar to compare with.</param>
    /// <returns>Whether the two hold the same content.</returns>
    /// <remarks>
    /// The values have to match exactly. Where one side was built as a string and the other was not, the other
    /// has to read as a string too; where neither was built as a string, both have to agree on whether they were
    /// written plain.
    /// </remarks>
    public bool ContentEquals(YamlScalar other)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (!string.Equals(this.Value, other.Value, StringComparison.Ordinal))
        {
            return false;
        }

        // A built string equals a read plain "true" only if that plain text would read back as a
        // string. Two read or token scalars have to agree on plainness instead, so "5" quoted and
        // 5 plain differ.
        var readAsString = this.Origin == YamlScalarOrigin.String
            ? other.Origin == YamlScalarOrigin.String || other.ReadsAsString
            : other.Origin == YamlScalarOrigin.String ? this.ReadsAsString : this.IsPlain == other.IsPlain;

        return readAsString;
    }

    /// <summary>
    /// Gets a value indicating whether the value as written reads as a string rather than some other type.
    /// </summary>
    private bool ReadsAsString => this.Style != YamlScalarStyle.Plain || !YamlImplicitTypes.ResolvesToNonString(this.Value);

    /// <inheritdoc/>
    public bool Equals(YamlScalar? other) => other is not null
        && this.Span == other.Span
        && this.Style == other.Style
        && this.Origin == other.Origin
        && string.Equals(this.Value, other.Value, StringComparison.Ordinal)
        && string.Equals(this.SourceText, other.SourceText, StringComparison.Ordinal);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(this.Value, this.Style, this.Origin, this.Span);

    /// <summary>
    /// Appends the scalar's members: the value and how it was written.
    /// </summary>
    /// <param name="builder">The builder to append to.</param>
    /// <returns>Whether anything was appended.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // The record base prints its own members first. A separator goes in only when it wrote
        // something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Value = ");
        builder.Append(this.Value);
        builder.Append(", Style = ");
        builder.Append(this.Style);
        builder.Append(", SourceText = ");
        builder.Append(this.SourceText);
        builder.Append(", Origin = ");
        builder.Append(this.Origin);
        builder.Append(", IsPlain = ");
        builder.Append(this.IsPlain);
        builder.Append(", IsAbsent = ");
        builder.Append(this.IsAbsent);

        return true;
    }
}
