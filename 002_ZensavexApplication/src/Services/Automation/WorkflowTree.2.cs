using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation;

/// <summary>
///     Functions that take a tree and a path to a spot, and that read the value at the spot or return another
///     tree with it removed, set or updated.
/// </summary>
internal static class WorkflowTree
{
    /// <summary>
    ///     Returns the value at path (null when the path leads nowhere in the tree).
    /// </summary>
    public static YamlNode? Get(YamlMapping root, YamlPath path)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);

        YamlNode? current = root;
        foreach (var segment in path.Segments)
        {
            // A key segment on a sequence, or an index segment on a mapping or scalar, yields null
            // and stops the walk, so a wrong container kind reads as "nothing there".
            current = segment.IsKey
                ? (current as YamlMapping)?.Get(segment.Key!)
                : current as YamlSequence is { } sequence && segment.Index < sequence.Items.Length
                    ? sequence.Items[segment.Index].Value
                    : null;
            if (current is null) return null;
        }

        return current;
    }

    /// <summary>
    ///     The tree with update applied to the value at path. Throws when path leads nowhere - updates set existing
    ///     spots.
    /// </summary>
    public static YamlMapping Update(YamlMapping root, YamlPath path, Func<YamlNode?, YamlNode?> update)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(update);

        return (YamlMapping)Update(root, path, 0, update);
    }

    private static YamlNode Update(YamlNode node, YamlPath path, int depth, Func<YamlNode?, YamlNode?> update)
    {
        // At the end of the path the callback's result replaces the node; it is trusted to be
        // non-null, so returning null here would put null into the parent container.
        if (depth == path.Depth) return update(node)!;

        var segment = path[depth];
        switch (node)
        {
            case YamlMapping mapping when segment.IsKey && mapping.Get(segment.Key!) is { } existing:
                // Containers are rebuilt only along the path; every sibling subtree is shared with
                // the old tree rather than copied.
                return mapping.With(segment.Key!, Update(existing, path, depth + 1, update));
            case YamlSequence sequence when !segment.IsKey && segment.Index < sequence.Items.Length:
                return sequence.With(segment.Index, Update(sequence.Items[segment.Index].Value, path, depth + 1, update));
            default:
                throw new InvalidOperationException($"There is no '{path}' in the tree.");
        }
    }

    /// <summary>
    ///     The tree without the value at path. A path leading nowhere is a no-op; the root cannot be removed.
    /// </summary>
    public static YamlMapping Remove(YamlMapping root, YamlPath path)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);
        if (path.IsRoot) throw new ArgumentException("The root cannot be removed.", nameof(path));
        // Checking first keeps Remove from throwing: Update below would fail on a missing parent,
        // but a missing target is meant to be a no-op.
        if (Get(root, path) is null) return root;

        var last = path.Last;
        // The parent is updated rather than the target itself, because only the container can drop
        // its own entry or item.
        return Update(root, path.Parent, parent => parent switch
        {
            YamlMapping m when last.IsKey => m.Without(last.Key!),
            YamlSequence s when !last.IsKey => s.Without(last.Index),
            _ => parent,
        });
    }

    /// <summary>
    ///     The tree with value set at path, filling in the containers along the way (an absent scalar becomes an empty
    ///     mapping; a new key is put where the write rules order it, anywhere else at the end). Null when the path
    ///     names a position an existing container does not have, or fills in across a kind of container that is not
    ///     the one the segment suggests.
    /// </summary>
    public static YamlMapping? Set(YamlMapping root, YamlPath path, YamlNode value, YamlWriteRules rules)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(rules);
        if (path.IsRoot) throw new ArgumentException("The root cannot be set.", nameof(path));

        return Set(root, path, 0, value, rules) as YamlMapping;
    }

    private static YamlNode? Set(YamlNode node, YamlPath path, int depth, YamlNode value, YamlWriteRules rules)
    {
        if (depth == path.Depth) return value;

        var segment = path[depth];
        // The path up to, not including, this segment names the mapping a new key lands in, which
        // is where the write rules look up the order.
        var siblingPath = Prefix(path, depth);
        if (segment.IsKey)
        {
            var mapping = node switch
            {
                YamlMapping found => found,
                YamlScalar { IsAbsent: true } => YamlMapping.Empty,
                _ => null,
            };
            if (mapping is null) return null;

            var existing = mapping.Get(segment.Key!);
            // A missing key at the last segment is seeded with the value itself (the recursion
            // returns it at once); deeper, it is seeded with an empty mapping to be filled in.
            var filled = Set(existing ?? (depth + 1 == path.Depth ? value : YamlMapping.Empty), path, depth + 1, value, rules);
            if (filled is null) return null;
            return existing is not null
                ? mapping.With(segment.Key!, filled)
                : InsertCanonical(mapping, siblingPath, new YamlEntry(segment.Key!, filled), rules);
        }

        // Index segments never grow a sequence: an index at or past the end, or a non-sequence
        // here, fails the whole Set with null.
        if (node is not YamlSequence sequence || segment.Index >= sequence.Items.Length) return null;

        var item = Set(sequence.Items[segment.Index].Value, path, depth + 1, value, rules);
        return item is not null ? sequence.With(segment.Index, item) : null;
    }

    /// <summary>
    ///     The mapping with entry inserted where the write rules order it at path (at the end when they leave it
    ///     out).
    /// </summary>
    public static YamlMapping InsertCanonical(YamlMapping mapping, YamlPath path, YamlEntry entry, YamlWriteRules rules)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(rules);

        // The rules see the mapping with the new entry already in it, so they can place it among
        // its future siblings.
        var merged = mapping with { Entries = mapping.Entries.Add(entry) };
        var ordered = rules.OrderEntries(path, merged);
        // Lookup is by reference, so an existing entry with the same key and value is never
        // mistaken for the new one.
        var position = IndexOf(ordered, entry);
        // Position 0 puts the entry first; -1 means the rules dropped it, and it stays where Add
        // put it, at the end.
        if (position <= 0) return position < 0 ? merged : mapping.WithInserted(0, entry);

        // The entry goes right after whatever the rules put before it, keeping the existing order
        // of the others. For example, rules ordering [a, new, b] over existing [b, a] give [b, a,
        // new].
        var right = IndexOf(mapping.Entries, ordered[position - 1]);
        return mapping.WithInserted(right + 1, entry);
    }

    private static int IndexOf(ImmutableArray<YamlEntry> entries, YamlEntry entry)
    {
        for (var index = 0; index < entries.Length; index++)
            if (ReferenceEquals(entries[index], entry))
                return index;
        return -1;
    }

    private static YamlPath Prefix(YamlPath path, int length)
    {
        var prefix = YamlPath.Root;
        for (var index = 0; index < length; index++)
            prefix = path[index].IsKey ? prefix.Append(path[index].Key!) : prefix.Append(path[index].Index);
        return prefix;
    }
}
