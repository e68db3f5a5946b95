using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Reads the facts the worktree health strip shows from `git status --porcelain=v2`
/// output: the current branch, its upstream and ahead/behind counts, and how many file
/// records are changed or unmerged. File records are counted here instead of collected.
/// </summary>
public static class HealthPorcelainV2Parser
{
    /// <summary>
    /// Null input is read as empty and gives a record with no branch, no upstream and zero counts.
    /// </summary>
    public static WorktreeHealth Parse(string raw)
    {
        string? branch = null, upstreamRef = null;
        // Set by either tracking line; the counts themselves come only from `branch.ab`.
        bool hasUpstream = false;
        // "untracked" counts every changed, renamed or untracked record, not only untracked files;
        // it feeds both UntrackedCount and HasUncommittedChanges.
        int ahead = 0, behind = 0, untracked = 0, unmerged = 0;

        // Records are split on line breaks and on NUL alike, so output written with or
        // without `-z` reads the same.
        foreach (var raw2 in (raw ?? string.Empty).Split(['\n', '\0']))
        {
            var line = raw2.TrimEnd('\r');
            if (line.Length == 0)
            {
                continue;
            }

            // Branch lines are header records; every other shape is a file record, and
            // they cannot collide because only headers begin with `#`.
            if (line[0] == '#')
            {
                // A blank head value becomes null instead of an empty branch name.
                if (line.StartsWith("# branch.head ", StringComparison.Ordinal))
                {
                    var value = line[("# branch.head ".Length)..].Trim();
                    branch = value.Length == 0 ? null : value;
                }
                else if (line.StartsWith("# branch.upstream ", StringComparison.Ordinal))
                {
                    var value = line[("# branch.upstream ".Length)..].Trim();
                    if (value.Length > 0)
                    {
                        upstreamRef = value;
                        hasUpstream = true;
                    }
                }
                else if (line.StartsWith("# branch.ab ", StringComparison.Ordinal))
                {
                    // A branch.ab line with no readable numbers still marks an upstream; the
                    // counts then stay at 0.
                    ParseAheadBehind(line[("# branch.ab ".Length)..], ref ahead, ref behind);
                    hasUpstream = true;
                }
            }
            else if (line.StartsWith("1 ", StringComparison.Ordinal)
                     || line.StartsWith("2 ", StringComparison.Ordinal)
                     || line.StartsWith("? ", StringComparison.Ordinal))
            {
                // Changed, changed-with-rename-or-copy, or untracked: all worktree divergence.
                untracked++;
            }
            else if (line.StartsWith("u ", StringComparison.Ordinal))
            {
                // Unmerged (conflict) record. A worktree that cannot resolve its own index
                // is not clean, and must not be treated as paired.
                unmerged++;
            }
        }

        return new WorktreeHealth(
            BranchName: branch,
            Upstream: upstreamRef,
            HasUpstream: hasUpstream,
            AheadCount: ahead,
            BehindCount: behind,
            IsDirty: untracked > 0 || unmerged > 0,
            ChangedFileCount: untracked,
            HasConflicts: unmerged > 0,
            ConflictedFileCount: unmerged);
    }

    // Format is `# branch.ab +<ahead> -<behind>`.
    private static void ParseAheadBehind(string value, ref int ahead, ref int behind)
    {
        // For example, "+3 -2" gives ahead 3 and behind 2. Tokens that cannot be read are skipped,
        // and the last readable token of each sign wins.
        foreach (var token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Length < 2 || !int.TryParse(token[1..], out var count))
            {
                continue;
            }

            if (token[0] == '+')
            {
                ahead = count;
            }
            else if (token[0] == '-')
            {
                // The number after '-' is parsed without its sign, but Abs keeps "behind"
                // non-negative even if the value itself carries a minus.
                behind = Math.Abs(count);
            }
        }
    }
}
