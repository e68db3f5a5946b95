using Zensavex.Domain.Graph;

namespace Zensavex.App.Controls;

/// <summary>
/// Result of splitting a row's refs into the chips rendered immediately and the ones collapsed
/// behind a "+N" affordance.
/// </summary>
public sealed record RefChipOverflowResult(
    IReadOnlyList<RefChip> Visible,
    IReadOnlyList<RefChip> Overflow)
{
    /// <summary>True when the row has collapsed refs to disclose.</summary>
    public bool HasOverflow => Overflow.Count > 0;

    /// <summary>The "+N" label for the overflow affordance.</summary>
    public string OverflowLabel => $"+{Overflow.Count}";

    /// <summary>Newline-joined ref labels for the overflow affordance's tooltip.</summary>
    public string OverflowTooltip => string.Join("\n", Overflow.Select(r => r.Label));
}

/// <summary>
/// Decides which of a row's ref chips show immediately and which collapse behind a "+N"
/// affordance: HEAD and branch chips stay visible, tags collapse first, remotes only if still
/// needed to reach 3 visible.
/// </summary>
public static class RefChipOverflow
{
    /// <summary>Above this many refs, the row collapses some behind "+N".</summary>
    public const int CollapseThreshold = 4;

    /// <summary>When collapsing, this many refs stay directly visible.</summary>
    public const int VisibleWhenCollapsed = 3;

    /// <summary>
    /// Splits the row's refs into directly-visible chips and ones collapsed behind "+N". Up to 4
    /// refs never collapse; 5+ refs show 3 with the rest collapsed, ranked HEAD, then branches,
    /// then remotes, then everything else. When none of the 3 visible slots is a remote, the first
    /// remote swaps in for the last one, so a remote stays in view.
    /// </summary>
    public static RefChipOverflowResult Split(IReadOnlyList<RefChip> refs)
    {
        // A null list is treated the same as an empty one rather than throwing.
        if (refs is null || refs.Count == 0)
        {
            return new RefChipOverflowResult(Array.Empty<RefChip>(), Array.Empty<RefChip>());
        }

        if (refs.Count <= CollapseThreshold)
        {
            // The input list is returned as-is in this case, not copied or reordered.
            return new RefChipOverflowResult(refs, Array.Empty<RefChip>());
        }

        // Rank by priority: HEAD first, then branches, then remotes, then the rest. A stable sort
        // keeps the incoming order within a rank.
        var prioritized = refs.OrderBy(r => KindRank(r.Kind)).ToList();

        var visibleIndices = Enumerable.Range(0, VisibleWhenCollapsed).ToList();
        // Slots 0..2 always exist here because at least five refs remain after the threshold
        // check.
        if (visibleIndices.All(i => prioritized[i].Kind != RefChipKind.RemoteBranch))
        {
            // No visible slot is a remote; swap the last visible slot for the first one.
            var remoteIndex = prioritized.FindIndex(r => r.Kind == RefChipKind.RemoteBranch);
            if (remoteIndex >= 0)
            {
                // The displaced third-priority ref is not lost; it falls into overflow because its
                // index is no longer listed.
                visibleIndices[^1] = remoteIndex;
            }
        }

        var visible = visibleIndices.Select(i => prioritized[i]).ToList();
        // Overflow keeps priority order, so the tooltip lists HEAD and branches before tags.
        var overflow = prioritized.Where((_, i) => !visibleIndices.Contains(i)).ToList();
        return new RefChipOverflowResult(visible, overflow);
    }

    private static int KindRank(RefChipKind kind) => kind switch
    {
        RefChipKind.Head => 0,
        RefChipKind.LocalBranch => 1,
        RefChipKind.RemoteBranch => 2,
        _ => 3,
    };
}
