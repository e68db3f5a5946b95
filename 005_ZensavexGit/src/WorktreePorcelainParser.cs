/*
 * Parses porcelain worktree listings, where blocks of key lines are separated by blank lines. Each
 * line updates a mutable Block through ApplyToken. A blank line, or the end of input, turns the
 * current block into a WorktreeInfo. The first block emitted is marked primary.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Git;

public static class WorktreePorcelainParser
{
    private const string RefsHeadsPrefix = "refs/heads/";

    public static IReadOnlyList<WorktreeInfo> Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<WorktreeInfo>();

        List<WorktreeInfo> result = [];
        Block block = new();

        foreach (string rawLine in raw.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            // A blank line closes a block only if it has a path, so repeated blank lines produce
            // no empty entries.
            if (line.Length == 0)
            {
                if (block.HasContent)
                {
                    // The first block to complete gets isPrimary true, because result is still
                    // empty at that point.
                    result.Add(block.Build(isPrimary: result.Count == 0));
                    block = new Block();
                }
                continue;
            }

            ApplyToken(block, line);
        }

        // Flushes the last block when the input does not end with a blank line.
        if (block.HasContent)
            result.Add(block.Build(isPrimary: result.Count == 0));

        return result;
    }

    private sealed class Block
    {
        public string? Path;
        public string? HeadSha;
        public string? BranchName;
        public bool IsDetached;
        public bool IsBare;
        public bool IsLocked;
        public string? LockReason;
        public bool IsPrunable;
        public string? PrunableReason;

        /// <summary>
        /// A block with no "worktree" line is discarded, even if other keys were seen.
        /// </summary>
        public bool HasContent => Path is not null;

        public WorktreeInfo Build(bool isPrimary) => new(
            Path: Path,
            BranchName: BranchName,
            HeadSha: HeadSha,
            IsPrimary: isPrimary,
            IsLocked: IsLocked,
            LockReason: LockReason,
            IsPrunable: IsPrunable,
            PrunableReason: PrunableReason,
            IsDetached: IsDetached,
            IsBare: IsBare);
    }

    /// <summary>
    /// Bare flags are matched exactly, and "key value" forms go through StartsWithKey. Unknown
    /// lines are ignored. For example, "locked" sets only IsLocked, while "locked disk" also sets
    /// LockReason to disk.
    /// </summary>
    private static void ApplyToken(Block block, string line)
    {
        if (StartsWithKey(line, "worktree", out string tail))
        {
            block.Path = tail;
        }
        else if (StartsWithKey(line, "HEAD", out tail))
        {
            block.HeadSha = tail;
        }
        else if (StartsWithKey(line, "branch", out tail))
        {
            // "branch refs/heads/main" gives main; refs outside refs/heads are kept whole.
            block.BranchName = tail.StartsWith(RefsHeadsPrefix, StringComparison.Ordinal)
                ? tail[RefsHeadsPrefix.Length..]
                : tail;
        }
        else if (line == "detached")
        {
            block.IsDetached = true;
        }
        else if (line == "bare")
        {
            block.IsBare = true;
        }
        else if (line == "locked")
        {
            block.IsLocked = true;
        }
        else if (StartsWithKey(line, "locked", out tail))
        {
            block.IsLocked = true;
            // A line of just "locked " leaves an empty tail, so the reason stays null.
            block.LockReason = tail.Length == 0 ? null : tail;
        }
        else if (line == "prunable")
        {
            block.IsPrunable = true;
        }
        else if (StartsWithKey(line, "prunable", out tail))
        {
            block.IsPrunable = true;
            block.PrunableReason = tail.Length == 0 ? null : tail;
        }
    }

    private static bool StartsWithKey(string line, string key, out string tail)
    {
        // The key must be followed by a space, so "HEADX abc" and a bare "worktree" do not match.
        // The tail keeps everything after that first space, including any further spaces.
        if (line.Length > key.Length && line[key.Length] == ' ' && line.AsSpan(0, key.Length).SequenceEqual(key.AsSpan()))
        {
            tail = line[(key.Length + 1)..];
            return true;
        }
        tail = string.Empty;
        return false;
    }
}
