using System.Collections;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// The features a server advertised, as filed on the account record: a read-only list that
/// compares by its items, so two records with the same features are equal.
/// </summary>
public sealed class ZensavexFeatureList(string[] features) : IReadOnlyList<string>, IEquatable<ZensavexFeatureList>
{
    private readonly string[] _features = features ?? [];

    public string this[int index] => _features[index];

    public int Count => _features.Length;

    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_features).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _features.GetEnumerator();

    public bool Equals(ZensavexFeatureList? other) =>
        other is not null && _features.AsSpan().SequenceEqual(other._features);

    public override bool Equals(object? obj) => Equals(obj as ZensavexFeatureList);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var feature in _features) hash.Add(feature, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
