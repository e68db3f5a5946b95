using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>An ordered list of values.</summary>
public sealed record RunList : RunValue, IEquatable<RunList>
{
    /// <summary>A list over the given elements — a default (uninitialised) array is the empty list.</summary>
    public RunList(ImmutableArray<RunValue> items)
    {
        // A default array would throw when iterated, so it is normalised to empty. Null elements
        // also become Null.
        Items = items.IsDefault ? ImmutableArray<RunValue>.Empty : [.. items.Select(i => i ?? Null)];
    }

    /// <summary>The elements, in order.</summary>
    public ImmutableArray<RunValue> Items { get; }

    /// <inheritdoc />
    public override RunValueKind Kind => RunValueKind.List;

    /// <summary>
    /// List equality is ARRAY equality — element for element, in order (GTUI.20 §8.2). The RECORD
    /// equality an array field brings would compare references, and a by-value equality the
    /// language promises may not depend on how a list happens to have been spelled; hashing
    /// consumes element hashes so that composition stays contract-safe.
    /// </summary>
    public bool Equals(RunList? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (Items.Length != other.Items.Length)
        {
            return false;
        }

        for (var i = 0; i < Items.Length; i++)
        {
            // The comparison recurses through each element's own value equality, so nested lists
            // and maps compare deeply.
            if (!Items[i].Equals(other.Items[i]))
            {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // The length is mixed in so that lists of different lengths are less likely to share a
        // hash.
        hash.Add(Items.Length);
        foreach (var item in Items)
        {
            // Element hashes are used in order, which matches the order-sensitive equality above.
            hash.Add(item);
        }

        return hash.ToHashCode();
    }
}
