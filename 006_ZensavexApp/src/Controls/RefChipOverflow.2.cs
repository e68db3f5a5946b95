using System.Linq;
using Zensavex.Domain.Graph;

namespace Zensavex.App.Controls;

/// <summary>
/// Result of splitting a row's RefChips per the overflow rule:
/// >4 chips → 3 visible + a "+N" affordance carrying the remainder.
/// </summary>
/// <param name="Visible">The chips rendered inline.</param>
/// <param name="Overflow">The chips behind the "+N" affordance (empty when no overflow).</param>
public sealed record RefChipOverflowResult(
    IReadOnlyList<RefChip> Visible,
    IReadOnlyList<RefChip> Overflow)
{
    /// <summary>Whether a "+N" affordance should render (i.e. Overflow.Count > 0).</summary>
    public bool HasOverflow => Overflow.Count > 0;

    /// <summary>The accessible label for the "+N" affordance, e.g. "+3".</summary>
    public string OverflowLabel => $"+{Overflow.Count}";

    /// <summary>Newline-joined overflow chip labels, suitable for a tooltip.</summary>
    public string OverflowTooltip => string.Join("\n", Overflow.Select(r => r.Label));
}

/// <summary>
/// Splits a row's ordered RefChips into the visible set and the overflow set.
/// </summary>
public static class RefChipOverflow
{
    /// <summary>Maximum chips shown inline before the "+N" affordance kicks in.</summary>
    public const int CollapseThreshold = 4;

    /// <summary>How many chips remain visible when collapse is in effect.</summary>
    public const int VisibleWhenCollapsed = 3;

    /// <summary>
    /// Splits <paramref name="refs"/>: ≤4 chips show every chip; >4 show the first 3 after
    /// ranking by kind (a detached chip is promoted into the visible trio when it would
    /// otherwise be hidden) and collapse the rest into Overflow.
    /// </summary>
    public static RefChipOverflowResult Split(IReadOnlyList<RefChip> refs)
    {
        // Null and empty input both yield two empty lists, so HasOverflow is false and callers
        // need no null check.
        if (refs is null || refs.Count == 0)
        {
            return new RefChipOverflowResult(Array.Empty<RefChip>(), Array.Empty<RefChip>());
        }

        if (refs.Count <= CollapseThreshold)
        {
            // Up to four chips pass through unranked, since hiding one chip behind "+1" would save
            // no space.
            return new RefChipOverflowResult(refs, Array.Empty<RefChip>());
        }

        // Rank chips by kind. The sort is stable, so the upstream visual order within a rank
        // is preserved.
        var prioritized = refs.OrderBy(r => KindRank(r.Kind)).ToList();

        // Promote the first detached chip into the visible trio if none of the first three is detached.
        var visibleIndices = Enumerable.Range(0, VisibleWhenCollapsed).ToList();
        // Five or more chips are guaranteed here, so indices 0 to 2 always exist in prioritized.
        var hasDetachedInVisible = visibleIndices.Any(i => prioritized[i].Kind == RefChipKind.Detached);
        if (!hasDetachedInVisible)
        {
            var detachedIndex = prioritized.FindIndex(r => r.Kind == RefChipKind.Detached);
            if (detachedIndex >= 0)
            {
                // Replaces the third visible slot, so the chip ranked third moves into Overflow;
                // with ranks Branch, Branch, Worktree, Detached, Detached the first detached chip
                // at index 3 takes slot 2.
                visibleIndices[^1] = detachedIndex;
            }
        }

        var visible = visibleIndices.Select(i => prioritized[i]).ToList();
        // Filters by index, not by equality, so duplicate chips are split correctly and Overflow
        // keeps the ranked order.
        var overflow = prioritized.Where((_, i) => !visibleIndices.Contains(i)).ToList();
        return new RefChipOverflowResult(visible, overflow);
    }

    /// <summary>0 Branch, 1 Worktree, 2 Detached, 3 anything else — the visibility rank.</summary>
    private static int KindRank(RefChipKind kind) => kind switch
    {
        RefChipKind.Branch => 0,
        RefChipKind.Worktree => 1,
        RefChipKind.Detached => 2,
        _ => 3,
    };
}
