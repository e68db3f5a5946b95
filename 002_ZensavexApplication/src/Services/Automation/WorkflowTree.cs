using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Reading and copy-on-write editing of a parsed workflow tree, keyed by
/// <see cref="YamlPath"/>.
///
/// <para>Everything here is immutable: "editing" returns a new tree and shares
/// every untouched subtree, so the tree that was passed in is left as it is.</para>
/// </summary>
internal static class WorkflowTree
{
    /// <summary>The node at <paramref name="path"/>, or null when something along the way is missing.</summary>
    public static YamlNode? Get(YamlMapping root, YamlPath path)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);

        YamlNode? node = root;
        foreach (YamlPathSegment segment in path.Segments)
        {
            // A negative index is not checked here, and a key segment applied to a sequence, or an
            // index applied to a mapping, gives null.
            node = segment.IsKey
                ? (node as YamlMapping)?.Get(segment.Key)
                : node is YamlSequence sequence && segment.Index < sequence.Items.Length
                    ? sequence.Items[segment.Index].Value
                    : null;

            if (node is null)
            {
                return null;
            }
        }
        return node;
    }

    /// <summary>
    /// Replaces the node at <paramref name="path"/> with the result of
    /// <paramref name="update"/>. Every mapping and sequence on the way down is
    /// copied, so the tree that was passed in is untouched.
    /// </summary>
    /// <exception cref="InvalidOperationException">There is no node at the path.</exception>
    public static YamlMapping Update(
        YamlMapping root,
        YamlPath path,
        Func<YamlNode?, YamlNode> update)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(update);

        return (YamlMapping)Update(root, path, depth: 0, update);
    }

    private static YamlNode Update(
        YamlNode node,
        YamlPath path,
        int depth,
        Func<YamlNode?, YamlNode> update)
    {
        if (depth == path.Depth)
        {
            return update(node);
        }

        YamlPathSegment segment = path[depth];
        switch (node)
        {
            // A missing key is an error here. Only Set creates keys.
            case YamlMapping mapping when segment.IsKey && mapping.Get(segment.Key) is { } child:
                return mapping.With(segment.Key, Update(child, path, depth + 1, update));

            case YamlSequence sequence when !segment.IsKey && segment.Index < sequence.Items.Length:
                return sequence.With(
                    segment.Index,
                    Update(sequence.Items[segment.Index].Value, path, depth + 1, update));

            default:
                throw new InvalidOperationException($"There is no '{path}' in the tree.");
        }
    }

    /// <summary>
    /// Removes the entry at <paramref name="path"/> from its owning mapping or
    /// sequence. Removing something that is not there returns the tree unchanged.
    /// </summary>
    /// <exception cref="ArgumentException">The root cannot be removed.</exception>
    public static YamlMapping Remove(YamlMapping root, YamlPath path)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);

        if (path.IsRoot)
        {
            throw new ArgumentException("The root cannot be removed.", nameof(path));
        }
        // Removing something absent returns the same instance, so callers can tell that nothing
        // changed by reference.
        if (Get(root, path) is null)
        {
            return root;
        }

        YamlPathSegment last = path.Last;
        // Only the parent is rebuilt. If its kind does not match the last segment, it is returned
        // as it is.
        return Update(root, path.Parent, parent => (parent, last) switch
        {
            (YamlMapping mapping, { IsKey: true } segment) => mapping.Without(segment.Key),
            (YamlSequence sequence, { IsKey: false } segment) => sequence.Without(segment.Index),
            _ => parent,
        });
    }

    /// <summary>
    /// Writes <paramref name="value"/> at <paramref name="path"/>. A key that is
    /// added is placed where the write rules order it (see
    /// <see cref="InsertCanonical"/>).
    ///
    /// <para>A missing leaf key is created. A missing deeper key is created too,
    /// as an empty mapping, and an absent scalar on the way is treated as one.
    /// Null is returned when the path runs through anything else, or through a
    /// sequence index that is out of range.</para>
    /// </summary>
    /// <exception cref="ArgumentException">The root cannot be set.</exception>
    public static YamlMapping? Set(
        YamlMapping root,
        YamlPath path,
        YamlNode value,
        YamlWriteRules rules)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(rules);

        if (path.IsRoot)
        {
            throw new ArgumentException("The root cannot be set.", nameof(path));
        }
        return Set(root, path, depth: 0, value, rules) as YamlMapping;
    }

    private static YamlNode? Set(
        YamlNode node,
        YamlPath path,
        int depth,
        YamlNode value,
        YamlWriteRules rules)
    {
        if (depth == path.Depth)
        {
            return value;
        }

        YamlPathSegment segment = path[depth];
        // The key path of the mapping that owns this segment, so the write rules order the new key
        // among its siblings and not by the leaf path.
        YamlPath soFar = Prefix(path, depth);
        switch (segment.IsKey)
        {
            // A mapping is walked as is, and an absent scalar is treated as an empty mapping so a
            // null-valued key can gain children. Any other scalar, or a sequence, ends the write
            // with null.
            case true when (node switch
            {
                YamlMapping existingMapping => existingMapping,
                YamlScalar { IsAbsent: true } => YamlMapping.Empty,
                _ => null,
            }) is { } mapping:
                YamlNode? existing = mapping.Get(segment.Key);
                // A missing leaf starts from the value itself and a missing inner key from an
                // empty mapping. For the path a.b.c on an empty root, b and then a are created as
                // mappings holding only c.
                YamlNode? rewritten = Set(
                    existing ?? (depth + 1 == path.Depth ? value : YamlMapping.Empty),
                    path,
                    depth + 1,
                    value,
                    rules);
                // A failure deeper down cancels the whole write instead of leaving half-created
                // keys behind.
                if (rewritten is null)
                {
                    return null;
                }
                // An existing key keeps its position, and only a newly created key is placed by
                // the write rules.
                return existing is not null
                    ? mapping.With(segment.Key, rewritten)
                    : InsertCanonical(mapping, soFar, new YamlEntry(segment.Key, rewritten), rules);

            case false when node is YamlSequence sequence && segment.Index < sequence.Items.Length:
                YamlNode? rewrittenItem = Set(
                    sequence.Items[segment.Index].Value, path, depth + 1, value, rules);
                return rewrittenItem is null ? null : sequence.With(segment.Index, rewrittenItem);

            default:
                return null;
        }
    }

    /// <summary>
    /// Inserts an entry into <paramref name="mapping"/> at the position the write
    /// rules dictate for <paramref name="path"/>: the entry goes first when the
    /// rules order it first, right after its predecessor in that order otherwise,
    /// and is appended when the rules leave it out.
    /// </summary>
    public static YamlMapping InsertCanonical(
        YamlMapping mapping,
        YamlPath path,
        YamlEntry entry,
        YamlWriteRules rules)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(rules);

        // The rules are asked to order the mapping with the entry already in it, so the entry's
        // position is known among its real siblings.
        YamlMapping appended = mapping with { Entries = mapping.Entries.Add(entry) };
        ImmutableArray<YamlEntry> ordered = rules.OrderEntries(path, appended);
        // This is found by reference, so it still works when an equal entry with the same key is
        // already in the mapping.
        int position = IndexOf(ordered, entry);

        if (position == 0)
        {
            return mapping.WithInserted(0, entry);
        }
        // A negative position means the rules dropped the entry from their ordering, and it then
        // goes last.
        if (position < 0)
        {
            return appended;
        }

        // The entry goes right after the neighbour it follows in rule order, and the rest of the
        // original order is kept. If the ordered list is x, new, y and the mapping is y, x, the
        // result is y, x, new.
        int predecessor = IndexOf(mapping.Entries, ordered[position - 1]);
        return mapping.WithInserted(predecessor + 1, entry);
    }

    private static int IndexOf(ImmutableArray<YamlEntry> entries, YamlEntry entry)
    {
        for (int i = 0; i < entries.Length; i++)
        {
            // Reference identity is used because two entries that compare equal as records can
            // still be different entries.
            if (ReferenceEquals(entries[i], entry))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>The path made of the first <paramref name="length"/> segments of <paramref name="path"/>.</summary>
    private static YamlPath Prefix(YamlPath path, int length)
    {
        YamlPath result = YamlPath.Root;
        for (int i = 0; i < length; i++)
        {
            result = path[i].IsKey ? result.Append(path[i].Key) : result.Append(path[i].Index);
        }
        return result;
    }
}
