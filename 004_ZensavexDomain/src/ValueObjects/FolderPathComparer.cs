namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// How two paths under one folder are compared with one another.
/// </summary>
/// <remarks>
/// <para>
/// The form of a path is fixed, so it does not say whether two paths are the same file. On a case
/// sensitive file system <c>a.txt</c> and <c>A.txt</c> are unrelated files; on a case-insensitive
/// one they are one, whichever spelling a program happens to use.
/// </para>
/// <para>
/// Comparison is culture-invariant in both cases. A path is an identifier rather than text to be
/// sorted or searched, so the user's culture, which is different on every host in a room, must not
/// take part.
/// </para>
/// </remarks>
public sealed class FolderPathComparer : IEqualityComparer<FolderPathKey>, IComparer<FolderPathKey>
{
    /// <summary>
    /// Exact, for a case-sensitive disk.
    /// </summary>
    public static readonly FolderPathComparer CaseSensitive = new(StringComparison.Ordinal);

    /// <summary>
    /// Case-folded, for a case-insensitive disk: two entries that differ only in case are one file.
    /// </summary>
    public static readonly FolderPathComparer CaseInsensitive = new(StringComparison.OrdinalIgnoreCase);

    private FolderPathComparer(StringComparison comparison)
    {
        Comparison = comparison;
        _strings = StringComparer.FromComparison(comparison);
    }

    public StringComparison Comparison { get; }

    public bool IsCaseSensitive => Comparison is StringComparison.Ordinal;

    private readonly StringComparer _strings;

    public bool Equals(FolderPathKey x, FolderPathKey y)
        => string.Equals(x.Value, y.Value, Comparison);

    /// <summary>
    /// The hash uses the same comparison as Equals, so keys differing only in case share a hash
    /// under CaseInsensitive.
    /// </summary>
    public int GetHashCode(FolderPathKey key) => _strings.GetHashCode(key.Value);

    /// <summary>
    /// Compared per component, so "a/b" sorts before "a-b" even though '-' is below '/' in ordinal
    /// order; a parent sorts before its children.
    /// </summary>
    public int Compare(FolderPathKey x, FolderPathKey y)
    {
        var xs = x.Components;
        var ys = y.Components;
        for (var i = 0; i < Math.Min(xs.Count, ys.Count); i++)
        {
            var result = string.Compare(xs[i], ys[i], Comparison);
            if (result != 0)
            {
                return result;
            }
        }

        // With all shared components equal, the shorter path is the ancestor and comes first.
        return xs.Count.CompareTo(ys.Count);
    }

    /// <summary>
    /// Whether one path is the other or the one under it. A component boundary rather than a prefix:
    /// folder C is outside folder Cat.
    /// </summary>
    public bool IsSameOrUnder(FolderPathKey path, FolderPathKey ancestor)
    {
        // The folder contains every path, including itself.
        if (ancestor.IsRoot)
        {
            return true;
        }

        var subject = path.Value;
        var root = ancestor.Value;
        if (subject.Length == root.Length)
        {
            return string.Equals(subject, root, Comparison);
        }

        // The slash right after the ancestor's length is what puts "Cat" outside "C": "Cat"[1] is
        // 'a', not '/'.
        return subject.Length > root.Length
            && subject[root.Length] == '/'
            && string.Compare(subject, 0, root, 0, root.Length, Comparison) == 0;
    }

    /// <summary>
    /// Equality uses this comparer's case rule, so on a case-insensitive disk "A" is not strictly
    /// under "a".
    /// </summary>
    public bool IsStrictlyUnder(FolderPathKey path, FolderPathKey ancestor)
        => IsSameOrUnder(path, ancestor) && !Equals(path, ancestor);

    /// <summary>
    /// The comparer for a disk: exact when it is case sensitive, case-folded otherwise.
    /// </summary>
    public static FolderPathComparer For(bool caseSensitive) => caseSensitive ? CaseSensitive : CaseInsensitive;
}
