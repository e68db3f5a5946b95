using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The address of one node within a YAML document: the segments from the document root down to the node, compared
/// ordinally. The empty path is the document root.
/// </summary>
/// <remarks>
/// Equality walks the segments, so a path compares by what it addresses rather than by how it was built: a path
/// loaded from a durable store equals the one produced by querying the live tree, and a node relocated by an edit
/// elsewhere in the document still matches a path remembered before that edit.
/// </remarks>
public sealed class YamlPath : IEquatable<YamlPath>
{
    private YamlPath(ImmutableArray<YamlPathSegment> segments)
    {
        this.Segments = segments;
    }

    /// <summary>
    /// The document root: the empty path.
    /// </summary>
    public static YamlPath Root { get; } = new(ImmutableArray<YamlPathSegment>.Empty);

    /// <summary>
    /// Gets the segments, outermost first.
    /// </summary>
    public ImmutableArray<YamlPathSegment> Segments { get; }

    /// <summary>
    /// Gets how deep the path reaches: the number of segments, zero for the root.
    /// </summary>
    public int Depth => this.Segments.Length;

    /// <summary>
    /// Gets a value indicating whether this is the document root, which has no segments and so no parent or key.
    /// </summary>
    public bool IsRoot => this.Segments.Length == 0;

    /// <summary>
    /// Gets the segment at the given depth.
    /// </summary>
    /// <param name="index">Zero-based, from the outermost segment.</param>
    /// <returns>The segment at that depth.</returns>
    public YamlPathSegment this[int index] => this.Segments[index];

    /// <summary>
    /// Gets the innermost segment, the one that identifies this node rather than ascending to it.
    /// </summary>
    /// <exception cref="InvalidOperationException">This is the <see cref="Root"/>, which has none.</exception>
    public YamlPathSegment Last => this.IsRoot
        ? throw new InvalidOperationException("The root path has no segments.")
        : this.Segments[^1];

    /// <summary>
    /// Gets the path of the node one level out: this path without its innermost segment.
    /// </summary>
    /// <exception cref="InvalidOperationException">This is the <see cref="Root"/>, whose parent does not exist.</exception>
    public YamlPath Parent => this.IsRoot
        ? throw new InvalidOperationException("The root path has no parent.")
        : new(this.Segments.RemoveAt(this.Segments.Length - 1));

    /// <summary>
    /// Builds the path of a node reached by an all-key walk from the root, for rows named in a hand-written table
    /// of facts rather than discovered by walking the document.
    /// </summary>
    /// <param name="keys">The keys from the document root down, outermost first.</param>
    /// <returns>The path they address.</returns>
    public static YamlPath Of(params ReadOnlySpan<string> keys)
    {
        // The builder is sized to exactly the key count, which MoveToImmutable requires; it throws
        // if the count and capacity differ.
        var segments = ImmutableArray.CreateBuilder<YamlPathSegment>(keys.Length);
        foreach (var key in keys)
        {
            segments.Add(YamlPathSegment.ForKey(key));
        }

        return new YamlPath(segments.MoveToImmutable());
    }

    /// <summary>
    /// Gets this path extended by one key.
    /// </summary>
    /// <param name="key">The key to extend by.</param>
    /// <returns>The extended path.</returns>
    public YamlPath Append(string key) => new(this.Segments.Add(YamlPathSegment.ForKey(key)));

    /// <summary>
    /// Gets this path extended by one element index.
    /// </summary>
    /// <param name="index">The index to extend by.</param>
    /// <returns>The extended path.</returns>
    public YamlPath Append(int index) => new(this.Segments.Add(YamlPathSegment.ForIndex(index)));

    /// <summary>
    /// Decides whether this path is exactly an all-key walk from the root, the read-side mirror of
    /// <see cref="Of"/> for detectors that resolve a known schema and so name the keys directly.
    /// </summary>
    /// <param name="keys">The keys from the document root down, outermost first.</param>
    /// <returns>Whether this path is those keys and nothing else.</returns>
    public bool Is(params ReadOnlySpan<string> keys)
    {
        // A prefix or extension of the keys is a different node, so the lengths have to match
        // before any key is compared.
        if (keys.Length != this.Segments.Length)
        {
            return false;
        }

        for (var i = 0; i < keys.Length; i++)
        {
            // An index segment presumably has no key, so it never equals a key here and an index
            // anywhere fails the match.
            if (!string.Equals(this.Segments[i].Key, keys[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decides whether this path addresses the same node as another, segment by segment, ignoring where each one
    /// sits in the file.
    /// </summary>
    /// <param name="other">The path to compare with.</param>
    /// <returns>Whether the two address the same node.</returns>
    public bool Equals(YamlPath? other) =>
        other is not null && this.Segments.SequenceEqual(other.Segments);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is YamlPath other && this.Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Segments are hashed in order, so paths with the same segments in another order hash
        // differently, in line with the ordinal SequenceEqual in Equals.
        var hash = default(HashCode);
        foreach (var segment in this.Segments)
        {
            hash.Add(segment);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Renders the path with dotted keys and bracketed indices, for diagnostics and for remembering a position
    /// between sessions.
    /// </summary>
    /// <returns><c>firewall.rules[2].source</c>, or an empty string for the root.</returns>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();

        foreach (var segment in this.Segments)
        {
            // Only a key after an earlier segment gets a dot. A leading key has none, and an index
            // takes no dot because it renders with its own brackets, as in rules[2].
            if (segment.IsKey && builder.Length > 0)
            {
                builder.Append('.');
            }

            builder.Append(segment.ToString());
        }

        return builder.ToString();
    }
}
