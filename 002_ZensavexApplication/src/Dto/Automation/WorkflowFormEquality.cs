using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The element-wise equality and hash the form records' <c>ImmutableArray</c> collections lack: a
/// record is compared by *reference* for a sequence unless someone lines the elements up by hand,
/// which is what every <c>WorkflowForm</c> record in this codebase already does—and forgetting it is
/// how two forms that present identical rows come to compare unequal, hence redrawn, hence a field
/// retyped mid-edit gone.
/// </summary>
internal static class WorkflowFormEquality
{
    public static bool Same<T>(ImmutableArray<T> a, ImmutableArray<T> b)
    {
        // A default array has no elements to read, so it is compared as empty; a default and an
        // empty array are therefore equal.
        var left = a.IsDefault ? ImmutableArray<T>.Empty : a;
        var right = b.IsDefault ? ImmutableArray<T>.Empty : b;
        // Differing lengths settle inequality before any element is compared.
        if (left.Length != right.Length)
            return false;

        // Elements use their own Equals, so records compare by value and strings ordinally.
        var comparer = EqualityComparer<T>.Default;
        for (var i = 0; i < left.Length; i++)
            if (!comparer.Equals(left[i], right[i]))
                return false;

        return true;
    }

    /// <summary>
    /// Default is hashed as empty so that it hashes the same as an empty array, matching Same.
    /// </summary>
    public static int Hash<T>(ImmutableArray<T> items)
    {
        var hash = new HashCode();
        // Order matters: the same elements in another order give a different hash, as Same treats
        // them as unequal.
        foreach (var item in items.IsDefault ? ImmutableArray<T>.Empty : items)
            hash.Add(item);
        return hash.ToHashCode();
    }
}
