using System.Collections.ObjectModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Keeps a bound collection's instances alive across live refreshes. Replacing a bound
/// collection's contents — <c>Clear</c> + re-<c>Add</c>, or swapping in a new instance — tears
/// down every visual subscribed to the old items; under the accessibility backend the focused
/// one completes late with a native null reference. Reconciling in place keeps a row
/// whose identity didn't change untouched, then removes, inserts and moves rows by key — so
/// the user's focus and the collection's scroll position survive the refresh (LEARNING-14).
/// </summary>
internal static class NodeReconciler
{
    /// <summary>Reconcile on a Guid identity key.</summary>
    public static void ReconcileById<T>(ObservableCollection<T> target, IReadOnlyList<T> desired,
        Func<T, Guid> idOf)
        => ReconcileByKey(target, desired, idOf);

    /// <summary>Reconcile on any stable key — for collections identified by a string rather
    /// than a Guid, e.g. the Activity quad's artifact families (LEARNING-25).</summary>
    public static void ReconcileByKey<T, TKey>(ObservableCollection<T> target,
        IReadOnlyList<T> desired, Func<T, TKey> keyOf, IEqualityComparer<TKey>? comparer = null)
    {
        // Keys are matched with one comparer throughout, so the removal pass and the placement
        // pass agree on identity.
        comparer ??= EqualityComparer<TKey>.Default;
        var keep = desired.Select(keyOf).ToHashSet(comparer);
        // Walks backwards so RemoveAt does not shift indices still to be visited.
        for (var i = target.Count - 1; i >= 0; i--)
            if (!keep.Contains(keyOf(target[i]))) target.RemoveAt(i);
        for (var i = 0; i < desired.Count; i++)
        {
            var item = desired[i];
            var key = keyOf(item);
            var at = -1;
            // Searches only from i onward, since positions before i already hold their final
            // items.
            for (var j = i; j < target.Count; j++)
                if (comparer.Equals(keyOf(target[j]), key)) { at = j; break; }
            // A missing key is inserted; a found one is moved, so an unchanged row keeps its
            // instance and is never replaced.
            if (at < 0) target.Insert(i, item);
            else if (at != i) target.Move(at, i);
        }
    }
}
