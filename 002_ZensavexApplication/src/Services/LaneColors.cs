namespace Zensavex.Application.Services;

/// <summary>
/// Colour-stripe palette indices for git-graph lanes: a lane keeps a stable
/// hash of its branch hint when it has one, otherwise its column index wrapped
/// into the palette.
/// </summary>
public static class LaneColors
{
    /// <summary>Palette size; index values are 0 through Count-1.</summary>
    public static int Count => 8;

    public static int IndexFor(string? branchHint, int laneIndex)
    {
        if (string.IsNullOrEmpty(branchHint))
        {
            // Double modulo keeps negative lane indices in range: -1 maps to 7, not -1.
            return ((laneIndex % Count) + Count) % Count;
        }

        // The unsigned hash avoids a negative remainder; the same branch name always gives the
        // same index.
        return (int)(FnvHash(branchHint) % (uint)Count);
    }

    // FNV-1a over the chars, not string.GetHashCode(): the latter is salted per
    // process, so the same branch would change colour between launches.
    private static uint FnvHash(string s)
    {
        // FNV-1a 32-bit offset basis; the multiplier below is the matching FNV prime, wrapping on
        // overflow.
        var hash = 2166136261u;
        foreach (var ch in s)
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        return hash;
    }
}
