using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Picks the main checkout from already loaded candidate rows: a primary first, then a designated
/// main that is not an agent workspace, then a non-agent checkout on the default branch.
/// </summary>
public static class MainCheckoutPolicy
{
    public static CheckoutCandidate? PickFromRows(IReadOnlyList<CheckoutCandidate> rows, string defaultBranch)
    {
        // Empty input returns null, so the caller falls back to its own rules.
        if (rows.Count == 0)
        {
            return null;
        }

        foreach (var row in rows)
        {
            // A primary row wins even if it is also an agent workspace.
            if (row.IsPrimary)
            {
                return row;
            }
        }

        foreach (var row in rows)
        {
            if (row.IsDesignatedMain && !row.IsAgentWorkspace)
            {
                return row;
            }
        }

        // A blank default branch skips this rule, so no checkout can match on an empty name.
        if (!string.IsNullOrWhiteSpace(defaultBranch))
        {
            foreach (var row in rows)
            {
                // Branch names are compared case-sensitively.
                if (!row.IsAgentWorkspace && string.Equals(row.BranchName, defaultBranch, StringComparison.Ordinal))
                {
                    return row;
                }
            }
        }

        // No rule matched. The caller decides the fallback.
        return null;
    }
}
