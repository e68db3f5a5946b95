using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>A string-keyed map of values.</summary>
public sealed record RunMap : RunValue, IEquatable<RunMap>
{
    /// <summary>A map over the given entries — the comparer every map is compared by.</summary>
    public RunMap(ImmutableSortedDictionary<string, RunValue> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // A map built with another comparer is re-keyed to ordinal. This keeps equality, hashing
        // and write order consistent across maps.
        Entries = entries.KeyComparer == StringComparer.Ordinal
            ? entries
            : entries.WithComparers(StringComparer.Ordinal);
    }

    /// <summary>The entries, ordinal-sorted by key.</summary>
    public ImmutableSortedDictionary<string, RunValue> Entries { get; }

    /// <inheritdoc />
    public override RunValueKind Kind => RunValueKind.Map;

    /// <summary>The value under the key, when the map carries one.</summary>
    public bool TryGet(string key, out RunValue value)
    {
        if (Entries.TryGetValue(key, out var found))
        {
            value = found;
            return true;
        }

        value = Null;
        return false;
    }

    /// <summary>This map with the key set to the value — every other entry unchanged.</summary>
    public RunMap With(string key, RunValue value)
    {
        // A null value is stored as Null. The entry is replaced on a new dictionary and this map
        // stays unchanged.
        return new RunMap(Entries.SetItem(key, value ?? Null));
    }

    /// <summary>
    /// Entrywise equality — the entry DICTIONARY's own equality is REFERENCE equality and its
    /// hash reflects enumeration order, so a generated record pair would compare two maps and
    /// hash the same map differently (GTUI.20 §8.2). Entries are ordinal-sorted, so both sides
    /// enumerate the same way.
    /// </summary>
    public bool Equals(RunMap? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (Entries.Count != other.Entries.Count)
        {
            return false;
        }

        foreach (var (key, value) in Entries)
        {
            // Entry counts already match, so if every key here is found with an equal value, the
            // maps are equal.
            if (!other.Entries.TryGetValue(key, out var otherValue) || !value.Equals(otherValue))
            {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Entries.Count);
        foreach (var (key, value) in Entries)
        {
            // Both maps enumerate in ordinal order, so maps that are equal fold the same key and
            // value sequence into the same hash.
            hash.Add(key, StringComparer.Ordinal);
            hash.Add(value);
        }

        return hash.ToHashCode();
    }
}
