/*
 * Splits raw text into trimmed, non-empty lines, returning an empty list for null or empty input.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensavex.Git;

/// <summary>
/// Parses 'git branch -a' output.
/// </summary>
public static class BranchListParser
{
    public static IReadOnlyList<string> Parse(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return System.Array.Empty<string>();
        }

        // Any markers inside a line are kept; only surrounding whitespace and blank lines are
        // removed.
        return raw.Split('\n')
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l))
            .ToList();
    }
}
