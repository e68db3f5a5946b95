using Zensavex.Domain.Validation;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// The canonical folder-local path identity for cloud folder sessions. The value
/// is Unicode NFC, relative to the selected remote folder, slash-separated, and
/// never includes host or account identity.
/// </summary>
public readonly struct FolderPathKey : IEquatable<FolderPathKey>
{
    private readonly string? _value;

    private FolderPathKey(string value) => _value = value;

    public static readonly FolderPathKey Root = new(string.Empty);

    public string Value => _value ?? string.Empty;

    public bool IsRoot => Value.Length == 0;

    public IReadOnlyList<string> Components =>
        IsRoot ? Array.Empty<string>()
        : Value.Split('/');

    /// <summary>Parses an already-separator-normalized relative path.</summary>
    public static FolderPathKey From(string? relativePath)
    {
        if (!TryFrom(relativePath, out var key, out var reason))
        {
            throw new ArgumentException(reason, nameof(relativePath));
        }
        return key;
    }

    /// <summary>Single source for structural validation and NFC normalization.</summary>
    public static bool TryFrom(
        string? relativePath, out FolderPathKey key, out string? reason)
    {
        key = Root;
        // The Windows path API sees "C:\Users\..." as an absolute host path.
        // Normalize separators only on Windows so POSIX still treats '\\' as a
        // literal filename character.
        if (relativePath != null && OperatingSystem.IsWindows())
        {
            relativePath = relativePath.Replace('\\', '/');
            if (relativePath.Length >= 2 && relativePath[1] == ':' &&
                char.IsAsciiLetter(relativePath[0]))
            {
                reason = "The path must be relative to the folder.";
                return false;
            }
        }

        reason = FolderPathRules.StructuralReason(relativePath);
        if (reason != null) return false;

        string value;
        try
        {
            value = relativePath!.Normalize(System.Text.NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            reason = "The name isn't valid Unicode.";
            return false;
        }

        key = new FolderPathKey(value);
        return true;
    }

    public FolderPathKey Append(string? relativePath)
    {
        var child = From(relativePath);
        if (IsRoot) return child;
        return new FolderPathKey(Value + "/" + child.Value);
    }

    public bool Equals(FolderPathKey other) => string.Equals(
        Value, other.Value, StringComparison.Ordinal);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Value = ");
        builder.Append(Value);
        builder.Append(", IsRoot = ");
        builder.Append(IsRoot.ToString());
        builder.Append(", Components = ");
        builder.Append(Components);
        return true;
    }

    public static bool operator !=(FolderPathKey left, FolderPathKey right) => !(left == right);
    public static bool operator ==(FolderPathKey left, FolderPathKey right) => left.Equals(right);
    public override bool Equals(object? obj) => obj is FolderPathKey key && Equals(key);
}

/// <summary>Ordinal or ordinal-ignore-case comparisons over validated <see cref="FolderPathKey"/> values.</summary>
public sealed class FolderPathComparer : IEqualityComparer<FolderPathKey>,
    IComparer<FolderPathKey>
{
    public static readonly FolderPathComparer CaseSensitive =
        new(StringComparison.Ordinal);
    public static readonly FolderPathComparer CaseInsensitive =
        new(StringComparison.OrdinalIgnoreCase);

    private readonly StringComparer _strings;

    private FolderPathComparer(StringComparison comparison)
    {
        Comparison = comparison;
        _strings = StringComparer.FromComparison(comparison);
    }

    public static FolderPathComparer For(bool caseSensitive) =>
        caseSensitive ? CaseSensitive : CaseInsensitive;

    public StringComparison Comparison { get; }
    public bool IsCaseSensitive => Comparison == StringComparison.Ordinal;

    public bool Equals(FolderPathKey x, FolderPathKey y) =>
        string.Equals(x.Value, y.Value, Comparison);
    public int GetHashCode(FolderPathKey key) => _strings.GetHashCode(key.Value);

    /// <summary>
    /// Compares full path components rather than raw strings; otherwise a direct
    /// child such as <c>foo/bar</c> can sort after <c>foo.txt</c> and produce an
    /// unstable or misleading display order.
    /// </summary>
    public int Compare(FolderPathKey x, FolderPathKey y)
    {
        var left = x.Components;
        var right = y.Components;
        var shared = Math.Min(left.Count, right.Count);
        for (var i = 0; i < shared; i++)
        {
            var item = string.Compare(left[i], right[i], Comparison);
            if (item != 0) return item;
        }
        return left.Count.CompareTo(right.Count);
    }

    public bool IsSameOrUnder(FolderPathKey path, FolderPathKey ancestor)
    {
        if (ancestor.IsRoot) return true;
        var candidate = path.Value;
        var parent = ancestor.Value;
        if (candidate.Length == parent.Length)
        {
            return string.Equals(candidate, parent, Comparison);
        }
        return candidate.Length > parent.Length &&
            candidate[parent.Length] == '/' &&
            string.Compare(candidate, 0, parent, 0, parent.Length, Comparison) == 0;
    }

    public bool IsStrictlyUnder(FolderPathKey path, FolderPathKey ancestor) =>
        IsSameOrUnder(path, ancestor) && !Equals(path, ancestor);
}
