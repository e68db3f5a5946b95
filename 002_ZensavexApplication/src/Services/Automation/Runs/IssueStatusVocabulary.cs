using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The identifiers by which an issue status, and its workflow transitions,
/// can be named, and which status ids a wanted name denotes: its id, its
/// name, or a &ldquo;category:key&rdquo; category filter.
/// </summary>
internal static class IssueStatusVocabulary
{
    /// <summary>The prefix naming a write target by status category, not by one status.</summary>
    public const string CategoryPrefix = "category:";

    /// <summary>
    /// The distinct status ids in <paramref name="targets"/> that denote the
    /// issue's own current status, one of its possible transitions' targets or
    /// a status it has passed through; a target that is a known id or all ASCII
    /// digits is kept as it is. Each target is one name or id, or a
    /// &ldquo;category:key&rdquo; category filter resolved to the matching
    /// statuses.
    /// </summary>
    public static IReadOnlyList<string> Resolve(
        IReadOnlyList<string> targets,
        IssueDetail issue,
        IReadOnlyList<IssueTransition> transitions)
    {
        // This is materialised because each target searches it again.
        var known = Known(issue, transitions).ToList();
        var names = new List<string>();

        foreach (var wanted in targets)
        {
            var target = wanted.Trim();
            if (target.Length == 0)
                continue;

            if (target.StartsWith(CategoryPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var category = target[CategoryPrefix.Length..].Trim();
                // A known entry with no category never matches, so transition names and history
                // entries never satisfy a category filter.
                Add(names, known.Where(k => k.Category is not null && string.Equals(k.Category, category, StringComparison.OrdinalIgnoreCase)).Select(k => k.Id));
            }
            else if (known.Any(k => string.Equals(k.Id, target, StringComparison.Ordinal)) || target.All(char.IsAsciiDigit))
            {
                Add(names, [target]);
            }
            else
            {
                // Matches both status names and transition names, so naming a transition yields
                // the id of its target status.
                Add(names, known.Where(k => string.Equals(k.Name, target, StringComparison.OrdinalIgnoreCase)).Select(k => k.Id));
            }
        }

        return names;
    }

    private static IEnumerable<(string Id, string Name, string? Category)> Known(IssueDetail issue, IReadOnlyList<IssueTransition> transitions)
    {
        if (issue.Status.Id.Length > 0)
            yield return (issue.Status.Id, issue.Status.Name, issue.Status.CategoryKey);

        foreach (var transition in transitions)
        {
            yield return (transition.To.Id, transition.To.Name, transition.To.CategoryKey);
            // A transition's own name is listed as a name for its target status.
            yield return (transition.To.Id, transition.Name, null);
        }

        foreach (var change in issue.StatusChanges)
        {
            if (change.FromStatusId is { Length: > 0 } fromId && change.FromStatusName is { Length: > 0 } fromName)
                yield return (fromId, fromName, null);
            // ToStatusId is yielded unchecked here, so it may be empty, unlike the from side,
            // which needs both id and name.
            if (change.ToStatusName is { Length: > 0 } toName)
                yield return (change.ToStatusId, toName, null);
        }
    }

    private static void Add(List<string> ids, IEnumerable<string> more)
    {
        // Keeps first-seen order and drops repeated ids across targets.
        foreach (var id in more)
            if (!ids.Contains(id, StringComparer.Ordinal))
                ids.Add(id);
    }
}
