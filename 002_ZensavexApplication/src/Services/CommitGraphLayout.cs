/*
 * Assigns each commit in an ordered list to a vertical lane and describes the line segments drawn
 * in its row, for rendering a commit graph. Build walks the commits once, keeping a list of open
 * lanes, a map from parent SHA to the lane reserved for it, and a remembered color per lane. Each
 * commit's decorations are parsed into ref chips, and the first local branch among them, or else
 * the first remote branch, sets the color of the commit's lane. After the walk every row is
 * rewritten with the widest lane count so all rows share one width.
 */
namespace Zensavex.Application.Services;

using Zensavex.Domain.Dto;
using Zensavex.Domain.Graph;

/// <summary>
/// Pure lane-assignment for a commit list, producing one <see cref="Zensavex.Domain.Graph.CommitGraphRow"/>
/// per commit. Deterministic and framework-free.
/// </summary>
public static class CommitGraphLayout
{
    /// <summary>
    /// Returns an empty list for no commits, otherwise one row per commit in input order. A lane is
    /// reserved for a parent when its child is processed, so the line reaches the parent only if
    /// the parent comes later in the list.
    /// </summary>
    public static IReadOnlyList<CommitGraphRow> Build(IReadOnlyList<ReflogEntry> commits)
    {
        if (commits.Count == 0)
        {
            return [];
        }

        // Parent SHA to the lane a processed child reserved for it; the entry is removed when that
        // parent's own row is reached.
        var pending = new Dictionary<string, int>();
        // Each slot holds the SHA the lane is waiting for, or null when the slot is free for
        // reuse; the list never shrinks.
        var lanes = new List<string?>();
        // Lane index to color index, remembered so that pass-through and merge segments reuse the
        // lane's color.
        var laneColors = new Dictionary<int, int>();
        var rows = new CommitGraphRow[commits.Count];
        var maxLanes = 0;

        for (var i = 0; i < commits.Count; i++)
        {
            var c = commits[i];
            var refs = ParseDecorations(c.Decorations);
            var branchHint = PickBranchHint(refs);

            // A pending lane means a child above already drew a line down toward this commit, so
            // the commit takes that lane and the line ends here.
            bool lanePending = pending.TryGetValue(c.Sha, out var pendLane);

            int myLane;
            if (lanePending)
            {
                myLane = pendLane;
                pending.Remove(c.Sha);
            }
            else
            {
                myLane = AllocateLane(lanes, c.Sha);
            }

            var myColor = ResolveLaneColor(laneColors, myLane, branchHint);

            var segments = new List<LaneSegment>();

            // Pass-through continuations for parallel lanes.
            for (var l = 0; l < lanes.Count; l++)
            {
                // Every lane occupied on entry to this row, other than the commit's own, draws a
                // straight line through it.
                if (l == myLane || lanes[l] is null)
                {
                    continue;
                }

                var passColor = ResolveLaneColor(laneColors, l, branchHint: null);
                segments.Add(new LaneSegment(l, l, LaneKind.Through, passColor));
            }

            if (lanePending)
            {
                segments.Add(new LaneSegment(myLane, myLane, LaneKind.End, myColor));
            }

            var parents = c.ParentsOrEmpty;
            if (parents.Count > 0)
            {
                var firstParent = parents[0];
                // When another child already reserved the first parent, this lane merges into that
                // one and is freed, so no two lanes wait for the same parent.
                if (pending.TryGetValue(firstParent, out var existingParentLane))
                {
                    var pc = ResolveLaneColor(laneColors, existingParentLane, branchHint: null);
                    segments.Add(new LaneSegment(myLane, existingParentLane, LaneKind.Merge, pc));
                    lanes[myLane] = null;
                }
                else
                {
                    lanes[myLane] = firstParent;
                    pending[firstParent] = myLane;
                    segments.Add(new LaneSegment(myLane, myLane, LaneKind.Start, myColor));
                }

                // Each extra parent of a merge commit either joins a lane already reserved for it
                // or opens a new lane, in the first free slot, that branches out from this commit.
                for (var p = 1; p < parents.Count; p++)
                {
                    var parent = parents[p];
                    if (pending.TryGetValue(parent, out var pendLane2))
                    {
                        var pc = ResolveLaneColor(laneColors, pendLane2, branchHint: null);
                        segments.Add(new LaneSegment(myLane, pendLane2, LaneKind.Merge, pc));
                    }
                    else
                    {
                        var newLane = AllocateLane(lanes, parent);
                        var parentColor = ResolveLaneColor(laneColors, newLane, branchHint: null);
                        pending[parent] = newLane;
                        segments.Add(new LaneSegment(myLane, newLane, LaneKind.Branch, parentColor));
                    }
                }
            }
            else
            {
                // A commit with no parents frees its lane for the next commit that needs one.
                lanes[myLane] = null;
            }

            // The lane list only grows, so this ends up as the count after the last commit; the
            // final pass widens earlier rows to it.
            maxLanes = Math.Max(maxLanes, lanes.Count);

            rows[i] = new CommitGraphRow(
                Commit: c,
                Lane: myLane,
                ColorIndex: myColor,
                Segments: segments,
                Refs: refs,
                LaneCount: lanes.Count);
        }

        // Rows are records, so each one is replaced by a copy carrying the shared width.
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i] = rows[i] with { LaneCount = maxLanes };
        }

        return rows;
    }

    /// <summary>
    /// Reuses the lowest free slot before appending, which keeps the graph narrow. Example: lanes
    /// [a, null, c] puts the SHA at index 1; lanes [a, b] appends it at index 2.
    /// </summary>
    private static int AllocateLane(List<string?> lanes, string sha)
    {
        for (var i = 0; i < lanes.Count; i++)
        {
            if (lanes[i] is null)
            {
                lanes[i] = sha;
                return i;
            }
        }

        lanes.Add(sha);
        return lanes.Count - 1;
    }

    /// <summary>
    /// Picks the color for a lane. A branch hint always sets the lane's color from the branch
    /// name; without one, the lane keeps its remembered color or gets a default for its index.
    /// </summary>
    private static int ResolveLaneColor(Dictionary<int, int> laneColors, int laneIndex, string? branchHint)
    {
        // A hint overwrites any color already remembered for the lane, so a branch-labelled commit
        // also recolors that lane for later rows.
        if (branchHint is not null)
        {
            var fromBranch = LaneColors.IndexFor(branchHint, laneIndex);
            laneColors[laneIndex] = fromBranch;
            return fromBranch;
        }

        if (laneColors.TryGetValue(laneIndex, out var existing))
        {
            return existing;
        }

        var fallback = LaneColors.IndexFor(branchHint: null, laneIndex);
        laneColors[laneIndex] = fallback;
        return fallback;
    }

    /// <summary>
    /// Splits a comma-separated decoration string into chips. Example: "HEAD -&gt; main,
    /// origin/main, tag: v1" yields Head "HEAD", LocalBranch "main", LocalBranch "origin/main" and
    /// Tag "v1".
    /// </summary>
    internal static IReadOnlyList<RefChip> ParseDecorations(string? decorations)
    {
        if (string.IsNullOrWhiteSpace(decorations))
        {
            return [];
        }

        var chips = new List<RefChip>();
        foreach (var raw in decorations.Split(','))
        {
            var token = raw.Trim();
            if (token.Length == 0)
            {
                continue;
            }

            var arrow = token.IndexOf("->", StringComparison.Ordinal);
            // Requires text before the arrow; a token beginning with "->" has index 0 and is
            // passed whole to AddRefChip.
            if (arrow > 0)
            {
                var head = token[..arrow].Trim();
                var remote = token[(arrow + 2)..].Trim();
                if (head.Length > 0)
                {
                    chips.Add(new RefChip(head, RefChipKind.Head));
                }

                AddRefChip(chips, remote);
                continue;
            }

            // Only the exact token HEAD becomes a Head chip here; every other token goes through
            // prefix matching.
            if (token == "HEAD")
            {
                chips.Add(new RefChip("HEAD", RefChipKind.Head));
                continue;
            }

            AddRefChip(chips, token);
        }

        return chips;
    }

    /// <summary>
    /// Classifies one ref name by prefix and strips that prefix from the label; the first matching
    /// prefix wins.
    /// </summary>
    private static void AddRefChip(List<RefChip> chips, string token)
    {
        const string tagPrefix = "tag: refs/tags/";
        const string tagPrefix2 = "tag: ";
        const string refsTags = "refs/tags/";
        const string refsHeads = "refs/heads/";
        const string refsRemotes = "refs/remotes/";

        // The longer "tag: refs/tags/" must be tested before "tag: ", otherwise "tag:
        // refs/tags/v1" would be labelled "refs/tags/v1".
        if (token.StartsWith(tagPrefix, StringComparison.Ordinal))
        {
            chips.Add(new RefChip(token[tagPrefix.Length..], RefChipKind.Tag));
            return;
        }

        if (token.StartsWith(tagPrefix2, StringComparison.Ordinal))
        {
            chips.Add(new RefChip(token[tagPrefix2.Length..], RefChipKind.Tag));
            return;
        }

        if (token.StartsWith(refsTags, StringComparison.Ordinal))
        {
            chips.Add(new RefChip(token[refsTags.Length..], RefChipKind.Tag));
            return;
        }

        if (token.StartsWith(refsHeads, StringComparison.Ordinal))
        {
            chips.Add(new RefChip(token[refsHeads.Length..], RefChipKind.LocalBranch));
            return;
        }

        if (token.StartsWith(refsRemotes, StringComparison.Ordinal))
        {
            chips.Add(new RefChip(token[refsRemotes.Length..], RefChipKind.RemoteBranch));
            return;
        }

        // Any name without a known prefix, including one like origin/main, is treated as a local
        // branch.
        chips.Add(new RefChip(token, RefChipKind.LocalBranch));
    }

    /// <summary>
    /// Prefers a local branch over a remote branch whatever their order in the list. Head and Tag
    /// chips never give a hint, so a commit with only those returns null and its lane keeps its
    /// remembered color.
    /// </summary>
    private static string? PickBranchHint(IReadOnlyList<RefChip> refs)
    {
        foreach (var r in refs)
        {
            if (r.Kind == RefChipKind.LocalBranch)
            {
                return r.Label;
            }
        }

        foreach (var r in refs)
        {
            if (r.Kind == RefChipKind.RemoteBranch)
            {
                return r.Label;
            }
        }

        return null;
    }
}
