using System.Diagnostics.CodeAnalysis;

namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// A parsed TOML table: an ordered key → value map with typed accessor methods. Every accessor returns
/// <c>null</c> when the key is absent or holds a different shape — the resolver's layer reads are
/// "does this key exist and what shape is it", not "is this document valid".
/// </summary>
internal sealed record TomlTable : TomlNode, IReadOnlyDictionary<string, TomlNode>
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, and the ordered map
    /// keeps entries in insertion order for enumeration.
    /// </summary>
    private readonly OrderedDictionary<string, TomlNode> _entries =
        new(StringComparer.Ordinal);

    /// <summary>
    /// True for a table built by an inline table (<c>name = { a = 1 }</c>) or an inline-established
    /// subtable.
    /// </summary>
    public bool IsInline { get; }

    internal TomlTable(bool isInline = false) => IsInline = isInline;

    public string? GetString(string key) => _entries.TryGetValue(key, out var node) && node is TomlString str ? str.Value : null;

    public bool? GetBool(string key) => _entries.TryGetValue(key, out var node) && node is TomlBool b ? b.Value : null;

    /// <summary>
    /// Returns null both when the key is absent and when it holds a non-table value; the caller
    /// cannot tell the two apart.
    /// </summary>
    public TomlTable? GetTable(string key) => _entries.TryGetValue(key, out var node) ? node as TomlTable : null;

    /// <summary>All entries of a TOML array that are strings, or <c>null</c> if the key is absent or not an
    /// array <i>of strings</i>. A mixed-type array is rejected as a whole rather than partially honored —
    /// silently skipping non-string entries would hand back a different list than was written.</summary>
    public IReadOnlyList<string>? GetStringArray(string key)
    {
        if (!_entries.TryGetValue(key, out var node) || node is not TomlArray array) return null;
        var strings = new string[array.Items.Count];
        for (var i = 0; i < strings.Length; i++)
        {
            // One non-string element rejects the whole array, so the caller never receives a
            // shortened list; an empty array yields an empty list, not null.
            if (array.Items[i] is not TomlString str) return null;
            strings[i] = str.Value;
        }
        return strings;
    }

    // IReadOnlyDictionary<string, TomlNode> surface, for callers that genuinely want to enumerate a table
    // rather than address a single key. Mutation goes through Add, never through the dictionary interface.
    public IEnumerable<string> Keys => _entries.Keys;
    public IEnumerable<TomlNode> Values => _entries.Values;
    public int Count => _entries.Count;
    public bool ContainsKey(string key) => _entries.ContainsKey(key);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out TomlNode value) => _entries.TryGetValue(key, out value);

    /// <summary>
    /// Same lookup as TryGetValue, but annotated so the out value is known to be non-null on
    /// success without a null check.
    /// </summary>
    public bool TryGet(string key, [NotNullWhen(true)] out TomlNode? value) => _entries.TryGetValue(key, out value);

    public TomlNode this[string key] => _entries[key];

    public IEnumerator<KeyValuePair<string, TomlNode>> GetEnumerator() => _entries.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => $"TomlTable {{ Count = {Count}, IsInline = {IsInline} }}";

    /// <summary>Internal-only mutator, used while building a table. Not part of the public read
    /// contract.</summary>
    internal void Add(string key, TomlNode value) => _entries.Add(key, value);
}
